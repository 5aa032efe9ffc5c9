/*
 * Connects the Blazor Router to this assembly, so each component with a [Route] attribute becomes
 * a page. A matched address is rendered through RouteView, with MainLayout as the default layout.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace SAPGuard.Dashboard.Components;

/// <summary>Finds the page of each address among this assembly's [Route] components and shows it in MainLayout.</summary>
public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, nameof(Router.AppAssembly), typeof(Routes).Assembly);
        // AddComponentParameter takes an object, so the lambda needs this explicit cast to
        // RenderFragment<RouteData> to get a type. The fragment receives the match and builds the
        // RouteView.
        builder.AddComponentParameter(2, nameof(Router.Found), (RenderFragment<Microsoft.AspNetCore.Components.RouteData>)(routeData => found =>
        {
            found.OpenComponent<RouteView>(0);
            found.AddComponentParameter(1, nameof(RouteView.RouteData), routeData);
            found.AddComponentParameter(2, nameof(RouteView.DefaultLayout), typeof(MainLayout));
            found.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
