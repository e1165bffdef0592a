using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Fenrilin.UI.Components;

/// <summary>
/// Sign-up step asking the user to accept the terms of service before a number is assigned.
/// </summary>
public class TermsOfServiceDialog : ComponentBase
{
    private const string TermsUrl = "http://terms.textapp.example";

    [Parameter]
    public Action OnAcceptTos { get; set; }

    [Parameter]
    public Action OnDeclineTos { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "h-full flex text-[0.85rem] flex-col space-y-6 items-center p-5");
        builder.AddMarkupContent(2, "<img src=\"_content/Fenrilin/images/logo.png\" class=\"w-2/3 py-8\">\n");
        builder.AddMarkupContent(3, "<div class=\"text-lg font-semibold\">Terms of Service</div>\n");
        builder.AddMarkupContent(4, "<div class=\"text-center\">\n        Fenrilin is for person to person messaging only. Commercial use, spam and abuse are not permitted, "
            + "and accounts that break these rules may be suspended or closed.\n    </div>\n");
        // target="_blank" opens the terms apart from the app view, so this dialog stays where it
        // is.
        builder.AddMarkupContent(5, $"<div class=\"text-center\">Please read the full <a href=\"{TermsUrl}\" target=\"_blank\" class=\"font-semibold underline text-[#FF9050]\">Terms of Service</a> before you continue.</div>\n");

        builder.OpenElement(6, "div");
        // EventCallback.Factory wraps the plain Action with this component as receiver, so the
        // dialog re-renders after the click.
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAcceptTos));
        builder.AddAttribute(8, "class", "w-[74%] text-sm py-2 text-center bg-gradient-to-br from-orange-light to-orange-dark rounded-lg shadow-lg");
        builder.AddContent(9, "Accept");
        builder.CloseElement();

        builder.OpenElement(10, "div");
        // Decline only calls the parent's action, and the parent decides what follows.
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDeclineTos));
        builder.AddAttribute(12, "class", "w-[74%] text-sm py-2 text-center bg-gray-300 rounded-lg");
        builder.AddContent(13, "Decline");
        builder.CloseElement();
        builder.CloseElement();
    }
}
