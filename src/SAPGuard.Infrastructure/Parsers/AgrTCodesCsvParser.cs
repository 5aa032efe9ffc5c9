/*
 * Reads a role-to-transaction export into RoleTCode pairs, using the shared helpers on
 * Usr02CsvParser to split lines, detect the delimiter and look up columns by header name. The file
 * path overload opens the file and passes the stream to the stream overload, which reads the
 * header first and then one record per line.
 */
using SAPGuard.Core.Entities;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Infrastructure.Parsers;

/// <summary>
/// Parser for AGR_TCODES (Role–TCode access) CSV exports from SAP SE16.
/// Expected columns: MANDT, AGR_NAME, TCODE
/// </summary>
public class AgrTCodesCsvParser : ICsvParser<RoleTCode>
{
    public async Task<List<RoleTCode>> ParseAsync(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return await ParseAsync(stream);
    }

    public async Task<List<RoleTCode>> ParseAsync(Stream stream)
    {
        var items = new List<RoleTCode>();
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
            var item = new RoleTCode
            {
                RoleName = Usr02CsvParser.GetField(fields, colMap, "AGR_NAME"),
                TCode = Usr02CsvParser.GetField(fields, colMap, "TCODE"),
            };

            // Rows lacking either the role or the transaction code, whether the value is blank or
            // the column is absent from the header, are dropped rather than returned with empty
            // values.
            if (!string.IsNullOrWhiteSpace(item.RoleName) && !string.IsNullOrWhiteSpace(item.TCode))
                items.Add(item);
        }

        return items;
    }
}
