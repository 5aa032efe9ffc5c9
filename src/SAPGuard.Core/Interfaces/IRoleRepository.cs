/*
 * Stores role definitions and user-to-role links separately; user roles are read per user name,
 * while roles are read all at once.
 */
using SAPGuard.Core.Entities;

namespace SAPGuard.Core.Interfaces;

public interface IRoleRepository
{
    Task<List<SapRole>> GetAllAsync();
    Task<List<UserRole>> GetUserRolesAsync(string userName);
    Task SaveRolesAsync(List<SapRole> roles);
    Task SaveUserRolesAsync(List<UserRole> userRoles);
    Task ClearAsync();
}
