using Fenrilin.Api.Contracts;
using Fenrilin.Commands;
using Fenrilin.Framework.Events;
using Fenrilin.Infrastructure;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Fenrilin.UI.Components;

/// <summary>
/// The main menu panel: the menu pages and log out. A tap beside the panel closes it.
/// </summary>
public class MainMenu : ComponentBase
{
    [Inject] private FenrilinApp _app { get; set; }
    [Inject] private Mediator _mediator { get; set; }

    /// <summary>
    /// items is rebuilt on every render, so each entry's lambda captures the current injected
    /// services.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        (string Label, Action Open)[] items =
        [
            ("Upgrade", () => _app.NavigateTo<UpgradeState>()),
            ("Blocked contacts", () => _app.NavigateTo<BlockedContactsState>()),
            ("Login on another device", () => _app.NavigateTo<LoginAnotherDeviceState>()),
            ("Settings", () => _app.NavigateTo<SettingsState>()),
            ("Add number", () => _app.NavigateTo<AddAdditionalNumberState>()),
            ("Help", () => _app.NavigateTo<HelpState>()),
            ("Log out", () => _mediator.Send(new UserLoggedOutCommand(LoggedOutReason.User)))
        ];

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "absolute h-full w-full left-0 top-0 overflow-hidden");
        builder.OpenElement(2, "div");
        // As with the chat menu, touchstart closes on mobile and the click is kept for the rest.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Utils.PreventOnMobile(new Action(() => _app.HideMainMenu()))));
        builder.AddAttribute(4, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, new Action(() => _app.HideMainMenu())));
        // The gray backdrop fills the whole area, and tapping it closes the menu. The panel is a
        // later sibling, so it is drawn on top.
        builder.AddAttribute(5, "class", "absolute h-full w-full bg-gray-500 opacity-90 left-0 top-0");
        builder.CloseElement();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "absolute h-full w-3/4 right-0 top-0 bg-white rounded-tl-xl rounded-bl-xl flex flex-col text-sm");
        builder.OpenElement(8, "div");
        // The close icon has only a click handler, unlike the backdrop's click-and-touch pair.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _app.HideMainMenu()));
        builder.AddAttribute(10, "class", "p-4 cursor-pointer");
        builder.AddMarkupContent(11, "<svg xmlns=\"http://www.w3.org/2000/svg\" class=\"h-4 w-4\" fill=\"none\" viewBox=\"0 0 24 24\" stroke=\"currentColor\" stroke-width=\"1\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" d=\"M6 18L18 6M6 6l12 12\"></path></svg>");
        builder.CloseElement();
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "flex flex-col flex-1 ml-2 space-y-4 px-2 py-4");
        builder.AddMarkupContent(14, "<div class=\"text-lg pb-2 text-center\">Menu</div>");
        // All items share sequence numbers 15 to 18, and the diff matches them by order. Keep the
        // list order stable between renders.
        foreach (var item in items)
        {
            builder.OpenElement(15, "div");
            // Items only navigate or send the logout command. None of them calls HideMainMenu
            // here.
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, item.Open));
            builder.AddAttribute(17, "class", "cursor-pointer");
            builder.AddContent(18, item.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
