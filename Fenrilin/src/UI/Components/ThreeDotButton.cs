using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Fenrilin.UI.Components;

/// <summary>
/// Vertical three-dot menu button. The parent supplies separate click and touch actions.
/// </summary>
public class ThreeDotButton : ComponentBase
{
    [Parameter]
    public Action OnClick { get; set; }

    [Parameter]
    public Action OnTouchStart { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "w-8 flex items-center justify-center py-2 cursor-pointer");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
        // One tap on a touch screen raises touchstart and, unless the browser suppresses it, a
        // click afterwards, so both parent actions can run for a single tap.
        builder.AddAttribute(3, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, OnTouchStart));
        builder.AddMarkupContent(4, "<svg xmlns=\"http://www.w3.org/2000/svg\" class=\"h-6 w-6\" fill=\"none\" viewBox=\"0 0 24 24\" stroke=\"currentColor\" stroke-width=\"1.5\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" d=\"M12 5h.01M12 12h.01M12 19h.01M13 5a1 1 0 11-2 0 1 1 0 012 0zm0 7a1 1 0 11-2 0 1 1 0 012 0zm0 7a1 1 0 11-2 0 1 1 0 012 0z\"></path></svg>");
        builder.CloseElement();
    }
}
