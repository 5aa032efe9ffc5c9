/*
 * Unit tests that drive the analysis engines directly on small in-memory users, roles,
 * destinations and engines, and pin their exact outputs. Each test builds its own input with the
 * User helper, calls one engine or simulator once and checks the result, so no database, file or
 * shared state is involved. The expected figures also fix the licence prices these tests run
 * under: Professional counts 707 a year, Limited Professional 330 and Employee 28, so a move from
 * Professional to Employee saves 679.
 */
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;
using SAPGuard.Engine.Analysis;
using SAPGuard.Engine.Classification;
using SAPGuard.Engine.Optimization;
using SAPGuard.Engine.Risk;
using SAPGuard.Engine.Scenario;
using SAPGuard.Engine.Simulation;
using SAPGuard.Reports.Localization;

namespace SAPGuard.Tests;

public class EngineTests
{
    /// <summary>
    /// Builds a user who last logged on daysSinceLogon days before now, with one usage record of
    /// five executions for each code in usedTCodes. The defaults give an unlocked dialog user,
    /// active yesterday, with no usage. Callers pass codes with the name usedTCodes: so that they
    /// can skip the optional parameters before it.
    /// </summary>
    private static SapUser User(string name, SapLicenseType license, SapUserType type = SapUserType.Dialog,
        int daysSinceLogon = 1, UserLockStatus lockStatus = UserLockStatus.Unlocked, params string[] usedTCodes) => new()
    {
        UserName = name,
        UserType = type,
        CurrentLicenseType = license,
        LockStatus = lockStatus,
        LastLogonDate = DateTime.Now.AddDays(-daysSinceLogon),
        TCodeUsages = usedTCodes.Select(t => new UserTCodeUsage { UserName = name, TCode = t, ExecutionCount = 5 }).ToList()
    };

    [Fact]
    public async Task Classification_UsesExactMatchThenPatternThenSuffixAndSkipsCustomCodes()
    {
        var engine = new ClassificationEngine();
        // The classification database must be loaded before any ClassifyTCode call, and every
        // expectation below depends on its contents.
        await engine.LoadClassificationDbAsync();

        // Lower-case fb01 still hits the exact-match layer, so the lookup ignores case.
        Assert.Equal((SapLicenseType.Professional, ClassificationLayer.ExactMatch), (engine.ClassifyTCode("fb01"), engine.GetClassificationLayer("fb01")));
        // KS03 and KS01 come out at different levels, Limited Professional and Professional.
        Assert.Equal((SapLicenseType.LimitedProfessional, ClassificationLayer.PatternMatch), (engine.ClassifyTCode("KS03"), engine.GetClassificationLayer("KS03")));
        Assert.Equal(SapLicenseType.Professional, engine.ClassifyTCode("KS01"));
        // Codes starting with Z, and Y below, are customer codes: they stay Unknown and
        // Unclassified instead of reaching the later layers.
        Assert.Equal((SapLicenseType.Unknown, ClassificationLayer.Unclassified), (engine.ClassifyTCode("ZFI_REPORT"), engine.GetClassificationLayer("ZFI_REPORT")));
        Assert.Equal(SapLicenseType.Unknown, engine.ClassifyTCode("Y01"));
        // XD02 falls through to the activity layer and is rated Professional, while XD03N, with a
        // trailing N after 03, is still rated Limited Professional.
        Assert.Equal((SapLicenseType.Professional, ClassificationLayer.ActivityTypeMatch), (engine.ClassifyTCode("XD02"), engine.GetClassificationLayer("XD02")));
        Assert.Equal(SapLicenseType.LimitedProfessional, engine.ClassifyTCode("XD03N"));
        Assert.Equal((SapLicenseType.Unknown, ClassificationLayer.Unclassified), (engine.ClassifyTCode("NOTHING"), engine.GetClassificationLayer("NOTHING")));
        // SE38 makes the whole list Developer, and the custom ZTEST adds nothing.
        Assert.Equal(SapLicenseType.Developer, engine.DetermineUserLicenseType(["PA20", "FB03", "SE38", "ZTEST"]));
        // A list of only a custom code and an empty string classifies nothing and stays Unknown.
        Assert.Equal(SapLicenseType.Unknown, engine.DetermineUserLicenseType(["ZTEST", ""]));
    }

