/*
 * Renders only the static text "Fenrilin", with no injected services or state.
 */
using Fenrilin.Infrastructure;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Fenrilin.UI.Pages;

/// <summary>
/// A component for the LoadingPage.
/// </summary>
public class LoadingPage : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<div>Fenrilin</div>");
    }
}
