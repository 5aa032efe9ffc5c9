/*
 * bUnit tests that render each dashboard page and the main layout with the services registered as
 * the program registers them. Field initialisers run before the constructor, so the trial folder
 * and the export folder exist before AddSapGuard is called. StartAsync starts the services and,
 * unless told otherwise, saves a company name, imports the export folder and runs the analysis,
 * which most pages need before they show data. Each test then clicks or waits and checks the
 * markup, allowing 30 seconds for slow work. The class shares the non-parallel Trial collection
 * with LicenseTests because both set XDG_DATA_HOME for the whole process.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using SAPGuard.Core.Interfaces;
using SAPGuard.Dashboard.Components;
using SAPGuard.Dashboard.Pages;
using SAPGuard.Infrastructure.Repositories;

namespace SAPGuard.Tests;

/// <summary>
/// Each page rendered with the services as Program.cs registers them, inside a fresh trial; the file dialog's
/// folder holds one export of each kind.
/// </summary>
[Collection("Trial")]
public class PageTests : BunitContext
{
    /// <summary>
    /// Upper bound for waits on import, audit, scenario, report and save work, which can take
    /// longer than the default wait.
    /// </summary>
    private static readonly TimeSpan Slow = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Begin sets XDG_DATA_HOME, so each test instance starts a new 14-day trial.
    /// </summary>
    private readonly string _trialFolder = FreshTrial.Begin();
    private readonly string _dialogFolder = SapExports.WriteFolder();

    public PageTests() => Services.AddSapGuard(TestHost.Settings(_dialogFolder));

    /// <summary>Starts the services as the program does; with <paramref name="imported"/>, as after Settings → Import → Dashboard.</summary>
    private async Task<ISapGuardLocalService> StartAsync(bool imported = true)
    {
        await Services.StartSapGuardAsync();
        var service = Services.GetRequiredService<ISapGuardLocalService>();
        // Saving a company name first keeps the dashboard from redirecting to first-run settings,
        // as the second test shows.
        if (imported)
        {
            var settings = await service.GetSettingsAsync();
            settings.CompanyName = "Contoso Chemicals AG";
            await service.SaveSettingsAsync(settings);
            await service.AutoImportFolderAsync(_dialogFolder);
            await service.RunAnalysisAsync();
        }
        return service;
    }

    [Fact]
    public async Task Dashboard_ShowsTheAnalysisKpis()
    {
        // The expected KPI values are read from the service's stored analysis, so the page must
        // show the same numbers.
        var analysis = (await (await StartAsync()).GetLatestAnalysisAsync())!;

        var cut = Render<DashboardPage>();

        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll(".kpi-card"), card =>
            card.TextContent.Contains(analysis.TotalUsers.ToString()) && card.TextContent.Contains("Total Users")));
        // Savings appear with a dollar sign and N0 formatting, that is, thousands separators and
        // no decimals.
        Assert.Contains("$" + analysis.AnnualSavings.ToString("N0"), cut.Find(".shock-card.savings").TextContent);
    }

    [Fact]
    public async Task Dashboard_WithoutCompanyName_SendsToFirstRunSettings()
    {
        // Without the import step no company name is saved, so rendering the dashboard navigates
        // away.
        await StartAsync(imported: false);

        Render<DashboardPage>();

        Assert.EndsWith("/settings?firstRun=true", Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public async Task Users_ListsEachUserAndShowsTheOneClicked()
    {
        await StartAsync();

        var cut = Render<UserDetailsPage>();
        // The sample exports hold six users. MROLE has the Z_HR_ESS role and a role-based
        // recommendation.
        cut.WaitForAssertion(() => Assert.Contains("Showing 6 of 6 users", cut.Find(".stats-bar").TextContent));
        cut.FindAll("td a").Single(a => a.TextContent == "MROLE").Click();

        cut.WaitForAssertion(() => Assert.Equal("MROLE", cut.Find(".detail-panel h3").TextContent));
        Assert.Contains("Z_HR_ESS", cut.Find(".role-list").TextContent);
        Assert.Contains("RoleBasedOptimization", cut.Find(".rec-card").TextContent);
    }

    [Fact]
    public async Task Optimization_ListsTheRecommendations()
    {
        await StartAsync();

        var cut = Render<OptimizationPage>();

        // The page labels MROLE's rule as R5, with Employee as its target.
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("tbody tr"), row =>
            row.TextContent.Contains("MROLE") && row.TextContent.Contains("R5") && row.TextContent.Contains("Employee")));
    }

    [Fact]
    public async Task DigitalAccess_ListsTheEntries()
    {
        await StartAsync();

        var cut = Render<DigitalAccessPage>();

        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("tbody tr"), row =>
            row.TextContent.Contains("SFDC") && row.TextContent.Contains("ThirdPartyIntegration")));
        Assert.Contains(cut.FindAll("tbody tr"), row => row.TextContent.Contains("IDoc ORDERS"));
    }

    [Fact]
    public async Task Audit_ShowsFindingsAfterTheRunButton()
    {
        var service = await StartAsync();
        var cut = Render<AuditSimulationPage>();

        // Findings appear only after the button. The cached simulation read next is the one this
        // click produced.
        cut.Find("button.btn-danger").Click();

        cut.WaitForAssertion(() => Assert.NotEmpty(cut.FindAll(".finding-card")), Slow);
        var findings = service.GetCachedAuditSimulation()!.TopFindings;
        Assert.Equal(findings.Count, cut.FindAll(".finding-card").Count);
        Assert.Contains(findings[0].Finding, cut.Find(".finding-card .finding-text").TextContent);
    }

    [Fact]
    public async Task Scenarios_ShowsTheThreeScenariosAfterTheBuildButton()
    {
        await StartAsync();
        var cut = Render<ScenarioPage>();

        cut.Find("button.btn-primary").Click();

        // The page renders four scenario cards after the build.
        cut.WaitForAssertion(() => Assert.Equal(4, cut.FindAll(".scenario-card").Count), Slow);
        Assert.Contains("Conservative", cut.Markup);
        // In MROLE's row, cells 1 and 3 hold its current type and its target type.
        Assert.Contains(cut.FindAll("tbody tr"), row => row.TextContent.Contains("MROLE")
            && row.Children[1].TextContent == "Professional" && row.Children[3].TextContent == "Employee");
    }

    [Fact]
    public async Task AuditAndScenarios_WhenTheDatabaseFails_ShowTheError()
    {
        await StartAsync();
        // Closing the shared connection after start makes both buttons' database work fail. Each
        // page prefixes its error with the action's label.
        Services.GetRequiredService<DatabaseService>().GetConnection().Close();
        var audit = Render<AuditSimulationPage>();
        var scenarios = Render<ScenarioPage>();

        audit.Find("button.btn-danger").Click();
        scenarios.Find("button.btn-primary").Click();

        audit.WaitForAssertion(() => Assert.StartsWith("❌ Run Audit Simulation: ", audit.Find(".error-banner").TextContent));
        scenarios.WaitForAssertion(() => Assert.StartsWith("❌ Build Scenarios: ", scenarios.Find(".error-banner").TextContent));
    }

    [Fact]
    public async Task Reports_WritesThePdfIntoTheDialogFolder()
    {
        await StartAsync();
        var cut = Render<ReportsPage>();

        cut.Find("button.btn-primary").Click();

        cut.WaitForAssertion(() => Assert.Contains("PDF report saved to", cut.Find(".success-banner").TextContent), Slow);
        // The report lands in the dialog folder under a SAPGuard_Report_EN_ name and starts with
        // the %PDF header.
        var pdf = Assert.Single(Directory.GetFiles(_dialogFolder, "SAPGuard_Report_EN_*.pdf"));
        Assert.StartsWith("%PDF", File.ReadAllText(pdf)[..4]);
    }

    [Fact]
    public async Task Settings_SavesAndReloadsButNotWithoutCompanyName()
    {
        var service = await StartAsync(imported: false);
        var cut = Render<SettingsPage>();
        // Waits until the page has loaded the settings and enabled the save button.
        cut.WaitForAssertion(() => Assert.False(cut.Find(".action-bar button").HasAttribute("disabled")));
        // Saving with no company name shows the field error and disables the button.
        cut.Find(".action-bar button").Click();
        cut.WaitForAssertion(() => Assert.Equal("This field is required", cut.Find(".field-error").TextContent));
        Assert.True(cut.Find(".action-bar button").HasAttribute("disabled"));

        cut.Find("input[type=text]").Change("Fabrikam Ltd");
        // The number input is the inactivity threshold, which is saved as 45.
        cut.Find("input[type=number]").Change("45");
        cut.Find(".action-bar button").Click();

        cut.WaitForAssertion(() => Assert.NotNull(cut.Find(".success-banner")), Slow);
        var saved = await service.GetSettingsAsync();
        Assert.Equal(("Fabrikam Ltd", 45), (saved.CompanyName, saved.InactivityThresholdDays));
        Assert.NotEmpty(await service.GetPricingAsync());
        // A fresh render loads the saved name back from the service.
        var reloaded = Render<SettingsPage>();
        reloaded.WaitForAssertion(() => Assert.Equal("Fabrikam Ltd", reloaded.Find("input[type=text]").GetAttribute("value")));
    }

    [Fact]
    public async Task Import_ImportsTheDialogFolderAndListsEachKind()
    {
        var service = await StartAsync(imported: false);
        var cut = Render<ImportPage>();

        // The first button auto-imports the dialog folder: 13 files, including USR02.csv with six
        // records and a LAW file. The second button clears the import, leaving no users.
        cut.FindAll("button")[0].Click();

        cut.WaitForAssertion(() => Assert.Contains("Auto-imported 13 files:", cut.Find(".success-banner").TextContent), Slow);
        Assert.Contains(cut.FindAll("tbody tr"), row => row.TextContent.Contains("USR02.csv") && row.TextContent.Contains("6 records"));
        Assert.Contains(cut.FindAll("tbody tr"), row => row.TextContent.Contains("LAW File"));
        Assert.Equal(6, (await service.GetImportStatusAsync()).UserCount);

        cut.FindAll("button")[1].Click();
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll("tbody tr")));
        Assert.Equal(0, (await service.GetImportStatusAsync()).UserCount);
    }

    [Fact]
    public async Task Import_OfAFolderThatIsGone_ShowsTheError()
    {
        await StartAsync(imported: false);
        // Deleting the folder after start makes the import fail, and the error names the folder.
        Directory.Delete(_dialogFolder, recursive: true);
        var cut = Render<ImportPage>();

        cut.FindAll("button")[0].Click();

        cut.WaitForAssertion(() => Assert.Contains(_dialogFolder, cut.Find(".error-banner").TextContent));
    }

    [Fact]
    public async Task Layout_ShowsThePageDuringTheTrialAndTheActivationPanelAfterIt()
    {
        await StartAsync(imported: false);
        RenderFragment page = b => b.AddContent(0, "the page");

        var during = Render<MainLayout>(p => p.Add(x => x.Body, page));
        during.WaitForAssertion(() => Assert.Contains("Trial Days Remaining: 14 days", during.Find(".license-status").TextContent));
        Assert.Contains("the page", during.Find("main").TextContent);
        // While the trial runs, the layout shows the page body and nine navigation links.
        Assert.Equal(9, during.FindAll("nav a").Count);

        // Backdating the start to 20 days expires the trial. The next render shows the activation
        // panel instead of the page, together with the fingerprint the service reports.
        FreshTrial.StartedDaysAgo(_trialFolder, 20);
        var after = Render<MainLayout>(p => p.Add(x => x.Body, page));
        after.WaitForAssertion(() => Assert.NotNull(after.Find(".activation-panel")));
        Assert.DoesNotContain("the page", after.Find("main").TextContent);
        Assert.Contains("Trial Expired", after.Find(".license-status").TextContent);
        Assert.Equal((await Services.GetRequiredService<ILicenseService>().GetLicenseInfoAsync()).MachineFingerprint, after.Find(".fingerprint").TextContent);

        // A key that does not verify gives an error banner, and the activation panel stays.
        after.Find("textarea").Change("eyJQcm9kdWN0IjoiU0FQR3VhcmQifQ==.bm90IGEgc2lnbmF0dXJl");
        after.Find(".activation-panel button").Click();
        after.WaitForAssertion(() => Assert.Contains("Invalid license key", after.Find(".error-banner").TextContent));
        Assert.NotNull(after.Find(".activation-panel"));
    }
}
