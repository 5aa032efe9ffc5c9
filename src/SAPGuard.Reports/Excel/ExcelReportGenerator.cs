/*
 * Builds a multi-sheet Excel workbook from a compliance analysis and a list of users, and returns
 * it as a byte array. GenerateDetailedReportAsync creates one workbook and hands it to each
 * Create…Sheet helper in a fixed order, so that order is the tab order. Each helper adds its own
 * worksheet, writes a styled header row and data rows starting at row 2, then auto-sizes the
 * columns. The helpers share only the injected localization service, which supplies sheet names
 * and most labels. AddMetricRow writes label/value pairs for the summary sheet and advances a
 * caller-owned row counter.
 */
using ClosedXML.Excel;
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Reports.Excel;

/// <summary>
/// Report builder whose only state is the localization service; each call builds a new workbook, so
/// calls do not share workbook state.
/// </summary>
public class ExcelReportGenerator : IExcelReportGenerator
{
    private readonly ILocalizationService _loc;

    public ExcelReportGenerator(ILocalizationService loc) => _loc = loc;

    /// <summary>
    /// Does all of its work synchronously and wraps the bytes in a completed task.
    /// </summary>
    public Task<byte[]> GenerateDetailedReportAsync(
        ComplianceAnalysis analysis, List<SapUser> users, AppSettings settings)
    {
        // The using declaration disposes the workbook when the method returns, which is after it
        // has been saved into the stream below.
        using var wb = new XLWorkbook();

        // Excel requires each sheet name in a workbook to be unique, so the localized names used
        // by these helpers must differ from one another and from the fixed English names.
        CreateSummarySheet(wb, analysis, settings);
        CreateUserDetailsSheet(wb, users);
        CreateRecommendationsSheet(wb, analysis.Recommendations);
        CreateRulesSheet(wb, analysis);
        CreateDistributionSheet(wb, users);
        CreateFinancialSheet(wb, analysis);
        CreateInactiveSheet(wb, users);
        CreateUnclassifiedSheet(wb, users);
        CreateDigitalAccessSheet(wb);

        // Saving to a memory stream and taking ToArray returns the full file content without
        // writing to disk.
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return Task.FromResult(ms.ToArray());
    }

    private void CreateSummarySheet(XLWorkbook wb, ComplianceAnalysis a, AppSettings s)
    {
        // Title, company and timestamp go in rows 1–3, and the metric block starts at row 5.
        var ws = wb.Worksheets.Add(_loc.Get("ExecutiveSummary"));

        ws.Cell("A1").Value = _loc.Get("ReportTitle");
        ws.Cell("A1").Style.Font.Bold = true;
        ws.Cell("A1").Style.Font.FontSize = 16;
        // The title cell is merged across A1:D1 so a long title is not cut off by the auto-sized
        // column A.
        ws.Range("A1:D1").Merge();

        // When the company name is blank, A2 stays empty rather than shifting the later rows up,
        // so the layout stays fixed.
        if (!string.IsNullOrWhiteSpace(s.CompanyName))
        {
            ws.Cell("A2").Value = s.CompanyName;
            ws.Cell("A2").Style.Font.FontSize = 12;
        }

        // The label comes from the GeneratedAt key, but the time shown is AnalyzedAt from the
        // analysis, not the current time.
        ws.Cell("A3").Value = $"{_loc.Get("GeneratedAt")}: {a.AnalyzedAt:yyyy-MM-dd HH:mm}";

        int row = 5;
        AddMetricRow(ws, ref row, _loc.Get("ComplianceScore"), a.ComplianceScore);
        AddMetricRow(ws, ref row, _loc.Get("TotalUsers"), a.TotalUsers);
        AddMetricRow(ws, ref row, _loc.Get("InactiveUsers"), a.InactiveUsers);
        AddMetricRow(ws, ref row, _loc.Get("LockedUsers"), a.LockedUsers);
        AddMetricRow(ws, ref row, _loc.Get("UnclassifiedUsers"), a.UnclassifiedUsers);
        AddMetricRow(ws, ref row, _loc.Get("OverLicensed"), a.OverLicensedUsers);
        AddMetricRow(ws, ref row, _loc.Get("UnderLicensed"), a.UnderLicensedUsers);
        // Skipping one row leaves a blank line between the user counts and the currency figures.
        row++;
        // The currency format only takes effect when the value is a decimal; see AddMetricRow.
        AddMetricRow(ws, ref row, _loc.Get("CurrentAnnualCost"), a.CurrentAnnualCost, "$#,##0");
        AddMetricRow(ws, ref row, _loc.Get("OptimizedAnnualCost"), a.OptimizedAnnualCost, "$#,##0");
        AddMetricRow(ws, ref row, _loc.Get("AnnualSavings"), a.AnnualSavings, "$#,##0");
        AddMetricRow(ws, ref row, _loc.Get("ComplianceRiskExposure"), a.ComplianceRiskExposure, "$#,##0");

        ws.Columns().AdjustToContents();
    }