    [Fact]
    public async Task Optimization_FiresEachRuleKeepsBestRecommendationAndCosts()
    {
        // ROLE has no usage, one valid role and one that expired yesterday. The Employee target
        // expected below means the expired role's SE38 is not counted.
        var roleBased = User("ROLE", SapLicenseType.Professional);
        roleBased.Roles.Add(new UserRole { UserName = "ROLE", RoleName = "Z_HR_ESS", ValidTo = DateTime.Today.AddYears(1) });
        roleBased.Roles.Add(new UserRole { UserName = "ROLE", RoleName = "Z_EXPIRED", ValidTo = DateTime.Today.AddDays(-1) });
        // BOTH has usage (PA20) and a role, so both the role rule and the transaction rule see it.
        var both = User("BOTH", SapLicenseType.Professional, usedTCodes: "PA20");
        both.Roles.Add(new UserRole { UserName = "BOTH", RoleName = "Z_FI_DISPLAY" });
        // IDLE trips the inactivity rule at 200 days, NOLIC has no licence type, LOCKED is locked
        // by an admin, BATCH is a system user, and FINE uses only FB01, which matches its
        // Professional licence.
        var users = new List<SapUser>
        {
            User("IDLE", SapLicenseType.Professional, daysSinceLogon: 200),
            User("NOLIC", SapLicenseType.Unknown),
            User("LOCKED", SapLicenseType.LimitedProfessional, lockStatus: UserLockStatus.LockedByAdmin),
            User("BATCH", SapLicenseType.Professional, SapUserType.System),
            roleBased,
            both,
            User("FINE", SapLicenseType.Professional, usedTCodes: "FB01"),
        };
        // Role-to-code mapping from which the role rule reads each role's codes.
        var input = new AnalysisInput
        {
            Users = users,
            RoleTCodes =
            [
                new RoleTCode { RoleName = "Z_HR_ESS", TCode = "PA20" },
                new RoleTCode { RoleName = "Z_EXPIRED", TCode = "SE38" },
                new RoleTCode { RoleName = "Z_FI_DISPLAY", TCode = "FB03" },
            ],
        };

        var analysis = await new OptimizationEngine(new ClassificationEngine()).AnalyzeAsync(input);

        var best = analysis.Recommendations.ToDictionary(r => r.UserName);
        // Savings follow the prices. Revoking IDLE's Professional licence saves 707, moving NOLIC
        // to Employee saves 707 − 28 = 679, and LOCKED's 330 is its whole Limited Professional
        // cost.
        Assert.Equal((OptimizationRule.InactiveUsers, RecommendationAction.Revoke, 707m), (best["IDLE"].Rule, best["IDLE"].Action, best["IDLE"].AnnualSavings));
        Assert.Equal((OptimizationRule.UsersWithoutAssignment, SapLicenseType.Employee, 679m), (best["NOLIC"].Rule, best["NOLIC"].ToType, best["NOLIC"].AnnualSavings));
        Assert.Equal((OptimizationRule.LockedLicensedUsers, 330m), (best["LOCKED"].Rule, best["LOCKED"].AnnualSavings));
        Assert.Equal(OptimizationRule.LicensedNonDialogUsers, best["BATCH"].Rule);
        Assert.Equal((OptimizationRule.RoleBasedOptimization, SapLicenseType.Employee), (best["ROLE"].Rule, best["ROLE"].ToType));
        // BOTH: rule 5 offers Limited Professional (roles + usage), rule 6 Employee (usage only); the larger saving is kept.
        Assert.Equal(SapLicenseType.LimitedProfessional, both.RecommendedLicenseType);
        // ROLE and BOTH both count in the role rule's summary, even though BOTH's kept
        // recommendation comes from the transaction rule.
        Assert.Equal(2, analysis.RuleSummaries[OptimizationRule.RoleBasedOptimization].AffectedUsers);
        Assert.Equal((OptimizationRule.TransactionBasedOptimization, SapLicenseType.Employee, 679m), (best["BOTH"].Rule, best["BOTH"].ToType, best["BOTH"].AnnualSavings));
        // FINE's usage matches its licence, so no rule produces a recommendation for it.
        Assert.False(best.ContainsKey("FINE"));

        // Dialog users only (BATCH is not counted): revoked licences cost nothing, the rest cost their target type.
        Assert.Equal(4 * 707m + 330m, analysis.CurrentAnnualCost);
        // Current cost is 707 for each of IDLE, ROLE, BOTH and FINE plus 330 for LOCKED, and NOLIC
        // adds nothing. Optimized cost is 707 for FINE plus 28 for each of NOLIC, ROLE and BOTH.
        Assert.Equal(3 * 28m + 707m, analysis.OptimizedAnnualCost);
        // TotalUsers counts all seven users, BATCH included, although the cost totals leave BATCH
        // out.
        Assert.Equal((7, 1, 1, 1, 5), (analysis.TotalUsers, analysis.InactiveUsers, analysis.LockedUsers, analysis.UnclassifiedUsers, analysis.OverLicensedUsers));
        Assert.Equal(14, analysis.ComplianceScore);
    }

