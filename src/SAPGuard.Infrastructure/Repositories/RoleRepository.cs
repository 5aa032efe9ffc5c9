/*
 * Reads and writes user-to-role assignments in the UserRoles table over the connection from
 * DatabaseService. The role list is not read from a separate table; it is built from the distinct
 * role names already assigned to users. Validity dates are stored as round-trip text or as NULL.
 */
using Microsoft.Data.Sqlite;
using SAPGuard.Core.Entities;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Infrastructure.Repositories;

public class RoleRepository : IRoleRepository
{
    private readonly DatabaseService _db;
    public RoleRepository(DatabaseService db) { _db = db; }

    public async Task<List<SapRole>> GetAllAsync()
    {
        var conn = _db.GetConnection();
        using var cmd = conn.CreateCommand();
        // A role assigned to several users appears once: rows (U1, R1) and (U2, R1) give a single
        // SapRole R1 with only RoleName filled.
        cmd.CommandText = "SELECT DISTINCT RoleName FROM UserRoles ORDER BY RoleName";
        using var reader = await cmd.ExecuteReaderAsync();
        var roles = new List<SapRole>();
        while (await reader.ReadAsync())
            roles.Add(new SapRole { RoleName = reader.GetString(0) });
        return roles;
    }

    public async Task<List<UserRole>> GetUserRolesAsync(string userName)
    {
        var conn = _db.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM UserRoles WHERE UserName = @u";
        cmd.Parameters.AddWithValue("@u", userName);
        using var reader = await cmd.ExecuteReaderAsync();
        var roles = new List<UserRole>();
        while (await reader.ReadAsync())
            roles.Add(new UserRole { Id = reader.GetInt32(0), UserName = reader.GetString(reader.GetOrdinal("UserName")), RoleName = reader.GetString(reader.GetOrdinal("RoleName")), ValidFrom = UserRepository.ParseNullableDate(reader, "ValidFrom"), ValidTo = UserRepository.ParseNullableDate(reader, "ValidTo") });
        return roles;
    }

    public async Task SaveRolesAsync(List<SapRole> roles)
    {
        await Task.CompletedTask;
    }

    public async Task SaveUserRolesAsync(List<UserRole> userRoles)
    {
        var conn = _db.GetConnection();
        // All inserts share one transaction that is committed only after the last row, so a
        // failure part way through leaves none of this batch stored.
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO UserRoles (UserName, RoleName, ValidFrom, ValidTo) VALUES (@u, @r, @vf, @vt)";
        foreach (var ur in userRoles)
        {
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@u", ur.UserName);
            cmd.Parameters.AddWithValue("@r", ur.RoleName);
            // A missing date becomes DBNull, so the column holds SQL NULL; a date that is set is
            // written in the round-trip "o" format.
            cmd.Parameters.AddWithValue("@vf", (object?)ur.ValidFrom?.ToString("o") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@vt", (object?)ur.ValidTo?.ToString("o") ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }
        tx.Commit();
    }

    public async Task ClearAsync()
    {
        var conn = _db.GetConnection();
        using var cmd = conn.CreateCommand();
        // Both statements run in order on one command without a transaction, clearing the
        // assignments first and then the Roles table.
        cmd.CommandText = "DELETE FROM UserRoles; DELETE FROM Roles;";
        await cmd.ExecuteNonQueryAsync();
    }
}