    private void CreateUserDetailsSheet(XLWorkbook wb, List<SapUser> users)
    {
        var ws = wb.Worksheets.Add(_loc.Get("UserDetails"));

        // Some headers are localized and others are fixed English text.
        var headers = new[]
        {
            _loc.Get("UserName"), "Full Name", "User Type", "USTYP",
            _loc.Get("CurrentType"), _loc.Get("RecommendedType"),
            "Lock Status", "Last Logon", "Inactive", "Days Since Logon"
        };

        for (int i = 0; i < headers.Length; i++)
        {
            ws.Cell(1, i + 1).Value = headers[i];
            ws.Cell(1, i + 1).Style.Font.Bold = true;
            ws.Cell(1, i + 1).Style.Fill.BackgroundColor = XLColor.DarkBlue;
            ws.Cell(1, i + 1).Style.Font.FontColor = XLColor.White;
        }

        var row = 2;
        // Users are sorted by user name here, so the input list order does not matter.
        foreach (var u in users.OrderBy(u => u.UserName))
        {
            ws.Cell(row, 1).Value = u.UserName;
            ws.Cell(row, 2).Value = u.FullName;
            ws.Cell(row, 3).Value = u.UserType.ToString();
            // Casting the enum to char writes the character whose code is the enum's underlying
            // value, next to the enum name in column 3.
            ws.Cell(row, 4).Value = ((char)u.UserType).ToString();
            ws.Cell(row, 5).Value = u.CurrentLicenseType.ToString();
            ws.Cell(row, 6).Value = u.RecommendedLicenseType.ToString();
            ws.Cell(row, 7).Value = u.LockStatus.ToString();
            ws.Cell(row, 8).Value = u.LastLogonDate?.ToString("yyyy-MM-dd") ?? "Never";
            ws.Cell(row, 9).Value = u.IsInactive ? "YES" : "No";
            // Days are whole days between the local clock and the last logon, with -1 marking a
            // user who never logged on. For example, a last logon ten and a half days ago gives
            // 10.
            ws.Cell(row, 10).Value = u.LastLogonDate.HasValue
                ? (DateTime.Now - u.LastLogonDate.Value).Days
                : -1;

            // Conditional formatting
            if (u.IsInactive)
                ws.Row(row).Style.Fill.BackgroundColor = XLColor.LightSalmon;
            else if (u.IsLocked)
                ws.Row(row).Style.Fill.BackgroundColor = XLColor.LightYellow;

            row++;
        }

        // The filter covers the header plus every data row. The null-conditional call skips it
        // when the sheet has no used range.
        ws.RangeUsed()?.SetAutoFilter();
        ws.Columns().AdjustToContents();
    }

    private void CreateRecommendationsSheet(XLWorkbook wb, List<UserRecommendation> recs)
    {
        var ws = wb.Worksheets.Add(_loc.Get("Recommendations"));
        var headers = new[] { _loc.Get("UserName"), "Rule", _loc.Get("Action"),
                               _loc.Get("CurrentType"), _loc.Get("RecommendedType"),
                               _loc.Get("Savings"), _loc.Get("Risk"), _loc.Get("Justification") };

        for (int i = 0; i < headers.Length; i++)
        {
            ws.Cell(1, i + 1).Value = headers[i];
            ws.Cell(1, i + 1).Style.Font.Bold = true;
            ws.Cell(1, i + 1).Style.Fill.BackgroundColor = XLColor.DarkBlue;
            ws.Cell(1, i + 1).Style.Font.FontColor = XLColor.White;
        }

        var row = 2;
        // Rows are sorted by annual savings, largest first, so the biggest savings appear at the
        // top.
        foreach (var r in recs.OrderByDescending(r => r.AnnualSavings))
        {
            ws.Cell(row, 1).Value = r.UserName;
            ws.Cell(row, 2).Value = r.Rule.ToString();
            ws.Cell(row, 3).Value = r.Action.ToString();
            ws.Cell(row, 4).Value = r.FromType.ToString();
            ws.Cell(row, 5).Value = r.ToType.ToString();
            ws.Cell(row, 6).Value = r.AnnualSavings;
            // Savings are stored as numbers with a currency display format, so they stay sortable
            // and summable in Excel.
            ws.Cell(row, 6).Style.NumberFormat.Format = "$#,##0";
            ws.Cell(row, 7).Value = r.RiskLevel.ToString();
            ws.Cell(row, 8).Value = r.Justification;
            row++;
        }

        ws.RangeUsed()?.SetAutoFilter();
        ws.Columns().AdjustToContents();
    }

