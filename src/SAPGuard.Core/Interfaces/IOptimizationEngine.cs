/*
 * Runs a full async analysis from an AnalysisInput, or runs one OptimizationRule synchronously
 * over users and pricing.
 */
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;

namespace SAPGuard.Core.Interfaces;

public interface IOptimizationEngine
{
    Task<ComplianceAnalysis> AnalyzeAsync(AnalysisInput input);
    List<UserRecommendation> RunRule(OptimizationRule rule, List<SapUser> users, List<LicensePricing> pricing);
}
