/*
 * Stores SapUser records: read all, look up one by user name, save, clear and count.
 */
using SAPGuard.Core.Entities;

namespace SAPGuard.Core.Interfaces;

public interface IUserRepository
{
    Task<List<SapUser>> GetAllAsync();
    Task<SapUser?> GetByUserNameAsync(string userName);
    Task SaveUsersAsync(List<SapUser> users);
    Task ClearAsync();
    Task<int> GetCountAsync();
}
