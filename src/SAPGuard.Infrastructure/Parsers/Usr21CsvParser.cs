using SAPGuard.Core.Entities;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Infrastructure.Parsers;

/// <summary>
/// Parser for USR21 (user name → person and address number) CSV exports from SAP SE16.
/// Expected columns: MANDT, BNAME, PERSNUMBER, ADDRNUMBER, NAME_TEXT, SMTP_ADDR
/// </summary>
public class Usr21CsvParser : ICsvParser<Usr21Record>
{
    /// <summary>
    /// The await sits inside the using scope; returning the task directly would dispose the stream
    /// before parsing finished.
    /// </summary>
    public async Task<List<Usr21Record>> ParseAsync(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return await ParseAsync(stream);
    }

    /// <summary>
    /// Rows with a blank BNAME are skipped, so every returned record has a user name. MANDT is read
    /// past and not kept.
    /// </summary>
    public Task<List<Usr21Record>> ParseAsync(Stream stream) =>
        Usr02CsvParser.ParseRowsAsync(stream, field => new Usr21Record
        {
            UserName = field("BNAME"),
            PersonNumber = field("PERSNUMBER"),
            AddressNumber = field("ADDRNUMBER"),
            NameText = field("NAME_TEXT"),
            Email = field("SMTP_ADDR"),
        }, item => !string.IsNullOrWhiteSpace(item.UserName));
}
