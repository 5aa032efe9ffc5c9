using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Constants;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Engine.Risk;

public class RiskEngine : IRiskEngine
{
    // T-Codes that indicate Professional license usage (CREATE actions)
    private static readonly HashSet<string> CriticalCreatePrefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        // FI
        "FB01", "FB50", "F-22", "F-43",
        // MM
        "ME21N", "ME51N", "MIGO",
        // SD
        "VA01", "VL01N", "VF01",
        // CO
        "CO01",
        // PP
        "MD04",
        // PA (HR)
        "PA30",
        // BC/Security
        "SU01", "PFCG",
        // Development
        "SE38", "SE80", "SE37", "SE11"
    };

    // Role sensitivity by SAP module
    private static readonly Dictionary<string, int> ModuleSensitivity = new(StringComparer.OrdinalIgnoreCase)
    {
        ["FI"] = 90, ["CO"] = 80, ["MM"] = 75, ["SD"] = 75, ["HR"] = 85,
        ["BC"] = 95, ["ABAP"] = 95, ["GRC"] = 95,
        ["PP"] = 60, ["PM"] = 50, ["QM"] = 50, ["WM"] = 55, ["PS"] = 55,
        ["CS"] = 40, ["ESS"] = 10
    };

    private const double W_COMPLIANCE = 0.30;
    private const double W_AUDIT = 0.30;
    private const double W_FINANCIAL = 0.25;
    private const double W_BEHAVIORAL = 0.15;

    public List<UserRiskAssessment> AssessAll(
        List<SapUser> users,
        List<LicensePricing> pricing,
        List<UserRecommendation> recommendations)
    {
        // Keeps one recommendation per user, the one with the highest AnnualSavings, matching
        // names while ignoring case.
        var recByUser = recommendations
            .GroupBy(r => r.UserName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(r => r.AnnualSavings).First(), StringComparer.OrdinalIgnoreCase);

        // Only Dialog users are assessed, and the result is ordered highest risk first.
        return users
            .Where(u => u.UserType == SapUserType.Dialog)
            .Select(u =>
            {
                // A user without a recommendation gets rec = null, and every scorer accepts that.
                recByUser.TryGetValue(u.UserName, out var rec);
                return Assess(u, pricing, rec);
            })
            .OrderByDescending(a => a.RiskScore)
            .ToList();
    }

    public UserRiskAssessment Assess(
        SapUser user,
        List<LicensePricing> pricing,
        UserRecommendation? recommendation)
    {
        var features = ExtractFeatures(user);

        var compliance = ScoreCompliance(user, features, recommendation);
        var auditExposure = ScoreAuditExposure(user, features);
        var financial = ScoreFinancial(user, pricing, recommendation);
        var behavioral = ScoreBehavioral(user, features);

        // Weights sum to 1.0, so four 0–100 components keep the total within 0–100, and the cast
        // truncates. Example: components 40, 60, 20 and 0 give 12 + 18 + 5 + 0 = 35.
        int riskScore = (int)(
            W_COMPLIANCE * compliance +
            W_AUDIT * auditExposure +
            W_FINANCIAL * financial +
            W_BEHAVIORAL * behavioral);
        riskScore = Math.Clamp(riskScore, 0, 100);

        var confidence = CalculateConfidence(user, features);
        var (explanation, impact, saferOption, factors, snRefs) =
            BuildExplanation(user, features, recommendation, compliance, auditExposure, financial, behavioral);

        var recommended = recommendation?.Action ?? RecommendationAction.NoChange;
        var safer = DetermineSaferAction(recommended, riskScore);

        var financialExposure = CalculateExposure(user, pricing);
        var potentialSavings = recommendation?.AnnualSavings ?? 0m;

        return new UserRiskAssessment
        {
            UserName = user.UserName,
            FullName = user.FullName,
            CurrentLicenseType = user.CurrentLicenseType,
            RecommendedLicenseType = user.RecommendedLicenseType,
            ComplianceRisk = compliance,
            AuditExposureRisk = auditExposure,
            FinancialRisk = financial,
            BehavioralRisk = behavioral,
            RiskScore = riskScore,
            ConfidencePercent = confidence,
            RecommendedAction = recommended,
            SaferAction = safer,
            Explanation = explanation,
            Impact = impact,
            SaferOption = saferOption,
            RiskFactors = factors,
            SapNoteReferences = snRefs,
            FinancialExposure = financialExposure,
            PotentialSavings = potentialSavings,
            Features = features
        };
    }

    private static UserFeatureScores ExtractFeatures(SapUser user)
    {
        var f = new UserFeatureScores();

        // Login frequency: real CSVs only expose lastLogonDateFormatted — no frequency data. We infer
        // activity level from days since last login as the best available proxy.
        if (user.LastLogonDate.HasValue)
        {
            // Uses local time. A logon in the future gives negative days and lands in the top
            // band. Example: 45 days gives 40, making IdleTimeScore 60.
            var daysSinceLogin = (DateTime.Now - user.LastLogonDate.Value).TotalDays;
            f.LoginFrequencyScore = daysSinceLogin < 7 ? 90
                : daysSinceLogin < 30 ? 70
                : daysSinceLogin < 90 ? 40
                : daysSinceLogin < 180 ? 15 : 5;
        }
        else
        {
            // No logon date scores as fully idle, so IdleTimeScore becomes 100.
            f.LoginFrequencyScore = 0;
        }

        // T-Code diversity
        int distinctTCodes = user.TCodeUsages
            .Select(t => t.TCode).Distinct().Count();
        // Distinct compares strings case-sensitively, so "fb01" and "FB01" count as two codes.
        f.TransactionDiversityScore = distinctTCodes switch
        {
            0 => 0,
            < 3 => 15,
            < 10 => 40,
            < 25 => 65,
            < 50 => 80,
            _ => 95
        };

        // Critical T-Code usage (Professional requires create transactions)
        int criticalCount = user.TCodeUsages.Count(t =>
            CriticalCreatePrefixes.Contains(t.TCode.ToUpperInvariant()));
        // This counts usage records, not distinct codes, so repeated records of one critical
        // T-Code raise the score.
        f.CriticalTCodeUsageScore = criticalCount switch
        {
            0 => 0,
            1 => 30,
            2 => 55,
            < 6 => 75,
            _ => 95
        };

        // Role sensitivity
        int maxSensitivity = 0;
        // Inactive roles are ignored. Module codes are matched as substrings anywhere in the role
        // name, and the highest match wins. A name containing both "PM" and "FI" scores 90.
        foreach (var role in user.Roles.Where(r => r.IsActive))
        {
            var roleUpper = role.RoleName.ToUpperInvariant();
            foreach (var (module, sensitivity) in ModuleSensitivity)
            {
                if (roleUpper.Contains(module, StringComparison.OrdinalIgnoreCase))
                    maxSensitivity = Math.Max(maxSensitivity, sensitivity);
            }
        }
        // Stays 0 when no active role matches a module.
        f.RoleSensitivityScore = maxSensitivity;

        // Idle time (inverse of login frequency)
        f.IdleTimeScore = 100 - f.LoginFrequencyScore;

        // License mismatch
        if (user.RecommendedLicenseType != SapLicenseType.Unknown && user.HasLicenseAssignment)
        {
            int currentRank = GetTypeRank(user.CurrentLicenseType);
            int recommendedRank = GetTypeRank(user.RecommendedLicenseType);
            // Ranks come from SapDefaults.LicenseHierarchy, and unlisted types rank 0. Direction
            // is ignored, so over- and under-licensing score alike. A gap of 4 or more gives 90.
            int gap = Math.Abs(currentRank - recommendedRank);
            f.LicenseMismatchScore = gap switch { 0 => 0, 1 => 25, 2 => 50, 3 => 70, _ => 90 };
        }

        // Anomaly: inactive user still holding high-sensitivity roles = potential abuse
        if (user.IsInactive && f.RoleSensitivityScore > 60)
            f.AnomalyScore = 70;
        else if (!user.HasLicenseAssignment && f.CriticalTCodeUsageScore > 30)
            f.AnomalyScore = 60;
        else
            f.AnomalyScore = 0;

        // The anomaly cases above are exclusive and checked in order, so an inactive user with
        // sensitive roles gets 70 even when unlicensed. The 60 case needs at least two critical
        // uses, which is a score above 30.
        return f;
    }

    // ─── Risk Score Components ────────────────────────────────────────────────

    /// <summary>
    /// Compliance Risk: Will this user violate SAP licensing rules if reviewed?
    /// High score = user has a license type they don't qualify for.
    /// </summary>
    private static int ScoreCompliance(SapUser user, UserFeatureScores f, UserRecommendation? rec)
    {
        // The additions can total 150, hence the clamp. LicenseMismatchScore / 3 is integer
        // division: 90 adds 30 and 25 adds 8. The rank test counts any type ranked below 5 in
        // LicenseHierarchy.
        int score = 0;

        // If no license assigned at all — immediate compliance gap
        if (!user.HasLicenseAssignment)
            score += 40;

        // Professional usage with Named User license
        if (f.CriticalTCodeUsageScore > 0 && GetTypeRank(user.CurrentLicenseType) < 5)
            score += 30;

        // Action required rule
        if (rec != null && rec.Action == RecommendationAction.Upgrade)
            score += 15;

        // Weigh mismatch
        score += f.LicenseMismatchScore / 3;

        // Non-dialog accounts with assigned license = system bypass
        if (user.IsNonDialog && user.HasLicenseAssignment)
            score += 35;

        return Math.Clamp(score, 0, 100);
    }

    /// <summary>
    /// Audit Exposure: How visible is this user's usage pattern to an SAP audit?
    /// Accounts with heavy critical usage and high logins are most visible.
    /// </summary>
    private static int ScoreAuditExposure(SapUser user, UserFeatureScores f)
    {
        // The raw total can reach 139 (30 + 25 + 31 + 23 + 30), since 95 / 3 = 31 and 95 / 4 = 23
        // after truncation, so the clamp matters.
        int score = 0;

        // High login frequency = visible in system measurement
        if (f.LoginFrequencyScore > 60)
            score += 30;

        // Multi-transaction usage is easier to audit
        if (f.TransactionDiversityScore > 50)
            score += 25;

        // Critical T-Code usage is auditable
        score += f.CriticalTCodeUsageScore / 3;

        // High-sensitivity role assignments visible in SU10/role analysis
        score += f.RoleSensitivityScore / 4;

        // No license assigned — detectable
        if (!user.HasLicenseAssignment)
            score += 30;

        return Math.Clamp(score, 0, 100);
    }

    /// <summary>
    /// Financial Risk: Dollar impact if this user's license is wrong.
    /// Based on annual licence cost difference between current and recommended.
    /// </summary>
    private static int ScoreFinancial(
        SapUser user,
        List<LicensePricing> pricing,
        UserRecommendation? rec)
    {
        // With no recommendation the score is a fixed 10, not 0.
        if (rec == null) return 10;

        // Prices come from the supplied list first, then from SapDefaults. A type found in neither
        // costs 0.
        decimal fromCost = GetAnnualCost(rec.FromType, pricing);
        decimal toCost = GetAnnualCost(rec.ToType, pricing);
        // The difference is divided by 7 and truncated. A difference of 350 gives 50, and any
        // difference of 700 or more reaches 100 after the clamp.
        decimal costDiff = Math.Abs(fromCost - toCost);

        // Map dollar difference to 0-100 scale
        int score = (int)(costDiff / 7m);

        // Under-licensing adds financial impact (audit true-up risk)
        if (rec.Action == RecommendationAction.Upgrade)
            score = Math.Min(100, score + 20);

        return Math.Clamp(score, 0, 100);
    }

    /// <summary>
    /// Behavioral Risk: Anomalous or suspicious usage patterns.
    /// </summary>
    private static int ScoreBehavioral(SapUser user, UserFeatureScores f)
    {
        // The raw total can reach 115 before the clamp.
        int score = 0;

        // Anomaly from ML features
        score += f.AnomalyScore / 2;

        // Dormant but licensed — account compromise risk
        if (user.IsInactive && !user.IsLocked)
            score += 25;

        // Sensitive roles with no transaction activity = anomalous
        if (f.TransactionDiversityScore == 0 && f.RoleSensitivityScore > 50)
            score += 30;

        // Very low login but notable critical T-Code usage = anomaly
        if (f.LoginFrequencyScore < 20 && f.CriticalTCodeUsageScore > 30)
            score += 25;

        return Math.Clamp(score, 0, 100);
    }

    // ─── Supporting Methods ───────────────────────────────────────────────────

    private static int CalculateConfidence(SapUser user, UserFeatureScores f)
    {
        // Starts at 50, and all bonuses together give 95. Roles.Count includes inactive roles,
        // unlike the sensitivity score. Example: diversity 40, login 70, a license and one role
        // give 50 + 8 + 10 + 10 + 10 = 88.
        int confidence = 50;

        // More data = higher confidence (T-Code count is the primary feature)
        if (f.TransactionDiversityScore > 50) confidence += 15;
        else if (f.TransactionDiversityScore > 20) confidence += 8;

        if (f.LoginFrequencyScore > 60) confidence += 10;
        if (user.HasLicenseAssignment) confidence += 10;
        if (user.Roles.Count > 0) confidence += 10;

        if (f.TransactionDiversityScore == 0) confidence -= 15;
        if (user.Roles.Count == 0) confidence -= 10;

        return Math.Clamp(confidence, 15, 95);
    }

    private static (string Explanation, string Impact, string SaferOption,
        List<string> Factors, List<string> SnRefs) BuildExplanation(
        SapUser user, UserFeatureScores f, UserRecommendation? rec,
        int compRisk, int auditRisk, int finRisk, int behRisk)
    {
        // Factors are added in a fixed order and only the first three form the explanation, so
        // reordering these blocks changes the text shown.
        var factors = new List<string>();
        var snRefs = new List<string>();

        // --- Explanation: why this user is risky ---
        if (!user.HasLicenseAssignment)
        {
            factors.Add("No license type assigned — defaults to Professional ($3,213) in SAP audit");
            snRefs.Add("SAP Note 1539498 — License Classification");
        }

        if (user.IsInactive)
        {
            // A missing logon date is reported as 999 days.
            var days = user.LastLogonDate == null ? 999 : (int)(DateTime.Now - user.LastLogonDate.Value).TotalDays;
            factors.Add($"Inactive for {days} days — license cost with zero usage");
        }

        if (user.IsLocked)
            factors.Add($"Account locked (UFLAG={user.LockStatus}) but still consuming license");

        if (f.CriticalTCodeUsageScore > 50)
            factors.Add("Executes critical create/change T-Codes requiring Professional license");

        if (f.CriticalTCodeUsageScore == 0 && user.CurrentLicenseType == SapLicenseType.Professional)
            factors.Add("Professional license but no create/change T-Code activity detected");

        if (f.RoleSensitivityScore > 70)
            factors.Add($"Assigned high-sensitivity roles (FI/BC/Security) — score {f.RoleSensitivityScore}");

        if (f.AnomalyScore > 30)
        {
            factors.Add("Behavioral anomaly detected — usage pattern inconsistent with profile");
            snRefs.Add("SAP Note 2manufacturer — System Measurement Program");
        }

        if (user.IsNonDialog && user.HasLicenseAssignment)
        {
            factors.Add($"System/Communication user (USTYP={user.UserType}) should not have Named User license");
            snRefs.Add("SAP Note 1702113 — Named User Types");
        }

        if (rec != null && rec.Action == RecommendationAction.Downgrade && f.CriticalTCodeUsageScore > 0)
            factors.Add("Downgrade recommended but some critical T-Codes detected — verify before applying");

        // Any factor replaces the recommendation's Justification. The justification appears only
        // when no factor applies.
        string explanation = rec?.Justification ?? "No optimization recommendation";
        if (factors.Count > 0)
            explanation = string.Join(". ", factors.Take(3)) + ".";

        // --- Impact: what changes if we act ---
        string impact = rec switch
        {
            { Action: RecommendationAction.Revoke } =>
                $"Revoking {rec.FromType} license saves ${rec.AnnualSavings:N0}/year with minimal audit risk",
            { Action: RecommendationAction.Downgrade } =>
                $"Downgrading {rec.FromType} → {rec.ToType} saves ${rec.AnnualSavings:N0}/year",
            { Action: RecommendationAction.Upgrade } =>
                $"Under-licensed: compliance risk of ${rec.ComplianceRisk:N0} if audited",
            _ => "License appears correctly allocated"
        };

        // Arm order matters. The guarded Downgrade and locked Revoke arms must come before the
        // plain ones or they never match. A null recommendation falls through to the default arm.
        string saferOption = rec?.Action switch
        {
            RecommendationAction.Downgrade when f.CriticalTCodeUsageScore > 0 =>
                "Monitor for 30 days before downgrading to confirm usage pattern",
            RecommendationAction.Revoke when user.IsLocked =>
                "Account locked — revocation is low risk",
            RecommendationAction.Revoke =>
                "Lock account first (SU01), wait 30 days, then revoke license if no activity",
            RecommendationAction.Downgrade =>
                "Apply downgrade — low risk based on usage analysis",
            _ => "Maintain current license assignment"
        };

        // The two general notes are added only when no condition above added a reference.
        if (snRefs.Count == 0)
        {
            snRefs.Add("SAP Note 1539498 — License Type Classification");
            snRefs.Add("SAP Note 2971579 — System Measurement FAQ");
        }

        return (explanation, impact, saferOption, factors, snRefs);
    }

    /// <summary>
    /// Scores up to 60 return the recommendation unchanged. Above 60, only Downgrade and Revoke
    /// become FlagForReview, and Upgrade passes through.
    /// </summary>
    private static RecommendationAction DetermineSaferAction(RecommendationAction recommended, int riskScore)
    {
        return riskScore switch
        {
            <= 30 => recommended,  // Low risk: safe to execute
            <= 60 => recommended,  // Medium: execute with monitoring
            _ => recommended switch // High risk: send the action to manual review
            {
                RecommendationAction.Downgrade => RecommendationAction.FlagForReview,
                RecommendationAction.Revoke => RecommendationAction.FlagForReview,
                _ => recommended
            }
        };
    }

    /// <summary>
    /// Unlicensed users are priced as Professional. Otherwise exposure is the price gap, but only
    /// when the recommended type ranks higher. Over-licensed users give 0, and a negative gap is
    /// floored at 0.
    /// </summary>
    private static decimal CalculateExposure(SapUser user, List<LicensePricing> pricing)
    {
        // Exposure = potential audit cost if user is incorrectly licensed
        // Under-licensed users create a compliance gap (cost to remediate later)
        if (!user.HasLicenseAssignment)
            return GetAnnualCost(SapLicenseType.Professional, pricing); // assumes worst case

        if (user.RecommendedLicenseType != SapLicenseType.Unknown)
        {
            int currentRank = GetTypeRank(user.CurrentLicenseType);
            int recommendedRank = GetTypeRank(user.RecommendedLicenseType);
            if (recommendedRank > currentRank)
            {
                decimal gap = GetAnnualCost(user.RecommendedLicenseType, pricing)
                            - GetAnnualCost(user.CurrentLicenseType, pricing);
                return Math.Max(0, gap);
            }
        }

        return 0m;
    }

    private static decimal GetAnnualCost(SapLicenseType type, List<LicensePricing> pricing)
    {
        // When the pricing list has several rows for one type, the first one wins.
        var match = pricing.FirstOrDefault(p => p.LicenseType == type);
        return match?.AnnualSupportCost
            ?? SapDefaults.DefaultAnnualSupport.GetValueOrDefault(type, 0m);
    }

    private static int GetTypeRank(SapLicenseType type) =>
        SapDefaults.LicenseHierarchy.GetValueOrDefault(type, 0);
}
