/*
 * Drives the whole local service as the program registers it: thirteen SAP exports are written to
 * a temp folder, auto-imported and analysed, then counts, recommendations, engines and digital
 * access entries are checked. Each test gets a fresh provider and database through CreateAsync and
 * keeps the order import, analysis, queries. Other tests check that saved settings or pricing drop
 * results computed under the old values, that a second analysis does not duplicate entries, and
 * that an empty folder imports nothing.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Tests;

/// <summary>One small export of each of the thirteen kinds, as SAP's SE16 and USMM write them.</summary>
public static class SapExports
{
    /// <summary>
    /// Formats the date the given number of days before today as yyyyMMdd, keeping logon and
    /// assignment dates relative to the run.
    /// </summary>
    private static string Day(int daysAgo) => DateTime.Today.AddDays(-daysAgo).ToString("yyyyMMdd");

    public static string WriteFolder()
    {
        // Each call creates a new uniquely named folder, so tests do not share import files.
        var folder = Directory.CreateTempSubdirectory("sapguard-exports-").FullName;
        // Named (and written) so that a plain folder order would import the merges before the tables they merge into.
        var files = new (string Name, string Text)[]
        {
            ("01_usr06.csv", "MANDT;BNAME;LIC_TYPE;SURCHARGE\n100;MROLE;52;\n"),
            ("02_devaccess.csv", "UNAME;ACCESSKEY\nDEVUSER;\"12345678901234567890\"\n"),
            ("03_st03n.csv", "ACCOUNT;TCODE;PERIOD;COUNTER\nJSMITH;PA20;202611;12\nRFC_SAP;SM59;202611;3\n"),
            ("04_agr_tcodes.csv", "MANDT,AGR_NAME,TCODE\n100,Z_HR_ESS,PA20\n100,Z_HR_ESS,CATS\n"),
            ("05_agr_1251.csv", "MANDT\tAGR_NAME\tOBJECT\tFIELD\tLOW\tHIGH\n100\tZ_FI_DISPLAY\tS_TCODE\tTCD\tFB03\t\n100\tZ_FI_DISPLAY\tF_BKPF_BUK\tBUKRS\t1000\t\n"),
            ("06_edidc.csv", "DOCNUM;MESTYP;IDOCTP;DIRECT;RCVPRN;SNDPRN;STATUS\n0001;ORDERS;ORDERS05;2;SAPPRD;CUST01;53\n0002;ORDERS;ORDERS05;2;SAPPRD;CUST01;53\n"),
            ("07_usr21.csv", "MANDT;BNAME;PERSNUMBER;ADDRNUMBER;NAME_TEXT\n100;JSMITH;P1;A1;\"Smith, John\"\n"),
            ("08_agr_define.csv", "MANDT;AGR_NAME;PARENT_AGR;AGR_TYPE\n100;Z_HR_ESS;;S\n100;Z_FI_DISPLAY;;S\n"),
            ("09_usr02.csv", "MANDT,BNAME,USTYP,TRDAT,UFLAG,GLTGB,ERDAT,CLASS\n" +
                $"100,JSMITH,A,{Day(2)},0,99991231,20200101,52\n100,MROLE,A,{Day(1)},0,,20200101,\n" +
                $"100,DEVUSER,A,{Day(0)},0,,,53\n100,OLDIE,A,{Day(60)},0,,,52\n100,RFC_SAP,C,,0,,,\n100,SVC_BOT,S,,0,,,\n"),
            ("10_agr_users.csv", $"MANDT;AGR_NAME;UNAME;FROM_DAT;TO_DAT\n100;Z_FI_DISPLAY;JSMITH;{Day(100)};99991231\n100;Z_HR_ESS;MROLE;;\n100;Z_FI_DISPLAY;MROLE;20200101;20201231\n"),
            ("11_tstc.csv", "TCODE;TTEXT\nFB03;Display Document\nPA20;Display HR Master Data\nCATS;Time Sheet\nSM59;RFC Destinations\n"),
            ("12_rfcdes.csv", "RFCDEST;RFCTYPE;RFCDOC;RFCOPTIONS\nSFDC;3;\"Salesforce CRM, sync\";sfdc.example.com\n"),
            ("13_law.txt", "USMM LAW measurement\nHD|PRD|20261130\nUS|52|3\nUS|53|1\nEN|E1|Payroll|Employees|100|150\nEN|E2|Treasury|Contracts|10|10\n"),
        };
        // The files mix semicolon, comma and tab separators and the LAW export is a .txt; the
        // import test expects all thirteen kinds to be counted.
        foreach (var (name, text) in files)
            File.WriteAllText(Path.Combine(folder, name), text);
        return folder;
    }
}

/// <summary>Settings for the program's services (Program.cs's registration): an encrypted database in a temp folder.</summary>
public static class TestHost
{
    /// <summary>
    /// Each call points DatabasePath into a fresh temp folder, so every service built from it
    /// starts on its own database file.
    /// </summary>
    public static IConfiguration Settings(string dialogFolder) => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["SAPGuard:DatabasePath"] = Path.Combine(Directory.CreateTempSubdirectory("sapguard-db-").FullName, "sapguard.db"),
        ["SAPGuard:DatabaseKey"] = "test-key",
        ["SAPGuard:FileDialogFolder"] = dialogFolder,
    }).Build();
}

public class ServiceTests
{
    /// <summary>
    /// Registers the services with AddSapGuard and starts them with StartSapGuardAsync before
    /// resolving the service; the database path is returned so a test can inspect the file.
    /// </summary>
    private static async Task<(ISapGuardLocalService Service, string DbPath)> CreateAsync()
    {
        var settings = TestHost.Settings(Path.GetTempPath());
        var services = new ServiceCollection().AddSapGuard(settings).BuildServiceProvider();
        await services.StartSapGuardAsync();
        return (services.GetRequiredService<ISapGuardLocalService>(), settings["SAPGuard:DatabasePath"]!);
    }

    /// <summary>
    /// Reduces entries to (access type, source system) and sorts them, so comparisons ignore
    /// storage order.
    /// </summary>
    private static (IndirectAccessType, string)[] Keys(IEnumerable<Core.Entities.DigitalAccessEntry> entries) =>
        entries.Select(e => (e.AccessType, e.SourceSystem)).Order().ToArray();

    [Fact]
    public async Task AutoImport_KeepsEveryKindWhateverTheFolderOrder()
    {
        var (service, dbPath) = await CreateAsync();

        var counts = await service.AutoImportFolderAsync(SapExports.WriteFolder());
        var analysis = await service.RunAnalysisAsync();

        // Counts follow the fixture, such as six USR02 users, four TSTC codes and three AGR_USERS
        // rows including the ended and the dateless assignment.
        Assert.Equal(new Dictionary<string, int>
        {
            ["USR02"] = 6, ["USR21"] = 1, ["USR06"] = 1, ["DEVACCESS"] = 1, ["AGR_USERS"] = 3, ["AGR_TCODES"] = 2,
            ["AGR_1251"] = 1, ["AGR_DEFINE"] = 2, ["ST03N"] = 2, ["TSTC"] = 4, ["RFCDES"] = 1, ["EDIDC"] = 2, ["LAW"] = 4,
        }, counts);
        // An unencrypted SQLite database begins with the ASCII text "SQLite format 3", so any
        // other start shows the stored file is encrypted.
        Assert.NotEqual("SQLite format 3", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(dbPath), 0, 15));

        var recs = (await service.GetRecommendationsAsync()).ToDictionary(r => r.UserName);
        // MROLE's current role is Z_HR_ESS with PA20 and CATS, its Z_FI_DISPLAY assignment having
        // ended; a role-based move from Professional to Employee is expected.
        Assert.Equal((OptimizationRule.RoleBasedOptimization, SapLicenseType.Professional, SapLicenseType.Employee),
            (recs["MROLE"].Rule, recs["MROLE"].FromType, recs["MROLE"].ToType));
        // JSMITH's only recorded usage is PA20, twelve times, expected to give a transaction-based
        // move to Employee.
        Assert.Equal((OptimizationRule.TransactionBasedOptimization, SapLicenseType.Employee),
            (recs["JSMITH"].Rule, recs["JSMITH"].ToType));
        // DEVUSER has a developer key in the DEVACCESS export and is expected to be recommended
        // Professional.
        Assert.Equal(SapLicenseType.Professional, (await service.GetUserAsync("DEVUSER"))!.RecommendedLicenseType);
        // The latest analysis must be the very object RunAnalysisAsync returned, not a reloaded
        // copy.
        Assert.Same(analysis, await service.GetLatestAnalysisAsync());
        Assert.NotNull((await service.GetSettingsAsync()).LastAnalysisDate);

        // E1 measures 150 against 100 licensed, E2 10 against 10.
        Assert.Equal([EngineComplianceStatus.MeasurementError, EngineComplianceStatus.Compliant],
            (await service.GetEnginesAsync()).Select(e => e.ComplianceStatus));
        // Each source comes from a different export: RFC_SAP a type C user with SM59 usage, CUST01
        // the inbound IDoc sender, SFDC the RFC destination, SVC_BOT a type S user.
        Assert.Equal(
            [(IndirectAccessType.RFC_BAPI, "RFC_SAP"), (IndirectAccessType.IDoc, "CUST01"), (IndirectAccessType.ThirdPartyIntegration, "SFDC"),
             (IndirectAccessType.MultiplexingViaServiceUser, "SVC_BOT")],
            Keys(await service.GetDigitalAccessEntriesAsync()));
    }

    [Fact]
    public async Task AnalysisRunTwice_StoresTheSameDigitalAccessEntries()
    {
        var (service, _) = await CreateAsync();
        await service.AutoImportFolderAsync(SapExports.WriteFolder());

        await service.RunAnalysisAsync();
        var first = Keys(await service.GetDigitalAccessEntriesAsync());
        // The second run must replace the first run's entries rather than add to them.
        await service.RunAnalysisAsync();

        Assert.Equal(4, first.Length);
        Assert.Equal(first, Keys(await service.GetDigitalAccessEntriesAsync()));
    }

    [Fact]
    public async Task SavedInactivityThreshold_MarksUsersInactive()
    {
        var (service, _) = await CreateAsync();
        await service.AutoImportFolderAsync(SapExports.WriteFolder());
        // Sixty days since OLDIE's logon do not count as inactive under the starting threshold.
        Assert.False((await service.GetUserAsync("OLDIE"))!.IsInactive);
        Assert.Equal(0, (await service.RunAnalysisAsync()).InactiveUsers);

        var settings = await service.GetSettingsAsync();
        settings.InactivityThresholdDays = 30;
        await service.SaveSettingsAsync(settings);

        // Saving settings discards the stored analysis and re-marks users straight away, before
        // any new run.
        Assert.Null(await service.GetLatestAnalysisAsync());
        Assert.True((await service.GetUsersAsync()).Single(u => u.UserName == "OLDIE").IsInactive);
        var analysis = await service.RunAnalysisAsync();
        Assert.Equal(1, analysis.InactiveUsers);
        Assert.Equal(OptimizationRule.InactiveUsers, (await service.GetRecommendationsAsync()).Single(r => r.UserName == "OLDIE").Rule);
    }

    [Fact]
    public async Task SavedPricing_DropsTheResultsOfTheOldPrices()
    {
        var (service, _) = await CreateAsync();
        await service.AutoImportFolderAsync(SapExports.WriteFolder());
        await service.RunAnalysisAsync();
        var exposure = (await service.GetUserRiskAsync("DEVUSER"))!.FinancialExposure;
        await service.RunAuditSimulationAsync();
        await service.BuildScenariosAsync();

        // A new Professional price must discard the cached audit simulation and scenarios and
        // recompute DEVUSER's exposure.
        await service.SavePricingAsync([new Core.Entities.LicensePricing { LicenseType = SapLicenseType.Professional, PerpetualPrice = 10000 }]);

        Assert.Null(service.GetCachedAuditSimulation());
        Assert.Null(service.GetCachedScenarios());
        Assert.NotEqual(exposure, (await service.GetUserRiskAsync("DEVUSER"))!.FinancialExposure);
    }

    [Fact]
    public async Task AutoImport_OfAnEmptyFolder_CountsNothing()
    {
        var (service, _) = await CreateAsync();

        // An empty folder gives an empty count dictionary and leaves no users stored.
        Assert.Empty(await service.AutoImportFolderAsync(Directory.CreateTempSubdirectory("sapguard-empty-").FullName));
        Assert.Equal(0, (await service.GetImportStatusAsync()).UserCount);
    }
}
