/*
 * Builds a detailed Excel report as bytes from an analysis, users and settings.
 */
using SAPGuard.Core.Entities;

namespace SAPGuard.Core.Interfaces;

public interface IExcelReportGenerator
{
    Task<byte[]> GenerateDetailedReportAsync(
        ComplianceAnalysis analysis,
        List<SapUser> users,
        AppSettings settings);
}
