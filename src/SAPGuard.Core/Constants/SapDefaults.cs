/*
 * Collects static default figures keyed by license type and document type: perpetual prices and
 * yearly support in USD, a 22% support rate, multipliers per digital-access document type (0.2 for
 * material and financial documents, 1.0 for the rest), a rank per license type where a higher
 * number means broader access, a classic-to-S/4HANA use-type map, and a map from numeric USMM type
 * ids to license types. The dictionaries are static readonly, which fixes only the references, so
 * every caller in the process shares the same entries.
 */
using SAPGuard.Core.Enums;

namespace SAPGuard.Core.Constants;

/// <summary>
/// Each annual support figure equals its perpetual price times DefaultSupportRate, rounded to whole
/// dollars: 3213 × 0.22 = 706.86 → 707, and 125 × 0.22 = 27.5 → 28. If a price or the rate changes,
/// the other table must change with it. In LicenseHierarchy, Worker and Logistics share rank 3, so
/// rank comparisons cannot order them. ClassicToS4HanaMap sends both Employee and
/// EmployeeSelfService to S4Employee and has no key for Worker, Logistics or PlatformUser.
/// UsmmTypeIdMap holds only eight ids. For keys these maps lack, the indexer throws
/// KeyNotFoundException, so use TryGetValue.
/// </summary>
public static class SapDefaults
{
    // Law UPIDs
    public const string LawUserKey = "US";
    public const string LawEngineKey = "EN";

    // Inactivity
    public const int DefaultInactivityDays = 90;

    // Perpetual License Prices (USD)
    public static readonly Dictionary<SapLicenseType, decimal> DefaultPerpetualPrices = new()
    {
        [SapLicenseType.Professional] = 3213m,
        [SapLicenseType.LimitedProfessional] = 1500m,
        [SapLicenseType.Developer] = 3213m,
        [SapLicenseType.Employee] = 125m,
        [SapLicenseType.EmployeeSelfService] = 75m,
        [SapLicenseType.Worker] = 500m,
        [SapLicenseType.Logistics] = 500m,
        [SapLicenseType.PlatformUser] = 1000m,
    };

    // Annual Support Rate
    public const decimal DefaultSupportRate = 0.22m;

    // Annual Support (USD)
    public static readonly Dictionary<SapLicenseType, decimal> DefaultAnnualSupport = new()
    {
        [SapLicenseType.Professional] = 707m,
        [SapLicenseType.LimitedProfessional] = 330m,
        [SapLicenseType.Developer] = 707m,
        [SapLicenseType.Employee] = 28m,
        [SapLicenseType.EmployeeSelfService] = 17m,
        [SapLicenseType.Worker] = 110m,
        [SapLicenseType.Logistics] = 110m,
        [SapLicenseType.PlatformUser] = 220m,
    };

    // Document Multipliers
    public static readonly Dictionary<DigitalAccessDocType, decimal> DocumentMultipliers = new()
    {
        [DigitalAccessDocType.SalesOrder] = 1.0m,
        [DigitalAccessDocType.PurchaseOrder] = 1.0m,
        [DigitalAccessDocType.ServiceOrder] = 1.0m,
        [DigitalAccessDocType.ManufacturingOrder] = 1.0m,
        [DigitalAccessDocType.MaterialDocument] = 0.2m,
        [DigitalAccessDocType.FinancialDocument] = 0.2m,
        [DigitalAccessDocType.QualityDocument] = 1.0m,
        [DigitalAccessDocType.PlantMaintenanceOrder] = 1.0m,
        [DigitalAccessDocType.PayrollResults] = 1.0m,
    };

    // License Hierarchy (lowest = most restricted, highest = full access)
    public static readonly Dictionary<SapLicenseType, int> LicenseHierarchy = new()
    {
        [SapLicenseType.EmployeeSelfService] = 1,
        [SapLicenseType.Employee] = 2,
        [SapLicenseType.Worker] = 3,
        [SapLicenseType.Logistics] = 3,
        [SapLicenseType.PlatformUser] = 4,
        [SapLicenseType.LimitedProfessional] = 5,
        [SapLicenseType.Developer] = 6,
        [SapLicenseType.Professional] = 7,
    };

    // S/4HANA Mapping (Classic → S/4HANA equivalent)
    public static readonly Dictionary<SapLicenseType, S4HanaUseType> ClassicToS4HanaMap = new()
    {
        [SapLicenseType.Professional] = S4HanaUseType.S4Professional,
        [SapLicenseType.LimitedProfessional] = S4HanaUseType.S4Functional,
        [SapLicenseType.Employee] = S4HanaUseType.S4Employee,
        [SapLicenseType.EmployeeSelfService] = S4HanaUseType.S4Employee,
        [SapLicenseType.Developer] = S4HanaUseType.S4Developer,
        // Worker, Logistics, Platform have no S/4HANA equivalent
    };

    // USMM TYPE → License Type mapping
    public static readonly Dictionary<int, SapLicenseType> UsmmTypeIdMap = new()
    {
        [52] = SapLicenseType.Professional,
        [53] = SapLicenseType.LimitedProfessional,
        [60] = SapLicenseType.Developer,
        [70] = SapLicenseType.Employee,
        [71] = SapLicenseType.EmployeeSelfService,
        [80] = SapLicenseType.Worker,
        [81] = SapLicenseType.Logistics,
        [90] = SapLicenseType.PlatformUser,
    };
}