    [Fact]
    public void Risk_ScoresBucketsAndSendsRiskyDowngradesToReview()
    {
        // IDLE has been away 200 days. HEAVY uses ten codes, holds SAP_BC_ADMIN and is marked for
        // Employee.
        var idle = User("IDLE", SapLicenseType.Professional, daysSinceLogon: 200);
        var heavy = User("HEAVY", SapLicenseType.Professional, usedTCodes:
            ["FB01", "FB50", "F-22", "ME21N", "MIGO", "VA01", "FB03", "ME23N", "VA03", "MM03"]);
        heavy.RecommendedLicenseType = SapLicenseType.Employee;
        heavy.Roles.Add(new UserRole { UserName = "HEAVY", RoleName = "SAP_BC_ADMIN" });
        var recs = new List<UserRecommendation>
        {
            new() { UserName = "IDLE", Action = RecommendationAction.Revoke, FromType = SapLicenseType.Professional, AnnualSavings = 707m },
            new() { UserName = "HEAVY", Action = RecommendationAction.Downgrade, FromType = SapLicenseType.Professional, ToType = SapLicenseType.Employee, AnnualSavings = 679m },
        };

        // BATCH has no recommendation and gets no assessment. Results come back with the higher
        // risk score first: HEAVY at 63, then IDLE at 28.
        var all = new RiskEngine().AssessAll([idle, heavy, User("BATCH", SapLicenseType.Professional, SapUserType.System)], [], recs);

        Assert.Equal(["HEAVY", "IDLE"], all.Select(a => a.UserName));
        var (h, i) = (all[0], all[1]);
        // A downgrade to Employee for a heavy user with an admin role scores 63, bucket High, so
        // the safer action becomes a flag for review instead of the downgrade.
        Assert.Equal((30, 100, 97, 0, 63), (h.ComplianceRisk, h.AuditExposureRisk, h.FinancialRisk, h.BehavioralRisk, h.RiskScore));
        Assert.Equal((RiskBucket.High, RecommendationAction.Downgrade, RecommendationAction.FlagForReview), (h.RiskBucket, h.RecommendedAction, h.SaferAction));
        Assert.Contains("verify before applying", string.Join(" ", h.RiskFactors));
        // IDLE's revoke scores 28, bucket Safe, so the safer action stays the revoke and the full
        // 707 remains potential savings.
        Assert.Equal((0, 0, 100, 25, 28), (i.ComplianceRisk, i.AuditExposureRisk, i.FinancialRisk, i.BehavioralRisk, i.RiskScore));
        Assert.Equal((RiskBucket.Safe, RecommendationAction.Revoke, 707m), (i.RiskBucket, i.SaferAction, i.PotentialSavings));
    }

