/*
 * Stores and loads SAP engine measurements in the Engines table, using the connection from
 * DatabaseService; reads are ordered by EngineId. Quantities pass through double, and the
 * suspicious flag is stored as the integer 1 or 0. SaveAsync only inserts, inside one transaction,
 * and ClearAsync deletes every row.
 */
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Infrastructure.Repositories;

public class EngineRepository : IEngineRepository
{
    private readonly DatabaseService _db;
    public EngineRepository(DatabaseService db) { _db = db; }

    public async Task<List<SapEngine>> GetAllAsync()
    {
        var conn = _db.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM Engines ORDER BY EngineId";
        using var r = await cmd.ExecuteReaderAsync();
        var items = new List<SapEngine>();
        while (await r.ReadAsync())
        {
            items.Add(new SapEngine
            {
                Id = r.GetInt32(0),
                EngineId = r.GetString(r.GetOrdinal("EngineId")),
                EngineName = r.GetString(r.GetOrdinal("EngineName")),
                Metric = r.GetString(r.GetOrdinal("Metric")),
                LicensedQuantity = (decimal)r.GetDouble(r.GetOrdinal("LicensedQuantity")),
                MeasuredQuantity = (decimal)r.GetDouble(r.GetOrdinal("MeasuredQuantity")),
                ComplianceStatus = (EngineComplianceStatus)r.GetInt32(r.GetOrdinal("ComplianceStatus")),
                IsSuspicious = r.GetInt32(r.GetOrdinal("IsSuspicious")) != 0
            });
        }
        return items;
    }

    public async Task SaveAsync(List<SapEngine> engines)
    {
        var conn = _db.GetConnection();
        // All engines in the list are committed together; an exception before Commit leaves none
        // of them stored.
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO Engines (EngineId, EngineName, Metric, LicensedQuantity, MeasuredQuantity, ComplianceStatus, IsSuspicious)\nVALUES (@id, @name, @metric, @lic, @meas, @status, @susp)";
        foreach (var e in engines)
        {
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@id", e.EngineId);
            cmd.Parameters.AddWithValue("@name", e.EngineName);
            cmd.Parameters.AddWithValue("@metric", e.Metric);
            cmd.Parameters.AddWithValue("@lic", (double)e.LicensedQuantity);
            cmd.Parameters.AddWithValue("@meas", (double)e.MeasuredQuantity);
            cmd.Parameters.AddWithValue("@status", (int)e.ComplianceStatus);
            cmd.Parameters.AddWithValue("@susp", e.IsSuspicious ? 1 : 0);
            await cmd.ExecuteNonQueryAsync();
        }
        tx.Commit();
    }

    public async Task ClearAsync()
    {
        var conn = _db.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM Engines";
        await cmd.ExecuteNonQueryAsync();
    }
}
