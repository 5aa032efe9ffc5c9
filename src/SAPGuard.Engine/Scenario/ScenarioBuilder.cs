/*
 * Compares the current license landscape of dialog users against three what-if scenarios, each
 * applying risk-assessed recommendations whose risk score is within a cap. Build filters the
 * dialog users and indexes assessments by user name, then calls BuildCurrentState once and
 * BuildScenario three times with caps of 100, 60 and 30. Users with no license assignment are
 * costed as Professional everywhere. Every cost goes through GetAnnualCost, which uses the
 * supplied pricing first, then the default support table, then zero.
 */
using SAPGuard.Core.Constants;
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Engine.Scenario;

/// <summary>
/// Scenario Builder.
///
/// Produces the current state plus 3 packaged licensing scenarios:
///   ⚡ Aggressive   — all recommendations (Risk Score ≤ 100)
///   ⚖️ Balanced     — recommendations with Risk Score ≤ 60
///   🛡️ Conservative — recommendations with Risk Score ≤ 30
/// </summary>
public class ScenarioBuilder : IScenarioBuilder
{
    public ScenarioComparison Build(
        List<SapUser> users,
        List<UserRiskAssessment> assessments,
        List<LicensePricing> pricing)
    {
        var dialogUsers = users
            .Where(u => u.UserType == SapUserType.Dialog)
            .ToList();

        // Lookup ignores case, so two assessments whose names differ only by case make
        // ToDictionary throw an ArgumentException.
        var assessmentMap = assessments.ToDictionary(
            a => a.UserName,
            a => a,
            StringComparer.OrdinalIgnoreCase);

        return new ScenarioComparison
        {
            CurrentState = BuildCurrentState(dialogUsers, pricing),

            AggressiveScenario = BuildScenario(
                dialogUsers, assessmentMap, pricing,
                ScenarioType.Aggressive, maxRiskScore: 100),

            BalancedScenario = BuildScenario(
                dialogUsers, assessmentMap, pricing,
                ScenarioType.Balanced, maxRiskScore: 60),

            ConservativeScenario = BuildScenario(
                dialogUsers, assessmentMap, pricing,
                ScenarioType.Conservative, maxRiskScore: 30),
        };
    }

    // ── Current State ─────────────────────────────────────────────

    private static LicenseScenario BuildCurrentState(
        List<SapUser> dialogUsers,
        List<LicensePricing> pricing)
    {
        // Unassigned users are grouped under Professional, matching how they are costed below, so
        // distribution and cost describe the same landscape.
        var distribution = dialogUsers
            .GroupBy(u => u.HasLicenseAssignment ? u.CurrentLicenseType : SapLicenseType.Professional)
            .ToDictionary(g => g.Key, g => g.Count());

        var annualCost = dialogUsers.Sum(u =>
            GetAnnualCost(u.HasLicenseAssignment ? u.CurrentLicenseType : SapLicenseType.Professional, pricing));

        return new LicenseScenario
        {
            Name = "Current State",
            Description = "Your current SAP license landscape as-is — no changes applied.",
            Type = ScenarioType.Current,
            UserDistribution = distribution,
            AnnualCost = annualCost,
            AnnualSavings = 0,
            ComplianceRiskExposure = 0,
            AvgRiskScore = 0,
            OverallRisk = RiskBucket.Safe,
            ChangesRequired = 0,
            Changes = []
        };
    }

    // ── Scenario Builder ──────────────────────────────────────────

