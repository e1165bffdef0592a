/*
 * Shows a full-area suspension notice while the injected app reports the user as locked; otherwise
 * it renders nothing.
 */
using Microsoft.AspNetCore.Components;
using Fenrilin.UI.Infrastructure;
namespace Fenrilin.UI.Pages;

/// <summary>
/// Component for the LockoutPage.
/// </summary>
public class LockoutPage : FenrilinPage<LockoutState>
{
    [Inject]
    private FenrilinApp _app { get; set; } = null!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // When IsLocked is false, no frames are added and the page is empty.
        if (_app.User.UserState.IsLocked) {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "absolute h-full w-full bg-gray-500 left-0 top-0");
            __builder.AddMarkupContent(2, "\n        The number of text you have sent exceeds our reasonable use policy. \n        Therefore, your account has been suspended ");
            // A null SuspendExpirationDate reads as "indefinitely"; otherwise the date's default
            // string form follows "until ".
            __builder.AddContent(3, _app.User.UserState.SuspendExpirationDate != null ? "until " + _app.User.UserState.SuspendExpirationDate : "indefinitely");
			__builder.AddMarkupContent(4, ". \n        Future violations of our reasonable use policy may result in additional suspension time or account termination.\n    ");
            __builder.CloseElement();
        }
    }

    protected override void OnInitialized() {
        // Subscribes before base initialization so the page follows changes in app state.
        SubscribeToAppState();
        base.OnInitialized();
    }
}
