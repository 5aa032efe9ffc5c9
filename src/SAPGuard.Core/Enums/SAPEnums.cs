/*
 * Enumerations used across the model. Several carry explicit numeric values, so their integer
 * forms matter whenever values are stored or parsed from numbers.
 */
namespace SAPGuard.Core.Enums;

public enum DeploymentType
{
    OnPremise,
    HostedPrivateCloud,
    PublicCloud,
    BYOL
}

public enum DigitalAccessDocType
{
    SalesOrder = 1,
    PurchaseOrder = 2,
    ServiceOrder = 3,
    ManufacturingOrder = 4,
    MaterialDocument = 5,
    FinancialDocument = 6,
    QualityDocument = 7,
    PlantMaintenanceOrder = 8,
    PayrollResults = 9
}

public enum EngineComplianceStatus
{
    Compliant,
    OverConsumed,
    UnderUtilized,
    Unused,
    MeasurementError
}

public enum IndirectAccessType
{
    None,
    RFC_BAPI,
    IDoc,
    WebService,
    FioriExternal,
    ThirdPartyIntegration,
    BotRPA,
    PortalAccess,
    EDI_B2B,
    MultiplexingViaServiceUser
}

public enum LicensingModel
{
    Classic,
    S4Hana
}

public enum OptimizationRule
{
    InactiveUsers = 1,
    UsersWithoutAssignment = 2,
    LockedLicensedUsers = 3,
    LicensedNonDialogUsers = 4,
    RoleBasedOptimization = 5,
    TransactionBasedOptimization = 6,
    UnusedEngines = 7
}

public enum RecommendationAction
{
    NoChange,
    Downgrade,
    Upgrade,
    Revoke,
    Reclassify,
    FlagForReview
}

/// <summary>
/// Values are spaced rather than consecutive. Comparisons such as &gt;= RiskLevel.High still order
/// the levels, and casting to int gives 0, 10, 30, 60 or 80.
/// </summary>
public enum RiskLevel
{
    Safe     = 0,
    Low      = 10,
    Medium   = 30,
    High     = 60,
    Critical = 80
}

public enum S4HanaUseType
{
    Unknown,
    S4Professional,
    S4Functional,
    S4Productivity,
    S4Employee,
    S4Developer
}

/// <summary>
/// The numbers match the license type ids that Usr06Record stores as strings, such as 52 for
/// Professional, so a parsed id can be cast directly.
/// </summary>
public enum SapLicenseType
{
    Unknown = 0,
    Professional = 52,
    LimitedProfessional = 53,
    Developer = 60,
    Employee = 70,
    EmployeeSelfService = 71,
    Worker = 80,
    Logistics = 81,
    PlatformUser = 90
}

public enum SapModule
{
    Unknown,
    FI,
    CO,
    MM,
    SD,
    PP,
    PM,
    QM,
    HR,
    BC,
    ABAP,
    WM,
    PS,
    CS,
    CRM,
    SCM,
    BW,
    GRC,
    SRM,
    EWM,
    TM,
    Fiori
}

public enum SapUserType
{
    Unknown = 0,
    Dialog = 65,
    System = 66,
    Communication = 67,
    Service = 83,
    Reference = 76
}

/// <summary>
/// Not declared as flags: LockedByBoth is its own value 128, not 32 combined with 64, and
/// SapUser.IsLocked treats any value other than 0 as locked.
/// </summary>
public enum UserLockStatus
{
    Unlocked = 0,
    LockedByAdmin = 32,
    LockedByFailedLogon = 64,
    LockedByBoth = 128
}
