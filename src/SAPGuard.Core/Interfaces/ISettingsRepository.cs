/*
 * Loads and saves AppSettings and the license pricing list as separate async operations.
 */
using SAPGuard.Core.Entities;

namespace SAPGuard.Core.Interfaces;

public interface ISettingsRepository
{
    Task<AppSettings> GetAsync();
    Task SaveAsync(AppSettings settings);
    Task<List<LicensePricing>> GetPricingAsync();
    Task SavePricingAsync(List<LicensePricing> pricing);
}
