/*
 * Renders the whole HTML page by hand with a RenderTreeBuilder. The head takes its language
 * attribute and title from the localization service. The body hosts Routes in interactive server
 * mode, followed by the Blazor script that opens the circuit.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Dashboard.Components;

/// <summary>The HTML document: it hosts the router, rendered interactively on the server.</summary>
public class App : ComponentBase
{
    [Inject] private ILocalizationService Loc { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<!DOCTYPE html>\n");
        builder.OpenElement(1, "html");
        // The language code comes from the localized "LanguageCode" string and is lower-cased, so
        // the attribute follows whatever language was set at start.
        builder.AddAttribute(2, "lang", Loc.Get("LanguageCode").ToLowerInvariant());
        builder.OpenElement(3, "head");
        builder.AddMarkupContent(4, "<meta charset=\"utf-8\" />\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\" />\n<base href=\"/\" />\n<link rel=\"stylesheet\" href=\"app.css\" />\n");
        builder.OpenElement(5, "title");
        builder.AddContent(6, Loc.Get("AppName"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(7, "body");
        builder.OpenComponent<Routes>(8);
        // With prerendering off, the first response carries no HTML for the routed pages; they
        // appear only after blazor.web.js has connected the circuit.
        builder.AddComponentRenderMode(new InteractiveServerRenderMode(prerender: false));
        builder.CloseComponent();
        builder.AddMarkupContent(9, "<script src=\"_framework/blazor.web.js\"></script>");
        builder.CloseElement();
        builder.CloseElement();
    }
}
