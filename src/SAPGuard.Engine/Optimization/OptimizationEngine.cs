/*
 * Builds a license compliance analysis from extracted users, role T-codes and pricing.
 * AnalyzeAsync first loads the classification data. It then gives each user a recommended license
 * type, based on the T-codes from their active roles plus their logged usage. Next it runs every
 * optimization rule through RunRule and keeps one highest-savings recommendation per user. From
 * those it derives costs, counts, a score and a risk level. The recommended type is written back
 * onto each SapUser and later read by the unassigned-user and role-based rules, so RunRule called
 * on its own sees whatever value the users already carry.
 */
using SAPGuard.Core.Constants;
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Engine.Optimization;

/// <summary>
/// License Optimization Engine (LCO) — the core analysis pipeline.
/// </summary>
public class OptimizationEngine : IOptimizationEngine
{
    /// <summary>
    /// Used both for the role-plus-usage pass in AnalyzeAsync and for the usage-only check in the
    /// transaction-based rule.
    /// </summary>
    private readonly IClassificationEngine _classificationEngine;

    public OptimizationEngine(IClassificationEngine classificationEngine)
    {
        _classificationEngine = classificationEngine;
    }

    /// <summary>
    /// Mutates the input users: RecommendedLicenseType is overwritten wherever classification
    /// yields a known type, and the rules that run afterwards read that value.
    /// </summary>
    public async Task<ComplianceAnalysis> AnalyzeAsync(AnalysisInput input)
    {
        // Must complete before any DetermineUserLicenseType call, including the one inside the
        // transaction-based rule that runs later in this method.
        await _classificationEngine.LoadClassificationDbAsync();

        // Build role membership: RoleName → Set of T-Codes
        var rolesByName = input.RoleTCodes
            .GroupBy(rt => rt.RoleName)
            .ToDictionary(
                g => g.Key,
                g => g.Select(x => x.TCode).Distinct().ToList(),
                StringComparer.OrdinalIgnoreCase);

        // Compute actual T-Codes used per user (from roles + logged usage)
        foreach (var user in input.Users)
        {
            // Case-insensitive, so "va01" from a role and "VA01" from usage logs count as one
            // T-code.
            var tcodeSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Inactive role assignments are skipped, and role names with no rows in RoleTCodes
            // contribute nothing.
            foreach (var ur in user.Roles.Where(r => r.IsActive))
            {
                if (rolesByName.TryGetValue(ur.RoleName, out var roleTcodes))
                    foreach (var tc in roleTcodes) tcodeSet.Add(tc);
            }

            // Logged T-codes are added even when no current role grants them.
            foreach (var usage in user.TCodeUsages)
                tcodeSet.Add(usage.TCode);

            // When the result is Unknown the user's existing RecommendedLicenseType is left as it
            // was, not reset.
            var optimalType = _classificationEngine.DetermineUserLicenseType(tcodeSet);
            if (optimalType != SapLicenseType.Unknown)
                user.RecommendedLicenseType = optimalType;
        }

        // Apply all rules
        var allRecs = new List<UserRecommendation>();
        // Summaries are built from each rule's raw output before deduplication, so a user hit by
        // three rules is counted in three summaries.
        var ruleSummaries = new Dictionary<OptimizationRule, RuleSummary>();

        // Every enum value gets a summary entry, including rules that return an empty list, whose
        // counts and sums come out zero.
        foreach (var rule in Enum.GetValues<OptimizationRule>())
        {
            var ruleRecs = RunRule(rule, input.Users, input.Pricing);
            // Order of allRecs follows enum order, which decides ties below: OrderByDescending is
            // stable, so among equal savings the recommendation from the earlier rule is kept.
            allRecs.AddRange(ruleRecs);
            ruleSummaries[rule] = new RuleSummary
            {
                Rule = rule,
                AffectedUsers = ruleRecs.Count,
                PotentialSavings = ruleRecs.Sum(r => r.AnnualSavings),
                ComplianceRisk = ruleRecs.Sum(r => r.ComplianceRisk)
            };
        }

        // Keep best recommendation per user (highest savings)
        var bestRecs = allRecs
            .GroupBy(r => r.UserName, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(r => r.AnnualSavings).First())
            .ToList();

        // Only Dialog users are priced, so revocations for non-dialog users never change either
        // cost figure.
        var currentCost = CalculateAnnualCost(
            input.Users, input.Pricing, u => u.CurrentLicenseType);
        var optimizedCost = CalculateOptimizedCost(
            input.Users, bestRecs, input.Pricing);
        // Only Upgrade recommendations contribute to the risk exposure total.
        var compliance = bestRecs
            .Where(r => r.Action == RecommendationAction.Upgrade)
            .Sum(r => r.ComplianceRisk);

        // OptimallyLicensedUsers subtracts users with any non-NoChange recommendation; for example
        // 50 users with 12 such recommendations gives 38.
        return new ComplianceAnalysis
        {
            LicensingModel = input.Settings.LicensingModel,
            TotalUsers = input.Users.Count,
            InactiveUsers = input.Users.Count(u => u.IsInactive),
            LockedUsers = input.Users.Count(u => u.IsLocked),
            UnclassifiedUsers = input.Users.Count(u => !u.HasLicenseAssignment),
            OverLicensedUsers = bestRecs.Count(r => r.Action is RecommendationAction.Downgrade or RecommendationAction.Revoke),
            UnderLicensedUsers = bestRecs.Count(r => r.Action == RecommendationAction.Upgrade),
            OptimallyLicensedUsers = input.Users.Count - bestRecs.Count(r => r.Action != RecommendationAction.NoChange),
            CurrentAnnualCost = currentCost,
            OptimizedAnnualCost = optimizedCost,
            ComplianceRiskExposure = compliance,
            ComplianceScore = CalculateComplianceScore(input.Users, bestRecs),
            OverallRiskLevel = DetermineOverallRisk(compliance, input.Users.Count),
            Recommendations = bestRecs,
            RuleSummaries = ruleSummaries
        };
    }

