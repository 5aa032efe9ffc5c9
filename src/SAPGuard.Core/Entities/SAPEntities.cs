/*
 * Defines the core data model shared by analysis, risk scoring and reporting: SAP users with their
 * roles and transaction usage, role and transaction definitions, engines, RFC destinations,
 * pricing, *LAW measurements, settings, and the result shapes for per-user risk, audit simulation
 * and license scenarios. Collections start as empty lists, so consumers can add to them without
 * null checks. Derived values such as inactivity, lock state, support cost, engine variance,
 * license gaps and scenario totals are recomputed from the stored fields on each read. They
 * therefore reflect later edits and are never held separately.
 */
using SAPGuard.Core.Constants;
using SAPGuard.Core.Enums;

namespace SAPGuard.Core.Entities;

/// <summary>
/// A user record built from the user exports; the child role and usage records also carry UserName,
/// so they can be matched to a user by name.
/// </summary>
public class SapUser
{
    public int          Id               { get; set; }
    public string       UserName         { get; set; } = string.Empty;
    public string       FullName         { get; set; } = string.Empty;
    public string       Department       { get; set; } = string.Empty;
    public string       SystemId         { get; set; } = string.Empty;
    public string       ClientId         { get; set; } = string.Empty;
    public SapUserType  UserType         { get; set; }
    public SapLicenseType CurrentLicenseType     { get; set; }
    public SapLicenseType RecommendedLicenseType { get; set; }
    public UserLockStatus LockStatus            { get; set; }
    public DateTime?    LastLogonDate    { get; set; }
    public DateTime?    CreatedDate      { get; set; }
    public DateTime?    ValidUntil       { get; set; }
    /// <summary>
    /// Days since last logon beyond which IsInactive turns true. With 90, a last logon 91 days ago
    /// in local time makes the user inactive and exactly 90 does not. A user whose LastLogonDate is
    /// null is never counted inactive.
    /// </summary>
    public int          InactivityThresholdDays { get; set; } = SapDefaults.DefaultInactivityDays;

    public List<UserRole>            Roles            { get; set; } = new();
    public List<UserTCodeUsage>      TCodeUsages      { get; set; } = new();
    public List<UserRecommendation>  Recommendations  { get; set; } = new();

    // ── Computed Helpers ──────────────────────────────────────────────────────
    public bool IsInactive => LastLogonDate.HasValue &&
                              (DateTime.Now - LastLogonDate.Value).TotalDays > InactivityThresholdDays;
    /// <summary>
    /// True for every status except Unlocked, so each of the three locked values counts, as would
    /// any unnamed numeric value.
    /// </summary>
    public bool IsLocked => LockStatus != UserLockStatus.Unlocked;
    /// <summary>
    /// Only System, Communication and Reference count as non-dialog; Service, Dialog and Unknown
    /// return false.
    /// </summary>
    public bool IsNonDialog => UserType is SapUserType.System or SapUserType.Communication or SapUserType.Reference;
    /// <summary>
    /// Unknown (0) is also the enum default, so a user whose license type was never filled in
    /// reports no assignment.
    /// </summary>
    public bool HasLicenseAssignment => CurrentLicenseType != SapLicenseType.Unknown;
}

public class SapRole
{
    public int            Id                 { get; set; }
    public string         RoleName           { get; set; } = string.Empty;
    public string         Description        { get; set; } = string.Empty;
    public SapModule      Module             { get; set; }
    /// <summary>
    /// The license type stored as the minimum for holders of this role.
    /// </summary>
    public SapLicenseType MinimumLicenseType { get; set; }
}