    [Fact]
    public void Scenarios_TakeEachChangeOnlyUpToTheirRiskCeiling()
    {
        // NOLIC has no assessment and so never appears among any scenario's changes.
        var users = new List<SapUser> { User("DOWN", SapLicenseType.Professional), User("GONE", SapLicenseType.Professional), User("NOLIC", SapLicenseType.Unknown) };
        var assessments = new List<UserRiskAssessment>
        {
            new() { UserName = "DOWN", RecommendedAction = RecommendationAction.Downgrade, RecommendedLicenseType = SapLicenseType.Employee, RiskScore = 50 },
            new() { UserName = "GONE", RecommendedAction = RecommendationAction.Revoke, RiskScore = 20 },
        };

        var sc = new ScenarioBuilder().Build(users, assessments, []);

        // The current state counts NOLIC's Unknown type as Professional: three Professional users,
        // costing 3 × 707.
        Assert.Equal(3, sc.CurrentState.UserDistribution[SapLicenseType.Professional]);
        Assert.Equal(3 * 707m, sc.CurrentState.AnnualCost);
        // Balanced takes DOWN at risk 50 and GONE at 20, while conservative takes only GONE. So
        // the conservative ceiling lies between 20 and 50, and the balanced one is at or above 50.
        Assert.Equal(["DOWN", "GONE"], sc.BalancedScenario.Changes.Select(c => c.UserName).Order());
        Assert.Equal(["GONE"], sc.ConservativeScenario.Changes.Select(c => c.UserName));
        Assert.Equal(679m, sc.BalancedScenario.Changes.Single(c => c.UserName == "DOWN").Savings);
        // Balanced average risk is (50 + 20) / 2 = 35, which is Medium. Its savings are GONE's
        // revoke of 707 plus DOWN's downgrade of 679.
        Assert.Equal((707m + 679m, 35, RiskBucket.Medium), (sc.BalancedScenario.AnnualSavings, sc.BalancedScenario.AvgRiskScore, sc.BalancedScenario.OverallRisk));
        Assert.Equal((707m, RiskBucket.Safe), (sc.ConservativeScenario.AnnualSavings, sc.ConservativeScenario.OverallRisk));
        // Aggressive also takes both changes.
        Assert.Equal(2, sc.AggressiveScenario.ChangesRequired);
    }

    [Fact]
    public void DigitalAccess_ClassifiesRfcTypeAndDescriptionAndNonDialogUsers()
    {
        // Every destination gets the same host, so only name, type and description vary.
        RfcDestination Dest(string name, string type, string desc) => new() { RfcDest = name, RfcType = type, Description = desc, TargetHost = "host" };
        // The type-3 destinations differ only in their descriptions. REST has type G and LOCAL has
        // type T.
        var destinations = new List<RfcDestination>
        {
            Dest("SFDC", "3", "Salesforce CRM sync"), Dest("EDI_GW", "3", "EDI partner gateway"),
            Dest("UIPATH", "3", "UiPath bot"), Dest("FLP", "3", "Fiori launchpad"), Dest("REST", "G", "REST API"),
            Dest("ERP", "3", "ERP backend"), Dest("LOCAL", "T", "local program"),
        };
        // RFC_USER is a communication user, BATCH a system user with 101 usage records, IDLE_SYS a
        // system user with none, SVC a service user and JDOE an ordinary dialog user.
        var users = new List<SapUser>
        {
            User("RFC_USER", SapLicenseType.Unknown, SapUserType.Communication, usedTCodes: "SM59"),
            User("BATCH", SapLicenseType.Unknown, SapUserType.System, usedTCodes: Enumerable.Repeat("SM37", 101).ToArray()),
            User("IDLE_SYS", SapLicenseType.Unknown, SapUserType.System),
            User("SVC", SapLicenseType.Unknown, SapUserType.Service),
            User("JDOE", SapLicenseType.Professional, usedTCodes: "FB01"),
        };

        // Entries are keyed by SourceSystem, which holds the destination or user name. A duplicate
        // name would make ToDictionary throw.
        var entries = new DigitalAccessAnalyzer().Analyze(destinations, users).ToDictionary(e => e.SourceSystem, e => (e.AccessType, e.RiskLevel));

        // For type 3, the description picks the type: Salesforce gives third-party integration,
        // EDI gives EDI/B2B, UiPath gives a bot and Fiori gives portal access, at the risks shown.
        Assert.Equal((IndirectAccessType.ThirdPartyIntegration, RiskLevel.High), entries["SFDC"]);
        Assert.Equal((IndirectAccessType.EDI_B2B, RiskLevel.Medium), entries["EDI_GW"]);
        Assert.Equal((IndirectAccessType.BotRPA, RiskLevel.High), entries["UIPATH"]);
        Assert.Equal((IndirectAccessType.PortalAccess, RiskLevel.Medium), entries["FLP"]);
        Assert.Equal((IndirectAccessType.WebService, RiskLevel.High), entries["REST"]);
        // The ERP backend, with no such word, is plain RFC/BAPI at Medium risk.
        Assert.Equal((IndirectAccessType.RFC_BAPI, RiskLevel.Medium), entries["ERP"]);
        Assert.Equal((IndirectAccessType.RFC_BAPI, RiskLevel.Medium), entries["RFC_USER"]);
        // BATCH's 101 usage records make it a bot entry, while IDLE_SYS, also a system user but
        // with no usage, gets no entry.
        Assert.Equal((IndirectAccessType.BotRPA, RiskLevel.High), entries["BATCH"]);
        Assert.Equal((IndirectAccessType.MultiplexingViaServiceUser, RiskLevel.High), entries["SVC"]);
        // Nine entries: six destinations (LOCAL is left out) and three users (IDLE_SYS and JDOE
        // are left out).
        Assert.Equal(9, entries.Count);
        // Analyze also writes its result onto each destination, and LOCAL's stays None and Safe.
        Assert.Equal((IndirectAccessType.None, RiskLevel.Safe), (destinations[^1].AccessType, destinations[^1].RiskLevel));
    }