    /// <summary>
    /// Public dispatch from a rule to its method; UnusedEngines and any unmatched enum value
    /// produce an empty list.
    /// </summary>
    public List<UserRecommendation> RunRule(
        OptimizationRule rule,
        List<SapUser> users,
        List<LicensePricing> pricing)
    {
        // Inactive, locked and non-dialog rules revoke and save the full support of the current
        // type. Role and transaction rules downgrade only when the target ranks strictly lower
        // than the current type. A user can match several rules.
        return rule switch
        {
            OptimizationRule.InactiveUsers => Rule1_InactiveUsers(users, pricing),
            OptimizationRule.UsersWithoutAssignment => Rule2_UnassignedUsers(users, pricing),
            OptimizationRule.LockedLicensedUsers => Rule3_LockedUsers(users, pricing),
            OptimizationRule.LicensedNonDialogUsers => Rule4_NonDialogUsers(users, pricing),
            OptimizationRule.RoleBasedOptimization => Rule5_RoleBased(users, pricing),
            OptimizationRule.TransactionBasedOptimization => Rule6_TransactionBased(users, pricing),
            OptimizationRule.UnusedEngines => [],
            _ => []
        };
    }

    // ───────────────────────────────────────────────────────────
    // RULE 1: Inactive Dialog Users > N days with license → revoke
    // ───────────────────────────────────────────────────────────
    private List<UserRecommendation> Rule1_InactiveUsers(
        List<SapUser> users, List<LicensePricing> pricing) =>
        users
            .Where(u => u.IsInactive && u.UserType == SapUserType.Dialog)
            .Select(u => new UserRecommendation
            {
                UserName = u.UserName,
                Rule = OptimizationRule.InactiveUsers,
                Action = RecommendationAction.Revoke,
                FromType = u.CurrentLicenseType,
                ToType = SapLicenseType.Unknown,
                AnnualSavings = GetAnnualSupport(u.CurrentLicenseType, pricing),
                Justification =
                    $"No logon since {u.LastLogonDate?.ToString("yyyy-MM-dd")} ({(DateTime.Now - u.LastLogonDate!.Value).Days} days)",
                RiskLevel = RiskLevel.Low
            })
            .ToList();

    // ───────────────────────────────────────────────────────────
    // RULE 2: Unassigned Users (no license)
    // Counted as Professional in audit; default target Employee
    // ───────────────────────────────────────────────────────────
    private List<UserRecommendation> Rule2_UnassignedUsers(
        List<SapUser> users, List<LicensePricing> pricing) =>
        users
            .Where(u => !u.HasLicenseAssignment && u.UserType == SapUserType.Dialog)
            .Select(u =>
            {
                // Prefers the type computed in AnalyzeAsync and falls back to Employee; the later
                // AnnualSavings > 0 filter drops users whose target costs at least as much as
                // Professional.
                var defaultTo = u.RecommendedLicenseType != SapLicenseType.Unknown
                    ? u.RecommendedLicenseType
                    : SapLicenseType.Employee;
                // FromType is always Professional, whatever CurrentLicenseType holds. With
                // Professional priced 3000 and Employee 800, savings would be 2200.
                return new UserRecommendation
                {
                    UserName = u.UserName,
                    Rule = OptimizationRule.UsersWithoutAssignment,
                    Action = RecommendationAction.Reclassify,
                    FromType = SapLicenseType.Professional,
                    ToType = defaultTo,
                    AnnualSavings =
                        GetAnnualSupport(SapLicenseType.Professional, pricing) -
                        GetAnnualSupport(defaultTo, pricing),
                    Justification =
                        "No license type assignment — defaults to Professional in SAP audit",
                    RiskLevel = RiskLevel.High
                };
            })
            .Where(r => r.AnnualSavings > 0)
            .ToList();