    private void CreateRulesSheet(XLWorkbook wb, ComplianceAnalysis analysis)
    {
        var ws = wb.Worksheets.Add(_loc.Get("OptimizationRules"));
        ws.Cell(1, 1).Value = "#";
        ws.Cell(1, 2).Value = "Rule";
        ws.Cell(1, 3).Value = _loc.Get("AffectedUsers");
        ws.Cell(1, 4).Value = _loc.Get("PotentialSavings");

        for (int i = 1; i <= 4; i++)
        {
            ws.Cell(1, i).Style.Font.Bold = true;
            ws.Cell(1, i).Style.Fill.BackgroundColor = XLColor.DarkBlue;
            ws.Cell(1, i).Style.Font.FontColor = XLColor.White;
        }

        var row = 2;
        // Rules are listed in ascending numeric order of the rule enum. The display name is looked
        // up as "Rule" plus that number, so rule 3 uses the key "Rule3".
        foreach (var (rule, summary) in analysis.RuleSummaries.OrderBy(r => (int)r.Key))
        {
            ws.Cell(row, 1).Value = (int)rule;
            ws.Cell(row, 2).Value = _loc.Get($"Rule{(int)rule}");
            ws.Cell(row, 3).Value = summary.AffectedUsers;
            ws.Cell(row, 4).Value = summary.PotentialSavings;
            ws.Cell(row, 4).Style.NumberFormat.Format = "$#,##0";
            row++;
        }
        ws.Columns().AdjustToContents();
    }

    private void CreateDistributionSheet(XLWorkbook wb, List<SapUser> users)
    {
        var ws = wb.Worksheets.Add("License Distribution");

        // Only Dialog users are counted, grouped by current license type, with the most common
        // type first.
        var dist = users.Where(u => u.UserType == SapUserType.Dialog)
            .GroupBy(u => u.CurrentLicenseType)
            .Select(g => new { Type = g.Key, Count = g.Count() })
            .OrderByDescending(x => x.Count);

        ws.Cell(1, 1).Value = "License Type";
        ws.Cell(1, 2).Value = "Count";
        ws.Cell(1, 3).Value = "Percentage";
        for (int i = 1; i <= 3; i++)
        {
            ws.Cell(1, i).Style.Font.Bold = true;
            ws.Cell(1, i).Style.Fill.BackgroundColor = XLColor.DarkBlue;
            ws.Cell(1, i).Style.Font.FontColor = XLColor.White;
        }

        var row = 2;
        // The denominator is the Dialog user count, so the percentages are shares of Dialog users,
        // not of all users. For example, 10 of 40 Dialog users gives 0.25, shown as 25.0%.
        var total = users.Count(u => u.UserType == SapUserType.Dialog);
        foreach (var d in dist)
        {
            ws.Cell(row, 1).Value = d.Type.ToString();
            ws.Cell(row, 2).Value = d.Count;
            ws.Cell(row, 3).Value = total > 0 ? (double)d.Count / total : 0;
            ws.Cell(row, 3).Style.NumberFormat.Format = "0.0%";
            row++;
        }
        ws.Columns().AdjustToContents();
    }

    private void CreateFinancialSheet(XLWorkbook wb, ComplianceAnalysis a)
    {
        var ws = wb.Worksheets.Add(_loc.Get("FinancialSummary"));
        ws.Cell(1, 1).Value = "Metric";
        ws.Cell(1, 2).Value = "Value";
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 2).Style.Font.Bold = true;

        var row = 2;
        ws.Cell(row, 1).Value = _loc.Get("CurrentAnnualCost");
        // The post-increment writes the value in the same row as its label, then moves to the next
        // row.
        ws.Cell(row++, 2).SetValue(a.CurrentAnnualCost).Style.NumberFormat.Format = "$#,##0";
        ws.Cell(row, 1).Value = _loc.Get("OptimizedAnnualCost");
        ws.Cell(row++, 2).SetValue(a.OptimizedAnnualCost).Style.NumberFormat.Format = "$#,##0";
        ws.Cell(row, 1).Value = _loc.Get("AnnualSavings");
        ws.Cell(row++, 2).SetValue(a.AnnualSavings).Style.NumberFormat.Format = "$#,##0";
        ws.Cell(row, 1).Value = _loc.Get("ComplianceRiskExposure");
        ws.Cell(row++, 2).SetValue(a.ComplianceRiskExposure).Style.NumberFormat.Format = "$#,##0";
        ws.Cell(row, 1).Value = _loc.Get("ROI") + " (vs $25K tool cost)";
        // ROI is annual savings divided by a fixed 25,000 tool cost. For example, 50,000 in
        // savings gives 2, and zero or negative savings give 0.
        ws.Cell(row++, 2).SetValue(a.AnnualSavings > 0 ? a.AnnualSavings / 25000m : 0)
          .Style.NumberFormat.Format = "0.0x";

