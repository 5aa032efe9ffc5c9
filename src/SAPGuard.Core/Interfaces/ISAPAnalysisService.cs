using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;

namespace SAPGuard.Core.Interfaces;

/// <summary>
/// The central analysis engine. Takes all parsed data (USR02, USR21, AGR_*,
/// RFC, *LAW) and produces a complete compliance analysis.
/// </summary>
public interface ISAPAnalysisService
{
    /// <summary>
    /// Each input describes one system, so several systems need separate calls.
    /// </summary>
    Task<ComplianceAnalysis> AnalyzeAsync(AnalysisInput input);
}
