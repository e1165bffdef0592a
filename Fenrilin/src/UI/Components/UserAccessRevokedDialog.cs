using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Fenrilin.UI.Components;

/// <summary>
/// Shown on the login page after the server refused the session; OK returns to the login form.
/// </summary>
public class UserAccessRevokedDialog : ComponentBase
{
    [Parameter]
    public Func<Task> OnCloseDialog { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "h-full flex text-[0.85rem] flex-col space-y-6 items-center justify-center p-5");
        builder.AddMarkupContent(2, "<div class=\"text-lg font-semibold\">Signed out</div>\n");
        builder.AddMarkupContent(3, "<div class=\"text-center\">\n        Your access has been revoked, for example because you signed in on another device. Please log in again.\n    </div>\n");
        builder.OpenElement(4, "div");
        // OnCloseDialog is a Func<Task>, so the EventCallback awaits it and re-renders the dialog
        // after the task completes.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCloseDialog));
        builder.AddAttribute(6, "class", "w-[74%] text-sm py-2 text-center bg-gradient-to-br from-orange-light to-orange-dark rounded-lg shadow-lg");
        builder.AddContent(7, "OK");
        builder.CloseElement();
        builder.CloseElement();
    }
}
