/*
 * Lists digital access entries loaded once at initialization, under a title and info banner that
 * are always shown. With no entries, an empty-state message takes the place of the rest. Otherwise
 * it shows counts of High and Medium risk entries and the total, then a table sorted by risk level
 * with a badge on each row.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Dashboard.Pages;

[Route("/digitalaccess")]
public class DigitalAccessPage : ComponentBase
{
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private ISapGuardLocalService Service { get; set; } = default!;

    /// <summary>
    /// Stays null until the service call returns, and BuildRenderTree treats null the same as an
    /// empty list.
    /// </summary>
    private List<DigitalAccessEntry>? _entries;

    /// <summary>
    /// The heading and info banner come before the empty check, so they appear even when there is
    /// nothing to list.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "h2");
        builder.AddContent(1, "🔗 ");
        builder.AddContent(2, Loc.Get("DigitalAccess"));
        builder.CloseElement();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "info-banner");
        builder.OpenElement(5, "strong");
        builder.AddContent(6, Loc.Get("DigitalAccessInfoTitle"));
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n");
        builder.AddContent(8, Loc.Get("DigitalAccessInfoDesc"));
        builder.CloseElement();

        // Blazor renders before the awaited load finishes, so this message also shows briefly
        // while the entries are loading.
        if (_entries == null || _entries.Count == 0)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "empty-state");
            builder.OpenElement(12, "p");
            builder.AddContent(13, Loc.Get("DigitalAccessEmpty"));
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "kpi-row");
        // Only High and Medium are counted separately; entries at any other risk level appear only
        // in the total card.
        RenderKpiCard(builder, 22, "kpi-card danger",
            _entries.Count(e => e.RiskLevel == RiskLevel.High), Loc.Get("High") + " " + Loc.Get("Risk"));
        RenderKpiCard(builder, 23, "kpi-card warning",
            _entries.Count(e => e.RiskLevel == RiskLevel.Medium), Loc.Get("Medium") + " " + Loc.Get("Risk"));
        RenderKpiCard(builder, 24, "kpi-card", _entries.Count, Loc.Get("TotalEntries"));
        builder.CloseElement();

        builder.OpenElement(30, "table");
        builder.AddAttribute(31, "class", "data-table");
        builder.OpenElement(32, "thead");
        builder.OpenElement(33, "tr");
        builder.OpenElement(34, "th");
        builder.AddContent(35, Loc.Get("AccessType"));
        builder.CloseElement();
        builder.OpenElement(36, "th");
        builder.AddContent(37, Loc.Get("SourceSystem"));
        builder.CloseElement();
        builder.OpenElement(38, "th");
        builder.AddContent(39, Loc.Get("Description"));
        builder.CloseElement();
        builder.OpenElement(40, "th");
        builder.AddContent(41, Loc.Get("Risk"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(42, "tbody");
        // The sort uses the enum's underlying values, highest first. LINQ ordering is stable, so
        // entries with the same level keep their original order.
        foreach (var entry in _entries.OrderByDescending(e => e.RiskLevel))
        {
            // The enum name is used three ways: as the row class suffix, as the badge class, and
            // as the localization key for the badge text.
            var riskName = entry.RiskLevel.ToString();
            builder.OpenElement(43, "tr");
            builder.AddAttribute(44, "class", "risk-" + riskName.ToLower());
            builder.OpenElement(45, "td");
            builder.OpenElement(46, "span");
            builder.AddAttribute(47, "class", "access-badge");
            builder.AddContent(48, entry.AccessType);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(49, "td");
            builder.AddContent(50, entry.SourceSystem);
            builder.CloseElement();
            builder.OpenElement(51, "td");
            builder.AddContent(52, entry.Description);
            builder.CloseElement();
            builder.OpenElement(53, "td");
            builder.OpenElement(54, "span");
            builder.AddAttribute(55, "class", "risk-badge " + riskName.ToLower());
            builder.AddContent(56, Loc.Get(riskName));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Static because it never touches Loc; the caller passes a label that is already localized,
    /// including the combined "High Risk" style strings.
    /// </summary>
    private static void RenderKpiCard(RenderTreeBuilder builder, int sequence, string cardClass, int value, string label)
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
        builder.AddContent(7, label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// No exception handling wraps this call.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _entries = await Service.GetDigitalAccessEntriesAsync();
    }
}
