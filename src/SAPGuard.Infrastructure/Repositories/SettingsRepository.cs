/*
 * Persists the application settings as a single row with Id 1, and license pricing rows, in SQLite
 * through DatabaseService. Enums go in as integers and decimals as doubles, which mirrors how the
 * readers cast them back.
 */
using Microsoft.Data.Sqlite;
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Infrastructure.Repositories;

public class SettingsRepository : ISettingsRepository
{
    private readonly DatabaseService _db;
    public SettingsRepository(DatabaseService db) { _db = db; }

    public async Task<AppSettings> GetAsync()
    {
        var conn = _db.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM Settings WHERE Id = 1";
        using var r = await cmd.ExecuteReaderAsync();
        // When no row is stored yet, a new AppSettings is returned, so callers get that object's
        // own defaults rather than null.
        if (!await r.ReadAsync()) return new AppSettings();
        return new AppSettings
        {
            Language = (AppLanguage)r.GetInt32(r.GetOrdinal("Language")),
            LicensingModel = (LicensingModel)r.GetInt32(r.GetOrdinal("LicensingModel")),
            DeploymentType = (DeploymentType)r.GetInt32(r.GetOrdinal("DeploymentType")),
            InactivityThresholdDays = r.GetInt32(r.GetOrdinal("InactivityThresholdDays")),
            CompanyName = r.GetString(r.GetOrdinal("CompanyName")),
            SystemLandscapeDescription = r.GetString(r.GetOrdinal("SystemLandscapeDescription")),
            PenaltyMultiplier = (decimal)r.GetDouble(r.GetOrdinal("PenaltyMultiplier")),
            LastAnalysisDate = UserRepository.ParseNullableDate(r, "LastAnalysisDate")
        };
    }

    public async Task SaveAsync(AppSettings s)
    {
        var conn = _db.GetConnection();
        using var cmd = conn.CreateCommand();
        // Id is fixed at 1, the row GetAsync reads. If Id is the table's key, INSERT OR REPLACE
        // overwrites that row, so repeated saves keep one settings row.
        cmd.CommandText = "INSERT OR REPLACE INTO Settings (Id, Language, LicensingModel, DeploymentType,\n    InactivityThresholdDays, CompanyName, SystemLandscapeDescription, PenaltyMultiplier, LastAnalysisDate)\nVALUES (1, @lang, @lm, @dt, @ith, @cn, @sld, @pm, @lad)";
        cmd.Parameters.AddWithValue("@lang", (int)s.Language);
        cmd.Parameters.AddWithValue("@lm", (int)s.LicensingModel);
        cmd.Parameters.AddWithValue("@dt", (int)s.DeploymentType);
        cmd.Parameters.AddWithValue("@ith", s.InactivityThresholdDays);
        cmd.Parameters.AddWithValue("@cn", s.CompanyName);
        cmd.Parameters.AddWithValue("@sld", s.SystemLandscapeDescription);
        // PenaltyMultiplier travels as a double and GetAsync casts it back to decimal, so only
        // about 15 significant digits survive.
        cmd.Parameters.AddWithValue("@pm", (double)s.PenaltyMultiplier);
        // A null LastAnalysisDate is stored as SQL NULL rather than as text.
        cmd.Parameters.AddWithValue("@lad", (object?)s.LastAnalysisDate?.ToString("o") ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<LicensePricing>> GetPricingAsync()
    {
        var conn = _db.GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM LicensePricing";
        using var r = await cmd.ExecuteReaderAsync();
        var items = new List<LicensePricing>();
        // Each row becomes one LicensePricing, and the license type is cast back from its integer,
        // so the enum's numbering must match what was saved.
        while (await r.ReadAsync())
            items.Add(new LicensePricing { LicenseType = (SapLicenseType)r.GetInt32(r.GetOrdinal("LicenseType")), PerpetualPrice = (decimal)r.GetDouble(r.GetOrdinal("PerpetualPrice")), AnnualSupportRate = (decimal)r.GetDouble(r.GetOrdinal("AnnualSupportRate")) });
        return items;
    }

    public async Task SavePricingAsync(List<LicensePricing> pricing)
    {
        var conn = _db.GetConnection();
        // The whole list is written in one transaction committed after the loop; an exception
        // before Commit discards every row of the call.
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // INSERT OR REPLACE replaces an existing row only when a uniqueness constraint conflicts,
        // for example on LicenseType if the table declares one; otherwise each save adds rows.
        cmd.CommandText = "INSERT OR REPLACE INTO LicensePricing (LicenseType, PerpetualPrice, AnnualSupportRate) VALUES (@lt, @pp, @asr)";
        foreach (var p in pricing)
        {
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@lt", (int)p.LicenseType);
            cmd.Parameters.AddWithValue("@pp", (double)p.PerpetualPrice);
            cmd.Parameters.AddWithValue("@asr", (double)p.AnnualSupportRate);
            await cmd.ExecuteNonQueryAsync();
        }
        tx.Commit();
    }
}
