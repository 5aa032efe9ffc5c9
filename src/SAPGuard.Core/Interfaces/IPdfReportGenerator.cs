/*
 * Renders PDF reports as bytes: a compliance report from an analysis and settings, or a full
 * report.
 */
using SAPGuard.Core.Entities;

namespace SAPGuard.Core.Interfaces;

public interface IPdfReportGenerator
{
    Task<byte[]> GenerateComplianceReportAsync(ComplianceAnalysis analysis, AppSettings settings);
    Task<byte[]> GenerateFullReportAsync(FullReportData data);
}
