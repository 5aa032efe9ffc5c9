/*
 * Renders the compliance dashboard from one ComplianceAnalysis held in _analysis, which
 * OnInitializedAsync loads and BuildRenderTree reads. On startup the page sends the user to
 * first-run settings if no company name is stored. Otherwise it takes the latest stored analysis
 * and, if there is none or loading fails, runs a new one. While _analysis is null the page shows
 * an empty state with an import link. Once it is set, the page shows a headline banner, navigation
 * cards, KPI counts, a financial summary, the risk level, the license distribution and a per-rule
 * table. Each card or item comes from a small helper that wraps its markup in a region.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SAPGuard.Core.Entities;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Dashboard.Pages;

/// <summary>
/// The page answers both the site root and /dashboard, so it is the landing page.
/// </summary>
[Route("/dashboard")]
[Route("/")]
public class DashboardPage : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private ISapGuardLocalService Service { get; set; } = default!;

    /// <summary>
    /// Null until OnInitializedAsync assigns it, and it stays null if both loading and running
    /// fail; BuildRenderTree uses null as the signal for the empty state.
    /// </summary>
    private ComplianceAnalysis? _analysis;

    /// <summary>
    /// The tree is built by hand, so each sequence number must stay fixed for its source position;
    /// Blazor's diff relies on this to match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "h2");
        builder.AddContent(1, "📊 ");
        builder.AddContent(2, Loc.Get("Dashboard"));
        builder.CloseElement();

        // Blazor renders once when OnInitializedAsync first awaits, so this branch also shows
        // while data is still loading; the return keeps every later section from touching the null
        // analysis.
        if (_analysis == null)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "empty-state");
            builder.OpenElement(12, "p");
            builder.AddContent(13, Loc.Get("DashboardEmpty"));
            builder.CloseElement();
            builder.OpenElement(14, "a");
            builder.AddAttribute(15, "href", "/import");
            builder.AddAttribute(16, "class", "btn btn-primary");
            builder.AddContent(17, "📥 ");
            builder.AddContent(18, Loc.Get("Import"));
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Money values get a "$" prefix and the "N0" format, which uses the current culture; in
        // en-US, 12345.6 becomes "$12,346".
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "shock-banner");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "shock-row");
        RenderShockCard(builder, 24, "savings", "💰 ", "AnnualSavings",
            "$" + _analysis.AnnualSavings.ToString("N0"), string.Empty, "OverpayingSub");
        RenderShockCard(builder, 25, "exposure", "\u26A0\uFE0F ", "ComplianceRiskExposure",
            "$" + _analysis.ComplianceRiskExposure.ToString("N0"), string.Empty, "AuditPenaltySub");
        // Only the score card passes a value class; the other two pass string.Empty, so
        // RenderShockCard falls back to the bare "shock-value" class.
        RenderShockCard(builder, 26, "score", "🛡\uFE0F ", "ComplianceScore",
            _analysis.ComplianceScore.ToString(), GetScoreClass(_analysis.ComplianceScore), "OutOf100");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "kpi-row");
        builder.AddAttribute(32, "style", "margin-bottom:16px;");
        // These anchors link to the audit simulation and scenario pages; the inline style makes
        // the KPI card styling look and act like a link.
        RenderActionCard(builder, 33, "/audit", "kpi-card danger",
            "text-decoration:none;cursor:pointer;", "🔍", "RunAuditSim");
        RenderActionCard(builder, 34, "/scenarios", "kpi-card",
            "text-decoration:none;cursor:pointer;border-top-color:#2980b9;", "📊", "CompareScenarios");
        builder.CloseElement();

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "kpi-row");
        RenderKpiCard(builder, 42, "kpi-card", _analysis.TotalUsers.ToString("N0"), "TotalUsers");
        RenderKpiCard(builder, 43, "kpi-card warning", _analysis.InactiveUsers.ToString("N0"), "InactiveUsers");
        RenderKpiCard(builder, 44, "kpi-card danger", _analysis.UnclassifiedUsers.ToString("N0"), "UnclassifiedUsers");
        builder.CloseElement();

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "section-card");
        builder.OpenElement(52, "h3");
        builder.AddContent(53, "💰 ");
        builder.AddContent(54, Loc.Get("FinancialSummary"));
        builder.CloseElement();
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "financial-grid");
        RenderFinancialItem(builder, 57, "fin-item", "CurrentAnnualCost", "fin-value current",
            "$" + _analysis.CurrentAnnualCost.ToString("N0"));
        RenderFinancialItem(builder, 58, "fin-item", "OptimizedAnnualCost", "fin-value optimized",
            "$" + _analysis.OptimizedAnnualCost.ToString("N0"));
        RenderFinancialItem(builder, 59, "fin-item highlight", "AnnualSavings", "fin-value savings",
            "$" + _analysis.AnnualSavings.ToString("N0"));
        RenderFinancialItem(builder, 60, "fin-item", "ComplianceRiskExposure", "fin-value risk",
            "$" + _analysis.ComplianceRiskExposure.ToString("N0"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "section-card");
        builder.OpenElement(72, "h3");
        builder.AddContent(73, "\u26A0\uFE0F ");
        builder.AddContent(74, Loc.Get("OverallRiskLevel"));
        builder.AddContent(75, ": ");
        builder.OpenElement(76, "span");
        // The enum name serves as both the CSS modifier and the localization key; a value named
        // High gives class "risk-badge high" and looks up "High".
        builder.AddAttribute(77, "class", "risk-badge " + _analysis.OverallRiskLevel.ToString().ToLower());
        builder.AddContent(78, Loc.Get(_analysis.OverallRiskLevel.ToString()));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "section-card");
        builder.OpenElement(82, "h3");
        builder.AddContent(83, "👥 ");
        builder.AddContent(84, Loc.Get("UserLicenseDistribution"));
        builder.CloseElement();
        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "distribution-grid");
        RenderDistributionItem(builder, 87, "over", _analysis.OverLicensedUsers, "OverLicensed");
        RenderDistributionItem(builder, 88, "under", _analysis.UnderLicensedUsers, "UnderLicensed");
        RenderDistributionItem(builder, 89, "optimal", _analysis.OptimallyLicensedUsers, "OptimallyLicensed");
        RenderDistributionItem(builder, 90, "locked", _analysis.LockedUsers, "LockedUsers");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "section-card");
        builder.OpenElement(102, "h3");
        builder.AddContent(103, "⚡ ");
        builder.AddContent(104, Loc.Get("OptimizationRules"));
        builder.CloseElement();
        builder.OpenElement(105, "table");
        builder.AddAttribute(106, "class", "data-table");
        builder.OpenElement(107, "thead");
        builder.OpenElement(108, "tr");
        builder.OpenElement(109, "th");
        builder.AddContent(110, "#");
        builder.CloseElement();
        builder.OpenElement(111, "th");
        builder.AddContent(112, Loc.Get("RuleCol"));
        builder.CloseElement();
        builder.OpenElement(113, "th");
        builder.AddContent(114, Loc.Get("AffectedUsers"));
        builder.CloseElement();
        builder.OpenElement(115, "th");
        builder.AddContent(116, Loc.Get("PotentialSavings"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(117, "tbody");
        // Rules are ordered by the integer value of their enum key, so the table order does not
        // depend on dictionary order. Each row reuses sequence numbers 118 to 128, which is
        // correct for a loop, and rows are matched by position because no key is set.
        foreach (var (rule, summary) in _analysis.RuleSummaries.OrderBy(r => (int)r.Key))
        {
            builder.OpenElement(118, "tr");
            // Rows with no affected users get an empty class, so only rules with findings are
            // highlighted.
            builder.AddAttribute(119, "class", summary.AffectedUsers > 0 ? "has-findings" : "");
            builder.OpenElement(120, "td");
            builder.AddContent(121, (int)rule);
            builder.CloseElement();
            builder.OpenElement(122, "td");
            // The rule label key is built from the number; rule 3 looks up "Rule3", so every enum
            // value needs a matching localization entry.
            builder.AddContent(123, Loc.Get($"Rule{(int)rule}"));
            builder.CloseElement();
            builder.OpenElement(124, "td");
            builder.AddContent(125, summary.AffectedUsers.ToString("N0"));
            builder.CloseElement();
            builder.OpenElement(126, "td");
            builder.AddAttribute(127, "class", "savings");
            builder.AddContent(128, "$" + summary.PotentialSavings.ToString("N0"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// OpenRegion gives the helper its own sequence-number scope, so the 0 to 11 used inside cannot
    /// clash with the caller's numbers. The caller's sequence (24, 25, 26) keeps the three cards
    /// apart.
    /// </summary>
    private void RenderShockCard(RenderTreeBuilder builder, int sequence, string cardClass, string icon,
        string labelKey, string value, string valueClass, string subKey)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "shock-card " + cardClass);
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "shock-label");
        builder.AddContent(4, icon);
        builder.AddContent(5, Loc.Get(labelKey));
        builder.CloseElement();
        builder.OpenElement(6, "div");
        // Appending valueClass only when it is non-empty avoids a trailing space in the class
        // attribute.
        builder.AddAttribute(7, "class", string.IsNullOrEmpty(valueClass) ? "shock-value" : "shock-value " + valueClass);
        builder.AddContent(8, value);
        builder.CloseElement();
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "shock-sub");
        builder.AddContent(11, Loc.Get(subKey));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a clickable card as an anchor, with the icon as the large value and a localized
    /// label under it; the caller provides the class and inline style.
    /// </summary>
    private void RenderActionCard(RenderTreeBuilder builder, int sequence, string href, string cardClass,
        string style, string icon, string labelKey)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "href", href);
        builder.AddAttribute(2, "class", cardClass);
        builder.AddAttribute(3, "style", style);
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "kpi-value");
        builder.AddAttribute(6, "style", "font-size:20px;");
        builder.AddContent(7, icon);
        builder.CloseElement();
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "kpi-label");
        builder.AddContent(10, Loc.Get(labelKey));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Takes a value that is already formatted and a label key that it localizes here.
    /// </summary>
    private void RenderKpiCard(RenderTreeBuilder builder, int sequence, string cardClass, string value, string labelKey)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cardClass);
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "kpi-value");
        builder.AddContent(4, value);
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "kpi-label");
        builder.AddContent(7, Loc.Get(labelKey));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderFinancialItem(RenderTreeBuilder builder, int sequence, string itemClass, string labelKey,
        string valueClass, string value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", itemClass);
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "fin-label");
        builder.AddContent(4, Loc.Get(labelKey));
        builder.CloseElement();
        // The raw newline puts whitespace between the label and value spans, so they do not run
        // together when shown inline.
        builder.AddMarkupContent(5, "\n");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", valueClass);
        builder.AddContent(8, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The count is added as an int, so it is shown unformatted, without the "N0" grouping used
    /// elsewhere.
    /// </summary>
    private void RenderDistributionItem(RenderTreeBuilder builder, int sequence, string itemClass, int count, string labelKey)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dist-item " + itemClass);
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "dist-count");
        builder.AddContent(4, count);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "dist-label");
        builder.AddContent(8, Loc.Get(labelKey));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The settings check runs first; returning after NavigateTo skips loading analysis for a page
    /// the user is leaving.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var settings = await Service.GetSettingsAsync();
        if (string.IsNullOrWhiteSpace(settings.CompanyName))
        {
            Nav.NavigateTo("/settings?firstRun=true");
            return;
        }

        // A failure while loading the stored analysis is swallowed on purpose, so control falls
        // through to running a fresh analysis.
        try
        {
            _analysis = await Service.GetLatestAnalysisAsync();
        }
        catch { /* ignore and auto-run below */ }

        // This runs both when nothing is stored and when loading threw. If running also throws,
        // _analysis stays null and the empty state with the import link is shown.
        if (_analysis == null)
        {
            try { _analysis = await Service.RunAnalysisAsync(); }
            catch { /* page shows empty state */ }
        }
    }

    /// <summary>
    /// Arms are tested top to bottom, so each band covers everything from its threshold up to the
    /// next one: 85 gives score-good, 65 score-warning, 45 score-poor, and 39 or any negative value
    /// score-critical.
    /// </summary>
    private static string GetScoreClass(int score) => score switch
    {
        >= 80 => "score-good",
        >= 60 => "score-warning",
        >= 40 => "score-poor",
        _ => "score-critical"
    };
}
