/*
 * Lays out a centred header strip above a white, top-rounded panel that fills the bottom 88% of
 * its positioned ancestor and holds ChildContent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Fenrilin.UI.Layouts;

public class TopDrawerLayout : ComponentBase
{
    [Parameter] 
    public RenderFragment Header { get; set; }
    
    [Parameter]
    public RenderFragment ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "w-full px-4 py-2 flex items-center justify-center");
        builder.AddContent(2, Header);
        builder.CloseElement();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenElement(4, "div");
        // Absolute positioning places the panel against the nearest positioned ancestor rather
        // than below the header, so the header and panel can overlap if the header is taller than
        // the remaining 12%.
        builder.AddAttribute(5, "class", "absolute bottom-0 left-0 right-0 h-[88%] px-4 pt-4 w-full bg-white shadow-2xl shadow-gray-600/90 rounded-tl-3xl rounded-tr-3xl");
        builder.AddContent(6, ChildContent);
        builder.CloseElement();
    }
}