/// <summary>A role assigned to a user (AGR_USERS), active within its validity dates.</summary>
public class UserRole
{
    public int       Id        { get; set; }
    public string    UserName  { get; set; } = string.Empty;
    public string    RoleName  { get; set; } = string.Empty;
    /// <summary>
    /// IsActive compares ValidFrom with the current local date and time but ValidTo with today's
    /// date at midnight, so a role valid until today stays active all day. A null bound on either
    /// side is treated as open.
    /// </summary>
    public DateTime? ValidFrom { get; set; }
    public DateTime? ValidTo   { get; set; }
    public bool IsActive => (ValidFrom is null || ValidFrom <= DateTime.Now) &&
                            (ValidTo is null || ValidTo >= DateTime.Now.Date);
}

/// <summary>
/// One role-to-transaction pair; a role with several transactions appears as several rows sharing
/// the same RoleName.
/// </summary>
public class RoleTCode
{
    public int    Id        { get; set; }
    public string RoleName  { get; set; } = string.Empty;
    public string TCode     { get; set; } = string.Empty;
}

public class TCodeDefinition
{
    public int          Id                  { get; set; }
    /// <summary>
    /// IsCustom checks only the first letter, ignoring case: "ZFI01" or "ybank" count as custom,
    /// while an empty code does not.
    /// </summary>
    public string       TCode               { get; set; } = string.Empty;
    public string       Description         { get; set; } = string.Empty;
    public SapModule    Module              { get; set; }
    public SapLicenseType RequiredLicenseType { get; set; }
    public ClassificationLayer ClassifiedBy { get; set; }
    public bool IsCustom => TCode.StartsWith("Z", StringComparison.OrdinalIgnoreCase) ||
                            TCode.StartsWith("Y", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Usage per user and transaction; LastExecuted is nullable, so code reading it must allow for a
/// missing date.
/// </summary>
public class UserTCodeUsage
{
    public int      Id               { get; set; }
    public string   UserName         { get; set; } = string.Empty;
    public string   TCode            { get; set; } = string.Empty;
    public int      ExecutionCount   { get; set; }
    public DateTime? LastExecuted    { get; set; }
}

public class SapEngine
{
    public int        Id                { get; set; }
    public string     EngineId          { get; set; } = string.Empty;
    public string     EngineName        { get; set; } = string.Empty;
    public string     Metric            { get; set; } = string.Empty;
    public decimal    LicensedQuantity  { get; set; }
    public decimal    MeasuredQuantity  { get; set; }
    /// <summary>
    /// Positive means measured use exceeds the licensed amount: licensed 100 and measured 130 gives
    /// 30, while measured 70 gives -30.
    /// </summary>
    public decimal    Variance          => MeasuredQuantity - LicensedQuantity;
    public EngineComplianceStatus ComplianceStatus { get; set; }
    /// <summary>
    /// A stored flag, not derived from Variance or ComplianceStatus.
    /// </summary>
    public bool       IsSuspicious      { get; set; }
}

public class RfcDestination
{
    public int          Id            { get; set; }
    public string       RfcDest       { get; set; } = string.Empty;
    public string       RfcType       { get; set; } = string.Empty;
    public string       Description   { get; set; } = string.Empty;
    public string       TargetHost    { get; set; } = string.Empty;
    public string       SystemNumber  { get; set; } = string.Empty;
    public IndirectAccessType AccessType { get; set; }
    public RiskLevel    RiskLevel     { get; set; }
}

public class UserRecommendation
{
    public int              Id                   { get; set; }
    public string           UserName             { get; set; } = string.Empty;
    public OptimizationRule Rule                 { get; set; }
    public RecommendationAction Action           { get; set; }
    public SapLicenseType   FromType             { get; set; }
    public SapLicenseType   ToType               { get; set; }
    public decimal          AnnualSavings        { get; set; }
    public decimal          ComplianceRisk       { get; set; }
    public RiskLevel        RiskLevel            { get; set; }
    public string           Justification        { get; set; } = string.Empty;
    /// <summary>
    /// Stamped in UTC when the object is created, while SapUser.IsInactive compares against local
    /// time.
    /// </summary>
    public DateTime         GeneratedAt          { get; set; } = DateTime.UtcNow;
}

public class LicensePricing
{
    public int          Id                  { get; set; }
    public SapLicenseType LicenseType       { get; set; }
    public decimal      PerpetualPrice      { get; set; }  // Net price per user
    public decimal      AnnualSupportRate   { get; set; } = SapDefaults.DefaultSupportRate; // 22% of perpetual price
    /// <summary>
    /// The rate is a fraction, not a percent: a perpetual price of 3000 with a rate of 0.22 gives
    /// 660 per year.
    /// </summary>
    public decimal      AnnualSupportCost   => PerpetualPrice * AnnualSupportRate;
}

public class LawMeasurement
{
    public int      Id                   { get; set; }
    public DateTime MeasurementDate      { get; set; }
    public string   SystemId             { get; set; } = string.Empty;
    public string   SystemDescription    { get; set; } = string.Empty;
    public Dictionary<SapLicenseType, int> UserCountsByType { get; set; } = new();
    public List<SapEngine> Engines       { get; set; } = new();
    /// <summary>
    /// Sums the per-type counts on each read; an empty dictionary yields 0, and Engines are not
    /// counted.
    /// </summary>
    public int      TotalUsers           => UserCountsByType.Values.Sum();
}

public class DigitalAccessEntry
{
    public int              Id                   { get; set; }
    public string           SourceSystem         { get; set; } = string.Empty;
    public IndirectAccessType AccessType         { get; set; }
    /// <summary>
    /// Nullable because DigitalAccessDocType starts at 1, so no member stands for "no document
    /// type".
    /// </summary>
    public DigitalAccessDocType? DocumentType    { get; set; }
    public int              EstimatedDocumentCount { get; set; }
    public string           Description          { get; set; } = string.Empty;
    public decimal          EstimatedCost        { get; set; }
    public RiskLevel        RiskLevel            { get; set; }
}

public class AppSettings
{
    public int           Id                      { get; set; } = 1;
    public string        CompanyName             { get; set; } = string.Empty;
    public string        SystemLandscapeDescription { get; set; } = string.Empty;
    public LicensingModel LicensingModel         { get; set; }
    /// <summary>
    /// SapUser initialises its own threshold from the same constant, not from this property, so
    /// existing users only pick up a changed value if code copies it across.
    /// </summary>
    public int           InactivityThresholdDays { get; set; } = SapDefaults.DefaultInactivityDays;
    /// <summary>
    /// 1.0 leaves any amount it multiplies unchanged.
    /// </summary>
    public decimal       PenaltyMultiplier       { get; set; } = 1.0m;
    public AppLanguage   Language                { get; set; }
    public DeploymentType DeploymentType         { get; set; }
    public DateTime?     LastAnalysisDate        { get; set; }
}

// ── Advanced Risk Assessment ──────────────────────────────────────────────────

/// <summary>
/// Detailed per-user risk breakdown.
/// </summary>
public class UserRiskAssessment
{
    // ── Identity ──────────────────────────────────────────────────────────────
    public string         UserName              { get; set; } = string.Empty;
    public string         FullName              { get; set; } = string.Empty;

    // ── Current vs. Recommended ───────────────────────────────────────────────
    public SapLicenseType CurrentLicenseType    { get; set; }
    public SapLicenseType RecommendedLicenseType { get; set; }

    // ── Individual risk dimensions (0–100) ───────────────────────────────────
    /// <summary>Compliance gap: under/over-licensing relative to actual T-Code usage.</summary>
    public int ComplianceRisk    { get; set; }
    /// <summary>How visible this user is to an external SAP audit team.</summary>
    public int AuditExposureRisk { get; set; }
    /// <summary>Estimated annual financial impact of the compliance violation.</summary>
    public int FinancialRisk     { get; set; }
    /// <summary>Behavioral anomalies: inactivity depth, idle logins, feature nuance.</summary>
    public int BehavioralRisk    { get; set; }

    /// <summary>
    /// Composite risk score (0–100).
    /// </summary>
    public int RiskScore         { get; set; }

    /// <summary>
    /// Boundaries are inclusive: 30 is Safe, 31 to 60 Medium, 61 to 80 High, and anything above 80
    /// Critical. Nothing clamps the score, so a negative value falls in Safe and 150 in Critical.
    /// </summary>
    public RiskBucket RiskBucket =>
        RiskScore switch
        {
            <= 30 => RiskBucket.Safe,
            <= 60 => RiskBucket.Medium,
            <= 80 => RiskBucket.High,
            _     => RiskBucket.Critical
        };

    /// <summary>Confidence in the recommended action (0–100).</summary>
    public int ConfidencePercent { get; set; }

    // ── Actions ───────────────────────────────────────────────────────────────
    public RecommendationAction RecommendedAction  { get; set; }
    /// <summary>Safer alternative when the primary action is aggressive.</summary>
    public RecommendationAction SaferAction         { get; set; }

    // ── Financial analysis ────────────────────────────────────────────────────
    public decimal FinancialExposure  { get; set; }
    public decimal PotentialSavings   { get; set; }

    // ── Human-readable content ────────────────────────────────────────────────
    public string       Explanation { get; set; } = string.Empty;
    public string       Impact      { get; set; } = string.Empty;
    public string       SaferOption { get; set; } = string.Empty;
    public List<string> RiskFactors { get; set; } = new();

    /// <summary>SAP Note / audit regulation references.</summary>
    public List<string> SapNoteReferences { get; set; } = new();

    /// <summary>
    /// Raw per-feature inputs kept beside the combined scores; starts as an all-zero instance
    /// rather than null.
    /// </summary>
    public UserFeatureScores Features { get; set; } = new();
}

/// <summary>Raw normalized feature scores used for risk scoring.</summary>
public class UserFeatureScores
{
    /// <summary>
    /// All seven scores default to 0, and nothing in this class keeps them within a range.
    /// </summary>
    public int LoginFrequencyScore        { get; set; }
    public int TransactionDiversityScore  { get; set; }
    public int CriticalTCodeUsageScore    { get; set; }
    public int RoleSensitivityScore       { get; set; }
    public int IdleTimeScore              { get; set; }
    public int LicenseMismatchScore       { get; set; }
    public int AnomalyScore               { get; set; }
}

/// <summary>
/// Aggregate audit simulation computed by IRiskAssessmentEngine.
/// </summary>
public class AuditSimulationResult
{
    /// <summary>
    /// Set in UTC when the object is created, not when the simulation finishes.
    /// </summary>
    public DateTime SimulatedAt { get; set; } = DateTime.UtcNow;
    public string   CompanyName { get; set; } = string.Empty;

    // ── Aggregate risk ────────────────────────────────────────────────────────
    public decimal TotalRiskExposure    { get; set; }
    public decimal TotalPotentialSavings { get; set; }
    public decimal TotalCurrentCost     { get; set; }
    public int     ComplianceScore      { get; set; } // 0–100
    public int     TotalUsersAnalyzed   { get; set; }
    /// <summary>
    /// Per-bucket user counts; nothing here ties their sum to TotalUsersAnalyzed, so the code that
    /// fills them has to keep them consistent.
    /// </summary>
    public int     CriticalRiskUsers    { get; set; }
    public int     HighRiskUsers        { get; set; }
    public int     MediumRiskUsers      { get; set; }
    public int     SafeUsers            { get; set; }

    // ── Digital access & engine ───────────────────────────────────────────────
    public decimal DigitalAccessExposure  { get; set; }
    public int     IndirectAccessPoints   { get; set; }
    public int     SuspiciousEngines      { get; set; }
    public decimal EngineExposure         { get; set; }

    // ── Detailed findings ─────────────────────────────────────────────────────
    public List<AuditFinding> TopFindings       { get; set; } = new();
    public List<UserRiskAssessment> UserAssessments { get; set; } = new();
    /// <summary>
    /// Keyed by license type, so each type has at most one gap entry.
    /// </summary>
    public Dictionary<SapLicenseType, LicenseGap> LicenseGaps  { get; set; } = new();
}

/// <summary>One ranked finding of the audit simulation.</summary>
public class AuditFinding
{
    /// <summary>
    /// Position in the ranked list; Severity uses the same RiskBucket scale as UserRiskAssessment.
    /// </summary>
    public int        Rank              { get; set; }
    public string     Category          { get; set; } = string.Empty;
    public string     Finding           { get; set; } = string.Empty;
    public string     Impact            { get; set; } = string.Empty;
    public string     Remediation       { get; set; } = string.Empty;
    public RiskBucket Severity          { get; set; }
    public decimal    FinancialExposure { get; set; }
    public int        AffectedUsers     { get; set; }
    public string     SapNoteReference  { get; set; } = string.Empty;
}

public class LicenseGap
{
    public SapLicenseType LicenseType      { get; set; }
    public int            CurrentCount     { get; set; }
    public int            RequiredCount    { get; set; }
    /// <summary>
    /// Required minus current: 10 required against 12 held gives -2, which makes IsOverLicensed
    /// true. 12 against 10 gives 2, which makes IsUnderLicensed true. A gap of 0 sets neither flag.
    /// </summary>
    public int            Gap              => RequiredCount - CurrentCount;
    public bool           IsOverLicensed   => Gap < 0;
    public bool           IsUnderLicensed  => Gap > 0;
    public decimal        FinancialImpact  { get; set; }
}

// ── Scenario Simulation ───────────────────────────────────────────────────────

/// <summary>One of the four license optimization scenarios (current / aggressive / balanced / conservative).</summary>
public class LicenseScenario
{
    public ScenarioType                          Type              { get; set; }
    public string                                Name              { get; set; } = string.Empty;
    public string                                Description       { get; set; } = string.Empty;
    public Dictionary<SapLicenseType, int>       UserDistribution  { get; set; } = new();
    public List<ScenarioChange>                  Changes           { get; set; } = new();
    /// <summary>
    /// Sums UserDistribution on each read, so it counts users across license types, not entries in
    /// Changes; ChangesRequired is a separate stored count.
    /// </summary>
    public int                                   TotalUsers        => UserDistribution.Values.Sum();
    public decimal                               AnnualCost        { get; set; }
    public decimal                               AnnualSavings     { get; set; }
    public decimal                               ComplianceRiskExposure { get; set; }
    public int                                   AvgRiskScore      { get; set; }
    public RiskBucket                            OverallRisk       { get; set; }
    public int                                   ChangesRequired   { get; set; }
}

/// <summary>A single license change within a scenario.</summary>
public class ScenarioChange
{
    public string          UserName   { get; set; } = string.Empty;
    public SapLicenseType  FromType   { get; set; }
    public SapLicenseType  ToType     { get; set; }
    /// <summary>
    /// Savings of this single change. RiskBucket is stored here, not derived from RiskScore as on
    /// UserRiskAssessment, so the two can disagree if they are set separately.
    /// </summary>
    public decimal         Savings    { get; set; }
    public int             RiskScore  { get; set; }
    public RiskBucket      RiskBucket { get; set; }
}

/// <summary>Side-by-side comparison of all four scenarios returned by the simulation.</summary>
public class ScenarioComparison
{
    /// <summary>
    /// All four scenarios start as empty LicenseScenario objects rather than null, so readers can
    /// access them without null checks.
    /// </summary>
    public LicenseScenario CurrentState          { get; set; } = new();
    public LicenseScenario AggressiveScenario    { get; set; } = new();
    public LicenseScenario BalancedScenario      { get; set; } = new();
    public LicenseScenario ConservativeScenario  { get; set; } = new();
    public DateTime        GeneratedAt           { get; set; } = DateTime.UtcNow;
}
