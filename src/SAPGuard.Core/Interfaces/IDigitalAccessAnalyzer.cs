/*
 * Turns RFC destinations and users into digital-access entries, synchronously.
 */
using SAPGuard.Core.Entities;

namespace SAPGuard.Core.Interfaces;

public interface IDigitalAccessAnalyzer
{
    List<DigitalAccessEntry> Analyze(List<RfcDestination> destinations, List<SapUser> users);
}
