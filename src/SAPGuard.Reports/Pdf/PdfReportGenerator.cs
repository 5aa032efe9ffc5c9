/*
 * Turns a compliance analysis, plus any optional result sets, into one A4 PDF report rendered with
 * QuestPDF and returned as a byte array. GenerateFullReportAsync defines a single page template.
 * QuestPDF repeats its header and footer on every physical page and flows the content column
 * across as many pages as the content needs. The private Build* helpers fill that column in a
 * fixed section order, each one appending items to the same ColumnDescriptor. The executive,
 * financial and rules sections always appear; the others appear only when their data is present or
 * non-empty, and most of those start on a new page. Every label comes from the localization
 * service, which also decides whether the page runs right-to-left.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Reports.Pdf;

/// <summary>
/// The only instance state is the localization service, so each call builds a new QuestPDF document
/// and shares nothing with earlier calls except the global license setting.
/// </summary>
public class PdfReportGenerator : IPdfReportGenerator
{
    /// <summary>
    /// Supplies every visible label, the language code and the right-to-left flag. Several call
    /// sites pass enum names through ToString as keys, so renaming an enum member also changes
    /// which localization key gets looked up.
    /// </summary>
    private readonly ILocalizationService _loc;

    public PdfReportGenerator(ILocalizationService loc)
    {
        _loc = loc;
    }

    /// <summary>
    /// Wraps the analysis and settings in a FullReportData with no other members set. Whether the
    /// optional sections and the key-findings table appear then depends only on the defaults
    /// FullReportData gives its collections.
    /// </summary>
    public Task<byte[]> GenerateComplianceReportAsync(ComplianceAnalysis analysis, AppSettings settings)
    {
        return GenerateFullReportAsync(new FullReportData { Analysis = analysis, Settings = settings });
    }

    /// <summary>
    /// All layout and rendering happens synchronously inside this call. The returned task is
    /// already completed, so a QuestPDF exception is thrown directly to the caller rather than
    /// stored in the task.
    /// </summary>
    public Task<byte[]> GenerateFullReportAsync(FullReportData data)
    {
        // QuestPDF needs a license type set before it generates a document. This assignment is
        // process-wide and is repeated on every call.
        QuestPDF.Settings.License = LicenseType.Community;
        // These values are read once and then captured by the layout lambdas below, so the
        // direction and language code stay the same for the whole document.
        var isRtl = _loc.IsRtl;
        var a = data.Analysis;
        var s = data.Settings;
        var langCode = _loc.Get("LanguageCode");
        // A logo supplied by the caller takes precedence over the disk lookup. When both give
        // null, the header simply leaves out the logo box.
        var logoBytes = data.LogoBytes ?? TryLoadLogo();

        var doc = Document.Create(container =>
        {
            container.Page(page =>
            {
                // The page is A4 with a 40-point margin on every side and 10-point default text;
                // the section helpers override the font size on each text item they create.
                page.Size(PageSizes.A4);
                page.Margin(40);
                page.DefaultTextStyle(x => x.FontSize(10));
                
                if (isRtl)
                {
                    // Switches the page to right-to-left layout for languages that need it, which
                    // also mirrors the order of items placed in rows, such as the logo and title
                    // block against the company block.
                    page.ContentFromRightToLeft();
                }

                // The header is part of the page template, so it is drawn again at the top of
                // every page the content overflows onto.
                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        // Logo + Title
                        row.RelativeItem().Row(inner =>
                        {
                            // The logo sits in a fixed 60-by-40-point box, scaled to fit without
                            // cropping, followed by an 8-point spacer. Without a logo, the title
                            // column takes the whole left cell.
                            if (logoBytes != null)
                            {
                                inner.ConstantItem(60).Height(40).Image(logoBytes, ImageScaling.FitArea);
                                inner.ConstantItem(8);
                            }
                            inner.RelativeItem().Column(c =>
                            {
                                c.Item().Text(_loc.Get("AppName")).FontSize(22).Bold().FontColor(Colors.Blue.Darken3);
                                c.Item().Text(_loc.Get("AppSubtitle")).FontSize(10).FontColor(Colors.Grey.Darken1);
                            });
                        });
                        // Right side — company, date, language
                        row.ConstantItem(160).AlignRight().Column(c =>
                        {
                            // The company line is skipped when the name is null, empty or
                            // whitespace, which moves the timestamp up to the first line.
                            if (!string.IsNullOrWhiteSpace(s.CompanyName))
                                c.Item().Text(s.CompanyName).FontSize(11).Bold();
                            // The timestamp comes from the local machine clock at the moment of
                            // rendering, not from any time recorded in the analysis.
                            c.Item().Text($"{_loc.Get("GeneratedAt")}: {DateTime.Now:yyyy-MM-dd HH:mm}").FontSize(8).FontColor(Colors.Grey.Medium);
                            c.Item().Text($"[{langCode}]").FontSize(8).FontColor(Colors.Grey.Medium);
                        });
                    });
                    // A 2-point rule separates the header from the content and repeats with the
                    // header on each page.
                    col.Item().PaddingVertical(4).LineHorizontal(2).LineColor(Colors.Blue.Darken3);
                });

                // Section numbers are fixed literals passed to SecTitle, so a section keeps its
                // number whether or not the optional sections before it are rendered.
                page.Content().PaddingVertical(8).Column(col =>
                {
                    // Section 1: Executive Summary
                    SecTitle(col, "1", _loc.Get("ExecutiveSummary"));
                    // The executive summary always renders, using only the analysis and settings.
                    BuildExecutiveSummary(col, a, s);

                    // Section 2: Financial Summary
                    col.Item().PaddingTop(12);
                    // An empty item with top padding is added before each section title to space
                    // it from the previous section; sections that start with PageBreak skip this
                    // spacer.
                    SecTitle(col, "2", _loc.Get("FinancialSummary"));
                    BuildFinancialSummary(col, a);

                    // Section: Key Findings (from all available data)
                    BuildKeyFindings(col, data);

                    // The key-findings table, when BuildKeyFindings emits it, sits between the
                    // financial summary and the rules with no section number and no page break.
                    col.Item().PaddingTop(12);
                    SecTitle(col, "3", _loc.Get("OptimizationRules"));
                    // The rules section always renders, but it only contains rows for the rules
                    // present in RuleSummaries.
                    BuildRules(col, a);

                    // Section: Audit Simulation
                    if (data.AuditSimulation is { } sim)
                    {
                        // The audit simulation starts on a fresh page because it stacks several
                        // tables and card lists that are usually long.
                        col.Item().PageBreak();
                        SecTitle(col, "4", _loc.Get("AuditSimulation"));
                        BuildAuditSimulation(col, sim);
                    }

                    // Section: Risk Assessment
                    if (data.RiskAssessments.Count > 0)
                    {
                        // An empty RiskAssessments list drops this section and also the risk row
                        // from the key-findings table.
                        col.Item().PageBreak();
                        SecTitle(col, "5", _loc.Get("RiskAssessment"));
                        BuildRiskAssessment(col, data.RiskAssessments);
                    }

                    // Section: Scenario Builder
                    if (data.Scenarios is { } sc)
                    {
                        // The scenario section is skipped only when Scenarios is null; a present
                        // comparison with all-zero values still renders its cards and empty bars.
                        col.Item().PageBreak();
                        SecTitle(col, "6", _loc.Get("ScenarioBuilder"));
                        BuildScenarios(col, sc);
                    }

                    // Section: Digital Access Score
                    if (data.DigitalAccessEntries.Count > 0)
                    {
                        // An empty DigitalAccessEntries list drops this section and the matching
                        // key-findings row.
                        col.Item().PageBreak();
                        SecTitle(col, "7", _loc.Get("DigitalAccessReport"));
                        BuildDigitalAccess(col, data.DigitalAccessEntries);
                    }

                    // Section: Engine Compliance
                    if (data.Engines.Count > 0)
                    {
                        // Unlike its neighbours, the engine section uses padding instead of a page
                        // break, so its table continues on the current page right after the
                        // preceding section.
                        col.Item().PaddingTop(12);
                        SecTitle(col, "8", _loc.Get("EngineCompliance"));
                        BuildEngines(col, data.Engines);
                    }

                    // Section: Recommendations
                    if (a.Recommendations.Count > 0)
                    {
                        // Recommendations come from the analysis itself rather than from the
                        // optional data, and they start on a new page when there are any.
                        col.Item().PageBreak();
                        SecTitle(col, "9", _loc.Get("Recommendations"));
                        BuildRecommendations(col, a.Recommendations);
                    }
                });

                // The footer is split into three equal relative columns: a confidentiality note, a
                // credit line, and the page counter aligned right.
                page.Footer().Row(row =>
                {
                    row.RelativeItem().Text(_loc.Get("Confidential")).FontSize(7).FontColor(Colors.Grey.Medium);
                    row.RelativeItem().AlignCenter().Text(_loc.Get("PoweredBy")).FontSize(7).FontColor(Colors.Grey.Medium);
                    row.RelativeItem().AlignRight().Text(t =>
                    {
                        t.Span(_loc.Get("Page")).FontSize(7).FontColor(Colors.Grey.Medium);
                        t.Span(" ");
                        // CurrentPageNumber and TotalPages are placeholders that QuestPDF fills in
                        // during layout. For example, the third page of an eight-page report reads
                        // "Page 3 of 8", using localized words.
                        t.CurrentPageNumber().FontSize(7);
                        t.Span(" " + _loc.Get("Of") + " ").FontSize(7).FontColor(Colors.Grey.Medium);
                        t.TotalPages().FontSize(7);
                    });
                });
            });
        });

        using var stream = new MemoryStream();
        // GeneratePdf runs all the layout lambdas above and writes the finished PDF into the
        // memory stream.
        doc.GeneratePdf(stream);
        // ToArray copies the stream buffer, so the returned bytes remain valid after the using
        // declaration disposes the stream.
        return Task.FromResult(stream.ToArray());
    }

    /// <summary>
    /// Shows four equal-width stat cards. The score card is green at 80 or above, orange from 50 to
    /// 79, and red below 50; for example, a score of 65 prints "65/100" in orange.
    /// </summary>
    private void BuildExecutiveSummary(ColumnDescriptor col, ComplianceAnalysis a, AppSettings s)
    {
        col.Item().PaddingTop(6).Row(row =>
        {
            StatCard(row, _loc.Get("ComplianceScore"), $"{a.ComplianceScore}/100", a.ComplianceScore >= 80 ? Colors.Green.Darken1 : (a.ComplianceScore >= 50 ? Colors.Orange.Darken1 : Colors.Red.Darken1));
            StatCard(row, _loc.Get("TotalUsers"), $"{a.TotalUsers}", Colors.Blue.Darken2);
            StatCard(row, _loc.Get("InactiveUsers"), $"{a.InactiveUsers}", Colors.Orange.Darken1);
            StatCard(row, _loc.Get("LockedUsers"), $"{a.LockedUsers}", Colors.Red.Darken1);
        });
    }

    /// <summary>
    /// Shows four money cards with a literal dollar sign and N0 formatting under the current
    /// culture, so decimals are rounded to whole units. For example, 12345.6 shows as "$12,346"
    /// under an en-US culture.
    /// </summary>
    private void BuildFinancialSummary(ColumnDescriptor col, ComplianceAnalysis a)
    {
        col.Item().PaddingTop(6).Row(row =>
        {
            StatCard(row, _loc.Get("CurrentAnnualCost"), $"${a.CurrentAnnualCost:N0}", Colors.Grey.Darken2);
            StatCard(row, _loc.Get("OptimizedAnnualCost"), $"${a.OptimizedAnnualCost:N0}", Colors.Blue.Darken2);
            StatCard(row, _loc.Get("AnnualSavings"), $"${a.AnnualSavings:N0}", Colors.Green.Darken2);
            StatCard(row, _loc.Get("ComplianceRiskExposure"), $"${a.ComplianceRiskExposure:N0}", Colors.Red.Darken2);
        });
    }

    /// <summary>
    /// Builds a summary table with one row per optional dataset that is present, always in the
    /// order audit, scenarios, digital access, engines, risk. Each row gives a category, a headline
    /// metric and an action hint.
    /// </summary>
    private void BuildKeyFindings(ColumnDescriptor col, FullReportData data)
    {
        var hasAudit = data.AuditSimulation != null;
        var hasScenarios = data.Scenarios != null;
        var hasDigitalAccess = data.DigitalAccessEntries.Count > 0;
        var hasEngines = data.Engines.Count > 0;
        var hasRisk = data.RiskAssessments.Count > 0;
        
        // When none of the optional datasets is present, neither the title nor the table is
        // emitted, so the report goes straight from the financial summary to the rules.
        if (!hasAudit && !hasScenarios && !hasDigitalAccess && !hasEngines && !hasRisk) return;

        // This title copies SecTitle's layout but uses orange and a "!" badge instead of a section
        // number, so it can't be replaced by a SecTitle call without changing its look.
        col.Item().PaddingTop(14).Row(titleRow =>
        {
            titleRow.ConstantItem(28).Height(28).Background(Colors.Orange.Darken2)
                .AlignCenter().AlignMiddle().Text("!").FontSize(14).FontColor(Colors.White);
            titleRow.ConstantItem(8);
            titleRow.RelativeItem().AlignMiddle().Text(_loc.Get("KeyFindings")).Bold().FontSize(14).FontColor(Colors.Orange.Darken2);
        });
        col.Item().PaddingTop(2).LineHorizontal(1).LineColor(Colors.Orange.Lighten2);

        col.Item().PaddingTop(6).Table(table =>
        {
            table.ColumnsDefinition(c =>
            {
                c.RelativeColumn(2.5f);
                c.RelativeColumn(2f);
                c.RelativeColumn(3f);
            });

            // Header
            string[] headers = { _loc.Get("Category"), _loc.Get("KeyMetric"), _loc.Get("ActionRequired") };
            // The header cells are written inline because TableHeader always uses the blue header
            // colour, while this table uses orange.
            foreach (var h in headers)
                table.Cell().Background(Colors.Orange.Darken2).Padding(4).Text(h).Bold().FontSize(9).FontColor(Colors.White);

            // rowIndex advances only when a row is actually emitted, so striping follows the
            // visible rows. For example, with only scenarios and engines present, the scenarios
            // row is white and the engines row is grey.
            var rowIndex = 0;

            if (hasAudit)
            {
                // The null-forgiving operator relies on hasAudit having been computed from this
                // same property just before.
                var sim = data.AuditSimulation!;
                var bg = rowIndex++ % 2 == 0 ? Colors.White : Colors.Grey.Lighten4;
                table.Cell().Background(bg).Padding(4).Text("⚠️ " + _loc.Get("AuditSimulation")).Bold().FontSize(9);
                table.Cell().Background(bg).Padding(4).Text($"${sim.TotalRiskExposure:N0} {_loc.Get("Exposure")}").FontSize(9).FontColor(Colors.Red.Darken2);
                // The high-risk figure adds the critical and high user counts. For example, 3
                // critical and 5 high users print as "8" next to the number of top findings.
                table.Cell().Background(bg).Padding(4).Text($"{sim.TopFindings.Count} {_loc.Get("AuditFindings")} — {sim.CriticalRiskUsers + sim.HighRiskUsers} {_loc.Get("HighRiskUsers")}").FontSize(9);
            }

            if (hasScenarios)
            {
                var sc = data.Scenarios!;
                // The savings figure is the larger of the balanced and aggressive savings; the
                // conservative scenario is not considered. The change count next to it always
                // comes from the balanced scenario, so the two figures can describe different
                // scenarios. For example, balanced savings of 40,000 and aggressive savings of
                // 65,000 print "$65,000".
                var saving = Math.Max(sc.BalancedScenario.AnnualSavings, sc.AggressiveScenario.AnnualSavings);
                var bg = rowIndex++ % 2 == 0 ? Colors.White : Colors.Grey.Lighten4;
                table.Cell().Background(bg).Padding(4).Text("💰 " + _loc.Get("ScenarioBuilder")).Bold().FontSize(9);
                table.Cell().Background(bg).Padding(4).Text($"${saving:N0} / {_loc.Get("Year")}").FontSize(9).FontColor(Colors.Green.Darken2);
                table.Cell().Background(bg).Padding(4).Text($"{sc.BalancedScenario.ChangesRequired} {_loc.Get("ChangesRequired")}").FontSize(9);
            }

            if (hasDigitalAccess)
            {
                // Only entries whose level is exactly High are counted. Critical entries add to
                // the total but not to this figure, and the orange colour is chosen only from this
                // count.
                var highRisk = data.DigitalAccessEntries.Count(e => e.RiskLevel == RiskLevel.High);
                var bg = rowIndex++ % 2 == 0 ? Colors.White : Colors.Grey.Lighten4;
                table.Cell().Background(bg).Padding(4).Text("🔗 " + _loc.Get("DigitalAccessReport")).Bold().FontSize(9);
                table.Cell().Background(bg).Padding(4).Text($"{highRisk} {_loc.Get("High")} / {data.DigitalAccessEntries.Count} {_loc.Get("Total")}").FontSize(9).FontColor(highRisk > 0 ? Colors.Orange.Darken2 : Colors.Green.Darken2);
                table.Cell().Background(bg).Padding(4).Text(_loc.Get("ReviewIntegrationPoints")).FontSize(9);
            }

            if (hasEngines)
            {
                // Every status other than Compliant counts as non-compliant here, including
                // under-utilized and unused engines.
                var nonCompliant = data.Engines.Count(e => e.ComplianceStatus != EngineComplianceStatus.Compliant);
                var bg = rowIndex++ % 2 == 0 ? Colors.White : Colors.Grey.Lighten4;
                table.Cell().Background(bg).Padding(4).Text("⚙️ " + _loc.Get("EngineCompliance")).Bold().FontSize(9);
                table.Cell().Background(bg).Padding(4).Text($"{nonCompliant} / {data.Engines.Count} {_loc.Get("NonCompliant")}").FontSize(9).FontColor(nonCompliant > 0 ? Colors.Red.Darken2 : Colors.Green.Darken2);
                table.Cell().Background(bg).Padding(4).Text(_loc.Get("CorrectMeasurements")).FontSize(9);
            }

            if (hasRisk)
            {
                // Critical and High buckets are counted together. For example, 2 critical and 4
                // high out of 30 assessments print "6 / 30" in red.
                var critical = data.RiskAssessments.Count(r2 => r2.RiskBucket == RiskBucket.Critical || r2.RiskBucket == RiskBucket.High);
                var bg = rowIndex++ % 2 == 0 ? Colors.White : Colors.Grey.Lighten4;
                table.Cell().Background(bg).Padding(4).Text("🎯 " + _loc.Get("RiskAssessment")).Bold().FontSize(9);
                table.Cell().Background(bg).Padding(4).Text($"{critical} {_loc.Get("CriticalHigh")} / {data.RiskAssessments.Count} {_loc.Get("Total")}").FontSize(9).FontColor(critical > 0 ? Colors.Red.Darken2 : Colors.Green.Darken2);
                // The action column shows the number of recommendations from the analysis, not a
                // figure derived from the risk assessments.
                table.Cell().Background(bg).Padding(4).Text($"{data.Analysis.Recommendations.Count} {_loc.Get("Recommendations")}").FontSize(9);
            }
        });
    }

    /// <summary>
    /// Writes one row per optimization rule that has a summary, in a fixed rule order. Each row
    /// shows the affected user count and the potential savings.
    /// </summary>
    private void BuildRules(ColumnDescriptor col, ComplianceAnalysis a)
    {
        col.Item().PaddingTop(6).Table(table =>
        {
            table.ColumnsDefinition(c =>
            {
                c.RelativeColumn(3);
                c.RelativeColumn(1);
                c.RelativeColumn(1);
            });

            TableHeader(table, _loc.Get("OptimizationRules"), _loc.Get("AffectedUsers"), _loc.Get("PotentialSavings"));

            // Keep stable order by rule enum order
            var ordered = new[] { "Rule1", "Rule2", "Rule3", "Rule4", "Rule5", "Rule6", "Rule7" };
            // The label keys in ordered and the enum values in orderedRules are matched by index.
            // Reordering or adding a rule means changing both arrays at the same position.
            var orderedRules = new[] {
                OptimizationRule.InactiveUsers,
                OptimizationRule.UsersWithoutAssignment,
                OptimizationRule.LockedLicensedUsers,
                OptimizationRule.LicensedNonDialogUsers,
                OptimizationRule.RoleBasedOptimization,
                OptimizationRule.TransactionBasedOptimization,
                OptimizationRule.UnusedEngines
            };
            // The loop is bounded by the label array's length, so the two arrays must stay the
            // same length or indexing orderedRules fails.
            for (int i = 0; i < ordered.Length; i++)
            {
                // Rules without a summary are skipped, but the stripe colour still uses the loop
                // index. For example, if Rule2 is missing, Rule1 (i=0) and Rule3 (i=2) are both
                // white and appear next to each other.
                if (a.RuleSummaries.TryGetValue(orderedRules[i], out var rs))
                {
                    var bg = i % 2 == 0 ? Colors.White : Colors.Grey.Lighten4;
                    table.Cell().Background(bg).Padding(4).Text(_loc.Get(ordered[i])).FontSize(9);
                    table.Cell().Background(bg).Padding(4).AlignCenter().Text($"{rs.AffectedUsers}").FontSize(9);
                    // Only positive savings are shown in green; zero or negative amounts stay
                    // black.
                    table.Cell().Background(bg).Padding(4).AlignRight().Text($"${rs.PotentialSavings:N0}").FontSize(9).FontColor(rs.PotentialSavings > 0 ? Colors.Green.Darken2 : Colors.Black);
                }
            }
        });
    }

    /// <summary>
    /// Lays out the audit simulation as stat cards, then risk-distribution bars, then finding
    /// cards, a license-gap table and a per-user assessment table. Each of the last three appears
    /// only when its collection is non-empty.
    /// </summary>
    private void BuildAuditSimulation(ColumnDescriptor col, AuditSimulationResult sim)
    {
        col.Item().PaddingTop(6).Row(row =>
        {
            StatCard(row, _loc.Get("TotalAuditExposure"), $"${sim.TotalRiskExposure:N0}", Colors.Red.Darken2);
            StatCard(row, _loc.Get("PotentialSavings"), $"${sim.TotalPotentialSavings:N0}", Colors.Green.Darken2);
            // This score card has only two colours, green at 80 or above and red otherwise, unlike
            // the three-step scale in the executive summary.
            StatCard(row, _loc.Get("ComplianceScore"), $"{sim.ComplianceScore}/100", sim.ComplianceScore >= 80 ? Colors.Green.Darken1 : Colors.Red.Darken1);
        });

        // Risk distribution bars
        int totalAnalyzed = sim.CriticalRiskUsers + sim.HighRiskUsers + sim.MediumRiskUsers + sim.SafeUsers;
        // totalAnalyzed is the sum of the four risk buckets and is used as the denominator for
        // every bar below.
        col.Item().PaddingTop(10).Text($"{_loc.Get("UserRiskDistribution")} ({totalAnalyzed} {_loc.Get("Analyzed")})").Bold().FontSize(11);
        
        // Each tuple holds the label, the count and the colour for one bar, and the bars are drawn
        // in this severity order.
        var distData = new[]
        {
            (Label: _loc.Get("Critical"), Count: sim.CriticalRiskUsers, Color: Colors.Red.Darken1),
            (Label: _loc.Get("High"), Count: sim.HighRiskUsers, Color: Colors.Orange.Darken1),
            (Label: _loc.Get("Medium"), Count: sim.MediumRiskUsers, Color: Colors.Yellow.Darken1),
            (Label: _loc.Get("Safe"), Count: sim.SafeUsers, Color: Colors.Green.Darken1)
        };

        foreach (var (label, count, barColor) in distData)
        {
            col.Item().PaddingTop(4).Row(row =>
            {
                row.ConstantItem(70).AlignMiddle().Text(label).FontSize(9).FontColor(Colors.Grey.Darken2);
                row.RelativeItem().PaddingVertical(2).Column(barCol =>
                {
                    barCol.Item().Height(22).Background(Colors.Grey.Lighten3).Row(barRow =>
                    {
                        // This check prevents division by zero when no users were analysed, and it
                        // stops zero-count buckets from drawing a coloured segment.
                        if (totalAnalyzed > 0 && count > 0)
                        {
                            // Each bar is split into two relative items, roughly fill×100 coloured
                            // and the rest grey. For example, 12 of 40 users gives fill 0.3, so 30
                            // coloured units and 70 grey units. Math.Max keeps tiny shares
                            // visible: 1 of 500 gives 0.2, which is raised to 1.
                            float fill = (float)count / totalAnalyzed;
                            barRow.RelativeItem((int)Math.Max(1, fill * 100)).Background(barColor).AlignCenter().AlignMiddle().Text($"{count}").FontSize(9).FontColor(Colors.White).Bold();
                            // When one bucket holds every user, fill is exactly 1 and no grey item
                            // is added, so the coloured part fills the whole bar.
                            if (fill < 1f)
                                barRow.RelativeItem((int)((1 - fill) * 100));
                        }
                        else
                        {
                            // A single unstyled relative item keeps the grey track drawn at full
                            // width when the bucket is empty.
                            barRow.RelativeItem(1f);
                        }
                    });
                });
                // The count is repeated in a fixed 40-point column to the right of the bar, so it
                // can still be read when the bar segment is too narrow to show its label.
                row.ConstantItem(40).AlignRight().AlignMiddle().Text($"{count}").FontSize(10).Bold();
            });
        }

        // Critical & High risk findings (compact)
        if (sim.TopFindings.Count > 0)
        {
            col.Item().PaddingTop(10).Text(_loc.Get("AuditFindings")).Bold().FontSize(11);
            // Findings are drawn in the order TopFindings provides; nothing here re-sorts them by
            // rank or severity.
            foreach (var f in sim.TopFindings)
            {
                col.Item().PaddingTop(4).Border(1).BorderColor(Colors.Grey.Lighten2).Background(Colors.White).Row(cardRow =>
                {
                    // A 4-point stripe on the left edge shows severity: red for Critical, orange
                    // for High, and yellow for any other bucket.
                    cardRow.ConstantItem(4).Background(f.Severity == RiskBucket.Critical ? Colors.Red.Darken1 :
                                                       f.Severity == RiskBucket.High ? Colors.Orange.Darken1 : Colors.Yellow.Darken1);
                    cardRow.RelativeItem().Padding(8).Column(fc =>
                    {
                        fc.Item().Row(r =>
                        {
                            r.RelativeItem().Text($"#{f.Rank} {f.Category}").Bold().FontSize(10);
                            // The severity label is dark red for Critical and dark orange for
                            // every other bucket, including Medium.
                            r.ConstantItem(80).AlignRight().Text(f.Severity.ToString()).Bold().FontSize(9).FontColor(f.Severity == RiskBucket.Critical ? Colors.Red.Darken3 : Colors.Orange.Darken3);
                            // The exposure amount is shown only when it is positive, so
                            // zero-exposure cards have just the title and severity label in their
                            // header row.
                            if (f.FinancialExposure > 0)
                                r.ConstantItem(100).AlignRight().Text($"${f.FinancialExposure:N0}").Bold().FontSize(9).FontColor(Colors.Red.Darken2);
                        });
                        fc.Item().PaddingTop(4).Text(t => { t.Span(_loc.Get("Finding") + ": ").Bold().FontSize(9); t.Span(f.Finding).FontSize(9); });
                        fc.Item().PaddingTop(1).Text(t => { t.Span(_loc.Get("Impact") + ": ").Bold().FontSize(9).FontColor(Colors.Red.Darken2); t.Span(f.Impact).FontSize(9); });
                        fc.Item().PaddingTop(1).Text(t => { t.Span(_loc.Get("Remediation") + ": ").Bold().FontSize(9).FontColor(Colors.Green.Darken2); t.Span(f.Remediation).FontSize(9); });
                        // The reference line is added only when the string is non-empty, so
                        // findings without one produce a shorter card.
                        if (!string.IsNullOrEmpty(f.SapNoteReference)) fc.Item().PaddingTop(2).Text(f.SapNoteReference).FontSize(8).FontColor(Colors.Grey.Darken1);
                    });
                });
            }
        }

        // License Gap Analysis
        if (sim.LicenseGaps.Count > 0)
        {
            col.Item().PaddingTop(12).Text(_loc.Get("LicenseGapAnalysis")).Bold().FontSize(11);
            col.Item().PaddingTop(4).Table(table =>
            {
                table.ColumnsDefinition(c =>
                {
                    c.RelativeColumn(2);
                    c.RelativeColumn(1);
                    c.RelativeColumn(1);
                    c.RelativeColumn(1);
                    c.RelativeColumn(1.5f);
                });

                TableHeader(table, _loc.Get("LicenseType"), _loc.Get("CurrentCount"), _loc.Get("RequiredCount"), _loc.Get("GapCol"), _loc.Get("FinancialImpact"));

                // Gaps are ranked by the size of their financial impact, whatever its sign. For
                // example, an impact of -20,000 is listed before +5,000.
                var sorted = sim.LicenseGaps.OrderByDescending(g => Math.Abs(g.Value.FinancialImpact));
                int gi = 0;
                // Each dictionary entry is deconstructed into the license type key and its gap
                // data.
                foreach (var (type, gap) in sorted)
                {
                    var bg = gi++ % 2 == 0 ? Colors.White : Colors.Grey.Lighten4;
                    // Under-licensed takes precedence over over-licensed if both flags are set;
                    // when neither is set, the row is shown as OK in green.
                    var color = gap.IsUnderLicensed ? Colors.Red.Darken2 : (gap.IsOverLicensed ? Colors.Blue.Darken2 : Colors.Green.Darken2);
                    var label = gap.IsUnderLicensed ? _loc.Get("UnderLabel") : (gap.IsOverLicensed ? _loc.Get("OverLabel") : _loc.Get("OKLabel"));

                    // The license type's enum name is used directly as the localization key.
                    table.Cell().Background(bg).Padding(4).Text(_loc.Get(type.ToString())).FontSize(9);
                    table.Cell().Background(bg).Padding(4).AlignCenter().Text($"{gap.CurrentCount}").FontSize(9);
                    table.Cell().Background(bg).Padding(4).AlignCenter().Text($"{gap.RequiredCount}").FontSize(9);
                    // A plus sign is added only to positive gaps. Negative gaps keep their own
                    // minus sign from formatting, so a gap of -3 prints "-3" and zero prints "0".
                    table.Cell().Background(bg).Padding(4).AlignCenter().Text($"{(gap.Gap > 0 ? "+" : "")}{gap.Gap} {label}").FontSize(9).FontColor(color);
                    // A positive impact is shown in red as added cost, while zero or negative
                    // impacts are shown in green.
                    table.Cell().Background(bg).Padding(4).AlignRight().Text($"${gap.FinancialImpact:N0}").FontSize(9).FontColor(gap.FinancialImpact > 0 ? Colors.Red.Darken2 : Colors.Green.Darken2);
                }
            });
        }

        // User Risk Assessments
        if (sim.UserAssessments.Count > 0)
        {
            col.Item().PaddingTop(12).Text(_loc.Get("TopRiskUsers")).Bold().FontSize(11);
            col.Item().PaddingTop(4).Table(table =>
            {
                table.ColumnsDefinition(c =>
                {
                    c.RelativeColumn(1.5f);
                    c.RelativeColumn(0.6f);
                    c.RelativeColumn(0.5f);
                    c.RelativeColumn(0.5f);
                    c.RelativeColumn(0.5f);
                    c.RelativeColumn(0.5f);
                    c.RelativeColumn(0.5f);
                    c.RelativeColumn(0.7f);
                    c.RelativeColumn(3f);
                });

                TableHeader(table, _loc.Get("UserName"), _loc.Get("RiskScore"), _loc.Get("ComplianceRiskCol"), _loc.Get("AuditExposureCol"), _loc.Get("FinancialRiskCol"), _loc.Get("BehavioralRiskCol"), _loc.Get("Confidence"), _loc.Get("Exposure"), _loc.Get("Explanation"));

                int ri = 0;
                // The table shows at most the first 50 assessments in the order the simulation
                // stored them. It does not sort them, unlike BuildRiskAssessment.
                foreach (var assessment in sim.UserAssessments.Take(50))
                {
                    var bg = ri++ % 2 == 0 ? Colors.White : Colors.Grey.Lighten4;
                    // The bucket sets the colour of the score only: red for Critical, orange for
                    // High, dark yellow for Medium, and green for any other bucket.
                    Color riskColor = assessment.RiskBucket switch
                    {
                        RiskBucket.Critical => Colors.Red.Darken2,
                        RiskBucket.High => Colors.Orange.Darken2,
                        RiskBucket.Medium => Colors.Yellow.Darken3,
                        _ => Colors.Green.Darken2
                    };

                    table.Cell().Background(bg).Padding(2).Text(assessment.UserName).FontSize(7).Bold();
                    table.Cell().Background(bg).Padding(2).AlignCenter().Text($"{assessment.RiskScore}").FontSize(7).Bold().FontColor(riskColor);
                    table.Cell().Background(bg).Padding(2).AlignCenter().Text($"{assessment.ComplianceRisk}").FontSize(7);
                    table.Cell().Background(bg).Padding(2).AlignCenter().Text($"{assessment.AuditExposureRisk}").FontSize(7);
                    table.Cell().Background(bg).Padding(2).AlignCenter().Text($"{assessment.FinancialRisk}").FontSize(7);
                    table.Cell().Background(bg).Padding(2).AlignCenter().Text($"{assessment.BehavioralRisk}").FontSize(7);
                    table.Cell().Background(bg).Padding(2).AlignCenter().Text($"{assessment.ConfidencePercent}%").FontSize(7);
                    table.Cell().Background(bg).Padding(2).AlignRight().Text($"${assessment.FinancialExposure:N0}").FontSize(7).FontColor(assessment.FinancialExposure > 0 ? Colors.Red.Darken2 : Colors.Black);
                    // A null explanation becomes an empty string, so the row still gets all nine
                    // cells and the grid stays aligned.
                    table.Cell().Background(bg).Padding(2).Text(assessment.Explanation ?? "").FontSize(6).FontColor(Colors.Grey.Darken1);
                }
            });
        }
    }

    /// <summary>
    /// Shows the 30 highest-scoring assessments, with their current and recommended license types,
    /// score, confidence and exposure.
    /// </summary>
    private void BuildRiskAssessment(ColumnDescriptor col, List<UserRiskAssessment> assessments)
    {
        // OrderByDescending is a stable sort, so assessments with equal scores keep their input
        // order when the cut at 30 falls among them.
        var top = assessments.OrderByDescending(a => a.RiskScore).Take(30).ToList();

        col.Item().PaddingTop(6).Table(table =>
        {
            table.ColumnsDefinition(c =>
            {
                c.RelativeColumn(2);
                c.RelativeColumn(1);
                c.RelativeColumn(1);
                c.RelativeColumn(0.8f);
                c.RelativeColumn(0.8f);
                c.RelativeColumn(1);
            });

            TableHeader(table, _loc.Get("UserName"), _loc.Get("CurrentType"), _loc.Get("RecommendedType"), _loc.Get("RiskScore"), _loc.Get("Confidence"), _loc.Get("Exposure"));

            int ri = 0;
            foreach (var a in top)
            {
                var bg = ri++ % 2 == 0 ? Colors.White : Colors.Grey.Lighten4;
                Color riskColor = a.RiskBucket switch
                {
                    RiskBucket.Critical => Colors.Red.Darken2,
                    RiskBucket.High => Colors.Orange.Darken2,
                    RiskBucket.Medium => Colors.Yellow.Darken3,
                    _ => Colors.Green.Darken2
                };
                table.Cell().Background(bg).Padding(3).Text(a.UserName).FontSize(8);
                table.Cell().Background(bg).Padding(3).Text(_loc.Get(a.CurrentLicenseType.ToString())).FontSize(8);
                table.Cell().Background(bg).Padding(3).Text(_loc.Get(a.RecommendedLicenseType.ToString())).FontSize(8);
                // The score is printed with no decimals, and its colour follows the same bucket
                // mapping used in the audit-simulation table.
                table.Cell().Background(bg).Padding(3).AlignCenter().Text($"{a.RiskScore:F0}").FontSize(8).Bold().FontColor(riskColor);
                table.Cell().Background(bg).Padding(3).AlignCenter().Text($"{a.ConfidencePercent}%").FontSize(8);
                table.Cell().Background(bg).Padding(3).AlignRight().Text($"${a.FinancialExposure:N0}").FontSize(8).FontColor(a.FinancialExposure > 0 ? Colors.Red.Darken2 : Colors.Black);
            }
        });
    }

    /// <summary>
    /// Renders the four scenarios as side-by-side cards, then savings bars for the three
    /// alternatives, then the change list for the balanced scenario only.
    /// </summary>
    private void BuildScenarios(ColumnDescriptor col, ScenarioComparison sc)
    {
        var scenarios = new[]
        {
            (Name: _loc.Get("CurrentState"), Scenario: sc.CurrentState, HeaderColor: Colors.Grey.Darken3),
            (Name: _loc.Get("Conservative"), Scenario: sc.ConservativeScenario, HeaderColor: Colors.Orange.Darken1),
            (Name: _loc.Get("Balanced"), Scenario: sc.BalancedScenario, HeaderColor: Colors.Teal.Darken1),
            (Name: _loc.Get("Aggressive"), Scenario: sc.AggressiveScenario, HeaderColor: Colors.Blue.Darken2)
        };

        col.Item().PaddingTop(6).Row(row =>
        {
            // Each card is an equal-width relative item, so the four cards split the row into
            // quarters.
            foreach (var (name, s, headerColor) in scenarios)
            {
                row.RelativeItem().Padding(3).Column(card =>
                {
                    card.Item().Background(headerColor).Padding(6).AlignCenter().Text(name).Bold().FontSize(9).FontColor(Colors.White);
                    card.Item().Border(1).BorderColor(Colors.Grey.Lighten2).Background(Colors.White).Padding(6).Column(body =>
                    {
                        ScenarioRow(body, _loc.Get("CurrentAnnualCost"), $"${s.AnnualCost:N0}", Colors.Black);
                        ScenarioRow(body, _loc.Get("AnnualSavings"), $"${s.AnnualSavings:N0}", s.AnnualSavings > 0 ? Colors.Green.Darken2 : Colors.Black);
                        ScenarioRow(body, _loc.Get("ChangesRequired"), $"{s.ChangesRequired}", Colors.Black);
                        ScenarioRow(body, _loc.Get("AvgRiskScore"), $"{s.AvgRiskScore:F0}", Colors.Orange.Darken1);
                    });
                });
            }
        });

        // Savings comparison bars
        var maxSavings = Math.Max(1m, new[] { sc.ConservativeScenario.AnnualSavings, sc.BalancedScenario.AnnualSavings, sc.AggressiveScenario.AnnualSavings }.Max());
        // maxSavings is the largest of the three alternative savings, with a floor of 1. That
        // floor prevents division by zero in the bar widths when every scenario saves nothing or
        // loses money.
        col.Item().PaddingTop(12).Text(_loc.Get("SavingsComparison")).Bold().FontSize(11);
        
        var barData = new[]
        {
            (Label: _loc.Get("Conservative"), Savings: sc.ConservativeScenario.AnnualSavings, Risk: sc.ConservativeScenario.AvgRiskScore, BarColor: Colors.Orange.Darken1),
            (Label: _loc.Get("Balanced"), Savings: sc.BalancedScenario.AnnualSavings, Risk: sc.BalancedScenario.AvgRiskScore, BarColor: Colors.Teal.Darken1),
            (Label: _loc.Get("Aggressive"), Savings: sc.AggressiveScenario.AnnualSavings, Risk: sc.AggressiveScenario.AvgRiskScore, BarColor: Colors.Blue.Darken2)
        };

        // Bars are scaled against maxSavings. For example, savings of 20,000, 50,000 and 80,000
        // give fills of 0.25, 0.625 and 1.0, which become coloured/grey widths of 25/75, 62/37
        // (after truncation) and 100 with no grey part.
        foreach (var (label, savings, risk, barColor) in barData)
        {
            col.Item().PaddingTop(4).Row(row =>
            {
                row.ConstantItem(90).AlignMiddle().Text(label).FontSize(9);
                
                row.RelativeItem().PaddingVertical(2).Height(24).Background(Colors.Grey.Lighten3).Row(barRow =>
                {
                    // Zero or negative savings draw only the empty grey track, with no amount
                    // label.
                    if (savings > 0)
                    {
                        float fill = (float)(savings / maxSavings);
                        barRow.RelativeItem((int)Math.Max(1, fill * 100)).Background(barColor).AlignCenter().AlignMiddle().Text($"${savings:N0}").FontSize(8).FontColor(Colors.White).Bold();
                        if (fill < 1f)
                            barRow.RelativeItem((int)((1 - fill) * 100));
                    }
                    else
                    {
                        barRow.RelativeItem(1f);
                    }
                });

                row.ConstantItem(60).AlignMiddle().AlignRight().Text($"Risk: {risk:F0}").FontSize(8).FontColor(Colors.Grey.Darken1);
            });
        }

        // Changes detail for balanced scenario
        var balScenario = sc.BalancedScenario;
        // The detail block is emitted only when the balanced scenario has changes, and its heading
        // uses the scenario's own Name property instead of a localized label.
        if (balScenario.Changes.Count > 0)
        {
            col.Item().PaddingTop(12).Text($"{balScenario.Name} — {balScenario.Changes.Count} {_loc.Get("ChangesRequired")}").Bold().FontSize(11);

            // License distribution row
            col.Item().PaddingTop(4).Row(chipRow =>
            {
                // Adds one fixed-width chip per license type, ordered from the largest user count
                // to the smallest.
                foreach (var (type, count) in balScenario.UserDistribution.OrderByDescending(kv => kv.Value))
                {
                    chipRow.ConstantItem(90).Padding(2).Border(1).BorderColor(Colors.Grey.Lighten2).Background(Colors.Grey.Lighten4).Padding(4).Row(chip =>
                    {
                        chip.ConstantItem(24).AlignCenter().Text($"{count}").FontSize(9).Bold();
                        // The type name is printed through string interpolation and is not passed
                        // through _loc, unlike the license names in other tables.
                        chip.RelativeItem().Text($"{type}").FontSize(7).FontColor(Colors.Grey.Darken1);
                    });
                }
            });

            col.Item().PaddingTop(6).Table(table =>
            {
                table.ColumnsDefinition(c =>
                {
                    c.RelativeColumn(2);
                    c.RelativeColumn(1.2f);
                    // The arrow column has a fixed 20-point width, and the other five columns
                    // share the remaining space in proportion.
                    c.ConstantColumn(20);
                    c.RelativeColumn(1.2f);
                    c.RelativeColumn(0.8f);
                    c.RelativeColumn(0.6f);
                });

                TableHeader(table, _loc.Get("UserName"), _loc.Get("FromCol"), "→", _loc.Get("ToCol"), _loc.Get("Savings"), _loc.Get("Risk"));

                int ci = 0;
                // At most 50 changes are listed, in the order the scenario stores them.
                foreach (var change in balScenario.Changes.Take(50))
                {
                    var bg = ci++ % 2 == 0 ? Colors.White : Colors.Grey.Lighten4;
                    var color = change.RiskBucket switch
                    {
                        RiskBucket.Critical => Colors.Red.Darken2,
                        RiskBucket.High => Colors.Orange.Darken2,
                        RiskBucket.Medium => Colors.Yellow.Darken3,
                        _ => Colors.Green.Darken2
                    };
                    table.Cell().Background(bg).Padding(3).Text(change.UserName).FontSize(8);
                    table.Cell().Background(bg).Padding(3).Text(change.FromType.ToString()).FontSize(8);
                    table.Cell().Background(bg).Padding(3).AlignCenter().Text("→").FontSize(8);
                    table.Cell().Background(bg).Padding(3).Text(change.ToType.ToString()).FontSize(8);
                    table.Cell().Background(bg).Padding(3).AlignRight().Text($"${change.Savings:N0}").FontSize(8).FontColor(change.Savings > 0 ? Colors.Green.Darken2 : Colors.Black);
                    table.Cell().Background(bg).Padding(3).AlignCenter().Text($"{change.RiskScore}").FontSize(8).FontColor(color);
                }
            });
        }
    }

    /// <summary>
    /// Adds one label/value line to a scenario card. The label fills the remaining width and the
    /// value sits right-aligned in a fixed 70-point box.
    /// </summary>
    private static void ScenarioRow(ColumnDescriptor body, string label, string value, string color)
    {
        body.Item().PaddingVertical(1).Row(r =>
        {
            r.RelativeItem().Text(label).FontSize(8).FontColor(Colors.Grey.Darken1);
            r.ConstantItem(70).AlignRight().Text(value).Bold().FontSize(8).FontColor(color);
        });
    }

    /// <summary>
    /// Shows up to 30 integration entries. Duplicates are removed first, then the remaining entries
    /// are ordered from the highest RiskLevel value down.
    /// </summary>
    private void BuildDigitalAccess(ColumnDescriptor col, List<DigitalAccessEntry> entries)
    {
        // DistinctBy keeps the first entry for each source|type|description key. If two entries
        // share the key but differ in risk, only the earlier one survives. Sorting happens after
        // that and uses the enum's numeric order.
        var top = entries.DistinctBy(e => $"{e.SourceSystem}|{e.AccessType}|{e.Description}").OrderByDescending(e => e.RiskLevel).Take(30).ToList();
        col.Item().PaddingTop(6).Table(table =>
        {
            table.ColumnsDefinition(c =>
            {
                c.RelativeColumn(2);
                c.RelativeColumn(1);
                c.RelativeColumn(1);
                c.RelativeColumn(3);
            });

            TableHeader(table, _loc.Get("SourceSystem"), _loc.Get("InterfaceType"), _loc.Get("RiskLevel"), _loc.Get("Description"));

            int i = 0;
            foreach (var e in top)
            {
                var bg = i++ % 2 == 0 ? Colors.White : Colors.Grey.Lighten4;
                // High entries are orange and Critical entries red; any other level falls through
                // to dark yellow.
                var color = e.RiskLevel switch { RiskLevel.High => Colors.Orange.Darken2, RiskLevel.Critical => Colors.Red.Darken2, _ => Colors.Yellow.Darken3 };
                table.Cell().Background(bg).Padding(3).Text(e.SourceSystem).FontSize(8);
                table.Cell().Background(bg).Padding(3).Text(e.AccessType.ToString()).FontSize(8);
                // The risk level and access type are printed as raw enum names, not localized
                // text.
                table.Cell().Background(bg).Padding(3).Text(e.RiskLevel.ToString()).FontSize(8).FontColor(color);
                table.Cell().Background(bg).Padding(3).Text(e.Description).FontSize(8);
            }
        });
    }

    /// <summary>
    /// Lists every engine with its licensed and measured quantities, the variance and a localized
    /// status.
    /// </summary>
    private void BuildEngines(ColumnDescriptor col, List<SapEngine> engines)
    {
        col.Item().PaddingTop(6).Table(table =>
        {
            table.ColumnsDefinition(c =>
            {
                c.RelativeColumn(2.5f);
                c.RelativeColumn(1);
                c.RelativeColumn(1);
                c.RelativeColumn(1);
                c.RelativeColumn(1);
            });

            TableHeader(table, _loc.Get("EngineName"), _loc.Get("Licensed"), _loc.Get("Measured"), _loc.Get("Variance"), _loc.Get("Status"));

            int i = 0;
            // Engines are ranked by the size of their variance, whatever its sign. For example, a
            // variance of -500 comes before +200.
            foreach (var e in engines.OrderByDescending(e => Math.Abs(e.Variance)))
            {
                var bg = i++ % 2 == 0 ? Colors.White : Colors.Grey.Lighten4;
                // Each status is mapped to a fixed key string and then localized. Any status other
                // than the three named ones is labelled Unused.
                var status = e.ComplianceStatus switch { EngineComplianceStatus.Compliant => "Compliant", EngineComplianceStatus.OverConsumed => "OverConsumed", EngineComplianceStatus.UnderUtilized => "UnderUtilized", _ => "Unused" };
                // Over-consumed engines are red and compliant ones green; every other status,
                // including unused, is orange.
                var color = e.ComplianceStatus switch { EngineComplianceStatus.Compliant => Colors.Green.Darken2, EngineComplianceStatus.OverConsumed => Colors.Red.Darken2, _ => Colors.Orange.Darken2 };

                table.Cell().Background(bg).Padding(3).Text(e.EngineName).FontSize(8);
                table.Cell().Background(bg).Padding(3).AlignCenter().Text($"{e.LicensedQuantity:N0}").FontSize(8);
                table.Cell().Background(bg).Padding(3).AlignCenter().Text($"{e.MeasuredQuantity:N0}").FontSize(8);
                // A positive variance is shown in red and zero or negative in green. This is
                // independent of the status colour in the next cell.
                table.Cell().Background(bg).Padding(3).AlignCenter().Text($"{e.Variance:N0}").FontSize(8).FontColor(e.Variance > 0 ? Colors.Red.Darken2 : Colors.Green.Darken2);
                table.Cell().Background(bg).Padding(3).Text(_loc.Get(status)).FontSize(8).FontColor(color);
            }
        });
    }

    /// <summary>
    /// Shows the 35 recommendations with the highest annual savings, including their from and to
    /// types, action, savings and risk level.
    /// </summary>
    private void BuildRecommendations(ColumnDescriptor col, List<UserRecommendation> recs)
    {
        var top = recs.OrderByDescending(r => r.AnnualSavings).Take(35).ToList();
        col.Item().PaddingTop(6).Table(table =>
        {
            table.ColumnsDefinition(c =>
            {
                c.RelativeColumn(1.5f);
                c.RelativeColumn(1);
                c.RelativeColumn(1);
                c.RelativeColumn(0.8f);
                c.RelativeColumn(0.8f);
                c.RelativeColumn(0.6f);
            });

            TableHeader(table, _loc.Get("UserName"), _loc.Get("CurrentType"), _loc.Get("RecommendedType"), _loc.Get("Action"), _loc.Get("Savings"), _loc.Get("Risk"));

            int i = 0;
            foreach (var r in top)
            {
                var bg = i++ % 2 == 0 ? Colors.White : Colors.Grey.Lighten4;
                // The action enum is mapped to a key string for _loc. Any value not listed, such
                // as a no-change action, becomes "NoChange".
                var action = r.Action switch { RecommendationAction.Downgrade => "Downgrade", RecommendationAction.Upgrade => "Upgrade", RecommendationAction.Revoke => "Revoke", RecommendationAction.Reclassify => "Reclassify", RecommendationAction.FlagForReview => "FlagForReview", _ => "NoChange" };

                table.Cell().Background(bg).Padding(3).Text(r.UserName).FontSize(8);
                table.Cell().Background(bg).Padding(3).Text(_loc.Get(r.FromType.ToString())).FontSize(8);
                table.Cell().Background(bg).Padding(3).Text(_loc.Get(r.ToType.ToString())).FontSize(8);
                table.Cell().Background(bg).Padding(3).Text(_loc.Get(action)).FontSize(8);
                table.Cell().Background(bg).Padding(3).AlignRight().Text($"${r.AnnualSavings:N0}").FontSize(8).FontColor(r.AnnualSavings > 0 ? Colors.Green.Darken2 : Colors.Black);
                // The risk level is printed as its raw enum name, without localization or colour.
                table.Cell().Background(bg).Padding(3).AlignCenter().Text(r.RiskLevel.ToString()).FontSize(8);
            }
        });
    }

    /// <summary>
    /// Adds two items to the column: a row with a 28-point numbered badge and the title, then a
    /// thin rule underneath.
    /// </summary>
    private static void SecTitle(ColumnDescriptor col, string num, string title)
    {
        col.Item().PaddingTop(4).Row(row =>
        {
            row.ConstantItem(28).Height(28).Background(Colors.Blue.Darken3)
                .AlignCenter().AlignMiddle().Text(num).FontSize(14).FontColor(Colors.White);
            row.ConstantItem(8);
            row.RelativeItem().AlignMiddle().Text(title).Bold().FontSize(14).FontColor(Colors.Blue.Darken3);
        });
        col.Item().PaddingTop(2).LineHorizontal(1).LineColor(Colors.Blue.Lighten2);
    }

    /// <summary>
    /// Each call adds one relative item to the row, so cards share the width equally. Four cards
    /// take a quarter each and three take a third each. The colour is used for both the top bar and
    /// the value text.
    /// </summary>
    private static void StatCard(RowDescriptor row, string label, string value, string color)
    {
        row.RelativeItem().Padding(3).Column(wrapper =>
        {
            wrapper.Item().Height(3).Background(color);
            wrapper.Item().Border(1).BorderColor(Colors.Grey.Lighten2).Background(Colors.White).Padding(8).Column(c =>
            {
                c.Item().Text(label).FontSize(8).FontColor(Colors.Grey.Darken1);
                c.Item().PaddingTop(2).Text(value).Bold().FontSize(18).FontColor(color);
            });
        });
    }

    /// <summary>
    /// Table cells fill left to right and wrap by column count. Every header call and every data
    /// row must therefore add exactly one cell per defined column, or all later cells shift into
    /// the wrong columns.
    /// </summary>
    private static void TableHeader(TableDescriptor table, params string[] headers)
    {
        foreach (var h in headers)
        {
            table.Cell().Background(Colors.Blue.Darken3).Padding(4).Text(h).Bold().FontSize(9).FontColor(Colors.White);
        }
    }

    /// <summary>
    /// Checks the candidate paths under the application base directory in order and returns the
    /// bytes of the first one that exists and can be read. A failed read moves on to the next path,
    /// and null means no logo was found.
    /// </summary>
    private static byte[]? TryLoadLogo()
    {
        var baseDir = AppContext.BaseDirectory;
        
        // Try PNG from wwwroot or output dir (QuestPDF doesn't support SVG natively)
        string[] candidates = {
            Path.Combine(baseDir, "SAPGuard.png"),
            Path.Combine(baseDir, "sapguard_logo.png"),
            Path.Combine(baseDir, "wwwroot", "images", "SAPGuard.png"),
            Path.Combine(baseDir, "wwwroot", "SAPGuard.png"),
        };
        
        foreach (var p in candidates)
        {
            if (File.Exists(p))
            {
                // The catch swallows any read failure, such as a file locked or deleted after the
                // existence check, so a missing logo never stops report generation.
                try { return File.ReadAllBytes(p); } catch { continue; }
            }
        }
        return null;
    }
}
