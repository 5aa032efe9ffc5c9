/*
 * Reads and writes RFC destinations and digital-access entries in two tables, using the connection
 * from DatabaseService. Enums are stored as integers and decimals as doubles, and both are
 * converted back on read. The save methods only insert, each in one transaction per call, so
 * saving the same list twice stores it twice. Replacing the stored data takes ClearAsync followed
 * by the saves.
 */
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Infrastructure.Repositories;

public class DigitalAccessRepository : IDigitalAccessRepository
{
    private readonly DatabaseService _db;
    public DigitalAccessRepository(DatabaseService db) { _db = db; }

    public async Task<List<RfcDestination>> GetDestinationsAsync()
    {
        // The connection is not disposed here; only the command and the reader are.
        var conn = _db.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM RfcDestinations ORDER BY RfcDest";
        using var r = await cmd.ExecuteReaderAsync();
        var items = new List<RfcDestination>();
        while (await r.ReadAsync())
        {
            items.Add(new RfcDestination
            {
                Id = r.GetInt32(0),
                RfcDest = r.GetString(r.GetOrdinal("RfcDest")),
                RfcType = r.GetString(r.GetOrdinal("RfcType")),
                Description = r.GetString(r.GetOrdinal("Description")),
                TargetHost = r.GetString(r.GetOrdinal("TargetHost")),
                SystemNumber = r.GetString(r.GetOrdinal("SystemNumber")),
                AccessType = (IndirectAccessType)r.GetInt32(r.GetOrdinal("AccessType")),
                RiskLevel = (RiskLevel)r.GetInt32(r.GetOrdinal("RiskLevel"))
            });
        }
        return items;
    }

    public async Task SaveDestinationsAsync(List<RfcDestination> destinations)
    {
        var conn = _db.GetConnection();
        // If any insert throws, Commit is never reached and disposing the transaction rolls it
        // back, so the list is stored all or nothing.
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO RfcDestinations (RfcDest, RfcType, Description, TargetHost, SystemNumber, AccessType, RiskLevel)\nVALUES (@dest, @type, @desc, @host, @sysnr, @at, @rl)";
        foreach (var d in destinations)
        {
            // One command is reused for every row, so the old parameters are removed before the
            // new ones are added under the same names.
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@dest", d.RfcDest);
            cmd.Parameters.AddWithValue("@type", d.RfcType);
            cmd.Parameters.AddWithValue("@desc", d.Description);
            cmd.Parameters.AddWithValue("@host", d.TargetHost);
            cmd.Parameters.AddWithValue("@sysnr", d.SystemNumber);
            cmd.Parameters.AddWithValue("@at", (int)d.AccessType);
            cmd.Parameters.AddWithValue("@rl", (int)d.RiskLevel);
            await cmd.ExecuteNonQueryAsync();
        }
        tx.Commit();
    }

    public async Task<List<DigitalAccessEntry>> GetEntriesAsync()
    {
        var conn = _db.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM DigitalAccessEntries ORDER BY Id";
        using var r = await cmd.ExecuteReaderAsync();
        var items = new List<DigitalAccessEntry>();
        while (await r.ReadAsync())
        {
            // DocumentType may be NULL; IsDBNull turns that back into a null enum, matching the
            // DBNull written in SaveEntriesAsync.
            var docType = r.GetOrdinal("DocumentType");
            items.Add(new DigitalAccessEntry
            {
                Id = r.GetInt32(0),
                AccessType = (IndirectAccessType)r.GetInt32(r.GetOrdinal("AccessType")),
                SourceSystem = r.GetString(r.GetOrdinal("SourceSystem")),
                Description = r.GetString(r.GetOrdinal("Description")),
                DocumentType = r.IsDBNull(docType) ? null : (DigitalAccessDocType)r.GetInt32(docType),
                EstimatedDocumentCount = r.GetInt32(r.GetOrdinal("EstimatedDocumentCount")),
                EstimatedCost = (decimal)r.GetDouble(r.GetOrdinal("EstimatedCost")),
                RiskLevel = (RiskLevel)r.GetInt32(r.GetOrdinal("RiskLevel"))
            });
        }
        return items;
    }

    public async Task SaveEntriesAsync(List<DigitalAccessEntry> entries)
    {
        var conn = _db.GetConnection();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO DigitalAccessEntries (AccessType, SourceSystem, Description, DocumentType, EstimatedDocumentCount, EstimatedCost, RiskLevel)\nVALUES (@at, @src, @desc, @dt, @cnt, @cost, @rl)";
        foreach (var e in entries)
        {
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@at", (int)e.AccessType);
            cmd.Parameters.AddWithValue("@src", e.SourceSystem);
            cmd.Parameters.AddWithValue("@desc", e.Description);
            // AddWithValue cannot take null, so a missing type is written as DBNull. For example,
            // a null DocumentType becomes DBNull, and a set one becomes its integer value.
            cmd.Parameters.AddWithValue("@dt", (object?)(int?)e.DocumentType ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@cnt", e.EstimatedDocumentCount);
            cmd.Parameters.AddWithValue("@cost", (double)e.EstimatedCost);
            cmd.Parameters.AddWithValue("@rl", (int)e.RiskLevel);
            await cmd.ExecuteNonQueryAsync();
        }
        tx.Commit();
    }

    public async Task ClearAsync()
    {
        var conn = _db.GetConnection();
        using var cmd = conn.CreateCommand();
        // One command empties both tables, and no transaction wraps it.
        cmd.CommandText = "DELETE FROM RfcDestinations; DELETE FROM DigitalAccessEntries;";
        await cmd.ExecuteNonQueryAsync();
    }
}
