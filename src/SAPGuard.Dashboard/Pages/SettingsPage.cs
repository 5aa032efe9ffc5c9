/*
 * Shows and saves the application's general settings and per-license-type pricing on the /settings
 * route, building its form by hand with RenderTreeBuilder. OnInitializedAsync reads a first-run
 * flag from the query string, loads the settings and then the pricing rows, and creates default
 * rows when no pricing is stored. Each input's change binder writes straight into the loaded
 * AppSettings and LicensePricing objects, so edits exist only in memory until the save button is
 * clicked. SaveSettings checks the company name, saves the settings and then the pricing, and
 * shows a success banner. After that it either goes to the dashboard (first run) or hides the
 * banner again after three seconds.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SAPGuard.Core.Constants;
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Dashboard.Pages;

[Route("/settings")]
public class SettingsPage : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private ISapGuardLocalService Service { get; set; } = default!;

    /// <summary>
    /// Stays null until OnInitializedAsync has loaded it, and while it is null BuildRenderTree
    /// draws only the heading and the first-run banner.
    /// </summary>
    private AppSettings? _settings;
    /// <summary>
    /// The pricing table edits these rows in place, and the whole list is handed to
    /// SavePricingAsync on save.
    /// </summary>
    private List<LicensePricing> _pricing = new();
    /// <summary>
    /// Holds the select's value as an int, which is cast to AppLanguage by numeric value; the
    /// option values 0 to 5 rely on that mapping.
    /// </summary>
    private int _selectedLanguage;
    /// <summary>
    /// Turns the success banner on and off; SaveSettings sets it and clears it again.
    /// </summary>
    private bool _saved;
    private bool _isFirstRun;
    /// <summary>
    /// Stays false until the first save attempt, so a fresh page shows no field errors and its save
    /// button is enabled.
    /// </summary>
    private bool _showValidation;
    private int _renderKey;

    /// <summary>
    /// The company name is the only required field: null, "" and "   " all fail.
    /// </summary>
    private bool IsValid => _settings != null &&
        !string.IsNullOrWhiteSpace(_settings.CompanyName);

    /// <summary>
    /// Every frame has a fixed literal sequence number so the diff can match frames between
    /// renders. The conditional blocks keep their own numbers, and the pricing loop reuses 138–162
    /// for each row.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "h2");
        builder.AddMarkupContent(1, "⚙\uFE0F ");
        builder.AddContent(2, Loc.Get("Settings"));
        builder.CloseElement();

        // This is checked before the null test on _settings, so the first-run warning shows while
        // loading as well.
        if (_isFirstRun)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "warning-banner");
            builder.AddMarkupContent(5, "\n        ⚠\uFE0F ");
            builder.AddContent(6, Loc.Get("ConfigureFirst"));
            builder.AddMarkupContent(7, "\n        ");
            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "style", "margin-top:4px;font-size:0.9em;opacity:0.85;");
            builder.AddContent(10, Loc.Get("ConfigureFirstDesc"));
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_settings == null) return;
        // The binder lambdas capture this local, so every handler writes into the same AppSettings
        // instance that SaveSettings later persists.
        var settings = _settings;
        // Only flags the field after a save attempt; a blank name on first load shows no error.
        bool companyMissing = _showValidation && string.IsNullOrWhiteSpace(settings.CompanyName);

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "settings-grid");

        // General section
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "settings-section");
        builder.OpenElement(15, "h3");
        builder.AddContent(16, Loc.Get("General"));
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n\n            ");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "form-group");
        builder.OpenElement(20, "label");
        builder.AddContent(21, Loc.Get("CompanyLabel"));
        builder.AddContent(22, " ");
        builder.AddMarkupContent(23, "<span class=\"required\">*</span>");
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n                ");
        builder.OpenElement(25, "input");
        builder.AddAttribute(26, "type", "text");
        builder.AddAttribute(27, "class", "form-input " + (companyMissing ? "input-error" : ""));
        builder.AddAttribute(28, "placeholder", Loc.Get("CompanyLabel"));
        // The value attribute, a CreateBinder onchange handler and
        // SetUpdatesAttributeName("value") together do what @bind does. The DOM value and the
        // field stay in step, and the field is updated when the change is committed, not on every
        // keystroke.
        builder.AddAttribute(29, "value", BindConverter.FormatValue(settings.CompanyName));
        builder.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this,
            value => settings.CompanyName = value, settings.CompanyName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        if (companyMissing)
        {
            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "field-error");
            builder.AddContent(33, Loc.Get("RequiredField"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n\n            ");

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "form-group");
        builder.OpenElement(37, "label");
        builder.AddContent(38, Loc.Get("Language"));
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n                ");
        builder.OpenElement(40, "select");
        builder.AddAttribute(41, "class", "form-select");
        builder.AddAttribute(42, "value", BindConverter.FormatValue(_selectedLanguage));
        // The binder parses the option's string value to an int. It then calls OnLanguageChanged,
        // which switches the UI language at once, before anything is saved.
        builder.AddAttribute(43, "onchange", EventCallback.Factory.CreateBinder(this,
            (int value) =>
            {
                _selectedLanguage = value;
                OnLanguageChanged();
            }, _selectedLanguage));
        builder.SetUpdatesAttributeName("value");
        // Option values must match the AppLanguage numbers: 0 is English, and so on up to 5.
        builder.OpenElement(44, "option");
        builder.AddAttribute(45, "value", "0");
        builder.AddContent(46, "English");
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n                    ");
        builder.OpenElement(48, "option");
        builder.AddAttribute(49, "value", "1");
        builder.AddMarkupContent(50, "العربية");
        builder.CloseElement();
        builder.AddMarkupContent(51, "\n                    ");
        builder.OpenElement(52, "option");
        builder.AddAttribute(53, "value", "2");
        builder.AddContent(54, "Deutsch");
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n                    ");
        builder.OpenElement(56, "option");
        builder.AddAttribute(57, "value", "3");
        builder.AddMarkupContent(58, "Français");
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n                    ");
        builder.OpenElement(60, "option");
        builder.AddAttribute(61, "value", "4");
        builder.AddMarkupContent(62, "Español");
        builder.CloseElement();
        builder.AddMarkupContent(63, "\n                    ");
        builder.OpenElement(64, "option");
        builder.AddAttribute(65, "value", "5");
        builder.AddMarkupContent(66, "日本語");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(67, "\n\n            ");

        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "form-group");
        builder.OpenElement(70, "label");
        builder.AddContent(71, Loc.Get("LicensingModel"));
        builder.AddContent(72, " ");
        builder.AddMarkupContent(73, "<span class=\"required\">*</span>");
        builder.CloseElement();
        builder.AddMarkupContent(74, "\n                ");
        builder.OpenElement(75, "select");
        builder.AddAttribute(76, "class", "form-select");
        // The LicensingModel binder turns the selected option's text back into an enum value. The
        // option values below are the enum members themselves, written to the DOM as text.
        builder.AddAttribute(77, "value", BindConverter.FormatValue(settings.LicensingModel));
        builder.AddAttribute(78, "onchange", EventCallback.Factory.CreateBinder<LicensingModel>(this,
            value => settings.LicensingModel = value, settings.LicensingModel));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(79, "option");
        builder.AddAttribute(80, "value", LicensingModel.Classic);
        builder.AddContent(81, Loc.Get("Classic"));
        builder.CloseElement();
        builder.AddMarkupContent(82, "\n                    ");
        builder.OpenElement(83, "option");
        builder.AddAttribute(84, "value", LicensingModel.S4Hana);
        builder.AddContent(85, Loc.Get("S4HANA"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(86, "\n\n            ");

        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "form-group");
        builder.OpenElement(89, "label");
        builder.AddContent(90, Loc.Get("InactivityDays"));
        builder.CloseElement();
        builder.AddMarkupContent(91, "\n                ");
        builder.OpenElement(92, "input");
        builder.AddAttribute(93, "type", "number");
        // These limits are hints to the browser's number input; the binder assigns any integer
        // that parses.
        builder.AddAttribute(94, "min", "30");
        builder.AddAttribute(95, "max", "365");
        builder.AddAttribute(96, "class", "form-input");
        // Invariant culture keeps the value and the parsing in the dot-decimal form that number
        // inputs use, whatever the current UI culture.
        builder.AddAttribute(97, "value", BindConverter.FormatValue(settings.InactivityThresholdDays, CultureInfo.InvariantCulture));
        builder.AddAttribute(98, "onchange", EventCallback.Factory.CreateBinder(this,
            (int value) => settings.InactivityThresholdDays = value,
            settings.InactivityThresholdDays, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(99, "\n\n            ");

        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "form-group");
        builder.OpenElement(102, "label");
        builder.AddContent(103, Loc.Get("SystemLandscape"));
        builder.CloseElement();
        builder.AddMarkupContent(104, "\n                ");
        builder.OpenElement(105, "textarea");
        builder.AddAttribute(106, "class", "form-textarea");
        builder.AddAttribute(107, "rows", "3");
        builder.AddAttribute(108, "value", BindConverter.FormatValue(settings.SystemLandscapeDescription));
        builder.AddAttribute(109, "onchange", EventCallback.Factory.CreateBinder(this,
            value => settings.SystemLandscapeDescription = value, settings.SystemLandscapeDescription));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(110, "\n\n        \n        ");

        // Pricing section
        builder.OpenElement(111, "div");
        builder.AddAttribute(112, "class", "settings-section");
        builder.OpenElement(113, "h3");
        builder.AddMarkupContent(114, "💰 ");
        builder.AddContent(115, Loc.Get("LicensePricing"));
        builder.CloseElement();
        builder.AddMarkupContent(116, "\n            ");
        builder.OpenElement(117, "p");
        builder.AddAttribute(118, "class", "info-text");
        builder.AddContent(119, Loc.Get("PricingInfo"));
        builder.CloseElement();
        builder.AddMarkupContent(120, "\n\n            ");

        builder.OpenElement(121, "table");
        builder.AddAttribute(122, "class", "data-table compact");
        builder.OpenElement(123, "thead");
        builder.OpenElement(124, "tr");
        builder.OpenElement(125, "th");
        builder.AddContent(126, Loc.Get("LicenseType"));
        builder.CloseElement();
        builder.AddMarkupContent(127, "\n                        ");
        builder.OpenElement(128, "th");
        builder.AddContent(129, Loc.Get("PerpetualPrice"));
        builder.CloseElement();
        builder.AddMarkupContent(130, "\n                        ");
        builder.OpenElement(131, "th");
        builder.AddContent(132, Loc.Get("SupportRate"));
        builder.CloseElement();
        builder.AddMarkupContent(133, "\n                        ");
        builder.OpenElement(134, "th");
        builder.AddContent(135, Loc.Get("AnnualSupport"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(136, "\n                ");

        builder.OpenElement(137, "tbody");
        // The rows are not keyed, so after a re-render they are matched by position within the
        // loop.
        foreach (var price in _pricing)
        {
            builder.OpenElement(138, "tr");
            builder.OpenElement(139, "td");
            builder.AddContent(140, price.LicenseType);
            builder.CloseElement();
            builder.AddMarkupContent(141, "\n                            ");

            builder.OpenElement(142, "td");
            builder.OpenElement(143, "input");
            builder.AddAttribute(144, "type", "number");
            // The spinner steps by 100, but any decimal typed in is accepted.
            builder.AddAttribute(145, "step", "100");
            builder.AddAttribute(146, "class", "form-input-sm");
            builder.AddAttribute(147, "value", BindConverter.FormatValue(price.PerpetualPrice, CultureInfo.InvariantCulture));
            builder.AddAttribute(148, "onchange", EventCallback.Factory.CreateBinder(this,
                (decimal value) => price.PerpetualPrice = value,
                price.PerpetualPrice, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(149, "\n                            ");

            builder.OpenElement(150, "td");
            builder.OpenElement(151, "input");
            builder.AddAttribute(152, "type", "number");
            // The rate is a fraction between 0 and 1: entering 0.22 stores 0.22 and means 22
            // percent of the perpetual price.
            builder.AddAttribute(153, "step", "0.01");
            builder.AddAttribute(154, "min", "0");
            builder.AddAttribute(155, "max", "1");
            builder.AddAttribute(156, "class", "form-input-sm");
            builder.AddAttribute(157, "value", BindConverter.FormatValue(price.AnnualSupportRate, CultureInfo.InvariantCulture));
            builder.AddAttribute(158, "onchange", EventCallback.Factory.CreateBinder(this,
                (decimal value) => price.AnnualSupportRate = value,
                price.AnnualSupportRate, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(159, "\n                            ");

            builder.OpenElement(160, "td");
            builder.AddContent(161, "$");
            // Read from the entity after each change re-render. The "N0" format drops decimals and
            // adds group separators in the current culture, so 12345.6 prints as 12,346 after the
            // literal dollar sign.
            builder.AddContent(162, price.AnnualSupportCost.ToString("N0"));
            builder.CloseElement();
            builder.CloseElement();
        }
        // These four closes end tbody, the table, the pricing section and the settings-grid div,
        // in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(163, "div");
        builder.AddAttribute(164, "class", "action-bar");
        builder.OpenElement(165, "button");
        builder.AddAttribute(166, "class", "btn btn-primary btn-lg");
        builder.AddAttribute(167, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSettings));
        // Disabled only after a failed save attempt while the name is still blank. Typing a name
        // and committing the change re-renders the page and enables the button again.
        builder.AddAttribute(168, "disabled", _showValidation && !IsValid);
        builder.AddMarkupContent(169, "\n            💾 ");
        builder.AddContent(170, Loc.Get("SaveSettings"));
        builder.CloseElement();
        builder.CloseElement();

        // SaveSettings sets this flag after both saves complete and clears it after the delay,
        // unless it is a first run.
        if (_saved)
        {
            builder.OpenElement(171, "div");
            builder.AddAttribute(172, "class", "success-banner");
            builder.AddMarkupContent(173, "✅ ");
            builder.AddContent(174, Loc.Get("SettingsSaved"));
            builder.CloseElement();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        var uri = new Uri(Nav.Uri);
        // This is a plain substring test on the query, so "?firstRun=true" matches, and so does
        // any query that merely contains that text.
        _isFirstRun = uri.Query.Contains("firstRun=true");

        _settings = await Service.GetSettingsAsync();
        // Seeds the select from the stored language, so the dropdown opens on the saved choice.
        _selectedLanguage = (int)_settings.Language;

        _pricing = await Service.GetPricingAsync();
        // With nothing stored, one row is made for each SapLicenseType except Unknown. Each takes
        // its default perpetual price, or 0 when the defaults table has no entry, plus the shared
        // default support rate. These rows are only persisted if the user saves.
        if (_pricing.Count == 0)
        {
            // Rows follow the enum's declaration order, because Enum.GetValues returns members in
            // value order.
            _pricing = Enum.GetValues<SapLicenseType>()
                .Where(t => t != SapLicenseType.Unknown)
                .Select(t => new LicensePricing
                {
                    LicenseType = t,
                    PerpetualPrice = SapDefaults.DefaultPerpetualPrices.GetValueOrDefault(t, 0),
                    AnnualSupportRate = SapDefaults.DefaultSupportRate
                }).ToList();
        }
    }

    /// <summary>
    /// Applies the chosen language to the localization service at once and records it on the
    /// settings; the choice is written to storage only by SaveSettings.
    /// </summary>
    private void OnLanguageChanged()
    {
        var lang = (AppLanguage)_selectedLanguage;
        Loc.SetLanguage(lang);
        if (_settings != null) _settings.Language = lang;
        // Incremented on every language change; nothing else in this component reads it.
        _renderKey++;
    }

    /// <summary>
    /// Validation runs before any storage call, so an invalid form persists neither settings nor
    /// pricing.
    /// </summary>
    private async Task SaveSettings()
    {
        // Set before the checks so a failed attempt still turns on the field error and the
        // disabled button when the handler's re-render runs.
        _showValidation = true;
        if (!IsValid) return;
        if (_settings == null) return;

        // The settings are saved first and the pricing second, each awaited. If the first call
        // throws, the pricing is not saved and no banner appears.
        await Service.SaveSettingsAsync(_settings);
        await Service.SavePricingAsync(_pricing);
        _saved = true;
        // Renders the success banner now, so it is visible during the delay below and not only
        // after the handler finishes.
        StateHasChanged();

        if (_isFirstRun)
        {
            // On first run the banner stays up for one second, then the user is sent to the
            // dashboard.
            await Task.Delay(1000);
            Nav.NavigateTo("/dashboard");
        }
        else
        {
            // Otherwise the banner shows for three seconds. Clearing the flag is picked up by the
            // re-render that follows when this event handler completes.
            await Task.Delay(3000);
            _saved = false;
        }
    }
}
