/*
 * Reads a user master export into SapUser records and hosts the CSV helpers the other parsers
 * share. Each parse reads the header once to build a case-insensitive name-to-index map and choose
 * one delimiter, then splits every later line with it and pulls fields by name, so column order
 * does not matter. User type, lock flags and license class codes become enums, and dates become
 * nullable DateTime values.
 */
using System.Globalization;
using SAPGuard.Core.Constants;
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Infrastructure.Parsers;

/// <summary>
/// Parser for USR02 CSV exports from SAP SE16.
/// Expected columns: MANDT, BNAME, USTYP, TRDAT, UFLAG, GLTGB, ERDAT
/// </summary>
public class Usr02CsvParser : ICsvParser<SapUser>
{
    public async Task<List<SapUser>> ParseAsync(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return await ParseAsync(stream);
    }

    public async Task<List<SapUser>> ParseAsync(Stream stream)
    {
        var users = new List<SapUser>();
        // Disposing the reader also closes the stream passed in, so the caller cannot reuse it
        // afterwards.
        using var reader = new StreamReader(stream);

        // Read header
        var headerLine = await reader.ReadLineAsync();
        if (headerLine is null) return users;

        var headers = ParseCsvLine(headerLine);
        var colMap = BuildColumnMap(headers);
        var delimiter = DelimiterOf(headerLine);

        while (await reader.ReadLineAsync() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            var fields = ParseCsvLine(line, delimiter);
            var user = new SapUser
            {
                UserName = GetField(fields, colMap, "BNAME"),
                UserType = ParseUserType(GetField(fields, colMap, "USTYP")),
                LastLogonDate = ParseDate(GetField(fields, colMap, "TRDAT")),
                LockStatus = ParseLockStatus(GetField(fields, colMap, "UFLAG")),
                ValidUntil = ParseDate(GetField(fields, colMap, "GLTGB")),
                CreatedDate = ParseDate(GetField(fields, colMap, "ERDAT")),
                ClientId = GetField(fields, colMap, "MANDT"),
                FullName = GetField(fields, colMap, "NAME_TEXT"),
                CurrentLicenseType = ParseLicenseType(GetField(fields, colMap, "CLASS")),
            };

            // Only the user name is required; other missing columns fall back to empty text,
            // Unknown, Unlocked or null.
            if (!string.IsNullOrWhiteSpace(user.UserName))
                users.Add(user);
        }

        return users;
    }

    private static SapUserType ParseUserType(string value) => value.ToUpperInvariant() switch
    {
        "A" => SapUserType.Dialog,
        "B" => SapUserType.System,
        "C" => SapUserType.Communication,
        "S" => SapUserType.Service,
        "L" => SapUserType.Reference,
        _ => SapUserType.Unknown,
    };

    /// <summary>
    /// Values outside the listed ones still resolve: another positive value such as 96 becomes
    /// LockedByAdmin, while a negative number, blank or non-numeric text reads as Unlocked.
    /// </summary>
    private static UserLockStatus ParseLockStatus(string value)
    {
        if (int.TryParse(value, out int flags))
        {
            return flags switch
            {
                0 => UserLockStatus.Unlocked,
                32 or 64 => UserLockStatus.LockedByAdmin,
                128 => UserLockStatus.LockedByFailedLogon,
                192 => UserLockStatus.LockedByBoth,
                _ when flags > 0 => UserLockStatus.LockedByAdmin,
                _ => UserLockStatus.Unlocked,
            };
        }
        return UserLockStatus.Unlocked;
    }

    private static SapLicenseType ParseLicenseType(string value)
    {
        if (int.TryParse(value, out int typeId))
        {
            return SapDefaults.UsmmTypeIdMap.GetValueOrDefault(typeId, SapLicenseType.Unknown);
        }
        return SapLicenseType.Unknown;
    }

    /// <summary>
    /// This accepts dd.MM.yyyy in addition to the two ISO forms; a blank, eight-zero or otherwise
    /// unparseable value becomes null.
    /// </summary>
    private static DateTime? ParseDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value == "00000000") return null;

        // SAP date format: YYYYMMDD
        if (DateTime.TryParseExact(value, ["yyyyMMdd", "yyyy-MM-dd", "dd.MM.yyyy"],
            null, DateTimeStyles.None, out var date))
        {
            return date;
        }
        return null;
    }

    /// <summary>
    /// Reads a header line, then maps each non-empty row through <paramref name="map"/>
    /// (which reads a field by column name) and keeps the rows that pass <paramref name="keep"/>.
    /// </summary>
    internal static async Task<List<T>> ParseRowsAsync<T>(Stream stream, Func<Func<string, string>, T> map, Func<T, bool> keep)
    {
        var items = new List<T>();
        using var reader = new StreamReader(stream);

        var headerLine = await reader.ReadLineAsync();
        if (headerLine is null) return items;

        var colMap = BuildColumnMap(ParseCsvLine(headerLine));
        var delimiter = DelimiterOf(headerLine);

        while (await reader.ReadLineAsync() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            var fields = ParseCsvLine(line, delimiter);
            // The map callback gets a lookup that returns a trimmed field by column name, or empty
            // text, so it never handles indexes itself.
            var item = map(column => GetField(fields, colMap, column));
            if (keep(item))
                items.Add(item);
        }

        return items;
    }

    /// <summary>The delimiter of an export: tab, semicolon or comma, whichever its header line holds (in that order).</summary>
    internal static string DelimiterOf(string headerLine) =>
        headerLine.Contains('\t') ? "\t" : headerLine.Contains(';') ? ";" : ",";

    /// <summary>Splits a line on <paramref name="delimiters"/> (any of the three where not given) outside quotes.</summary>
    internal static string[] ParseCsvLine(string line, string delimiters = ",;\t")
    {
        var result = new List<string>();
        var current = new System.Text.StringBuilder();
        var inQuotes = false;

        foreach (var ch in line)
        {
            // A quote only toggles quoted mode and is never copied, so a delimiter inside quotes
            // stays in the field and a doubled quote disappears instead of producing a literal
            // quote.
            if (ch == '"') { inQuotes = !inQuotes; continue; }
            if (delimiters.Contains(ch) && !inQuotes) { result.Add(current.ToString().Trim()); current.Clear(); continue; }
            current.Append(ch);
        }
        // The last field is added after the loop, so an empty line yields one empty field and a
        // trailing delimiter yields a final empty field.
        result.Add(current.ToString().Trim());
        return result.ToArray();
    }

    internal static Dictionary<string, int> BuildColumnMap(string[] headers)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < headers.Length; i++)
            map[headers[i].Trim().Trim('"').ToUpperInvariant()] = i;
        return map;
    }

    internal static string GetField(string[] fields, Dictionary<string, int> colMap, string column)
    {
        // A short row or a column absent from the header yields empty text instead of an
        // exception, which is why callers test required fields for blanks.
        if (colMap.TryGetValue(column, out var index) && index < fields.Length)
            return fields[index].Trim().Trim('"');
        return string.Empty;
    }
}
