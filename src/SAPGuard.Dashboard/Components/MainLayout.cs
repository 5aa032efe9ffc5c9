/*
 * Frames each routed page with a sidebar of localized links and the licence state, and decides
 * whether the page itself is shown. The licence info is loaded once in OnInitializedAsync, and the
 * main area stays empty until it arrives, because the body is rendered only when _license is set.
 * When the trial is over and no licence is active, RenderActivationPanel takes the place of the
 * body. Activate passes the pasted key to the licence service and reloads the info, and the next
 * render then shows either the page or an error.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Dashboard.Components;

/// <summary>
/// The frame of every page: navigation and the trial or licence status. Once the trial is over and no
/// licence is active, the activation panel stands in place of the page.
/// </summary>
public class MainLayout : LayoutComponentBase
{
    /// <summary>
    /// Each tuple holds a link target, an icon prefix and the localization key of its label; the
    /// array order is the order of the sidebar links.
    /// </summary>
    private static readonly (string Href, string Icon, string LabelKey)[] NavItems =
    [
        ("/dashboard", "📊", "Dashboard"), ("/import", "📥", "Import"), ("/users", "👥", "UserDetails"),
        ("/optimization", "⚡", "Optimization"), ("/digitalaccess", "🔗", "DigitalAccess"),
        ("/audit", "🔍", "AuditSimulation"), ("/scenarios", "📊", "ScenarioBuilder"), ("/reports", "📄", "Reports"),
        ("/settings", "⚙\uFE0F", "Settings"),
    ];

    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private ILicenseService License { get; set; } = default!;

    /// <summary>
    /// Stays null until OnInitializedAsync completes, and is replaced after a successful
    /// activation.
    /// </summary>
    private LicenseInfo? _license;
    /// <summary>
    /// Holds the textarea text as typed; Activate trims it only when sending it.
    /// </summary>
    private string _licenseKey = "";
    /// <summary>
    /// Set only when an activation fails and cleared at the start of each attempt; a non-null value
    /// shows the error banner.
    /// </summary>
    private string? _activationError;

    /// <summary>
    /// True only when the info is loaded, not activated, and at most zero trial days remain. For
    /// example, 0 or -3 days gives true, 1 day gives false, and null info gives false.
    /// </summary>
    private bool TrialOver => _license is { IsActivated: false, TrialDaysRemaining: <= 0 };

    protected override async Task OnInitializedAsync()
    {
        _license = await License.GetLicenseInfoAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-shell");
        // The text direction follows the current language, so the whole shell, sidebar included,
        // flips for right-to-left languages.
        builder.AddAttribute(2, "dir", Loc.IsRtl ? "rtl" : "ltr");

        builder.OpenElement(3, "nav");
        builder.AddAttribute(4, "class", "sidebar");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "brand");
        builder.AddContent(7, "🛡\uFE0F ");
        builder.AddContent(8, Loc.Get("AppName"));
        builder.CloseElement();
        foreach (var (href, icon, labelKey) in NavItems)
        {
            // Every link reuses sequence numbers 9 to 13; without keys the renderer matches links
            // by position, which holds because the array never changes.
            builder.OpenElement(9, "a");
            builder.AddAttribute(10, "href", href);
            builder.AddAttribute(11, "class", "nav-link");
            builder.AddContent(12, icon + " ");
            builder.AddContent(13, Loc.Get(labelKey));
            builder.CloseElement();
        }
        if (_license is not null)
            RenderLicenseStatus(builder, 14);
        builder.CloseElement();

        builder.OpenElement(15, "main");
        builder.AddAttribute(16, "class", "content");
        // TrialOver is tested first, so an expired trial hides the page even though the info is
        // loaded.
        if (TrialOver)
            RenderActivationPanel(builder, 17);
        else if (_license is not null)
            builder.AddContent(18, Body);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderLicenseStatus(RenderTreeBuilder builder, int sequence)
    {
        // The region gives this helper its own sequence numbering from 0, so it cannot clash with
        // the caller's numbers; the caller's tree uses only the one number passed in.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "license-status");
        if (_license!.IsActivated)
        {
            builder.AddContent(2, Loc.Get("LicensedTo"));
            builder.AddContent(3, ": ");
            builder.AddContent(4, _license.LicensedTo);
        }
        else
        {
            builder.OpenElement(5, "strong");
            // A running trial and an expired one share this block and differ only in the heading
            // key; the day count is shown as loaded, so it may be zero or negative.
            builder.AddContent(6, Loc.Get(TrialOver ? "TrialExpired" : "TrialVersion"));
            builder.CloseElement();
            builder.OpenElement(7, "div");
            builder.AddContent(8, Loc.Get("TrialRemaining"));
            builder.AddContent(9, ": ");
            builder.AddContent(10, _license.TrialDaysRemaining);
            builder.AddContent(11, " ");
            builder.AddContent(12, Loc.Get("Days"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderActivationPanel(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "activation-panel");
        builder.OpenElement(2, "h2");
        builder.AddContent(3, "🔒 ");
        builder.AddContent(4, Loc.Get("TrialExpired"));
        builder.CloseElement();
        builder.OpenElement(5, "p");
        builder.AddContent(6, Loc.Get("TrialExpiredMsg"));
        builder.CloseElement();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "form-group");
        builder.OpenElement(9, "label");
        builder.AddContent(10, Loc.Get("MachineFingerprint"));
        builder.CloseElement();
        builder.OpenElement(11, "code");
        builder.AddAttribute(12, "class", "fingerprint");
        // The null-forgiving operator holds because this panel is only rendered when TrialOver is
        // true, and TrialOver needs _license to be set.
        builder.AddContent(13, _license!.MachineFingerprint);
        builder.CloseElement();
        builder.OpenElement(14, "p");
        builder.AddAttribute(15, "class", "info-text");
        builder.AddContent(16, Loc.Get("FingerprintHint"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(17, "textarea");
        builder.AddAttribute(18, "class", "form-textarea");
        builder.AddAttribute(19, "rows", "4");
        builder.AddAttribute(20, "placeholder", Loc.Get("PasteLicenseKey"));
        // Together with the onchange binder below, this is the pair that @bind produces.
        // SetUpdatesAttributeName tells the renderer that the browser changes "value" itself, so
        // the renderer keeps its copy in step.
        builder.AddAttribute(21, "value", BindConverter.FormatValue(_licenseKey));
        // The binder copies the textarea text into _licenseKey on the change event, which fires
        // when the field loses focus, not on each keystroke.
        builder.AddAttribute(22, "onchange", EventCallback.Factory.CreateBinder(this, value => _licenseKey = value, _licenseKey));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "class", "btn btn-primary btn-lg");
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Activate));
        builder.AddContent(26, Loc.Get("ActivateLicense"));
        builder.CloseElement();

        if (_activationError is not null)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "error-banner");
            builder.AddMarkupContent(29, "❌ ");
            builder.AddContent(30, _activationError);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The previous error is cleared first. On success the info is reloaded, so TrialOver turns
    /// false and the page body returns. On failure the old info stays and the panel shows the
    /// localized error. The event callback re-renders once the task ends.
    /// </summary>
    private async Task Activate()
    {
        _activationError = null;
        if (await License.ActivateAsync(_licenseKey.Trim()))
            _license = await License.GetLicenseInfoAsync();
        else
            _activationError = Loc.Get("InvalidLicenseKey");
    }
}
