using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Fenrilin.UI.Components;

/// <summary>
/// Shown on the login page when the account is closed; the only way on is the support page.
/// </summary>
public class UserAccountClosedDialog : ComponentBase
{
    [Parameter]
    public Func<Task> OnVisitSupport { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "h-full flex text-[0.85rem] flex-col space-y-6 items-center justify-center p-5");
        builder.AddMarkupContent(2, "<div class=\"text-lg font-semibold\">Account closed</div>\n");
        builder.AddMarkupContent(3, "<div class=\"text-center\">\n        Your account has been closed. Please visit support to find out why and what you can do.\n    </div>\n");
        builder.OpenElement(4, "div");
        // The button is the dialog's only interactive element. Where support is opened is left to
        // OnVisitSupport, which is awaited before the dialog re-renders.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnVisitSupport));
        builder.AddAttribute(6, "class", "w-[74%] text-sm py-2 text-center bg-gradient-to-br from-orange-light to-orange-dark rounded-lg shadow-lg");
        builder.AddContent(7, "Visit support");
        builder.CloseElement();
        builder.CloseElement();
    }
}
