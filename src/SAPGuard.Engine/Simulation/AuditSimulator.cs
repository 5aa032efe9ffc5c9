/*
 * Builds an audit simulation summary from users, risk assessments, license pricing, digital access
 * entries and engines. Simulate is the single public entry point. It counts risk buckets directly
 * and hands exposure, cost, compliance score, license gaps, the digital access estimate and the
 * ranked findings to private helpers. Every annual license cost goes through GetAnnualCost, which
 * prefers the supplied pricing list and falls back to SapDefaults. The only state held is the
 * localization service, which GenerateFindings uses for its text, so each call to Simulate is
 * independent.
 */
using SAPGuard.Core.Constants;
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Engine.Simulation;

public class AuditSimulator : IAuditSimulator
{
    private readonly ILocalizationService _loc;

    public AuditSimulator(ILocalizationService localizationService) { _loc = localizationService; }

    public AuditSimulationResult Simulate(
        List<SapUser> users,
        List<UserRiskAssessment> assessments,
        List<LicensePricing> pricing,
        List<DigitalAccessEntry> digitalAccess,
        List<SapEngine> engines,
        AppSettings settings)
    {
        // Every list argument is enumerated, so all of them must be non-null; an empty list simply
        // yields zero counts and sums.
        return new AuditSimulationResult
        {
            CompanyName = settings.CompanyName,
            TotalUsersAnalyzed = assessments.Count,
            UserAssessments = assessments,

            CriticalRiskUsers = assessments.Count(a => a.RiskBucket == RiskBucket.Critical),
            HighRiskUsers = assessments.Count(a => a.RiskBucket == RiskBucket.High),
            MediumRiskUsers = assessments.Count(a => a.RiskBucket == RiskBucket.Medium),
            SafeUsers = assessments.Count(a => a.RiskBucket == RiskBucket.Safe),

            TotalRiskExposure = CalculateTotalExposure(users, assessments, pricing, settings),
            TotalPotentialSavings = assessments.Sum(a => a.PotentialSavings),
            TotalCurrentCost = CalculateCurrentCost(users, pricing),

            ComplianceScore = CalculateComplianceScore(assessments),
            LicenseGaps = BuildLicenseGapAnalysis(users, pricing),

            IndirectAccessPoints = digitalAccess.Count(d => d.RiskLevel >= RiskLevel.Medium),
            DigitalAccessExposure = EstimateDigitalAccessExposure(digitalAccess),

            SuspiciousEngines = engines.Count(e => e.IsSuspicious),
            EngineExposure = engines
                .Where(e => e.ComplianceStatus == EngineComplianceStatus.OverConsumed)
                .Sum(e => e.Variance * 1000m),

            TopFindings = GenerateFindings(users, assessments, digitalAccess, engines, pricing)
        };
    }

    /// <summary>
    /// Computes (unassigned dialog users × Professional annual cost + Σ FinancialExposure ×
    /// PenaltyMultiplier) × 3. For example, 4 unassigned users at 3000 plus one assessment with
    /// exposure 1000 and a multiplier of 1.5 gives (12000 + 1500) × 3 = 40500.
    /// </summary>
    private static decimal CalculateTotalExposure(
        List<SapUser> users,
        List<UserRiskAssessment> assessments,
        List<LicensePricing> pricing,
        AppSettings settings)
    {
        // Unassigned dialog users — priced at Professional Full-Use
        decimal exposure = 0m;

        var profAnnualCost = GetAnnualCost(SapLicenseType.Professional, pricing);
        // The count comes from the raw user list rather than from assessments, and only Dialog
        // users without a license assignment are included.
        var unassignedProfCount = users.Count(u => !u.HasLicenseAssignment && u.UserType == SapUserType.Dialog);
        exposure += unassignedProfCount * profAnnualCost;

        // Penalty on users with financial exposure
        foreach (var assessment in assessments.Where(a => a.FinancialExposure > 0))
        {
            // The Where filter skips assessments with zero or negative exposure, so they can never
            // reduce the total.
            exposure += assessment.FinancialExposure * settings.PenaltyMultiplier;
        }

        return exposure * 3; // LAW multiplier
    }

