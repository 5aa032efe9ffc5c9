/*
 * Reads a user-to-role assignment export into UserRole records with optional validity dates. It
 * follows the same header-then-rows flow as the other CSV parsers, relying on Usr02CsvParser for
 * splitting and column lookup, and converts the two date columns through its own ParseDate.
 */
using System.Globalization;
using SAPGuard.Core.Entities;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Infrastructure.Parsers;

/// <summary>
/// Parser for AGR_USERS CSV exports from SAP SE16.
/// Expected columns: MANDT, AGR_NAME, UNAME, FROM_DAT, TO_DAT
/// </summary>
public class AgrUsersCsvParser : ICsvParser<UserRole>
{
    public async Task<List<UserRole>> ParseAsync(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return await ParseAsync(stream);
    }

    public async Task<List<UserRole>> ParseAsync(Stream stream)
    {
        var roles = new List<UserRole>();
        using var reader = new StreamReader(stream);

        var headerLine = await reader.ReadLineAsync();
        if (headerLine is null) return roles;

        var headers = Usr02CsvParser.ParseCsvLine(headerLine);
        var colMap = Usr02CsvParser.BuildColumnMap(headers);
        var delimiter = Usr02CsvParser.DelimiterOf(headerLine);

        while (await reader.ReadLineAsync() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            var fields = Usr02CsvParser.ParseCsvLine(line, delimiter);
            var role = new UserRole
            {
                RoleName = Usr02CsvParser.GetField(fields, colMap, "AGR_NAME"),
                UserName = Usr02CsvParser.GetField(fields, colMap, "UNAME"),
                ValidFrom = ParseDate(Usr02CsvParser.GetField(fields, colMap, "FROM_DAT")),
                ValidTo = ParseDate(Usr02CsvParser.GetField(fields, colMap, "TO_DAT")),
            };

            // A row needs both a role and a user name to be kept; blank or unparseable dates do
            // not drop it, they just leave ValidFrom or ValidTo null.
            if (!string.IsNullOrWhiteSpace(role.RoleName) && !string.IsNullOrWhiteSpace(role.UserName))
                roles.Add(role);
        }

        return roles;
    }

    /// <summary>
    /// Only the yyyyMMdd and yyyy-MM-dd forms parse; any other form, a blank value and the
    /// eight-zero placeholder all give null instead of an error.
    /// </summary>
    private static DateTime? ParseDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value == "00000000") return null;
        if (DateTime.TryParseExact(value, ["yyyyMMdd", "yyyy-MM-dd"],
            null, DateTimeStyles.None, out var date))
        {
            return date;
        }
        return null;
    }
}
