/*
 * Reads, saves and clears the full list of SapEngine records.
 */
using SAPGuard.Core.Entities;

namespace SAPGuard.Core.Interfaces;

public interface IEngineRepository
{
    Task<List<SapEngine>> GetAllAsync();
    Task SaveAsync(List<SapEngine> engines);
    Task ClearAsync();
}
