/*
 * Reads an RFC destination export into RfcDestination records, following the header-then-rows flow
 * shared with the other CSV parsers and using Usr02CsvParser for splitting and column lookup.
 */
using SAPGuard.Core.Entities;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Infrastructure.Parsers;

/// <summary>
/// Parser for RFCDES CSV exports from SAP SE16.
/// Expected columns: RFCDEST (Destination), RFCTYPE, RFCDOC (Description), RFCOPTIONS
/// </summary>
public class RfcDesCsvParser : ICsvParser<RfcDestination>
{
    public async Task<List<RfcDestination>> ParseAsync(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return await ParseAsync(stream);
    }

    public async Task<List<RfcDestination>> ParseAsync(Stream stream)
    {
        var items = new List<RfcDestination>();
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
            var rfcDest = Usr02CsvParser.GetField(fields, colMap, "RFCDEST");
            // Only the destination name decides whether a row is kept; type, description and
            // options may be blank and become empty strings when their column is missing.
            // TargetHost receives the whole trimmed RFCOPTIONS text, with no host extracted from
            // it.
            if (!string.IsNullOrWhiteSpace(rfcDest))
            {
                items.Add(new RfcDestination
                {
                    RfcDest = rfcDest,
                    RfcType = Usr02CsvParser.GetField(fields, colMap, "RFCTYPE"),
                    Description = Usr02CsvParser.GetField(fields, colMap, "RFCDOC"),
                    TargetHost = Usr02CsvParser.GetField(fields, colMap, "RFCOPTIONS"),
                });
            }
        }

        return items;
    }
}
