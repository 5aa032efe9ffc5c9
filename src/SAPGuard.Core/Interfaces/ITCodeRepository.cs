/*
 * Stores tCode definitions, per-user tCode usages and role-to-tCode links. Definitions are read in
 * full or by code, usages only per user name, and role links only in full.
 */
using SAPGuard.Core.Entities;

namespace SAPGuard.Core.Interfaces;

public interface ITCodeRepository
{
    Task<List<TCodeDefinition>> GetAllAsync();
    Task<TCodeDefinition?> GetByCodeAsync(string tCode);
    Task SaveDefinitionsAsync(List<TCodeDefinition> definitions);
    Task SaveUsagesAsync(List<UserTCodeUsage> usages);
    Task<List<UserTCodeUsage>> GetUsagesByUserAsync(string userName);
    Task SaveRoleTCodesAsync(List<RoleTCode> roleTCodes);
    Task<List<RoleTCode>> GetRoleTCodesAsync();
    Task ClearAsync();
}