    private static LicenseScenario BuildScenario(
        List<SapUser> dialogUsers,
        Dictionary<string, UserRiskAssessment> assessmentMap,
        List<LicensePricing> pricing,
        ScenarioType type,
        int maxRiskScore)
    {
        var changes = new List<ScenarioChange>();
        var newDistribution = new Dictionary<SapLicenseType, int>();

        foreach (var user in dialogUsers)
        {
            var current = user.HasLicenseAssignment
                ? user.CurrentLicenseType
                : SapLicenseType.Professional;

            // A user with no assessment leaves assessment null and falls to the else branch,
            // keeping the current license.
            assessmentMap.TryGetValue(user.UserName, out var assessment);

            SapLicenseType toType;
            // A recommendation applies only if its action is Downgrade, Revoke or Upgrade and its
            // score is at most the cap. With a cap of 60, a Downgrade scored 45 applies but one
            // scored 75 does not.
            if (assessment is not null &&
                assessment.RecommendedAction is RecommendationAction.Downgrade
                    or RecommendationAction.Revoke or RecommendationAction.Upgrade &&
                assessment.RiskScore <= maxRiskScore)
            {
                // Revoke maps to Unknown, which stands for holding no license. Any other action
                // whose recommended type is Unknown keeps the current type, so no change is
                // recorded.
                toType = assessment.RecommendedAction == RecommendationAction.Revoke
                    ? SapLicenseType.Unknown
                    : assessment.RecommendedLicenseType != SapLicenseType.Unknown
                        ? assessment.RecommendedLicenseType
                        : current;

                if (toType != current)
                {
                    // Savings is the current cost minus the new cost, and a revoke removes the
                    // whole cost. For example, moving from a 3000 license to a 1000 one saves
                    // 2000, and an Upgrade gives a negative value.
                    changes.Add(new ScenarioChange
                    {
                        UserName = user.UserName,
                        FromType = current,
                        ToType = toType,
                        Savings = GetAnnualCost(current, pricing) -
                                   (toType == SapLicenseType.Unknown
                                       ? 0
                                       : GetAnnualCost(toType, pricing)),
                        RiskScore = assessment.RiskScore,
                        RiskBucket = assessment.RiskBucket
                    });
                }
            }
            else
            {
                toType = current;
            }

            // Build resulting distribution
            if (toType != SapLicenseType.Unknown)
            {
                // Revoked users are left out of the distribution, so they add nothing to the
                // scenario cost.
                if (!newDistribution.ContainsKey(toType))
                    newDistribution[toType] = 0;
                newDistribution[toType]++;
            }
        }

        // The baseline is recomputed with the same Professional fallback as BuildCurrentState, so
        // it equals the current state's AnnualCost.
        var annualCost = dialogUsers.Sum(u =>
            GetAnnualCost(u.HasLicenseAssignment
                ? u.CurrentLicenseType
                : SapLicenseType.Professional, pricing));

        var scenarioAnnualCost = newDistribution.Sum(kv =>
            kv.Value * GetAnnualCost(kv.Key, pricing));

        // This can be negative when upgrades cost more than downgrades and revokes save.
        var annualSavings = annualCost - scenarioAnnualCost;

        // The average covers only the changed users and is truncated by the int cast. Scores of 25
        // and 40 average 32.5 and give 32, and with no changes the result is 0.
        var avgRisk = changes.Count > 0
            ? (int)changes.Average(c => c.RiskScore)
            : 0;

        // The thresholds in these texts are literals and must be kept in line with the caps passed
        // in Build.
        var (name, description) = type switch
        {
            ScenarioType.Aggressive => ("⚡ Aggressive — Maximum Savings",
                $"Apply ALL {changes.Count} recommendations regardless of risk. " +
                $"Maximum savings but requires careful validation of high-risk changes."),
            ScenarioType.Balanced => ("⚖️ Balanced — Optimal Risk/Savings",
                $"Apply {changes.Count} recommendations where Risk Score ≤ 60. " +
                $"Best balance of savings and compliance safety."),
            ScenarioType.Conservative => ("🛡️ Conservative — Minimum Risk",
                $"Apply only {changes.Count} low-risk recommendations (Risk Score ≤ 30). " +
                $"Safest approach — all changes have high confidence."),
            _ => ("Current", "No changes")
        };

        // Exposure sums the current-license cost of changes whose bucket orders at or above High.
        // OverallRisk bands the average as 0–30 Safe, 31–60 Medium, 61–80 High and above that
        // Critical. Changes are listed by savings, highest first.
        return new LicenseScenario
        {
            Name = name,
            Description = description,
            Type = type,
            UserDistribution = newDistribution,
            AnnualCost = scenarioAnnualCost,
            AnnualSavings = annualSavings,
            ComplianceRiskExposure = changes
                .Where(c => c.RiskBucket >= RiskBucket.High)
                .Sum(c => GetAnnualCost(c.FromType, pricing)),
            AvgRiskScore = avgRisk,
            OverallRisk = avgRisk <= 30 ? RiskBucket.Safe  :
                          avgRisk <= 60 ? RiskBucket.Medium :
                          avgRisk <= 80 ? RiskBucket.High   : RiskBucket.Critical,
            ChangesRequired = changes.Count,
            Changes = changes.OrderByDescending(c => c.Savings).ToList()
        };
    }

    private static decimal GetAnnualCost(SapLicenseType type, List<LicensePricing> pricing)
    {
        // The first pricing entry for a type wins, and any later duplicates are ignored. A type
        // missing from both pricing and defaults costs 0.
        var price = pricing.FirstOrDefault(p => p.LicenseType == type);
        return price?.AnnualSupportCost
               ?? SapDefaults.DefaultAnnualSupport.GetValueOrDefault(type, 0);
    }
}
