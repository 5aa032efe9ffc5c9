/*
 * Stores and loads optimisation recommendations in the SQLite Recommendations table through the
 * connection held by DatabaseService. Enum fields are written as their integer values and money
 * amounts as doubles. ReadRecommendations is the one place that turns rows back into
 * UserRecommendation objects for the three query methods. SaveAsync only appends rows and
 * ClearAsync removes every row, so replacing a set of results means clearing before saving.
 */
using Microsoft.Data.Sqlite;
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Infrastructure.Repositories;

public class RecommendationRepository : IRecommendationRepository
{
    private readonly DatabaseService _db;
    public RecommendationRepository(DatabaseService db) { _db = db; }

    public async Task<List<UserRecommendation>> GetAllAsync()
    {
        // The connection comes from DatabaseService and is not disposed here, so its lifetime
        // belongs to that service; only the command is disposed.
        var conn = _db.GetConnection();
        using var cmd = conn.CreateCommand();
        // Highest savings come first; the filtered queries below return rows in no guaranteed
        // order.
        cmd.CommandText = "SELECT * FROM Recommendations ORDER BY AnnualSavings DESC";
        return await ReadRecommendations(cmd);
    }

    public async Task<List<UserRecommendation>> GetByUserAsync(string userName)
    {
        var conn = _db.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM Recommendations WHERE UserName = @u";
        cmd.Parameters.AddWithValue("@u", userName);
        return await ReadRecommendations(cmd);
    }

    public async Task<List<UserRecommendation>> GetByRuleAsync(OptimizationRule rule)
    {
        var conn = _db.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM Recommendations WHERE Rule = @r";
        cmd.Parameters.AddWithValue("@r", (int)rule);
        return await ReadRecommendations(cmd);
    }

    public async Task SaveAsync(List<UserRecommendation> recommendations)
    {
        var conn = _db.GetConnection();
        // If any insert throws, the transaction is disposed without Commit and SQLite rolls it
        // back, so a list is stored completely or not at all; an empty list commits an empty
        // transaction.
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO Recommendations (UserName, Rule, Action, FromType, ToType, AnnualSavings, ComplianceRisk, Justification, RiskLevel, GeneratedAt)\nVALUES (@un, @rule, @act, @ft, @tt, @sav, @risk, @just, @rl, @gen)";
        foreach (var r in recommendations)
        {
            // One command is reused for every row, so the previous row's parameters are cleared
            // before the next set is bound.
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@un", r.UserName);
            cmd.Parameters.AddWithValue("@rule", (int)r.Rule);
            cmd.Parameters.AddWithValue("@act", (int)r.Action);
            cmd.Parameters.AddWithValue("@ft", (int)r.FromType);
            cmd.Parameters.AddWithValue("@tt", (int)r.ToType);
            // Decimals are stored as doubles, and the cast back to decimal keeps at most about 15
            // significant digits, so values needing more come back rounded.
            cmd.Parameters.AddWithValue("@sav", (double)r.AnnualSavings);
            cmd.Parameters.AddWithValue("@risk", (double)r.ComplianceRisk);
            cmd.Parameters.AddWithValue("@just", r.Justification);
            cmd.Parameters.AddWithValue("@rl", (int)r.RiskLevel);
            // The round-trip "o" format writes ISO 8601 text, including any UTC or offset suffix,
            // which ReadRecommendations reads back with DateTime.Parse.
            cmd.Parameters.AddWithValue("@gen", r.GeneratedAt.ToString("o"));
            await cmd.ExecuteNonQueryAsync();
        }
        tx.Commit();
    }

    public async Task ClearAsync()
    {
        var conn = _db.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM Recommendations";
        await cmd.ExecuteNonQueryAsync();
    }

    private static async Task<List<UserRecommendation>> ReadRecommendations(SqliteCommand cmd)
    {
        using var r = await cmd.ExecuteReaderAsync();
        var items = new List<UserRecommendation>();
        while (await r.ReadAsync())
        {
            // Column 0 is taken as Id, so the table's first column must be the integer key, while
            // every other column is found by name. Each stored integer is cast back to its enum,
            // so renumbering an enum changes the meaning of saved rows.
            items.Add(new UserRecommendation
            {
                Id = r.GetInt32(0),
                UserName = r.GetString(r.GetOrdinal("UserName")),
                Rule = (OptimizationRule)r.GetInt32(r.GetOrdinal("Rule")),
                Action = (RecommendationAction)r.GetInt32(r.GetOrdinal("Action")),
                FromType = (SapLicenseType)r.GetInt32(r.GetOrdinal("FromType")),
                ToType = (SapLicenseType)r.GetInt32(r.GetOrdinal("ToType")),
                AnnualSavings = (decimal)r.GetDouble(r.GetOrdinal("AnnualSavings")),
                ComplianceRisk = (decimal)r.GetDouble(r.GetOrdinal("ComplianceRisk")),
                Justification = r.GetString(r.GetOrdinal("Justification")),
                RiskLevel = (RiskLevel)r.GetInt32(r.GetOrdinal("RiskLevel")),
                GeneratedAt = DateTime.Parse(r.GetString(r.GetOrdinal("GeneratedAt")))
            });
        }
        return items;
    }
}
