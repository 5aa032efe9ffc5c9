/*
 * Gathers every input for one system's analysis in one object. All lists and Settings start empty
 * rather than null, so an analysis can run with only some exports loaded.
 */
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;

namespace SAPGuard.Core.Interfaces;

/// <summary>
/// All data required to run a compliance analysis for a single system.
/// </summary>
public class AnalysisInput
{
    public List<SapUser>             Users            { get; set; } = new();
    public List<SapRole>             Roles            { get; set; } = new();
    public List<RoleTCode>           RoleTCodes       { get; set; } = new();
    public List<TCodeDefinition>     TCodeDefinitions { get; set; } = new();
    public List<UserTCodeUsage>      TCodeUsages      { get; set; } = new();
    public List<RfcDestination>      RfcDestinations  { get; set; } = new();
    /// <summary>
    /// The only input that may be null, so analysis code has to check it before use.
    /// </summary>
    public LawMeasurement?           LawMeasurement   { get; set; }
    public List<LicensePricing>      Pricing          { get; set; } = new();
    public AppSettings               Settings         { get; set; } = new();
}
