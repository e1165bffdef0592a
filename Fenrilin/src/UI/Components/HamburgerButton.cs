/*
 * Renders a three-line menu icon that forwards click and touchstart to callbacks supplied by the
 * parent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Fenrilin.UI.Components;

public class HamburgerButton : ComponentBase
{
    [Parameter]
    public Action OnClick { get; set; }
    
    [Parameter]
    public Action OnTouchStart { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "w-12 -mr-6 flex items-center justify-center self-start py-2");
        // The receiver is this component, so it is this button, not the parent, that re-renders
        // after the action runs. A touch device may raise both touchstart and click, so both
        // callbacks can run for one tap.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
        builder.AddAttribute(3, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, OnTouchStart));
        builder.AddMarkupContent(4, "<svg xmlns=\"http://www.w3.org/2000/svg\" class=\"h-6 w-6\" fill=\"none\" viewBox=\"0 0 24 24\" stroke=\"currentColor\" stroke-width=\"1.5\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" d=\"M4 6h16M4 12h16M4 18h16\"></path></svg>");
        builder.CloseElement();
    }
}
