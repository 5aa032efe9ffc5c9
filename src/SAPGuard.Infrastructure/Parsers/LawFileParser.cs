/*
 * Turns a pipe-, tab- or space-delimited measurement file into one LawMeasurement. The stream
 * overload reads the whole text, skips comment lines, and dispatches each line by its first field
 * to a handler that fills the shared measurement: header and system info lines set identity and
 * date, user lines set per-license-type counts, and engine lines append SapEngine entries with a
 * computed status. Lines with an unrecognised first field or fewer than two fields are ignored.
 */
using SAPGuard.Core.Constants;
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Infrastructure.Parsers;

/// <summary>
/// Parser for SAP Law/Measurement files.
///
/// File format (typical):
/// Section markers followed by delimited values.
/// </summary>
public class LawFileParser : ILawFileParser
{
    private const string UserKeyMarker = SapDefaults.LawUserKey;
    private const string EngineKeyMarker = SapDefaults.LawEngineKey;
    private const string SystemInfoMarker = "SI";
    private const string HeaderMarker = "HD";

    public async Task<LawMeasurement> ParseAsync(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return await ParseAsync(stream);
    }

    public async Task<LawMeasurement> ParseAsync(Stream stream)
    {
        // The current UTC time is only a fallback; a header line with a parseable date replaces
        // it.
        var measurement = new LawMeasurement
        {
            MeasurementDate = DateTime.UtcNow,
        };

        using var reader = new StreamReader(stream);
        var content = await reader.ReadToEndAsync();
        // Splitting on both CR and LF with empty entries removed copes with any line ending and
        // drops blank lines before the loop.
        var lines = content.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#') || line.StartsWith("//"))
                continue;

            // SAP Law file sections are separated by markers
            var parts = SplitLawLine(line);
            if (parts.Length < 2) continue;

            // The first field is trimmed and upper-cased, so a lowercase marker in the file still
            // reaches the matching case.
            switch (parts[0].Trim().ToUpperInvariant())
            {
                case HeaderMarker:
                    ParseHeader(parts, measurement);
                    break;

                case SystemInfoMarker:
                    ParseSystemInfo(parts, measurement);
                    break;

                case UserKeyMarker:
                    ParseUserRecord(parts, measurement);
                    break;

                case EngineKeyMarker:
                    ParseEngineRecord(parts, measurement);
                    break;
            }
        }

        return measurement;
    }

    private static void ParseHeader(string[] parts, LawMeasurement measurement)
    {
        if (parts.Length >= 3)
        {
            // The header overwrites SystemId unconditionally, while ParseSystemInfo fills it only
            // when it is still empty, so the header value wins whichever of the two lines comes
            // first.
            measurement.SystemId = parts[1].Trim();
            if (DateTime.TryParseExact(parts[2].Trim(), ["yyyyMMdd", "yyyy-MM-dd"],
                null,
                System.Globalization.DateTimeStyles.None, out var date))
            {
                measurement.MeasurementDate = date;
            }
        }
    }

    private static void ParseSystemInfo(string[] parts, LawMeasurement measurement)
    {
        if (parts.Length >= 3)
        {
            if (string.IsNullOrWhiteSpace(measurement.SystemId))
                measurement.SystemId = parts[1].Trim();
            measurement.SystemDescription = parts[2].Trim();
        }
    }

    private static void ParseUserRecord(string[] parts, LawMeasurement measurement)
    {
        // Format: US|USMM_type_id|count
        if (parts.Length >= 3 &&
            int.TryParse(parts[1].Trim(), out int typeId) &&
            int.TryParse(parts[2].Trim(), out int count))
        {
            // Type ids missing from UsmmTypeIdMap are dropped, and a repeated type id keeps the
            // count from the last such line.
            var licenseType = SapDefaults.UsmmTypeIdMap.GetValueOrDefault(typeId, SapLicenseType.Unknown);
            if (licenseType != SapLicenseType.Unknown)
                measurement.UserCountsByType[licenseType] = count;
        }
    }

    private static void ParseEngineRecord(string[] parts, LawMeasurement measurement)
    {
        // Format: EN|engine_id|engine_name|metric|licensed_qty|measured_qty
        if (parts.Length >= 6)
        {
            var engine = new SapEngine
            {
                EngineId = parts[1].Trim(),
                EngineName = parts[2].Trim(),
                Metric = parts[3].Trim(),
            };

            if (decimal.TryParse(parts[4].Trim(), out var licensed))
                engine.LicensedQuantity = licensed;
            if (decimal.TryParse(parts[5].Trim(), out var measured))
                engine.MeasuredQuantity = measured;

            // Check suspicious: variance > 40% of licensed
            if (engine.LicensedQuantity > 0)
            {
                // Example: licensed 100 with a Variance of -45 gives ratio 0.45 and is flagged,
                // while a Variance of 40 gives exactly 0.40 and is not. With no positive licensed
                // quantity the check is skipped.
                var ratio = Math.Abs(engine.Variance) / engine.LicensedQuantity;
                engine.IsSuspicious = ratio > 0.40m;
            }

            engine.ComplianceStatus = DetermineEngineStatus(engine);
            measurement.Engines.Add(engine);
        }
    }

    /// <summary>
    /// The order sets precedence: a licensed but unmeasured engine is Unused, and a flagged engine
    /// is a MeasurementError before the sign of its variance is looked at. With licensed 100,
    /// Variance 20 is OverConsumed, -35 UnderUtilized, -45 MeasurementError and -10 Compliant.
    /// </summary>
    private static EngineComplianceStatus DetermineEngineStatus(SapEngine engine)
    {
        if (engine.MeasuredQuantity == 0 && engine.LicensedQuantity > 0)
            return EngineComplianceStatus.Unused;

        if (engine.IsSuspicious)
            return EngineComplianceStatus.MeasurementError;

        if (engine.Variance > 0)
            return EngineComplianceStatus.OverConsumed;

        if (engine.Variance < -(engine.LicensedQuantity * 0.30m))
            return EngineComplianceStatus.UnderUtilized;

        return EngineComplianceStatus.Compliant;
    }

    /// <summary>
    /// Pipe wins over tab, and tab over spaces; only the space split drops empty entries, so with a
    /// pipe or tab an empty field keeps its position.
    /// </summary>
    private static string[] SplitLawLine(string line)
    {
        // Law files may use | or tab as delimiter
        if (line.Contains('|'))
            return line.Split('|');
        if (line.Contains('\t'))
            return line.Split('\t');
        return line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }
}
