/*
 * Async contract to fetch the latest ComplianceAnalysis and to save one.
 */
using SAPGuard.Core.Entities;

namespace SAPGuard.Core.Interfaces;

public interface IAnalysisRepository
{
    Task<ComplianceAnalysis> GetLatestAsync();
    Task SaveAsync(ComplianceAnalysis analysis);
}
