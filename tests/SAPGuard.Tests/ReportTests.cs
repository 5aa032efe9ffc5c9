/*
 * Builds one small analysis through the classification, optimization, risk, digital-access, audit
 * and scenario engines, then renders it as PDF and Excel and reads the files back to check their
 * content. PdfPig reads the PDF word by word and ClosedXML opens the workbook; a last test
 * switches the localization service between German and Arabic.
 */
using ClosedXML.Excel;
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;
using SAPGuard.Engine.Analysis;
using SAPGuard.Engine.Classification;
using SAPGuard.Engine.Optimization;
using SAPGuard.Engine.Risk;
using SAPGuard.Engine.Scenario;
using SAPGuard.Engine.Simulation;
using SAPGuard.Reports.Excel;
using SAPGuard.Reports.Localization;
using SAPGuard.Reports.Pdf;
using UglyToad.PdfPig;

namespace SAPGuard.Tests;

public class ReportTests
{
    /// <summary>
    /// Each helper user is a Dialog user whose last logon lies the given number of days before now
    /// and who ran each listed transaction three times.
    /// </summary>
    private static SapUser User(string name, SapLicenseType license, int daysSinceLogon, params string[] tcodes) => new()
    {
        UserName = name, FullName = name + " Example", UserType = SapUserType.Dialog, CurrentLicenseType = license,
        LastLogonDate = DateTime.Now.AddDays(-daysSinceLogon),
        TCodeUsages = tcodes.Select(t => new UserTCodeUsage { UserName = name, TCode = t, ExecutionCount = 3 }).ToList()
    };

    /// <summary>A small analysis run through the engines as SapGuardLocalService runs them.</summary>
    internal static async Task<FullReportData> SmallReportAsync(ILocalizationService loc)
    {
        var settings = new AppSettings { CompanyName = "Contoso Chemicals AG" };
        var users = new List<SapUser>
        {
            User("JSMITH", SapLicenseType.Professional, 2, "FB03", "ME23N"),
            User("OLDUSER", SapLicenseType.Professional, 400),
            User("NOLICENSE", SapLicenseType.Unknown, 3, "VA01"),
        };
        // Sixty more Professional users, CLERK01 to CLERK60 (:00 pads to two digits), each last
        // seen five days ago using PA20.
        users.AddRange(Enumerable.Range(1, 60).Select(i => User($"CLERK{i:00}", SapLicenseType.Professional, 5, "PA20")));
        // The optimization result comes first: the risk engine reads its recommendations, and the
        // audit simulation and scenarios then read the risks.
        var analysis = await new OptimizationEngine(new ClassificationEngine()).AnalyzeAsync(new AnalysisInput { Users = users, Settings = settings });
        var risks = new RiskEngine().AssessAll(users, [], analysis.Recommendations);
        var access = new DigitalAccessAnalyzer().Analyze([new RfcDestination { RfcDest = "SFDC", RfcType = "3", Description = "Salesforce" }], users);
        // One engine measured at 180 against 100 licensed, already marked suspicious with
        // MeasurementError.
        var engines = new List<SapEngine> { new() { EngineId = "E1", EngineName = "Payroll engine", LicensedQuantity = 100, MeasuredQuantity = 180, IsSuspicious = true, ComplianceStatus = EngineComplianceStatus.MeasurementError } };
        return new FullReportData
        {
            Analysis = analysis, Settings = settings, Users = users, RiskAssessments = risks,
            AuditSimulation = new AuditSimulator(loc).Simulate(users, risks, [], access, engines, settings),
            Scenarios = new ScenarioBuilder().Build(users, risks, []),
            DigitalAccessEntries = access, Engines = engines,
        };
    }

