namespace SAPGuard.Core.Entities;

// USR02 (User Activity)
public record Usr02Record(
    string Bname, DateTime? LogonDate, string UserGroup, string UserType, 
    string AccountStatus, DateTime? ValidFrom, DateTime? ValidTo,
    DateTime? CreatedOn, DateTime? LastPasswordChange, int ErrorCount,
    string LockStatus);

// AGR_USERS (Role to User Mapping)
public record AgrUsersRecord(
    string Uname, string AgrName, DateTime? AssignedFrom, DateTime? AssignedTo);

// Synthetic Component Matrix
public record ComponentWeights(
    // ECC 
    int FiWeight, int SdWeight, int MmWeight, int PpWeight, int HrWeight, 
    // S/4 HANA
    int S4FinanceWeight, int S4LogisticsWeight, int AnalyticsWeight,
    // Technical
    int BasisWeight, int ApplicationWeight, int RestrictedCount, int UnrestrictedCount,
    // Restricted Ratio (0.0 to 1.0)
    double LowTransactionRatio);
