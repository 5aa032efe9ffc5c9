using SAPGuard.Core.Entities;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Infrastructure.Parsers;

/// <summary>
/// Parser for AGR_1251 (role authorization values) CSV exports from SAP SE16.
/// Expected columns: MANDT, AGR_NAME, OBJECT, FIELD, LOW, HIGH, DELETED
/// </summary>
public class Agr1251CsvParser : ICsvParser<Agr1251Record>
{
    public async Task<List<Agr1251Record>> ParseAsync(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return await ParseAsync(stream);
    }

    /// <summary>
    /// Rows without a role name are dropped. DELETED is stored as-is in Status, so deleted entries
    /// are not filtered out here.
    /// </summary>
    public Task<List<Agr1251Record>> ParseAsync(Stream stream) =>
        Usr02CsvParser.ParseRowsAsync(stream, field => new Agr1251Record
        {
            RoleName = field("AGR_NAME"),
            AuthObject = field("OBJECT"),
            Field = field("FIELD"),
            ValueLow = field("LOW"),
            ValueHigh = field("HIGH"),
            Status = field("DELETED"),
        }, item => !string.IsNullOrWhiteSpace(item.RoleName));
}
