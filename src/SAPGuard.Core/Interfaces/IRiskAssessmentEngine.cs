using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;

namespace SAPGuard.Core.Interfaces;

/// <summary>
/// Advanced Risk Assessment Engine — scores users on compliance, financial,
/// behavioral, and audit exposure dimensions. Generates per-user explanations
/// and simulates a compliance audit.
/// </summary>
public interface IRiskAssessmentEngine
{
    /// <summary>
    /// Assesses risk for every user and simulates a full internal SAP audit.
    /// </summary>
    Task<AuditSimulationResult> SimulateAuditAsync(
        IEnumerable<SapUser> users,
        IEnumerable<TCodeDefinition> tcodes,
        IEnumerable<SapRole> roles,
        IEnumerable<UserRoleAssignment> roleAssignments,
        IEnumerable<UserTCodeUsage> tcodeUsages);

    /// <summary>
    /// Generates what-if scenarios comparing current state vs aggressive,
    /// balanced, and conservative license optimization strategies.
    /// </summary>
    Task<ScenarioComparison> GenerateScenariosAsync(
        IEnumerable<SapUser> users,
        IEnumerable<UserRiskAssessment> assessments,
        Dictionary<SapLicenseType, decimal> pricing);
}
