/*
 * One async facade for the app. It imports each source file by path and returns a count, or a
 * LawMeasurement for the law file. It runs the analysis, risk, audit-simulation and scenario
 * steps, reads stored data and settings, produces PDF and Excel bytes, and clears all data. Audit
 * simulation and scenarios each also have a synchronous cached getter with a nullable result.
 */
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;

namespace SAPGuard.Core.Interfaces;

public interface ISapGuardLocalService
{
    // Import
    Task<int> ImportUsersAsync(string filePath);
    Task<int> ImportRolesAsync(string filePath);
    Task<int> ImportRoleTCodesAsync(string filePath);
    Task<int> ImportTCodeMasterAsync(string filePath);
    Task<int> ImportRfcDestinationsAsync(string filePath);
    /// <summary>
    /// Unlike the other imports, returns the parsed LawMeasurement instead of a count.
    /// </summary>
    Task<LawMeasurement> ImportLawFileAsync(string filePath);
    Task<int> ImportUsr21Async(string filePath);
    Task<int> ImportUsr06Async(string filePath);
    Task<int> ImportDevAccessAsync(string filePath);
    Task<int> ImportAgr1251Async(string filePath);
    Task<int> ImportAgrDefineAsync(string filePath);
    Task<int> ImportEdidcAsync(string filePath);
    Task<int> ImportSt03nUsageAsync(string filePath);

    // Analysis
    Task<ComplianceAnalysis> RunAnalysisAsync();
    Task<List<UserRecommendation>> GetRecommendationsAsync();
    Task<List<UserRecommendation>> GetRecommendationsByRuleAsync(OptimizationRule rule);
    Task<List<UserRiskAssessment>> RunRiskAssessmentAsync();
    Task<UserRiskAssessment?> GetUserRiskAsync(string userName);
    Task<AuditSimulationResult> RunAuditSimulationAsync();
    /// <summary>
    /// Synchronous and nullable, unlike RunAuditSimulationAsync, so callers must handle a null
    /// result.
    /// </summary>
    AuditSimulationResult? GetCachedAuditSimulation();
    Task<ScenarioComparison> BuildScenariosAsync();
    ScenarioComparison? GetCachedScenarios();

    // Data access
    Task<List<SapUser>> GetUsersAsync();
    Task<SapUser?> GetUserAsync(string userName);
    Task<List<SapEngine>> GetEnginesAsync();
    Task<List<DigitalAccessEntry>> GetDigitalAccessEntriesAsync();
    Task<ComplianceAnalysis?> GetLatestAnalysisAsync();

    // Settings
    Task<AppSettings> GetSettingsAsync();
    Task SaveSettingsAsync(AppSettings settings);
    Task<List<LicensePricing>> GetPricingAsync();
    Task SavePricingAsync(List<LicensePricing> pricing);

    // Reports
    Task<byte[]> GeneratePdfReportAsync();
    Task<byte[]> GenerateExcelReportAsync();

    // Clear
    Task ClearAllDataAsync();

    // Import status (for File Hub)
    Task<DataImportStatus> GetImportStatusAsync();
    /// <summary>
    /// Takes a folder rather than a single file and returns a string-keyed map of ints.
    /// </summary>
    Task<Dictionary<string, int>> AutoImportFolderAsync(string folderPath);
}
