/*
 * Reads and writes SAP user rows in the Users table through the shared connection from
 * DatabaseService. Reads join the Settings row with Id 1, so each mapped user carries the
 * configured inactivity threshold. MapUser builds a SapUser from each row by column name.
 * SaveUsersAsync upserts a batch inside one transaction, matching rows on the case-insensitive
 * unique UserName.
 */
using Microsoft.Data.Sqlite;
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Infrastructure.Repositories;

public class UserRepository : IUserRepository
{
    private readonly DatabaseService _db;

    public UserRepository(DatabaseService db) => _db = db;

    public async Task<List<SapUser>> GetAllAsync()
    {
        var conn = _db.GetConnection();
        using var cmd = conn.CreateCommand();
        // The LEFT JOIN on the fixed Id 1 attaches the same threshold to every user row. It
        // depends on InitializeAsync having seeded that row, because MapUser reads the column as a
        // non-null integer. Ordering follows the column's NOCASE collation.
        cmd.CommandText = "SELECT u.*, s.InactivityThresholdDays FROM Users u LEFT JOIN Settings s ON s.Id = 1 ORDER BY u.UserName";
        using var reader = await cmd.ExecuteReaderAsync();
        var users = new List<SapUser>();
        while (await reader.ReadAsync())
        {
            users.Add(MapUser(reader));
        }
        return users;
    }

    public async Task<SapUser?> GetByUserNameAsync(string userName)
    {
        var conn = _db.GetConnection();
        using var cmd = conn.CreateCommand();
        // The comparison uses the column's NOCASE collation, so a name given in any letter case
        // finds the stored user.
        cmd.CommandText = "SELECT u.*, s.InactivityThresholdDays FROM Users u LEFT JOIN Settings s ON s.Id = 1 WHERE u.UserName = @u";
        cmd.Parameters.AddWithValue("@u", userName);
        using var reader = await cmd.ExecuteReaderAsync();
        return await reader.ReadAsync() ? MapUser(reader) : null;
    }

    public async Task SaveUsersAsync(List<SapUser> users)
    {
        var conn = _db.GetConnection();
        // All inserts share one transaction. If any insert throws before Commit, disposing the
        // transaction discards the whole batch. The command must name the transaction, because
        // Microsoft.Data.Sqlite rejects commands on a connection that has an active transaction
        // otherwise.
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // On a clash with the unique UserName, INSERT OR REPLACE deletes the old row and inserts a
        // new one, so a re-saved user receives a new Id.
        cmd.CommandText = @"INSERT OR REPLACE INTO Users (UserName, FullName, Department, UserType,
    CurrentLicenseType, RecommendedLicenseType, LockStatus,
    LastLogonDate, CreatedDate, ValidUntil, SystemId, ClientId)
VALUES (@un, @fn, @dept, @ut, @clt, @rlt, @ls, @lld, @cd, @vu, @sid, @cid)";
        
        foreach (var user in users)
        {
            // The same command is reused for each user, so the previous user's parameters are
            // cleared before the new values are bound.
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@un", user.UserName);
            cmd.Parameters.AddWithValue("@fn", user.FullName);
            cmd.Parameters.AddWithValue("@dept", user.Department);
            // The user type is stored as a single character. ParseUserType maps that letter back
            // to the enum when reading.
            cmd.Parameters.AddWithValue("@ut", ((char)user.UserType).ToString());
            cmd.Parameters.AddWithValue("@clt", (int)user.CurrentLicenseType);
            cmd.Parameters.AddWithValue("@rlt", (int)user.RecommendedLicenseType);
            cmd.Parameters.AddWithValue("@ls", (int)user.LockStatus);
            // Dates are written in round-trip ISO 8601 form, and a missing date becomes SQL NULL.
            // The cast to object lets the string and DBNull share one expression.
            cmd.Parameters.AddWithValue("@lld", user.LastLogonDate?.ToString("o") ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@cd", user.CreatedDate?.ToString("o") ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@vu", user.ValidUntil?.ToString("o") ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@sid", user.SystemId);
            cmd.Parameters.AddWithValue("@cid", user.ClientId);
            await cmd.ExecuteNonQueryAsync();
        }
        tx.Commit();
    }

    public async Task ClearAsync()
    {
        var conn = _db.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM Users";
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<int> GetCountAsync()
    {
        var conn = _db.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM Users";
        // SQLite returns COUNT as a 64-bit integer, so the scalar is narrowed to int here.
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    private static SapUser MapUser(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("Id")),
        UserName = r.GetString(r.GetOrdinal("UserName")),
        FullName = r.GetString(r.GetOrdinal("FullName")),
        Department = r.GetString(r.GetOrdinal("Department")),
        UserType = ParseUserType(r.GetString(r.GetOrdinal("UserType"))),
        CurrentLicenseType = (SapLicenseType)r.GetInt32(r.GetOrdinal("CurrentLicenseType")),
        RecommendedLicenseType = (SapLicenseType)r.GetInt32(r.GetOrdinal("RecommendedLicenseType")),
        LockStatus = (UserLockStatus)r.GetInt32(r.GetOrdinal("LockStatus")),
        LastLogonDate = ParseNullableDate(r, "LastLogonDate"),
        CreatedDate = ParseNullableDate(r, "CreatedDate"),
        ValidUntil = ParseNullableDate(r, "ValidUntil"),
        SystemId = r.GetString(r.GetOrdinal("SystemId")),
        ClientId = r.GetString(r.GetOrdinal("ClientId")),
        InactivityThresholdDays = r.GetInt32(r.GetOrdinal("InactivityThresholdDays"))
    };

    /// <summary>
    /// Any letter other than the five listed maps to the enum's default value instead of throwing.
    /// </summary>
    private static SapUserType ParseUserType(string v) => v switch
    {
        "A" => SapUserType.Dialog,
        "B" => SapUserType.System,
        "C" => SapUserType.Communication,
        "S" => SapUserType.Service,
        "L" => SapUserType.Reference,
        _ => default
    };

    /// <summary>
    /// Returns null both for a NULL column and for text that DateTime.TryParse cannot read, so a
    /// malformed stored date is dropped without an exception.
    /// </summary>
    internal static DateTime? ParseNullableDate(SqliteDataReader r, string col)
    {
        var ord = r.GetOrdinal(col);
        if (r.IsDBNull(ord)) return null;
        return DateTime.TryParse(r.GetString(ord), out var d) ? d : null;
    }
}
