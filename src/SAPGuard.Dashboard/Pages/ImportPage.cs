/*
 * Lets the user pick a folder, runs the service's auto-import on it, and shows a table of record
 * counts per file kind; it can also wipe all stored data. Four fields drive what BuildRenderTree
 * shows: a busy flag, the import result, a cleared flag and an error message. Each action resets
 * the earlier results first, so an old outcome is not shown next to a new one.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Dashboard.Pages;

/// <summary>
/// Imports every SAP export in a folder (the kind of each file is found from its header) and clears the data.
/// The folder comes from the folder dialog.
/// </summary>
[Route("/import")]
public class ImportPage : ComponentBase
{
    [Inject] private ISapGuardLocalService Service { get; set; } = null!;
    [Inject] private ILocalizationService Loc { get; set; } = null!;
    [Inject] private IFileDialogService FileDialog { get; set; } = null!;

    /// <summary>
    /// True only while AutoImportFolderAsync runs; during that time both buttons are disabled, so a
    /// second import or a clear cannot start.
    /// </summary>
    private bool _isImporting;
    /// <summary>
    /// Maps each file kind to its record count; it is null until an import finishes, and again
    /// after any new action.
    /// </summary>
    private Dictionary<string, int>? _imported;
    private bool _cleared;
    private string? _errorMessage;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "h2");
        builder.AddMarkupContent(1, "📥 ");
        builder.AddContent(2, Loc.Get("Import"));
        builder.CloseElement();
        builder.OpenElement(3, "p");
        builder.AddAttribute(4, "class", "info-text");
        builder.AddContent(5, Loc.Get("ImportDescription"));
        builder.CloseElement();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "action-bar");
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "btn btn-primary btn-lg");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportFolder));
        // A boolean false makes Blazor leave the disabled attribute out, so the button is enabled.
        builder.AddAttribute(11, "disabled", _isImporting);
        builder.AddMarkupContent(12, "📂 ");
        builder.AddContent(13, Loc.Get("AutoImportFolder"));
        builder.CloseElement();
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "btn btn-danger");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearData));
        builder.AddAttribute(17, "disabled", _isImporting);
        builder.AddMarkupContent(18, "🗑 ");
        builder.AddContent(19, Loc.Get("ClearData"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(20, "p");
        builder.AddAttribute(21, "class", "info-text");
        builder.AddContent(22, Loc.Get("AutoImportHint"));
        builder.CloseElement();

        if (_isImporting)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "loading-bar");
            builder.AddMarkupContent(25, "<div class=\"spinner\"></div>");
            builder.OpenElement(26, "span");
            builder.AddContent(27, Loc.Get("AutoImportScanning"));
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_imported is not null)
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "success-banner");
            builder.AddMarkupContent(30, "✅ ");
            // The count in the banner is the number of kinds, not records. For example, two kinds
            // holding 1,200 and 50 records give 2.
            builder.AddContent(31, Loc.Get("AutoImported", _imported.Count));
            builder.CloseElement();
            builder.OpenElement(32, "table");
            builder.AddAttribute(33, "class", "data-table");
            builder.OpenElement(34, "tbody");
            foreach (var (kind, count) in _imported)
            {
                builder.OpenElement(35, "tr");
                builder.OpenElement(36, "td");
                // The label key is the kind plus "File", so each kind the service returns needs a
                // matching localization entry.
                builder.AddContent(37, Loc.Get(kind + "File"));
                builder.CloseElement();
                builder.OpenElement(38, "td");
                // "N0" formats with group separators and no decimals in the current culture; for
                // example, 1200 becomes "1,200" in en-US.
                builder.AddContent(39, count.ToString("N0"));
                builder.AddContent(40, " ");
                builder.AddContent(41, Loc.Get("Records"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_cleared)
        {
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "success-banner");
            builder.AddMarkupContent(44, "✅ ");
            builder.AddContent(45, Loc.Get("ClearData"));
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(_errorMessage))
        {
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "error-banner");
            builder.AddMarkupContent(48, "❌ ");
            builder.AddContent(49, _errorMessage);
            builder.CloseElement();
        }
    }

    private async Task ImportFolder()
    {
        _imported = null;
        _cleared = false;
        _errorMessage = null;
        // A null or blank answer from the dialog counts as a cancel; the method returns with the
        // earlier results already cleared.
        var folder = await FileDialog.OpenFolderAsync(Loc.Get("AutoImportFolder"));
        if (string.IsNullOrWhiteSpace(folder)) return;

        _isImporting = true;
        // An async event callback re-renders only when the handler first yields, here at the
        // dialog, and when it ends. This call is what shows the spinner and the disabled buttons
        // during the import.
        StateHasChanged();
        try
        {
            _imported = await Service.AutoImportFolderAsync(folder);
        }
        catch (Exception ex)
        {
            // Any exception from the import goes into the banner, prefixed with the button's
            // label; _imported stays null, so no table is shown.
            _errorMessage = Loc.Get("AutoImportFolder") + ": " + ex.Message;
        }
        finally
        {
            // Resetting the flag in finally re-enables the buttons on both outcomes before the
            // callback's final render.
            _isImporting = false;
        }
    }

    /// <summary>
    /// There is no try block here, so an exception from ClearAllDataAsync leaves _cleared false and
    /// leaves the handler.
    /// </summary>
    private async Task ClearData()
    {
        _imported = null;
        _errorMessage = null;
        await Service.ClearAllDataAsync();
        _cleared = true;
    }
}
