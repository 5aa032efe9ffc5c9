/*
 * Renders two report cards whose buttons get PDF or Excel bytes from the local service, ask for a
 * save path through a file dialog and write the bytes there. _isGenerating disables both buttons
 * during either job, so this page runs one job at a time. _isGeneratingPdf also drives the PDF
 * spinner and status bar. Each job first clears the previous banners and saved path, and a finally
 * block resets the flags so a failure doesn't leave the buttons disabled. A successful save
 * records the path, which shows an Open button that hands the file to the operating system; the
 * PDF path also opens it immediately.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Dashboard.Pages;

/// <summary>
/// Page for generating and downloading compliance reports (PDF and Excel).
/// Files are saved using a native save-file dialog.
/// </summary>
[Route("/reports")]
public class ReportsPage : ComponentBase
{
    /// <summary>
    /// All three services are set by dependency injection before the first render.
    /// </summary>
    [Inject] private ISapGuardLocalService Service { get; set; } = null!;
    [Inject] private ILocalizationService Loc { get; set; } = null!;
    [Inject] private IFileDialogService FileDialog { get; set; } = null!;

    /// <summary>
    /// This busy flag is shared by both jobs and disables both buttons.
    /// </summary>
    private bool _isGenerating;
    /// <summary>
    /// Only the PDF job sets this, so the Excel job shows no spinner or status bar.
    /// </summary>
    private bool _isGeneratingPdf;
    private string? _successMessage;
    private string? _errorMessage;
    /// <summary>
    /// This text appears only inside the PDF loading bar and moves from the generating message to
    /// the saving message.
    /// </summary>
    private string _statusMessage = "";
    /// <summary>
    /// This is set only after a file has been written; while set, the Open button appears inside
    /// the success banner.
    /// </summary>
    private string? _lastSavedPath;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "h2");
        builder.AddMarkupContent(1, "📄 ");
        builder.AddContent(2, Loc.Get("Reports"));
        builder.CloseElement();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "reports-grid");

        // PDF card
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "report-card");
        builder.AddMarkupContent(8, "<div class=\"report-icon\">📕</div>");
        builder.OpenElement(9, "h3");
        builder.AddContent(10, Loc.Get("PdfReportTitle"));
        builder.CloseElement();
        builder.OpenElement(12, "p");
        builder.AddContent(13, Loc.Get("PdfReportDesc"));
        builder.CloseElement();
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "btn btn-primary btn-lg");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GeneratePdf));
        builder.AddAttribute(18, "disabled", _isGenerating);
        // The PDF button's label is replaced by a spinner and text while its own job runs.
        if (_isGeneratingPdf)
        {
            builder.AddMarkupContent(19, "<span class=\"spinner-sm\"></span> ");
            builder.OpenElement(20, "span");
            builder.AddContent(21, Loc.Get("GeneratingPdf"));
            builder.CloseElement();
        }
        else
        {
            builder.AddContent(22, Loc.Get("GeneratePDF"));
        }
        builder.CloseElement();
        builder.CloseElement();

        // Excel card
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "report-card");
        builder.AddMarkupContent(26, "<div class=\"report-icon\">📗</div>");
        builder.OpenElement(27, "h3");
        builder.AddContent(28, Loc.Get("ExcelReportTitle"));
        builder.CloseElement();
        builder.OpenElement(30, "p");
        builder.AddContent(31, Loc.Get("ExcelReportDesc"));
        builder.CloseElement();
        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "class", "btn btn-success btn-lg");
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateExcel));
        builder.AddAttribute(36, "disabled", _isGenerating);
        builder.AddContent(37, Loc.Get("GenerateExcel"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // The loading bar shows only for the PDF job and displays _statusMessage.
        if (_isGeneratingPdf)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "loading-bar");
            builder.AddMarkupContent(40, "<div class=\"spinner\"></div>");
            builder.OpenElement(41, "span");
            builder.AddContent(42, _statusMessage);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(_successMessage))
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "success-banner");
            builder.OpenElement(45, "span");
            builder.AddMarkupContent(46, "✅ ");
            builder.AddContent(47, _successMessage);
            builder.CloseElement();
            // The success message and path are set together, so this guard only matters if they
            // ever diverge.
            if (!string.IsNullOrEmpty(_lastSavedPath))
            {
                builder.OpenElement(48, "button");
                builder.AddAttribute(49, "class", "btn btn-outline-primary btn-sm open-btn");
                builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSavedFile));
                builder.AddMarkupContent(51, "📂 ");
                builder.AddContent(52, Loc.Get("OpenFile"));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The error banner can appear without the success banner, since each job clears both at
        // its start.
        if (!string.IsNullOrEmpty(_errorMessage))
        {
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "error-banner");
            builder.AddMarkupContent(55, "❌ ");
            builder.AddContent(56, _errorMessage);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Gets the 2-letter language code for the current locale (e.g., "EN", "AR", "DE").
    /// </summary>
    private string GetLangCode() => Loc.CurrentLanguage switch
    {
        AppLanguage.Arabic => "AR",
        AppLanguage.German => "DE",
        AppLanguage.French => "FR",
        AppLanguage.Spanish => "ES",
        AppLanguage.Japanese => "JP",
        _ => "EN"
    };

    /// <summary>
    /// Generates a PDF report, shows a save dialog and opens the saved file.
    /// </summary>
    private async Task GeneratePdf()
    {
        _isGenerating = true;
        _isGeneratingPdf = true;
        _statusMessage = Loc.Get("GeneratingPdf");
        _successMessage = null;
        _errorMessage = null;
        _lastSavedPath = null;
        // This requests a render so the disabled buttons and spinner show before the long-running
        // service call.
        StateHasChanged();

        try
        {
            // Any exception from generation, the dialog or the file write lands in the catch
            // below.
            var bytes = await Service.GeneratePdfReportAsync();

            _statusMessage = Loc.Get("SavingFile");
            // The status switches before the save dialog opens, so the bar reads "saving" while
            // the user picks a path.
            StateHasChanged();

            // Embed language code in filename
            var langCode = GetLangCode();
            // Local time at minute resolution, so two saves in the same minute in the same
            // language share a default name.
            var datePart = DateTime.Now.ToString("yyyy-MM-dd_HHmm");
            var fileName = $"SAPGuard_Report_{langCode}_{datePart}.pdf";

            // A null or whitespace result is treated as cancel: the bytes are discarded and no
            // success or error message is set.
            var filePath = await FileDialog.SaveFileAsync("PDF|*.pdf", fileName, title: "Save File");

            if (!string.IsNullOrWhiteSpace(filePath))
            {
                await File.WriteAllBytesAsync(filePath, bytes);
                _lastSavedPath = filePath;
                // Size in KB uses integer division, so 1,500 bytes reports 1 and files under 1,024
                // bytes report 0.
                _successMessage = Loc.Get("ReportSavedTo", "PDF", filePath, bytes.Length / 1024);
                // The saved PDF opens right away; any launch failure is swallowed inside
                // OpenFileInSystem.
                OpenFileInSystem(filePath);
            }
        }
        catch (Exception ex)
        {
            // The error text is the localized prefix followed by the exception's own message.
            _errorMessage = Loc.Get("ReportFailedPdf") + ": " + ex.Message;
        }
        finally
        {
            // No StateHasChanged is needed here because the event callback re-renders the
            // component when this task completes.
            _isGenerating = false;
            _isGeneratingPdf = false;
        }
    }

    /// <summary>
    /// Generates an Excel workbook and shows a save dialog.
    /// </summary>
    private async Task GenerateExcel()
    {
        // _isGeneratingPdf stays false, so the PDF spinner and loading bar stay hidden during this
        // job.
        _isGenerating = true;
        _successMessage = null;
        _errorMessage = null;
        _lastSavedPath = null;
        StateHasChanged();

        try
        {
            var bytes = await Service.GenerateExcelReportAsync();

            var langCode = GetLangCode();
            var datePart = DateTime.Now.ToString("yyyy-MM-dd_HHmm");
            var fileName = $"SAPGuard_Report_{langCode}_{datePart}.xlsx";

            // Cancelling the dialog works as in the PDF path: the bytes are dropped and no banner
            // appears.
            var filePath = await FileDialog.SaveFileAsync("Excel|*.xlsx", fileName, title: "Save File");

            if (!string.IsNullOrWhiteSpace(filePath))
            {
                await File.WriteAllBytesAsync(filePath, bytes);
                _lastSavedPath = filePath;
                // Unlike the PDF path, the workbook is not opened automatically; the Open button
                // is the only way to launch it.
                _successMessage = Loc.Get("ReportSavedTo", "Excel", filePath, bytes.Length / 1024);
            }
        }
        catch (Exception ex)
        {
            _errorMessage = Loc.Get("ReportFailedExcel") + ": " + ex.Message;
        }
        finally
        {
            // Only the shared flag is reset, since this job never set the PDF flag.
            _isGenerating = false;
        }
    }

    /// <summary>
    /// Opens the last saved file using the default system application.
    /// Uses Process.Start with UseShellExecute (works on Windows).
    /// </summary>
    private void OpenSavedFile()
    {
        // Without a saved path there is nothing to open, so the click does nothing.
        if (!string.IsNullOrEmpty(_lastSavedPath))
        {
            OpenFileInSystem(_lastSavedPath);
        }
    }

    /// <summary>
    /// Opens any file using the default system application.
    /// </summary>
    private static void OpenFileInSystem(string filePath)
    {
        try
        {
            // With UseShellExecute true, the OS opens the file with the application registered for
            // its extension instead of trying to run it. Any exception is swallowed, so the user
            // gets no feedback if nothing opens.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = filePath,
                UseShellExecute = true
            });
        }
        catch
        {
            // Silently fail if no app is registered
        }
    }
}