        ws.Columns().AdjustToContents();
    }

    private void CreateInactiveSheet(XLWorkbook wb, List<SapUser> users)
    {
        var ws = wb.Worksheets.Add(_loc.Get("InactiveUsers"));
        // Only Dialog users flagged inactive are listed.
        var inactive = users.Where(u => u.IsInactive && u.UserType == SapUserType.Dialog).ToList();

        ws.Cell(1, 1).Value = _loc.Get("UserName");
        ws.Cell(1, 2).Value = _loc.Get("CurrentType");
        ws.Cell(1, 3).Value = "Last Logon";
        ws.Cell(1, 4).Value = "Days Inactive";
        for (int i = 1; i <= 4; i++)
        {
            ws.Cell(1, i).Style.Font.Bold = true;
            ws.Cell(1, i).Style.Fill.BackgroundColor = XLColor.DarkRed;
            ws.Cell(1, i).Style.Font.FontColor = XLColor.White;
        }

        var row = 2;
        // With nullable ordering, users who never logged on sort first, followed by the oldest
        // logons.
        foreach (var u in inactive.OrderBy(u => u.LastLogonDate))
        {
            ws.Cell(row, 1).Value = u.UserName;
            ws.Cell(row, 2).Value = u.CurrentLicenseType.ToString();
            ws.Cell(row, 3).Value = u.LastLogonDate?.ToString("yyyy-MM-dd") ?? "Never";
            // A user who never logged on gets 9999 days here, unlike the -1 used on the user
            // details sheet.
            ws.Cell(row, 4).Value = u.LastLogonDate.HasValue
                ? (DateTime.Now - u.LastLogonDate.Value).Days : 9999;
            row++;
        }
        ws.RangeUsed()?.SetAutoFilter();
        ws.Columns().AdjustToContents();
    }

    private void CreateUnclassifiedSheet(XLWorkbook wb, List<SapUser> users)
    {
        var ws = wb.Worksheets.Add(_loc.Get("UnclassifiedUsers"));
        // Lists Dialog users that have no license assignment, sorted by user name below.
        var unclassified = users.Where(u => !u.HasLicenseAssignment && u.UserType == SapUserType.Dialog).ToList();

        ws.Cell(1, 1).Value = _loc.Get("UserName");
        ws.Cell(1, 2).Value = "User Type";
        ws.Cell(1, 3).Value = "Roles Count";
        ws.Cell(1, 4).Value = "Last Logon";
        for (int i = 1; i <= 4; i++)
        {
            ws.Cell(1, i).Style.Font.Bold = true;
            ws.Cell(1, i).Style.Fill.BackgroundColor = XLColor.DarkOrange;
            ws.Cell(1, i).Style.Font.FontColor = XLColor.White;
        }

        var row = 2;
        foreach (var u in unclassified.OrderBy(u => u.UserName))
        {
            ws.Cell(row, 1).Value = u.UserName;
            ws.Cell(row, 2).Value = u.UserType.ToString();
            ws.Cell(row, 3).Value = u.Roles.Count;
            ws.Cell(row, 4).Value = u.LastLogonDate?.ToString("yyyy-MM-dd") ?? "Never";
            row++;
        }
        ws.RangeUsed()?.SetAutoFilter();
        ws.Columns().AdjustToContents();
    }

    private void CreateDigitalAccessSheet(XLWorkbook wb)
    {
        // Writes a four-column header row in the same style as the other sheets.
        var ws = wb.Worksheets.Add(_loc.Get("DigitalAccess"));
        ws.Cell(1, 1).Value = "Access Type";
        ws.Cell(1, 2).Value = "Source";
        ws.Cell(1, 3).Value = "Description";
        ws.Cell(1, 4).Value = _loc.Get("Risk");
        for (int i = 1; i <= 4; i++)
        {
            ws.Cell(1, i).Style.Font.Bold = true;
            ws.Cell(1, i).Style.Fill.BackgroundColor = XLColor.DarkBlue;
            ws.Cell(1, i).Style.Font.FontColor = XLColor.White;
        }
        ws.Columns().AdjustToContents();
    }

    /// <summary>
    /// Writes a bold label in column A and its value in column B, then increments the caller's row.
    /// Only decimal values are stored as numbers and get the optional format. Any other value is
    /// written as its ToString text, and null is written as an empty string.
    /// </summary>
    private static void AddMetricRow(IXLWorksheet ws, ref int row, string label, object value, string? format = null)
    {
        ws.Cell(row, 1).Value = label;
        ws.Cell(row, 1).Style.Font.Bold = true;
        if (value is decimal d) { ws.Cell(row, 2).Value = d; if (format != null) ws.Cell(row, 2).Style.NumberFormat.Format = format; }
        else ws.Cell(row, 2).SetValue(value?.ToString() ?? "");
        row++;
    }
}
