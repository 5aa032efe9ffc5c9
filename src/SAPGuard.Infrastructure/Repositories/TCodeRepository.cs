/*
 * Keeps the transaction-code catalogue, per-user execution counts and the role-to-code mapping in
 * three SQLite tables, all through the connection from DatabaseService. Each save method writes
 * its list in one transaction with a reused command. The readers cast stored integers back to the
 * module, license type and classification enums. Definitions are upserted, usages and role
 * mappings are plain inserts, and ClearAsync empties all three tables.
 */
using Microsoft.Data.Sqlite;
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Infrastructure.Repositories;

public class TCodeRepository : ITCodeRepository
{
    private readonly DatabaseService _db;
    public TCodeRepository(DatabaseService db) { _db = db; }

    public async Task<List<TCodeDefinition>> GetAllAsync()
    {
        var conn = _db.GetConnection();
        using var cmd = conn.CreateCommand();
        // Rows come back sorted by code, and column 0 must be the integer Id; every other field is
        // read by name.
        cmd.CommandText = "SELECT * FROM TCodeDefinitions ORDER BY TCode";
        using var reader = await cmd.ExecuteReaderAsync();
        var items = new List<TCodeDefinition>();
        while (await reader.ReadAsync())
        {
            items.Add(new TCodeDefinition
            {
                Id = reader.GetInt32(0),
                TCode = reader.GetString(reader.GetOrdinal("TCode")),
                Description = reader.GetString(reader.GetOrdinal("Description")),
                Module = (SapModule)reader.GetInt32(reader.GetOrdinal("Module")),
                RequiredLicenseType = (SapLicenseType)reader.GetInt32(reader.GetOrdinal("RequiredLicenseType")),
                ClassifiedBy = (ClassificationLayer)reader.GetInt32(reader.GetOrdinal("ClassifiedBy"))
            });
        }
        return items;
    }

    public async Task<TCodeDefinition?> GetByCodeAsync(string tCode)
    { var all = await GetAllAsync(); return all.FirstOrDefault(t => t.TCode.Equals(tCode, StringComparison.OrdinalIgnoreCase)); }

    public async Task SaveDefinitionsAsync(List<TCodeDefinition> definitions)
    {
        var conn = _db.GetConnection();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // INSERT OR REPLACE lets a repeated definition overwrite the earlier row when it hits a
        // uniqueness constraint, such as one on TCode if the table has it.
        cmd.CommandText = "INSERT OR REPLACE INTO TCodeDefinitions (TCode, Description, Module, RequiredLicenseType, ClassifiedBy)\nVALUES (@tc, @desc, @mod, @rlt, @cb)";
        foreach (var t in definitions)
        {
            // Clearing first stops the previous definition's parameters from staying bound to the
            // reused command.
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@tc", t.TCode);
            cmd.Parameters.AddWithValue("@desc", t.Description);
            cmd.Parameters.AddWithValue("@mod", (int)t.Module);
            cmd.Parameters.AddWithValue("@rlt", (int)t.RequiredLicenseType);
            cmd.Parameters.AddWithValue("@cb", (int)t.ClassifiedBy);
            await cmd.ExecuteNonQueryAsync();
        }
        tx.Commit();
    }

    public async Task SaveUsagesAsync(List<UserTCodeUsage> usages)
    {
        var conn = _db.GetConnection();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // This is a plain INSERT, so saving the same usage list twice stores each usage twice,
        // unless a table constraint rejects it; a rejection throws and rolls back the whole batch.
        cmd.CommandText = "INSERT INTO UserTCodeUsages (UserName, TCode, ExecutionCount, LastExecuted) VALUES (@u, @tc, @ec, @le)";
        foreach (var u in usages)
        {
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@u", u.UserName);
            cmd.Parameters.AddWithValue("@tc", u.TCode);
            cmd.Parameters.AddWithValue("@ec", u.ExecutionCount);
            // A null LastExecuted is stored as SQL NULL; otherwise it is stored as round-trip text
            // that is read back through UserRepository.ParseNullableDate.
            cmd.Parameters.AddWithValue("@le", (object?)u.LastExecuted?.ToString("o") ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }
        tx.Commit();
    }

    public async Task<List<UserTCodeUsage>> GetUsagesByUserAsync(string userName)
    {
        var conn = _db.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM UserTCodeUsages WHERE UserName = @u";
        cmd.Parameters.AddWithValue("@u", userName);
        using var reader = await cmd.ExecuteReaderAsync();
        var items = new List<UserTCodeUsage>();
        // ExecutionCount is read with GetInt32, so stored counts must fit in a 32-bit integer; no
        // Id is set on these objects.
        while (await reader.ReadAsync())
            items.Add(new UserTCodeUsage { UserName = reader.GetString(reader.GetOrdinal("UserName")), TCode = reader.GetString(reader.GetOrdinal("TCode")), ExecutionCount = reader.GetInt32(reader.GetOrdinal("ExecutionCount")), LastExecuted = UserRepository.ParseNullableDate(reader, "LastExecuted") });
        return items;
    }

    public async Task SaveRoleTCodesAsync(List<RoleTCode> roleTCodes)
    {
        var conn = _db.GetConnection();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // Mappings are appended as given, so duplicate role and code pairs are kept unless the
        // table forbids them.
        cmd.CommandText = "INSERT INTO RoleTCodes (RoleName, TCode) VALUES (@r, @tc)";
        foreach (var rt in roleTCodes)
        {
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@r", rt.RoleName);
            cmd.Parameters.AddWithValue("@tc", rt.TCode);
            await cmd.ExecuteNonQueryAsync();
        }
        tx.Commit();
    }

    public async Task<List<RoleTCode>> GetRoleTCodesAsync()
    {
        var conn = _db.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM RoleTCodes";
        using var reader = await cmd.ExecuteReaderAsync();
        var items = new List<RoleTCode>();
        while (await reader.ReadAsync())
            items.Add(new RoleTCode { Id = reader.GetInt32(0), RoleName = reader.GetString(reader.GetOrdinal("RoleName")), TCode = reader.GetString(reader.GetOrdinal("TCode")) });
        return items;
    }

    public async Task ClearAsync()
    {
        var conn = _db.GetConnection();
        using var cmd = conn.CreateCommand();
        // The three deletes run in sequence without a transaction, so an error in a later
        // statement leaves the earlier tables already emptied.
        cmd.CommandText = "DELETE FROM TCodeDefinitions; DELETE FROM UserTCodeUsages; DELETE FROM RoleTCodes;";
        await cmd.ExecuteNonQueryAsync();
    }
}
