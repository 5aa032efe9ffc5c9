/*
 * Bundles everything the full PDF report needs. Most members start as empty instances, but the
 * audit simulation, scenario comparison and logo bytes are nullable and may be absent, so report
 * code has to check them before use.
 */
using SAPGuard.Core.Enums;

namespace SAPGuard.Core.Entities;

/// <summary>
/// Wrapper model containing all data required to generate the full PDF report.
/// </summary>
public class FullReportData
{
    public ComplianceAnalysis          Analysis            { get; set; } = new();
    public AppSettings                 Settings            { get; set; } = new();
    public List<SapUser>               Users               { get; set; } = new();
    public AuditSimulationResult?       AuditSimulation     { get; set; }
    public List<UserRiskAssessment>     RiskAssessments     { get; set; } = new();
    public ScenarioComparison?         Scenarios           { get; set; }
    public List<DigitalAccessEntry>    DigitalAccessEntries { get; set; } = new();
    public List<SapEngine>             Engines             { get; set; } = new();
    public byte[]?                     LogoBytes           { get; set; }
}
