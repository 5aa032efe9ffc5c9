/*
 * Renders a Blazor page at /scenarios that compares licensing scenarios, building all markup by
 * hand in the render tree rather than from a template. On initialization it reuses the service's
 * cached comparison, if any, and preselects the balanced scenario; otherwise an intro with a
 * button is shown, and the button triggers BuildScenarios. While that call runs a loading bar is
 * shown; success stores the comparison, and failure stores an error message. With a comparison
 * present, the page shows four scenario cards and savings bars scaled to the aggressive scenario.
 * For the selected scenario it also shows a change table capped at MaxChangeRows; clicking a card
 * changes the selection and triggers a re-render.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Dashboard.Pages;

[Route("/scenarios")]
public class ScenarioPage : ComponentBase
{
    /// <summary>
    /// Upper bound on rendered change rows; a larger change list is cut to this many and followed
    /// by a truncation notice.
    /// </summary>
    private const int MaxChangeRows = 100;

    /// <summary>
    /// Stays null until a cached result is found or a build succeeds; a failed build leaves any
    /// earlier comparison in place.
    /// </summary>
    private ScenarioComparison? _comparison;
    /// <summary>
    /// Drives both the card highlight and which change list is shown below the bars.
    /// </summary>
    private LicenseScenario? _selectedScenario;
    private bool _isRunning;
    /// <summary>
    /// Set only by a failed build and cleared at the start of the next one.
    /// </summary>
    private string? _errorMessage;

    [Inject]
    private ILocalizationService Loc { get; set; } = default!;

    [Inject]
    private ISapGuardLocalService Service { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are literal constants tied to each source position so Blazor's diff can
    /// match elements between renders; the helper methods reuse their own numbers on every call.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "h2");
        builder.AddMarkupContent(1, "📊 ");
        builder.AddContent(2, Loc.Get("ScenarioTitle"));
        builder.CloseElement();

        // The intro appears only when there is neither a result nor a build in progress; during a
        // rebuild an existing result stays visible under the loading bar.
        if (_comparison is null && !_isRunning)
            RenderIntro(builder);

        if (_isRunning)
            RenderLoading(builder);

        if (_comparison is not null)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "scenario-grid");
            // Card order is fixed: current state first, then conservative, balanced and
            // aggressive.
            var cards = new[]
            {
                _comparison.CurrentState,
                _comparison.ConservativeScenario,
                _comparison.BalancedScenario,
                _comparison.AggressiveScenario
            };
            foreach (var scenario in cards)
                RenderScenarioCard(builder, scenario);
            builder.CloseElement();

            RenderSavingsComparison(builder, _comparison);

            // The change section is skipped when nothing is selected or the selected scenario has
            // no changes.
            if (_selectedScenario is not null && _selectedScenario.Changes.Count > 0)
                RenderChanges(builder, _selectedScenario);
        }

        // The error banner is rendered after any results, so a failed rebuild shows it beneath the
        // previous comparison.
        if (!string.IsNullOrEmpty(_errorMessage))
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "error-banner");
            builder.AddMarkupContent(7, "❌ ");
            builder.AddContent(8, _errorMessage);
            builder.CloseElement();
        }
    }

    private void RenderIntro(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "audit-intro");
        builder.AddMarkupContent(12, "<div class=\"audit-intro-icon\">📊</div>");
        builder.OpenElement(13, "h3");
        builder.AddContent(14, Loc.Get("CompareLicensingStrategies"));
        builder.CloseElement();
        builder.OpenElement(15, "p");
        builder.AddContent(16, Loc.Get("ScenarioDesc"));
        builder.CloseElement();
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "class", "btn btn-primary btn-lg");
        // Blazor awaits the returned task and re-renders this component when it completes.
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BuildScenarios));
        builder.AddMarkupContent(20, "📊 ");
        builder.AddContent(21, Loc.Get("BuildScenarios"));
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderLoading(RenderTreeBuilder builder)
    {
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "loading-bar");
        builder.AddMarkupContent(32, "<div class=\"spinner\"></div>");
        builder.OpenElement(33, "span");
        builder.AddContent(34, Loc.Get("BuildingScenarios"));
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderScenarioCard(RenderTreeBuilder builder, LicenseScenario scenario)
    {
        // The enum name lowercased, e.g. ScenarioType.Balanced gives "balanced", becomes a CSS
        // class on the card and its header.
        var typeClass = scenario.Type.ToString().ToLower();
        // Selection is matched by Type rather than by reference, so the highlight survives a
        // rebuild that replaces the scenario objects.
        var isSelected = _selectedScenario is not null && _selectedScenario.Type == scenario.Type;

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "scenario-card " + typeClass + " " + (isSelected ? "selected" : ""));
        // The lambda captures this card's scenario; after the click the component re-renders with
        // the new selection and its change list.
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selectedScenario = scenario));

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "scenario-header " + typeClass);
        builder.OpenElement(45, "span");
        builder.AddAttribute(46, "class", "scenario-icon");
        builder.AddContent(47, GetScenarioIcon(scenario.Type));
        builder.CloseElement();
        builder.OpenElement(48, "span");
        builder.AddAttribute(49, "class", "scenario-name");
        builder.AddContent(50, scenario.Name);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "scenario-body");
        // "N0" uses the current culture with no decimals, e.g. 12345.6 becomes "12,346" under
        // en-US; the dollar sign is prepended regardless of culture.
        RenderMetric(builder, "scenario-metric", "AnnualCost", "metric-value", "$" + scenario.AnnualCost.ToString("N0"));
        RenderMetric(builder, "scenario-metric highlight", "AnnualSavings", "metric-value savings", "$" + scenario.AnnualSavings.ToString("N0"));
        RenderMetric(builder, "scenario-metric", "ChangesRequired", "metric-value", scenario.ChangesRequired);

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "scenario-metric");
        builder.OpenElement(55, "span");
        builder.AddAttribute(56, "class", "metric-label");
        builder.AddContent(57, Loc.Get("AvgRiskScore"));
        builder.CloseElement();
        builder.OpenElement(58, "span");
        builder.AddAttribute(59, "class", "metric-value");
        builder.OpenElement(60, "span");
        // The badge colour comes from OverallRisk, while the number shown inside it is
        // AvgRiskScore.
        builder.AddAttribute(61, "class", "risk-score-badge " + scenario.OverallRisk.ToString().ToLower());
        builder.AddContent(62, scenario.AvgRiskScore);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        RenderMetric(builder, "scenario-metric", "ComplianceRisk", "metric-value text-danger", "$" + scenario.ComplianceRiskExposure.ToString("N0"));
        builder.CloseElement();

        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "scenario-desc");
        builder.AddContent(65, scenario.Description);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders one label/value pair; the label is looked up by localization key, and the value is
    /// written as plain content through its string conversion.
    /// </summary>
    private void RenderMetric(RenderTreeBuilder builder, string metricClass, string labelKey, string valueClass, object value)
    {
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", metricClass);
        builder.OpenElement(72, "span");
        builder.AddAttribute(73, "class", "metric-label");
        builder.AddContent(74, Loc.Get(labelKey));
        builder.CloseElement();
        builder.OpenElement(75, "span");
        builder.AddAttribute(76, "class", valueClass);
        builder.AddContent(77, value);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderSavingsComparison(RenderTreeBuilder builder, ScenarioComparison comparison)
    {
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "section-card");
        builder.OpenElement(82, "h3");
        builder.AddMarkupContent(83, "💰 ");
        builder.AddContent(84, Loc.Get("SavingsComparison"));
        builder.CloseElement();

        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "comparison-bars");
        // Bar widths are relative to the aggressive scenario's savings, floored at 1 so a zero
        // saving cannot cause a division by zero; e.g. aggressive 50,000 and balanced 20,000 give
        // the balanced bar 40%.
        var maxSavings = Math.Max(1d, (double)comparison.AggressiveScenario.AnnualSavings);
        var bars = new[]
        {
            comparison.ConservativeScenario,
            comparison.BalancedScenario,
            comparison.AggressiveScenario
        };
        foreach (var scenario in bars)
        {
            var width = (double)scenario.AnnualSavings / maxSavings * 100d;

            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "comp-bar-row");
            builder.OpenElement(89, "span");
            builder.AddAttribute(90, "class", "comp-bar-label");
            builder.AddContent(91, GetScenarioIcon(scenario.Type));
            builder.AddContent(92, " ");
            // Writes the enum name itself, not a localized label.
            builder.AddContent(93, scenario.Type);
            builder.CloseElement();

            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "comp-bar-track");
            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "comp-bar-fill " + scenario.Type.ToString().ToLower());
            // Invariant culture keeps the decimal point a dot, e.g. "40.5%" rather than "40,5%",
            // which CSS requires.
            builder.AddAttribute(98, "style", "width: " + width.ToString(CultureInfo.InvariantCulture) + "%");
            builder.AddMarkupContent(99, "$");
            builder.AddContent(100, scenario.AnnualSavings.ToString("N0"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(101, "span");
            builder.AddAttribute(102, "class", "comp-bar-risk");
            builder.AddContent(103, Loc.Get("Risk"));
            builder.AddContent(104, ": ");
            builder.AddContent(105, scenario.AvgRiskScore);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderChanges(RenderTreeBuilder builder, LicenseScenario scenario)
    {
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "section-card");
        builder.OpenElement(112, "h3");
        builder.AddMarkupContent(113, "📋 ");
        builder.AddContent(114, scenario.Name);
        builder.AddMarkupContent(115, " — ");
        builder.AddContent(116, scenario.Changes.Count);
        builder.AddContent(117, " ");
        builder.AddContent(118, Loc.Get("Changes"));
        builder.CloseElement();

        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "dist-row");
        // Distribution chips are listed by user count, largest first; equal counts keep the
        // dictionary's enumeration order.
        foreach (var (licenseType, count) in scenario.UserDistribution.OrderByDescending(kv => kv.Value))
        {
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "dist-chip");
            builder.OpenElement(123, "span");
            builder.AddAttribute(124, "class", "dist-chip-count");
            builder.AddContent(125, count);
            builder.CloseElement();
            builder.OpenElement(126, "span");
            builder.AddAttribute(127, "class", "dist-chip-label");
            builder.AddContent(128, licenseType);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(130, "table");
        builder.AddAttribute(131, "class", "data-table");
        builder.OpenElement(132, "thead");
        builder.OpenElement(133, "tr");
        RenderHeaderCell(builder, "UserName");
        RenderHeaderCell(builder, "FromCol");
        // Literal arrow header, matching the arrow cell emitted in every row.
        builder.AddMarkupContent(134, "<th>→</th>");
        RenderHeaderCell(builder, "ToCol");
        RenderHeaderCell(builder, "Savings");
        RenderHeaderCell(builder, "Risk");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(135, "tbody");
        foreach (ScenarioChange change in scenario.Changes.Take(MaxChangeRows))
        {
            // The bucket's enum name, lowercased, drives both the row class (with a "risk-"
            // prefix) and the badge class.
            var riskClass = change.RiskBucket.ToString().ToLower();

            builder.OpenElement(136, "tr");
            builder.AddAttribute(137, "class", "risk-" + riskClass);
            builder.OpenElement(138, "td");
            builder.AddContent(139, change.UserName);
            builder.CloseElement();
            builder.OpenElement(140, "td");
            builder.AddContent(141, change.FromType);
            builder.CloseElement();
            builder.AddMarkupContent(142, "<td>→</td>");
            builder.OpenElement(143, "td");
            builder.AddContent(144, change.ToType);
            builder.CloseElement();
            builder.OpenElement(145, "td");
            builder.AddAttribute(146, "class", "savings");
            builder.AddContent(147, "$");
            builder.AddContent(148, change.Savings.ToString("N0"));
            builder.CloseElement();
            builder.OpenElement(149, "td");
            builder.OpenElement(150, "span");
            builder.AddAttribute(151, "class", "risk-score-badge " + riskClass);
            builder.AddContent(152, change.RiskScore);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The notice appears only when rows were dropped; e.g. 250 changes pass 100 and 250 as
        // format arguments to the ShowingFirst text.
        if (scenario.Changes.Count > MaxChangeRows)
        {
            builder.OpenElement(153, "p");
            builder.AddAttribute(154, "class", "truncation-notice");
            builder.AddContent(155, Loc.Get("ShowingFirst", new object[] { MaxChangeRows, scenario.Changes.Count }));
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderHeaderCell(RenderTreeBuilder builder, string labelKey)
    {
        builder.OpenElement(160, "th");
        builder.AddContent(161, Loc.Get(labelKey));
        builder.CloseElement();
    }

    /// <summary>
    /// Runs once per component instance; reusing the cached comparison means revisiting the page
    /// needs no rebuild, and Balanced is preselected so its changes show immediately.
    /// </summary>
    protected override void OnInitialized()
    {
        _comparison = Service.GetCachedScenarios();
        if (_comparison is not null)
            _selectedScenario = _comparison.BalancedScenario;
    }
    private async Task BuildScenarios()
    {
        // The flag is set, the old error is cleared and a render is requested before the await, so
        // the loading bar replaces the intro while the service works.
        _isRunning = true;
        _errorMessage = null;
        StateHasChanged();
        try
        {
            _comparison = await Service.BuildScenariosAsync();
            // Every successful build resets the selection to Balanced, discarding any card the
            // user had picked.
            _selectedScenario = _comparison.BalancedScenario;
        }
        catch (Exception ex)
        {
            // The exception message is appended to the localized button label; _comparison is not
            // touched here, so earlier results remain shown.
            _errorMessage = Loc.Get("BuildScenarios") + ": " + ex.Message;
        }
        finally { _isRunning = false; }
    }

    /// <summary>
    /// Maps each scenario type to the icon used on cards and bars, with a generic chart icon for
    /// any value not listed.
    /// </summary>
    private static string GetScenarioIcon(ScenarioType t) => t switch
    {
        ScenarioType.Current => "📌",
        ScenarioType.Conservative => "🛡️",
        ScenarioType.Balanced => "⚖️",
        ScenarioType.Aggressive => "⚡",
        _ => "📊"
    };
}