    [Fact]
    public async Task Pdf_HoldsCompanyFindingsAndUsersOverSeveralPages()
    {
        var loc = new LocalizationService();
        var data = await SmallReportAsync(loc);

        var bytes = await new PdfReportGenerator(loc).GenerateFullReportAsync(data);

        using var pdf = PdfDocument.Open(bytes);
        // Each page's words are joined with spaces, so the assertions match words rather than the
        // PDF's layout.
        var pages = pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToList();
        var text = string.Join(" ", pages);
        Assert.True(pages.Count > 3);
        Assert.Contains("Contoso Chemicals AG", pages[0]);
        Assert.Contains("OLDUSER", text);
        // The first audit finding's remediation must reach the PDF; only its first word is
        // matched.
        Assert.Contains(data.AuditSimulation!.TopFindings[0].Remediation.Split(' ')[0], text);
        // Every page, counted from 1, must carry a "Page i of n" footer with the true page count.
        Assert.All(pages, (p, i) => Assert.Contains($"Page {i + 1} of {pages.Count}", p));

        // Engines and risk assessments alone still make the key findings.
        (data.AuditSimulation, data.Scenarios, data.DigitalAccessEntries) = (null, null, []);
        using var enginesAndRisk = PdfDocument.Open(await new PdfReportGenerator(loc).GenerateFullReportAsync(data));
        Assert.Contains(loc.Get("KeyFindings"), string.Join(" ", enginesAndRisk.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text)));
    }

    [Fact]
    public async Task Excel_HoldsEverySheetAndEachUsersRow()
    {
        var loc = new LocalizationService();
        var data = await SmallReportAsync(loc);

        // Only the analysis, users and settings go to the Excel generator; the risk, audit and
        // scenario parts of the data are not passed.
        var bytes = await new ExcelReportGenerator(loc).GenerateDetailedReportAsync(data.Analysis, data.Users, data.Settings);

        using var workbook = new XLWorkbook(new MemoryStream(bytes));
        // Expected sheet order: four localized names, the fixed English name "License
        // Distribution", then four more localized names.
        Assert.Equal(
            new[] { "ExecutiveSummary", "UserDetails", "Recommendations", "OptimizationRules" }.Select(loc.Get)
                .Append("License Distribution")
                .Concat(new[] { "FinancialSummary", "InactiveUsers", "UnclassifiedUsers", "DigitalAccess" }.Select(loc.Get)),
            workbook.Worksheets.Select(w => w.Name));
        Assert.Equal("Contoso Chemicals AG", workbook.Worksheet(1).Cell("A2").GetString());
        var row = workbook.Worksheet(loc.Get("UserDetails")).RowsUsed().Single(r => r.Cell(1).GetString() == "OLDUSER");
        Assert.Equal(("Professional", "A", "YES"), (row.Cell(5).GetString(), row.Cell(4).GetString(), row.Cell(9).GetString()));
        var rec = workbook.Worksheet(loc.Get("Recommendations")).RowsUsed().Single(r => r.Cell(1).GetString() == "OLDUSER");
        Assert.Equal(("InactiveUsers", "Revoke"), (rec.Cell(2).GetString(), rec.Cell(3).GetString()));
        // Row 1 of UnclassifiedUsers is treated as a header, so NOLICENSE, the only
        // Unknown-licence user, is expected in row 2.
        Assert.Equal("NOLICENSE", workbook.Worksheet(loc.Get("UnclassifiedUsers")).Cell(2, 1).GetString());
    }

    [Fact]
    public void Localization_SwitchesLanguageDirectionAndFormats()
    {
        // A fresh service is switched explicitly to each language, so the checks do not depend on
        // its starting language.
        var loc = new LocalizationService();

        loc.SetLanguage(AppLanguage.German);
        Assert.Equal((false, "DE", "Einstellungen"), (loc.IsRtl, loc.LanguageCode, loc.Get("Settings")));
        // Get with arguments fills the translated text's placeholder, here with the file name.
        Assert.Equal("USR02.csv wird importiert...", loc.Get("ImportingFile", "USR02.csv"));

        loc.SetLanguage(AppLanguage.Arabic);
        Assert.Equal((true, AppLanguage.Arabic, "الإعدادات"), (loc.IsRtl, loc.CurrentLanguage, loc.Get("Settings")));
        // Two arguments fill the Arabic template in order, 3 before 10.
        Assert.Equal("عرض 3 من 10 مستخدم", loc.Get("ShowingXofY", 3, 10));
        // An unknown key comes back unchanged instead of throwing.
        Assert.Equal("No.Such.Key", loc.Get("No.Such.Key"));
    }
}