    /// <summary>
    /// Sums the annual cost of each licensed dialog user's current license type. A type that has
    /// neither a pricing entry nor a default adds 0.
    /// </summary>
    private static decimal CalculateCurrentCost(List<SapUser> users, List<LicensePricing> pricing)
    {
        return users
            .Where(u => u.UserType == SapUserType.Dialog && u.HasLicenseAssignment)
            .Sum(u => GetAnnualCost(u.CurrentLicenseType, pricing));
    }

    private static int CalculateComplianceScore(List<UserRiskAssessment> assessments)
    {
        // Returning early avoids Average, which throws on an empty sequence, and reports a perfect
        // score when there is nothing to assess.
        if (assessments.Count == 0) return 100;
        var avgRisk = assessments.Average(a => a.RiskScore);
        // The cast truncates, so an average risk of 37.8 gives 100 − 37 = 63. Averages above 100
        // clamp to 0.
        return Math.Clamp(100 - (int)avgRisk, 0, 100);
    }

    /// <summary>
    /// Produces one entry for each license type other than Unknown that at least one dialog user
    /// holds or is recommended for.
    /// </summary>
    private static Dictionary<SapLicenseType, LicenseGap> BuildLicenseGapAnalysis(
        List<SapUser> users, List<LicensePricing> pricing)
    {
        var dialogUsers = users.Where(u => u.UserType == SapUserType.Dialog).ToList();
        var gaps = new Dictionary<SapLicenseType, LicenseGap>();

        foreach (var type in Enum.GetValues<SapLicenseType>())
        {
            if (type == SapLicenseType.Unknown) continue;

            var currentCount = dialogUsers.Count(u => u.CurrentLicenseType == type);
            var requiredCount = dialogUsers.Count(u => u.RecommendedLicenseType == type);

            // Types missing on both sides are left out, so the dictionary holds only types with
            // something to compare.
            if (currentCount == 0 && requiredCount == 0) continue;

            var annualCost = GetAnnualCost(type, pricing);
            // The impact is positive when more users need the type than hold it. For example, 5
            // required against 8 current at 2000 gives −6000.
            gaps[type] = new LicenseGap
            {
                LicenseType = type,
                CurrentCount = currentCount,
                RequiredCount = requiredCount,
                FinancialImpact = (requiredCount - currentCount) * annualCost
            };
        }

        return gaps;
    }

    /// <summary>
    /// Each entry adds a fixed amount by tier, and anything below Medium falls to the default arm.
    /// One Critical entry plus two lower entries gives 50000 + 2000 + 2000 = 54000.
    /// </summary>
    private static decimal EstimateDigitalAccessExposure(List<DigitalAccessEntry> entries)
    {
        return entries.Sum(e => e.RiskLevel switch
        {
            RiskLevel.Critical => 50000m,
            RiskLevel.High => 25000m,
            RiskLevel.Medium => 10000m,
            _ => 2000m
        });
    }

