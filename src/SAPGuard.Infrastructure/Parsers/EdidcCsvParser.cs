using SAPGuard.Core.Entities;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Infrastructure.Parsers;

/// <summary>
/// Parser for EDIDC (IDoc control records) CSV exports from SAP SE16.
/// The partner is the receiver of outbound IDocs (DIRECT 1) and the sender of inbound ones.
/// Expected columns: DOCNUM, MESTYP, IDOCTP, DIRECT, RCVPRN, RCVPRT, SNDPRN, SNDPRT, STATUS, CREDAT, CRETIM
/// </summary>
public class EdidcCsvParser : ICsvParser<EdidcRecord>
{
    public async Task<List<EdidcRecord>> ParseAsync(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return await ParseAsync(stream);
    }

    /// <summary>
    /// Only a DIRECT value of exactly "1" selects the receiver columns; "2", a blank or any other
    /// value selects the sender columns. Rows without DOCNUM are dropped.
    /// </summary>
    public Task<List<EdidcRecord>> ParseAsync(Stream stream) =>
        Usr02CsvParser.ParseRowsAsync(stream, field => new EdidcRecord
        {
            DocNum = field("DOCNUM"),
            MessageType = field("MESTYP"),
            IdocType = field("IDOCTP"),
            Direction = field("DIRECT"),
            PartnerNumber = field(field("DIRECT") == "1" ? "RCVPRN" : "SNDPRN"),
            PartnerType = field(field("DIRECT") == "1" ? "RCVPRT" : "SNDPRT"),
            Status = field("STATUS"),
            CreatedDate = field("CREDAT"),
            CreatedTime = field("CRETIM"),
        }, item => !string.IsNullOrWhiteSpace(item.DocNum));
}