    // ───────────────────────────────────────────────────────────
    // RULE 3: Locked Users still consuming licenses
    // ───────────────────────────────────────────────────────────
    private List<UserRecommendation> Rule3_LockedUsers(
        List<SapUser> users, List<LicensePricing> pricing) =>
        users
            .Where(u => u.IsLocked && u.HasLicenseAssignment)
            .Select(u => new UserRecommendation
            {
                UserName = u.UserName,
                Rule = OptimizationRule.LockedLicensedUsers,
                Action = RecommendationAction.Revoke,
                FromType = u.CurrentLicenseType,
                ToType = SapLicenseType.Unknown,
                AnnualSavings = GetAnnualSupport(u.CurrentLicenseType, pricing),
                Justification =
                    $"Account locked (UFLAG={u.LockStatus}) but still consuming {u.CurrentLicenseType} license",
                RiskLevel = RiskLevel.Low
            })
            .ToList();

    // ───────────────────────────────────────────────────────────
    // RULE 4: Non-Dialog (System/Service) Users with named license
    // ───────────────────────────────────────────────────────────
    private List<UserRecommendation> Rule4_NonDialogUsers(
        List<SapUser> users, List<LicensePricing> pricing) =>
        users
            .Where(u => u.IsNonDialog && u.HasLicenseAssignment)
            .Select(u => new UserRecommendation
            {
                UserName = u.UserName,
                Rule = OptimizationRule.LicensedNonDialogUsers,
                Action = RecommendationAction.Revoke,
                FromType = u.CurrentLicenseType,
                ToType = SapLicenseType.Unknown,
                AnnualSavings = GetAnnualSupport(u.CurrentLicenseType, pricing),
                Justification =
                    $"System/Communication/Reference user (USTYP={u.UserType}) should not have Named User license",
                RiskLevel = RiskLevel.Low
            })
            .ToList();

    // ───────────────────────────────────────────────────────────
    // RULE 5: Profile/Role Analysis vs Assigned License
    // Compare role T-Code requirements against assigned type
    // ───────────────────────────────────────────────────────────
    private List<UserRecommendation> Rule5_RoleBased(
        List<SapUser> users, List<LicensePricing> pricing) =>
        users
            .Where(u => u.UserType == SapUserType.Dialog &&
                        u.HasLicenseAssignment &&
                        u.RecommendedLicenseType != SapLicenseType.Unknown &&
                        GetTypeRank(u.RecommendedLicenseType) < GetTypeRank(u.CurrentLicenseType) &&
                        !u.IsInactive && !u.IsLocked)
            .Select(u => new UserRecommendation
            {
                UserName = u.UserName,
                Rule = OptimizationRule.RoleBasedOptimization,
                Action = RecommendationAction.Downgrade,
                FromType = u.CurrentLicenseType,
                ToType = u.RecommendedLicenseType,
                AnnualSavings =
                    GetAnnualSupport(u.CurrentLicenseType, pricing) -
                    GetAnnualSupport(u.RecommendedLicenseType, pricing),
                Justification =
                    $"Role analysis shows {u.RecommendedLicenseType} sufficient (currently {u.CurrentLicenseType})",
                RiskLevel = RiskLevel.Medium
            })
            .Where(r => r.AnnualSavings > 0)
            .ToList();

    // ───────────────────────────────────────────────────────────
    // RULE 6: Transaction-Based Optimization
    // Compare actual T-Code usage vs assigned type
    // ───────────────────────────────────────────────────────────
    private List<UserRecommendation> Rule6_TransactionBased(
        List<SapUser> users, List<LicensePricing> pricing) =>
        users
            .Where(u => u.UserType == SapUserType.Dialog &&
                        u.HasLicenseAssignment &&
                        u.TCodeUsages.Count > 0 &&
                        !u.IsInactive && !u.IsLocked)
            .Select(u =>
            {
                // Classifies from logged usage alone, without role T-codes, so this can suggest a
                // lower type than the role-based rule when roles grant more than is actually used.
                var usageOptimal = _classificationEngine.DetermineUserLicenseType(
                    u.TCodeUsages.Select(t => t.TCode));
                // Rejects unknown results and any type ranked equal to or higher than the current
                // one; the null placeholder is removed by the filter after Select.
                if (usageOptimal == SapLicenseType.Unknown ||
                    GetTypeRank(usageOptimal) >= GetTypeRank(u.CurrentLicenseType))
                    return null!;
                // Savings can still be zero or negative when pricing does not follow rank order;
                // such entries are dropped by the filter that follows.
                return new UserRecommendation
                {
                    UserName = u.UserName,
                    Rule = OptimizationRule.TransactionBasedOptimization,
                    Action = RecommendationAction.Downgrade,
                    FromType = u.CurrentLicenseType,
                    ToType = usageOptimal,
                    AnnualSavings =
                        GetAnnualSupport(u.CurrentLicenseType, pricing) -
                        GetAnnualSupport(usageOptimal, pricing),
                    Justification =
                        $"Actual T-Code usage shows {usageOptimal} sufficient (currently {u.CurrentLicenseType})",
                    RiskLevel = RiskLevel.Medium
                };
            })
            .Where(r => r != null && r.AnnualSavings > 0)
            .ToList();

