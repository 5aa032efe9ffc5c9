/*
 * Holds the outcome of one analysis run: headline user counts and annual cost figures, a 0–100
 * score with an overall risk level, the per-user recommendations and a per-rule summary.
 * AnnualSavings is computed from the two cost fields on each read rather than stored, so it always
 * matches them.
 */
using SAPGuard.Core.Enums;

namespace SAPGuard.Core.Entities;

/// <summary>
/// Result of a complete analysis run.
/// </summary>
public class ComplianceAnalysis
{
    public int          Id               { get; set; }
    public DateTime     AnalyzedAt       { get; set; } = DateTime.UtcNow;
    public LicensingModel LicensingModel { get; set; }

    // ── Aggregate metrics ─────────────────────────────────────────────────────
    public int     TotalUsers            { get; set; }
    public int     InactiveUsers         { get; set; }
    public int     LockedUsers           { get; set; }
    public int     UnclassifiedUsers     { get; set; }
    public int     OverLicensedUsers     { get; set; }
    public int     UnderLicensedUsers    { get; set; }
    public int     OptimallyLicensedUsers { get; set; }

    public decimal CurrentAnnualCost      { get; set; }
    public decimal OptimizedAnnualCost    { get; set; }
    /// <summary>
    /// Positive when optimization lowers cost: 120000 current and 90000 optimized gives 30000. It
    /// turns negative if the optimized cost is higher.
    /// </summary>
    public decimal AnnualSavings          => CurrentAnnualCost - OptimizedAnnualCost;
    public decimal ComplianceRiskExposure { get; set; }

    public int       ComplianceScore      { get; set; }   // 0–100
    public RiskLevel OverallRiskLevel     { get; set; }

    // ── Per-user breakdown ────────────────────────────────────────────────────
    public List<UserRecommendation>                         Recommendations { get; set; } = new();
    /// <summary>
    /// Keyed by rule, so each rule has at most one summary; Dictionary.Add throws on a repeated
    /// rule while the indexer overwrites it.
    /// </summary>
    public Dictionary<OptimizationRule, RuleSummary>        RuleSummaries   { get; set; } = new();
}

public class RuleSummary
{
    public OptimizationRule Rule              { get; set; }
    public int              AffectedUsers     { get; set; }
    public decimal          PotentialSavings  { get; set; }
    public decimal          ComplianceRisk    { get; set; }
}
