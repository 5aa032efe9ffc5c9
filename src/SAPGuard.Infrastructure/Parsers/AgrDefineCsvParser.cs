using SAPGuard.Core.Entities;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Infrastructure.Parsers;

/// <summary>
/// Parser for AGR_DEFINE (role definitions) CSV exports from SAP SE16.
/// Expected columns: MANDT, AGR_NAME, PARENT_AGR, AGR_TYPE, TEXT
/// </summary>
public class AgrDefineCsvParser : ICsvParser<AgrDefineRecord>
{
    public async Task<List<AgrDefineRecord>> ParseAsync(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return await ParseAsync(stream);
    }

    /// <summary>
    /// Rows without AGR_NAME are dropped. The parent role, role type and text are kept as read, and
    /// each is empty when its column is missing.
    /// </summary>
    public Task<List<AgrDefineRecord>> ParseAsync(Stream stream) =>
        Usr02CsvParser.ParseRowsAsync(stream, field => new AgrDefineRecord
        {
            RoleName = field("AGR_NAME"),
            ParentRole = field("PARENT_AGR"),
            RoleType = field("AGR_TYPE"),
            Description = field("TEXT"),
        }, item => !string.IsNullOrWhiteSpace(item.RoleName));
}
