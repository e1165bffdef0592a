/*
 * Renders a left-arrow icon that navigates the app to RecentChatsState when clicked.
 */
using Fenrilin.Framework.UI;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Fenrilin.UI.Components;

public class BackToRecentChats : ComponentBase
{
    [Inject]
    private FenrilinApp _app { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Only a click handler is attached here. There is no touch handler and no
        // Utils.PreventOnMobile wrapper, unlike the back button that returns to the current chat.
        builder.AddAttribute(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
        builder.AddAttribute(2, "class", "p-2 flex items-center gap-4 transition active:scale-110 active:-translate-x-1");
        builder.AddMarkupContent(3, "<svg xmlns=\"http://www.w3.org/2000/svg\" class=\"h-4 w-4 cursor-pointer\" fill=\"none\" viewBox=\"0 0 24 24\" stroke=\"currentColor\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M10 19l-7-7m0 0l7-7m-7 7h18\"></path></svg>");
        builder.CloseElement();
    }

    private void Back()
    {
        // Navigation is by state type alone, so no other data travels with it.
        _app.NavigateTo<RecentChatsState>();
    }
}
