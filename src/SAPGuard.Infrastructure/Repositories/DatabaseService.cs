/*
 * Keeps one lazily opened SQLite connection to a password-keyed database file and creates the
 * application's schema. The constructor only builds the connection string. The first GetConnection
 * call opens the connection, and every later call returns that same instance, so repositories
 * share it and must not dispose it. InitializeAsync should run before repository queries, because
 * it creates the tables and seeds the Settings row that user queries join against. Dispose closes
 * the shared connection and clears the cache.
 */
using Microsoft.Data.Sqlite;

namespace SAPGuard.Infrastructure.Repositories;

public class DatabaseService : IDisposable
{
    /// <summary>
    /// Built once in the constructor from the database path, the create-if-missing open mode and
    /// the key passed as the Password keyword; the connection is created from it later.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Null until the first GetConnection call, and again after Dispose. While set, it is the one
    /// connection every repository call goes through.
    /// </summary>
    private SqliteConnection? _connection;

    public DatabaseService(string dbPath, string encryptionKey)
    {
        // ReadWriteCreate lets opening create the file when it does not exist, so a first run
        // needs no prior setup. Password is handed to the provider as the database key. Nothing is
        // opened or checked here, so a wrong path or key only shows up on the first GetConnection.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Password = encryptionKey
        };
        _connectionString = builder.ConnectionString;
    }

    /// <summary>
    /// Returns the cached connection, opening it on first use. Callers get the shared instance, so
    /// they must not wrap it in using or close it; doing so would affect every other repository
    /// holding the same object.
    /// </summary>
    public SqliteConnection GetConnection()
    {
        if (_connection == null)
        {
            _connection = new SqliteConnection(_connectionString);
            _connection.Open();
        }
        return _connection;
    }

    public async Task InitializeAsync()
    {
        // The whole script goes into one command. Microsoft.Data.Sqlite runs the
        // semicolon-separated statements in order, so each table exists before the indexes that
        // refer to it are created.
        var conn = GetConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = GetSchemaScript();
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Every statement is guarded with IF NOT EXISTS or OR IGNORE, so rerunning against an existing
    /// file changes nothing. By the same rule, a column added to a CREATE TABLE here is not added
    /// to a table that already exists. Settings is meant to hold a single row with Id 1, seeded by
    /// the last statement, and UserRepository joins that row to read InactivityThresholdDays. The
    /// NOCASE collation on UserName makes uniqueness, lookups and ordering case-insensitive, so
    /// names that differ only in letter case count as one user.
    /// </summary>
    private static string GetSchemaScript() => @"CREATE TABLE IF NOT EXISTS Users (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    UserName TEXT NOT NULL UNIQUE COLLATE NOCASE,
    FullName TEXT DEFAULT '',
    Department TEXT DEFAULT '',
    UserType TEXT DEFAULT 'A',
    CurrentLicenseType INTEGER DEFAULT 0,
    RecommendedLicenseType INTEGER DEFAULT 0,
    LockStatus INTEGER DEFAULT 0,
    LastLogonDate TEXT,
    CreatedDate TEXT,
    ValidUntil TEXT,
    SystemId TEXT DEFAULT '',
    ClientId TEXT DEFAULT ''
);

