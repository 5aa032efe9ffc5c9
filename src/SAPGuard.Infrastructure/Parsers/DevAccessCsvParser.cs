using SAPGuard.Core.Entities;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Infrastructure.Parsers;

/// <summary>
/// Parser for DEVACCESS (developer keys) CSV exports from SAP SE16.
/// Expected columns: UNAME, ACCESSKEY (or BNAME, DEVKEY)
/// </summary>
public class DevAccessCsvParser : ICsvParser<DevAccessRecord>
{
    public async Task<List<DevAccessRecord>> ParseAsync(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return await ParseAsync(stream);
    }

    /// <summary>
    /// BNAME and DEVKEY are read only when UNAME or ACCESSKEY is blank or missing. Rows with
    /// neither user column are dropped.
    /// </summary>
    public Task<List<DevAccessRecord>> ParseAsync(Stream stream) =>
        Usr02CsvParser.ParseRowsAsync(stream, field => new DevAccessRecord
        {
            UserName = field("UNAME").DefaultIfEmpty(field("BNAME")),
            DevKey = field("ACCESSKEY").DefaultIfEmpty(field("DEVKEY")),
        }, item => !string.IsNullOrWhiteSpace(item.UserName));
}
