/*
 * Stores RFC destinations and digital-access entries as two separately saved lists, with a single
 * ClearAsync and no clear per list.
 */
using SAPGuard.Core.Entities;

namespace SAPGuard.Core.Interfaces;

public interface IDigitalAccessRepository
{
    Task<List<RfcDestination>> GetDestinationsAsync();
    Task SaveDestinationsAsync(List<RfcDestination> destinations);

    Task<List<DigitalAccessEntry>> GetEntriesAsync();
    Task SaveEntriesAsync(List<DigitalAccessEntry> entries);

    Task ClearAsync();
}