CREATE TABLE IF NOT EXISTS Roles (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    RoleName TEXT NOT NULL,
    Description TEXT DEFAULT '',
    Module INTEGER DEFAULT 0,
    MinimumLicenseType INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS UserRoles (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    UserName TEXT NOT NULL COLLATE NOCASE,
    RoleName TEXT NOT NULL,
    ValidFrom TEXT,
    ValidTo TEXT
);

CREATE TABLE IF NOT EXISTS RoleTCodes (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    RoleName TEXT NOT NULL,
    TCode TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS TCodeDefinitions (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    TCode TEXT NOT NULL UNIQUE COLLATE NOCASE,
    Description TEXT DEFAULT '',
    Module INTEGER DEFAULT 0,
    RequiredLicenseType INTEGER DEFAULT 0,
    ClassifiedBy INTEGER DEFAULT 4
);

CREATE TABLE IF NOT EXISTS UserTCodeUsages (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    UserName TEXT NOT NULL COLLATE NOCASE,
    TCode TEXT NOT NULL,
    ExecutionCount INTEGER DEFAULT 0,
    LastExecuted TEXT
);

CREATE TABLE IF NOT EXISTS Engines (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    EngineId TEXT NOT NULL,
    EngineName TEXT DEFAULT '',
    Metric TEXT DEFAULT '',
    LicensedQuantity REAL DEFAULT 0,
    MeasuredQuantity REAL DEFAULT 0,
    ComplianceStatus INTEGER DEFAULT 0,
    IsSuspicious INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS RfcDestinations (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    RfcDest TEXT NOT NULL,
    RfcType TEXT DEFAULT '',
    Description TEXT DEFAULT '',
    TargetHost TEXT DEFAULT '',
    SystemNumber TEXT DEFAULT '',
    AccessType INTEGER DEFAULT 0,
    RiskLevel INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Recommendations (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    UserName TEXT NOT NULL COLLATE NOCASE,
    Rule INTEGER NOT NULL,
    Action INTEGER NOT NULL,
    FromType INTEGER DEFAULT 0,
    ToType INTEGER DEFAULT 0,
    AnnualSavings REAL DEFAULT 0,
    ComplianceRisk REAL DEFAULT 0,
    Justification TEXT DEFAULT '',
    RiskLevel INTEGER DEFAULT 0,
    GeneratedAt TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS DigitalAccessEntries (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    AccessType INTEGER NOT NULL,
    SourceSystem TEXT DEFAULT '',
    Description TEXT DEFAULT '',
    DocumentType INTEGER,
    EstimatedDocumentCount INTEGER DEFAULT 0,
    EstimatedCost REAL DEFAULT 0,
    RiskLevel INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS LawMeasurements (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SystemId TEXT DEFAULT '',
    SystemDescription TEXT DEFAULT '',
    MeasurementDate TEXT NOT NULL,
    UserCountsJson TEXT DEFAULT '{}',
    EnginesJson TEXT DEFAULT '[]'
);

CREATE TABLE IF NOT EXISTS Settings (
    Id INTEGER PRIMARY KEY DEFAULT 1,
    Language INTEGER DEFAULT 0,
    LicensingModel INTEGER DEFAULT 0,
    DeploymentType INTEGER DEFAULT 0,
    InactivityThresholdDays INTEGER DEFAULT 90,
    CompanyName TEXT DEFAULT '',
    SystemLandscapeDescription TEXT DEFAULT '',
    PenaltyMultiplier REAL DEFAULT 1.0,
    LastAnalysisDate TEXT
);

CREATE TABLE IF NOT EXISTS LicensePricing (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    LicenseType INTEGER NOT NULL UNIQUE,
    PerpetualPrice REAL DEFAULT 0,
    AnnualSupportRate REAL DEFAULT 0.22
);

CREATE TABLE IF NOT EXISTS AnalysisResults (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    AnalyzedAt TEXT NOT NULL,
    LicensingModel INTEGER DEFAULT 0,
    TotalUsers INTEGER DEFAULT 0,
    InactiveUsers INTEGER DEFAULT 0,
    LockedUsers INTEGER DEFAULT 0,
    UnclassifiedUsers INTEGER DEFAULT 0,
    OverLicensedUsers INTEGER DEFAULT 0,
    UnderLicensedUsers INTEGER DEFAULT 0,
    OptimallyLicensedUsers INTEGER DEFAULT 0,
    CurrentAnnualCost REAL DEFAULT 0,
    OptimizedAnnualCost REAL DEFAULT 0,
    ComplianceRiskExposure REAL DEFAULT 0,
    ComplianceScore INTEGER DEFAULT 0,
    OverallRiskLevel INTEGER DEFAULT 0
);

-- Indexes
CREATE INDEX IF NOT EXISTS IX_Users_UserName ON Users(UserName);
CREATE INDEX IF NOT EXISTS IX_UserRoles_UserName ON UserRoles(UserName);
CREATE INDEX IF NOT EXISTS IX_UserRoles_RoleName ON UserRoles(RoleName);
CREATE INDEX IF NOT EXISTS IX_RoleTCodes_RoleName ON RoleTCodes(RoleName);
CREATE INDEX IF NOT EXISTS IX_RoleTCodes_TCode ON RoleTCodes(TCode);
CREATE INDEX IF NOT EXISTS IX_UserTCodeUsages_UserName ON UserTCodeUsages(UserName);
CREATE INDEX IF NOT EXISTS IX_Recommendations_UserName ON Recommendations(UserName);
CREATE INDEX IF NOT EXISTS IX_Recommendations_Rule ON Recommendations(Rule);

-- SAP table records
CREATE TABLE IF NOT EXISTS Usr21Records (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    UserName TEXT NOT NULL COLLATE NOCASE,
    PersonNumber TEXT DEFAULT '',
    AddressNumber TEXT DEFAULT '',
    NameText TEXT DEFAULT '',
    Email TEXT DEFAULT ''
);
CREATE TABLE IF NOT EXISTS Usr06Records (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    UserName TEXT NOT NULL COLLATE NOCASE,
    LicenseType TEXT DEFAULT '',
    SurchargeKey TEXT DEFAULT '',
    ValidFrom TEXT DEFAULT '',
    ValidTo TEXT DEFAULT ''
);
CREATE TABLE IF NOT EXISTS DevAccessRecords (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    UserName TEXT NOT NULL COLLATE NOCASE,
    DevKey TEXT DEFAULT ''
);
CREATE TABLE IF NOT EXISTS Agr1251Records (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    RoleName TEXT NOT NULL,
    AuthObject TEXT DEFAULT 'S_TCODE',
    Field TEXT DEFAULT 'TCD',
    ValueLow TEXT NOT NULL,
    ValueHigh TEXT DEFAULT '',
    Status TEXT DEFAULT ''
);
CREATE TABLE IF NOT EXISTS AgrDefineRecords (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    RoleName TEXT NOT NULL,
    ParentRole TEXT DEFAULT '',
    RoleType TEXT DEFAULT 'S',
    Description TEXT DEFAULT ''
);
CREATE TABLE IF NOT EXISTS EdidcRecords (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    DocNum TEXT NOT NULL,
    MessageType TEXT DEFAULT '',
    IdocType TEXT DEFAULT '',
    Direction TEXT DEFAULT '',
    PartnerNumber TEXT DEFAULT '',
    PartnerType TEXT DEFAULT '',
    Status TEXT DEFAULT '',
    CreatedDate TEXT DEFAULT '',
    CreatedTime TEXT DEFAULT ''
);
CREATE TABLE IF NOT EXISTS St03nUsageRecords (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    UserName TEXT NOT NULL COLLATE NOCASE,
    TCode TEXT NOT NULL,
    ExecutionCount INTEGER DEFAULT 0,
    Period TEXT DEFAULT '',
    ResponseTime INTEGER DEFAULT 0
);
CREATE INDEX IF NOT EXISTS IX_Usr21_Person ON Usr21Records(PersonNumber);
CREATE INDEX IF NOT EXISTS IX_Agr1251_Role ON Agr1251Records(RoleName);
CREATE INDEX IF NOT EXISTS IX_Agr1251_Val ON Agr1251Records(ValueLow);
CREATE INDEX IF NOT EXISTS IX_St03n_User ON St03nUsageRecords(UserName);
CREATE INDEX IF NOT EXISTS IX_St03n_TCode ON St03nUsageRecords(TCode);
CREATE INDEX IF NOT EXISTS IX_Edidc_MsgType ON EdidcRecords(MessageType);

-- Seed default settings if not exists
INSERT OR IGNORE INTO Settings (Id) VALUES (1);";

    /// <summary>
    /// Closes and releases the shared connection, then sets the field to null. A later
    /// GetConnection then opens a fresh connection instead of returning a disposed object.
    /// </summary>
    public void Dispose()
    {
        _connection?.Close();
        _connection?.Dispose();
        _connection = null;
    }
}
