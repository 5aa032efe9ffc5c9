using SAPGuard.Core.Entities;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Infrastructure.Parsers;

/// <summary>
/// Parser for USR06 (USMM licence type per user) CSV exports from SAP SE16.
/// Expected columns: MANDT, BNAME, LIC_TYPE, SURCHARGE, VONDAT, BISDAT
/// </summary>
public class Usr06CsvParser : ICsvParser<Usr06Record>
{
    /// <summary>
    /// Parsing runs inside the using scope, so the file stays open until every row is read and is
    /// closed afterwards.
    /// </summary>
    public async Task<List<Usr06Record>> ParseAsync(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return await ParseAsync(stream);
    }

    /// <summary>
    /// Rows whose BNAME is empty or whitespace are dropped. MANDT is not mapped, so records from
    /// different clients are not told apart.
    /// </summary>
    public Task<List<Usr06Record>> ParseAsync(Stream stream) =>
        Usr02CsvParser.ParseRowsAsync(stream, field => new Usr06Record
        {
            UserName = field("BNAME"),
            LicenseType = field("LIC_TYPE"),
            SurchargeKey = field("SURCHARGE"),
            ValidFrom = field("VONDAT"),
            ValidTo = field("BISDAT"),
        }, item => !string.IsNullOrWhiteSpace(item.UserName));
}
