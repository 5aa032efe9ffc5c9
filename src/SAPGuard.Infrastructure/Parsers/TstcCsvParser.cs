/*
 * Reads a transaction code export into TCodeDefinition records, taking the description from TTEXT
 * and falling back to DESSION when TTEXT is blank or missing; StringExtensions supplies that
 * fallback.
 */
using SAPGuard.Core.Entities;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Infrastructure.Parsers;

/// <summary>
/// Parser for TSTC (Transaction Code) CSV exports from SAP SE16.
/// Expected columns: TCODE, TTEXT or DESSION (Description)
/// </summary>
public class TstcCsvParser : ICsvParser<TCodeDefinition>
{
    public async Task<List<TCodeDefinition>> ParseAsync(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return await ParseAsync(stream);
    }

    public async Task<List<TCodeDefinition>> ParseAsync(Stream stream)
    {
        var items = new List<TCodeDefinition>();
        using var reader = new StreamReader(stream);

        var headerLine = await reader.ReadLineAsync();
        if (headerLine is null) return items;

        var headers = Usr02CsvParser.ParseCsvLine(headerLine);
        var colMap = Usr02CsvParser.BuildColumnMap(headers);
        var delimiter = Usr02CsvParser.DelimiterOf(headerLine);

        while (await reader.ReadLineAsync() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            var fields = Usr02CsvParser.ParseCsvLine(line, delimiter);
            var tcode = Usr02CsvParser.GetField(fields, colMap, "TCODE");
            // Rows without a transaction code are skipped. Both description columns are looked up
            // on every kept row, because the fallback argument is evaluated before DefaultIfEmpty
            // runs; if neither has text the description is empty.
            if (!string.IsNullOrWhiteSpace(tcode))
            {
                items.Add(new TCodeDefinition
                {
                    TCode = tcode,
                    Description = Usr02CsvParser.GetField(fields, colMap, "TTEXT")
                               .DefaultIfEmpty(Usr02CsvParser.GetField(fields, colMap, "DESSION")),
                });
            }
        }

        return items;
    }
}

internal static class StringExtensions
{
    /// <summary>
    /// Whitespace-only text counts as empty, so a TTEXT made only of spaces still yields the
    /// fallback.
    /// </summary>
    public static string DefaultIfEmpty(this string value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;
}
