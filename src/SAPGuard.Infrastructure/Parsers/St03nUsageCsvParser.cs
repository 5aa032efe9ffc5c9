using System.Globalization;
using SAPGuard.Core.Entities;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Infrastructure.Parsers;

/// <summary>
/// Parser for ST03N transaction profile CSV exports (executions per user and T-Code).
/// Expected columns: ACCOUNT (or USER, BNAME), TCODE (or ENTRY_ID), PERIOD, COUNTER (or STEPS, COUNT), RESPTI
/// </summary>
public class St03nUsageCsvParser : ICsvParser<St03nUsageRecord>
{
    public async Task<List<St03nUsageRecord>> ParseAsync(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return await ParseAsync(stream);
    }

    public Task<List<St03nUsageRecord>> ParseAsync(Stream stream) =>
        Usr02CsvParser.ParseRowsAsync(stream, field => new St03nUsageRecord
        {
            UserName = field("ACCOUNT").DefaultIfEmpty(field("USER")).DefaultIfEmpty(field("BNAME")),
            TCode = field("TCODE").DefaultIfEmpty(field("ENTRY_ID")),
            Period = field("PERIOD"),
            ExecutionCount = ParseCount(field("COUNTER").DefaultIfEmpty(field("STEPS")).DefaultIfEmpty(field("COUNT"))),
            ResponseTime = ParseCount(field("RESPTI")),
        }, item => !string.IsNullOrWhiteSpace(item.UserName) && !string.IsNullOrWhiteSpace(item.TCode));

    /// <summary>
    /// Blank, signed, decimal or non-numeric counts give 0. Group separators follow the invariant
    /// culture, so "1,234" reads as 1234. In a comma-delimited file such a value survives only if
    /// it is quoted.
    /// </summary>
    private static int ParseCount(string value) =>
        int.TryParse(value, NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var n) ? n : 0;
}
