/*
 * Loads every user recommendation once and renders them as a Blazor page built directly with
 * RenderTreeBuilder. The tab row only sets _selectedRule. FilteredRecs is recomputed on each read,
 * so after a tab click re-renders the page, the summary bar and table follow the selected rule.
 * While _recommendations is null, only the heading and an empty-state link to the import page are
 * drawn. The table shows at most 500 rows, but the summary totals cover the whole filtered list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Dashboard.Pages;

/// <summary>
/// Displays the optimization recommendations per user, filterable by rule.
/// </summary>
[Route("/optimization")]
public class OptimizationPage : ComponentBase
{
    /// <summary>
    /// Both services are set by dependency injection before initialization runs; the null! only
    /// silences the nullable warning.
    /// </summary>
    [Inject] private ISapGuardLocalService Service { get; set; } = null!;
    [Inject] private ILocalizationService Loc { get; set; } = null!;

    /// <summary>
    /// Null means nothing is loaded yet and switches the render to the empty state. An empty list
    /// still draws the tabs with zero counts.
    /// </summary>
    private List<UserRecommendation>? _recommendations;
    /// <summary>
    /// Null means the All tab; a value keeps only recommendations with that rule.
    /// </summary>
    private OptimizationRule? _selectedRule;

    /// <summary>
    /// This is rebuilt on every access and not cached, so each use in BuildRenderTree filters and
    /// sorts again. Example: a rule is selected and three recommendations save 100, 500 and 300,
    /// with only the first and third matching; the result is [300, 100].
    /// </summary>
    private List<UserRecommendation> FilteredRecs =>
        (_recommendations ?? [])
        .Where(r => !_selectedRule.HasValue || r.Rule == _selectedRule.Value)
        .OrderByDescending(r => r.AnnualSavings)
        .ToList();

    protected override async Task OnInitializedAsync()
    {
        // The framework renders once before this await completes, and that render sees null and
        // shows the empty state.
        _recommendations = await Service.GetRecommendationsAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are literal constants tied to their source position, not runtime
        // counters. Blazor's diff matches on them, so loop bodies reuse the same numbers; gaps are
        // allowed.
        builder.OpenElement(0, "h2");
        builder.AddMarkupContent(1, "⚡ ");
        builder.AddContent(2, Loc.Get("Optimization"));
        builder.CloseElement();

        // Returning early here lets all later code treat _recommendations as non-null.
        if (_recommendations == null)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "empty-state");
            builder.OpenElement(5, "p");
            builder.AddContent(6, Loc.Get("OptimizationEmpty"));
            builder.CloseElement();
            builder.OpenElement(8, "a");
            builder.AddAttribute(9, "href", "/import");
            builder.AddAttribute(10, "class", "btn btn-primary");
            builder.AddMarkupContent(11, "📥 ");
            builder.AddContent(12, Loc.Get("Import"));
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Rule filter tabs
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "rule-tabs");
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "tab " + (!_selectedRule.HasValue ? "active" : ""));
        // An EventCallback created with this as receiver re-renders the component after the
        // handler, which recomputes FilteredRecs.
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _selectedRule = null; }));
        builder.AddContent(18, Loc.Get("All"));
        builder.AddContent(19, " (");
        builder.AddContent(20, _recommendations.Count);
        builder.AddContent(21, ")");
        builder.CloseElement();

        // Each rule's count is a separate pass over the full, unfiltered list, so counts don't
        // change when a tab is selected.
        foreach (var rule in Enum.GetValues<OptimizationRule>())
        {
            var count = _recommendations.Count(r => r.Rule == rule);
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "tab " + (_selectedRule == rule ? "active" : ""));
            // rule is a fresh variable per foreach iteration, so each lambda captures its own
            // rule.
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _selectedRule = rule; }));
            // Blazor omits a false boolean attribute, so only rules with zero recommendations get
            // disabled and cannot be selected.
            builder.AddAttribute(25, "disabled", count == 0);
            // The localization key is built from the rule's numeric value, e.g. a value of 3 gives
            // "Rule3".
            builder.AddContent(26, Loc.Get($"Rule{(int)rule}"));
            builder.AddContent(27, " (");
            builder.AddContent(28, count);
            builder.AddContent(29, ")");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Summary
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "summary-bar");
        builder.OpenElement(32, "span");
        builder.AddContent(33, Loc.Get("TotalSavingsLabel"));
        builder.AddContent(34, ": ");
        builder.OpenElement(35, "strong");
        builder.AddContent(36, "$");
        // The sum covers the whole filtered list, including rows beyond the 500 shown. "N0"
        // formats with group separators and no decimals in the current culture, e.g. 12345.6
        // becomes "12,346" under en-US.
        builder.AddContent(37, FilteredRecs.Sum(r => r.AnnualSavings).ToString("N0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(38, " ");
        builder.OpenElement(39, "span");
        builder.AddContent(40, Loc.Get("UsersAffected"));
        builder.AddContent(41, ": ");
        builder.OpenElement(42, "strong");
        // This counts recommendations in the filtered list, again with no 500-row cap.
        builder.AddContent(43, FilteredRecs.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Recommendations table
        builder.OpenElement(44, "table");
        builder.AddAttribute(45, "class", "data-table");
        builder.OpenElement(46, "thead");
        builder.OpenElement(47, "tr");
        builder.OpenElement(48, "th");
        builder.AddContent(49, Loc.Get("UserName"));
        builder.CloseElement();
        builder.OpenElement(51, "th");
        builder.AddContent(52, Loc.Get("RuleCol"));
        builder.CloseElement();
        builder.OpenElement(54, "th");
        builder.AddContent(55, Loc.Get("Action"));
        builder.CloseElement();
        builder.OpenElement(57, "th");
        builder.AddContent(58, Loc.Get("CurrentType"));
        builder.CloseElement();
        // Markup content is inserted as raw HTML, unlike AddContent, which encodes text.
        builder.AddMarkupContent(60, "<th>→</th>");
        builder.OpenElement(61, "th");
        builder.AddContent(62, Loc.Get("RecommendedType"));
        builder.CloseElement();
        builder.OpenElement(64, "th");
        builder.AddContent(65, Loc.Get("Savings"));
        builder.CloseElement();
        builder.OpenElement(67, "th");
        builder.AddContent(68, Loc.Get("Risk"));
        builder.CloseElement();
        builder.OpenElement(70, "th");
        builder.AddContent(71, Loc.Get("Justification"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(73, "tbody");
        // The 500 cap bounds the render tree size; rows past it are never drawn.
        foreach (var rec in FilteredRecs.Take(500))
        {
            // The lowercased enum member name is reused as the suffix of both the row class and
            // the badge class.
            var risk = rec.RiskLevel.ToString().ToLower();
            builder.OpenElement(74, "tr");
            builder.AddAttribute(75, "class", "risk-" + risk);
            builder.OpenElement(76, "td");
            builder.AddContent(77, rec.UserName);
            builder.CloseElement();
            builder.OpenElement(79, "td");
            builder.OpenElement(80, "span");
            builder.AddAttribute(81, "class", "rule-badge");
            builder.AddContent(82, "R");
            // The badge shows "R" followed by the rule's numeric value, matching the Rule{n} key
            // scheme used on the tabs.
            builder.AddContent(83, (int)rec.Rule);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(85, "td");
            builder.OpenElement(86, "span");
            builder.AddAttribute(87, "class", "action-badge " + rec.Action.ToString().ToLower());
            // The action name serves as a lowercased CSS class above and, unchanged, as the
            // localization key here.
            builder.AddContent(88, Loc.Get(rec.Action.ToString()));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(90, "td");
            builder.AddContent(91, rec.FromType);
            builder.CloseElement();
            builder.AddMarkupContent(93, "<td>→</td>");
            builder.OpenElement(94, "td");
            builder.AddContent(95, rec.ToType);
            builder.CloseElement();
            builder.OpenElement(97, "td");
            builder.AddAttribute(98, "class", "savings");
            builder.AddContent(99, "$");
            builder.AddContent(100, rec.AnnualSavings.ToString("N0"));
            builder.CloseElement();
            builder.OpenElement(102, "td");
            builder.OpenElement(103, "span");
            builder.AddAttribute(104, "class", "risk-badge " + risk);
            builder.AddContent(105, Loc.Get(rec.RiskLevel.ToString()));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(107, "td");
            builder.AddAttribute(108, "class", "justification");
            // AddContent encodes the justification text, so any markup in it shows as plain text.
            builder.AddContent(109, rec.Justification);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}