    // ───────────────────────────────────────────────────────────
    // Shared helpers
    // ───────────────────────────────────────────────────────────
    private static decimal GetAnnualSupport(SapLicenseType type, List<LicensePricing> pricing)
    {
        // With several pricing rows for one type, the first in list order wins.
        var p = pricing.FirstOrDefault(p => p.LicenseType == type);
        // Falls back to SapDefaults when no pricing row exists or its cost is null, and yields 0m
        // when the type is missing from the defaults too.
        return p?.AnnualSupportCost
               ?? SapDefaults.DefaultAnnualSupport.GetValueOrDefault(type);
    }

    /// <summary>
    /// Types absent from LicenseHierarchy rank 0, so they compare as the lowest rank in the
    /// downgrade checks.
    /// </summary>
    private static int GetTypeRank(SapLicenseType type) =>
        SapDefaults.LicenseHierarchy.GetValueOrDefault(type, 0);

    /// <summary>
    /// typeSelector picks which license type to price per user; AnalyzeAsync passes the current
    /// type.
    /// </summary>
    private static decimal CalculateAnnualCost(
        List<SapUser> users,
        List<LicensePricing> pricing,
        Func<SapUser, SapLicenseType> typeSelector) =>
        users
            .Where(u => u.UserType == SapUserType.Dialog)
            .Sum(u => GetAnnualSupport(typeSelector(u), pricing));

    /// <summary>
    /// Users without a recommendation keep their current type's cost. Revokes cost nothing, and
    /// other actions are priced at ToType.
    /// </summary>
    private static decimal CalculateOptimizedCost(
        List<SapUser> users,
        List<UserRecommendation> recommendations,
        List<LicensePricing> pricing)
    {
        // ToDictionary throws on duplicate keys; bestRecs is grouped by user name with the same
        // case-insensitive comparer, so each name appears once.
        var recByUser = recommendations
            .ToDictionary(r => r.UserName, StringComparer.OrdinalIgnoreCase);

        return users
            .Where(u => u.UserType == SapUserType.Dialog)
            .Sum(u => recByUser.TryGetValue(u.UserName, out var rec)
                ? (rec.Action == RecommendationAction.Revoke
                    ? 0m
                    : GetAnnualSupport(rec.ToType, pricing))
                : GetAnnualSupport(u.CurrentLicenseType, pricing));
    }

    /// <summary>
    /// Gives the share of users without an actionable recommendation, as a percentage.
    /// </summary>
    private static int CalculateComplianceScore(
        List<SapUser> users, List<UserRecommendation> recs)
    {
        // An empty user list scores 100, which also avoids dividing by zero.
        if (users.Count == 0) return 100;
        var issues = recs.Count(r => r.Action != RecommendationAction.NoChange);
        // For example 40 users with 6 actionable recommendations gives 1 - 0.15 = 0.85.
        double score = 1.0 - ((double)issues / users.Count);
        // Clamped to 0..100, and the cast truncates, so 84.9 becomes 84.
        return (int)Math.Max(0, Math.Min(100, score * 100));
    }

    /// <summary>
    /// Classifies the average compliance risk per user against fixed thresholds.
    /// </summary>
    private static RiskLevel DetermineOverallRisk(decimal complianceRisk, int totalUsers)
    {
        // No users means no ratio to compute, so risk is Low.
        if (totalUsers == 0) return RiskLevel.Low;
        // For example a risk of 30000 across 100 users gives 300, which falls in High.
        decimal ratio = complianceRisk / totalUsers;
        // The comparisons are strict, so a ratio of exactly 500 is High and exactly 50 is Low.
        return ratio switch
        {
            > 500m => RiskLevel.Critical,
            > 200m => RiskLevel.High,
            > 50m => RiskLevel.Medium,
            _ => RiskLevel.Low
        };
    }
}