    [Fact]
    public void Audit_RanksFindingsBySeverityThenExposure()
    {
        // Categories and texts are compared through the localization keys, so the expectations
        // hold in any language.
        var loc = new LocalizationService();
        var users = new List<SapUser>
        {
            User("NOLIC", SapLicenseType.Unknown), User("IDLE", SapLicenseType.Professional, daysSinceLogon: 120),
            User("LOCKED", SapLicenseType.Worker, lockStatus: UserLockStatus.LockedByBoth),
            User("BATCH", SapLicenseType.Professional, SapUserType.System), User("DOWN", SapLicenseType.Professional),
        };
        var assessments = new List<UserRiskAssessment>
        {
            new() { UserName = "DOWN", RecommendedAction = RecommendationAction.Downgrade, PotentialSavings = 377m, RiskScore = 40 },
            new() { UserName = "UP", RecommendedAction = RecommendationAction.Upgrade, FinancialExposure = 100m, RiskScore = 90 },
        };
        // Only the High entry counts as an indirect access point. The Safe one, which has no
        // source system, does not.
        var access = new List<DigitalAccessEntry> { new() { SourceSystem = "SFDC", RiskLevel = RiskLevel.High }, new() { RiskLevel = RiskLevel.Safe } };
        // E1 measures 12 against 10 licensed and is marked over-consumed and suspicious.
        var engines = new List<SapEngine> { new() { EngineId = "E1", IsSuspicious = true, LicensedQuantity = 10, MeasuredQuantity = 12, ComplianceStatus = EngineComplianceStatus.OverConsumed } };

        var result = new AuditSimulator(loc).Simulate(users, assessments, [], access, engines, new AppSettings { CompanyName = "ACME" });

        Assert.Equal(
            new[] { "Unclassified", "UnderLicensed", "DigitalAccess", "Engine", "Inactive", "OverLicensed", "Locked", "NonDialog" }.Select(k => loc.Get("AF.Cat." + k)),
            result.TopFindings.Select(f => f.Category));
        Assert.Equal(Enumerable.Range(1, 8), result.TopFindings.Select(f => f.Rank));
        var unclassified = result.TopFindings[0];
        // The unclassified finding carries 3 × 707 for its one user, and it is rank 1 and
        // Critical.
        Assert.Equal((1, RiskBucket.Critical, 3 * 707m, 1, "SAP Note 1539498"),
            (unclassified.Rank, unclassified.Severity, unclassified.FinancialExposure, unclassified.AffectedUsers, unclassified.SapNoteReference));
        Assert.Equal(loc.Get("AF.Find.Unclassified", 1), unclassified.Finding);
        // UnderLicensed carries 3 × 100 from UP's exposure, DigitalAccess carries 27000 for the
        // one High entry, and Inactive carries 707 for IDLE's Professional licence.
        Assert.Equal((300m, 27000m, 707m), (result.TopFindings[1].FinancialExposure, result.TopFindings[2].FinancialExposure, result.TopFindings[4].FinancialExposure));
        // Total exposure equals the unclassified plus under-licensed exposures. UP at risk 90 is
        // the one Critical user and DOWN at 40 the one Medium.
        Assert.Equal((3 * (707m + 100m), 35, 1, 1), (result.TotalRiskExposure, result.ComplianceScore, result.CriticalRiskUsers, result.MediumRiskUsers));
        Assert.Equal((1, 2000m), (result.IndirectAccessPoints, result.EngineExposure));
        // Only two of the three Professional users are counted. No user requires Professional, so
        // it is over-licensed.
        var professional = result.LicenseGaps[SapLicenseType.Professional];
        Assert.Equal((2, 0, true), (professional.CurrentCount, professional.RequiredCount, professional.IsOverLicensed));
        // Unknown has no gap entry, though NOLIC holds it.
        Assert.False(result.LicenseGaps.ContainsKey(SapLicenseType.Unknown));
    }
}
