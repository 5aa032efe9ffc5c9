using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;

namespace SAPGuard.Core.Interfaces;

/// <summary>
/// Internal bundle of optimizer outputs passed to OutputFormatterService.FormatWithClassifications
/// to populate the compliance report's Category/Description/Reasons/AlternativeReasons fields.
/// </summary>
public record OptimizerResult(
    Dictionary<string, SapLicenseType>          Classifications,
    Dictionary<string, OptimizationRule>        AppliedRules,
    Dictionary<string, string>                  Justifications,
    Dictionary<string, List<IndirectTCodeHit>>  IndirectTCodes,
    Dictionary<string, List<string>>            AlternativeReasons);

/// <summary>An indirect T-Code reached through another system (only named by OptimizerResult).</summary>
public record IndirectTCodeHit;