    /// <summary>
    /// Adds up to eight findings, each one only when its count is positive, then orders and numbers
    /// them.
    /// </summary>
    private List<AuditFinding> GenerateFindings(
        List<SapUser> users,
        List<UserRiskAssessment> assessments,
        List<DigitalAccessEntry> digitalAccess,
        List<SapEngine> engines,
        List<LicensePricing> pricing)
    {
        var findings = new List<AuditFinding>();

        var dialogUsers = users.Where(u => u.UserType == SapUserType.Dialog).ToList();
        var profAnnualCost = GetAnnualCost(SapLicenseType.Professional, pricing);

        // 1. Unclassified Users (dialog users without license assignment)
        var unclassifiedCount = dialogUsers.Count(u => !u.HasLicenseAssignment);
        // This exposure is count × Professional cost × 3, the same tripling used in the total
        // exposure. For example, 10 users at 3000 gives 90000.
        if (unclassifiedCount > 0)
        {
            findings.Add(new AuditFinding
            {
                Category = _loc.Get("AF.Cat.Unclassified"),
                Finding = _loc.Get("AF.Find.Unclassified", unclassifiedCount),
                Impact = _loc.Get("AF.Imp.Unclassified", unclassifiedCount, unclassifiedCount * profAnnualCost * 3),
                Remediation = _loc.Get("AF.Rem.Unclassified"),
                Severity = RiskBucket.Critical,
                FinancialExposure = unclassifiedCount * profAnnualCost * 3,
                AffectedUsers = unclassifiedCount,
                SapNoteReference = "SAP Note 1539498"
            });
        }

        // 2. Inactive Users with license
        var inactiveCount = dialogUsers.Count(u => u.IsInactive && u.HasLicenseAssignment);
        if (inactiveCount > 0)
        {
            // The savings are the current-license costs these users would free, so they depend on
            // pricing for their current types.
            var inactiveSavings = dialogUsers.Where(u => u.IsInactive && u.HasLicenseAssignment)
                .Sum(u => GetAnnualCost(u.CurrentLicenseType, pricing));
            // Severity becomes High once more than 50 inactive licensed users exist; 50 or fewer
            // stays Medium.
            findings.Add(new AuditFinding
            {
                Category = _loc.Get("AF.Cat.Inactive"),
                Finding = _loc.Get("AF.Find.Inactive", inactiveCount),
                Impact = _loc.Get("AF.Imp.Inactive", inactiveSavings),
                Remediation = _loc.Get("AF.Rem.Inactive"),
                Severity = inactiveCount > 50 ? RiskBucket.High : RiskBucket.Medium,
                FinancialExposure = inactiveSavings,
                AffectedUsers = inactiveCount
            });
        }

        // 3. Over-Licensed Users (paying more than needed)
        var overCount = assessments.Count(a => a.RecommendedAction == RecommendationAction.Downgrade);
        if (overCount > 0)
        {
            // Savings come from the assessments' own PotentialSavings, not from pricing.
            var overSavings = assessments
                .Where(a => a.RecommendedAction == RecommendationAction.Downgrade)
                .Sum(a => a.PotentialSavings);
            findings.Add(new AuditFinding
            {
                Category = _loc.Get("AF.Cat.OverLicensed"),
                Finding = _loc.Get("AF.Find.OverLicensed", overCount),
                Impact = _loc.Get("AF.Imp.OverLicensed", overSavings),
                Remediation = _loc.Get("AF.Rem.OverLicensed"),
                Severity = RiskBucket.Medium,
                FinancialExposure = overSavings,
                AffectedUsers = overCount
            });
        }

        // 4. Under-Licensed Users
        var underCount = assessments.Count(a => a.RecommendedAction == RecommendationAction.Upgrade);
        if (underCount > 0)
        {
            // The summed exposure is tripled for both Impact and FinancialExposure, so the two
            // always stay equal.
            var exposure = assessments.Where(a => a.RecommendedAction == RecommendationAction.Upgrade)
                .Sum(a => a.FinancialExposure);
            findings.Add(new AuditFinding
            {
                Category = _loc.Get("AF.Cat.UnderLicensed"),
                Finding = _loc.Get("AF.Find.UnderLicensed", underCount),
                Impact = _loc.Get("AF.Imp.UnderLicensed", exposure * 3),
                Remediation = _loc.Get("AF.Rem.UnderLicensed"),
                Severity = RiskBucket.Critical,
                FinancialExposure = exposure * 3,
                AffectedUsers = underCount,
                SapNoteReference = "SAP Note 1702113"
            });
        }

        // 5. Locked Users with license
        var lockedCount = dialogUsers.Count(u => u.IsLocked && u.HasLicenseAssignment);
        if (lockedCount > 0)
        {
            // The locked-user and non-dialog findings set no FinancialExposure, so within their
            // severity they sort by that property's default value.
            findings.Add(new AuditFinding
            {
                Category = _loc.Get("AF.Cat.Locked"),
                Finding = _loc.Get("AF.Find.Locked", lockedCount),
                Impact = _loc.Get("AF.Imp.Locked"),
                Remediation = _loc.Get("AF.Rem.Locked"),
                Severity = RiskBucket.Medium,
                AffectedUsers = lockedCount
            });
        }

        // 6. Non-Dialog System Users with license
        var nonDialogCount = users.Count(u => u.IsNonDialog && u.HasLicenseAssignment);
        // This count runs over all users through IsNonDialog instead of the dialogUsers list used
        // by the other user findings.
        if (nonDialogCount > 0)
        {
            findings.Add(new AuditFinding
            {
                Category = _loc.Get("AF.Cat.NonDialog"),
                Finding = _loc.Get("AF.Find.NonDialog", nonDialogCount),
                Impact = _loc.Get("AF.Imp.NonDialog"),
                Remediation = _loc.Get("AF.Rem.NonDialog"),
                Severity = RiskBucket.Medium,
                AffectedUsers = nonDialogCount,
                SapNoteReference = "SAP Note 1702113"
            });
        }

        // 7. Digital Access Exposure
        var highRiskDigital = digitalAccess.Count(d => d.RiskLevel >= RiskLevel.High);
        // The trigger is High or above, unlike IndirectAccessPoints in Simulate, which uses
        // Medium. The exposure attached below still covers every entry, not only the high-risk
        // ones.
        if (highRiskDigital > 0)
        {
            findings.Add(new AuditFinding
            {
                Category = _loc.Get("AF.Cat.DigitalAccess"),
                Finding = _loc.Get("AF.Find.DigitalAccess", highRiskDigital),
                Impact = _loc.Get("AF.Imp.DigitalAccess"),
                Remediation = _loc.Get("AF.Rem.DigitalAccess"),
                Severity = RiskBucket.High,
                AffectedUsers = 0,
                FinancialExposure = EstimateDigitalAccessExposure(digitalAccess),
                SapNoteReference = "SAP Note 2589240"
            });
        }

        // 8. Suspicious Engines
        var suspiciousEngines = engines.Count(e => e.IsSuspicious);
        if (suspiciousEngines > 0)
        {
            findings.Add(new AuditFinding
            {
                Category = _loc.Get("AF.Cat.Engine"),
                Finding = _loc.Get("AF.Find.Engine", suspiciousEngines),
                Impact = _loc.Get("AF.Imp.Engine"),
                Remediation = _loc.Get("AF.Rem.Engine"),
                Severity = RiskBucket.High,
                AffectedUsers = 0,
                SapNoteReference = "SAP Note 2971579"
            });
        }

        // Severity sorts by RiskBucket's underlying enum values, so reordering that enum changes
        // the ranking. Ties are broken by larger FinancialExposure first.
        var ranked = findings.OrderByDescending(f => f.Severity)
            .ThenByDescending(f => f.FinancialExposure)
            .ToList();
        // Ranks start at 1 and are written onto the same finding objects that the method returns.
        var rank = 1;
        foreach (var finding in ranked)
            finding.Rank = rank++;
        return ranked;
    }

    private static decimal GetAnnualCost(SapLicenseType type, List<LicensePricing> pricing)
    {
        // When pricing has duplicate entries for a type, the first one wins. Without a match the
        // value comes from SapDefaults, and without a default it is 0.
        var price = pricing.FirstOrDefault(p => p.LicenseType == type);
        if (price is not null) return price.AnnualSupportCost;

        // Fallback to defaults
        return SapDefaults.DefaultAnnualSupport.GetValueOrDefault(type, 0m);
    }
}
