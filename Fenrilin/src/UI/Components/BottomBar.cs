/*
 * Renders a floating "Start Chat" button in the bottom-right corner. Pressing it checks the
 * current user's suspension: a manually suspended account gets a message dialog with a callback
 * that navigates to ExpiredNumberState, and anyone else goes straight to StartChatState. The
 * component subscribes to the app's page-change event when it initializes, so it re-renders on
 * navigation, and it unsubscribes on dispose.
 */
using Fenrilin.Api.Contracts;
using Fenrilin.Framework.UI;
using Fenrilin.Infrastructure;
using Fenrilin.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Fenrilin.UI.Components;

public class BottomBar : ComponentBase, IDisposable
{
    [Inject] private DialogService _dialogService { get; set; }
    [Inject] private FenrilinApp _app { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "absolute bottom-3 right-3");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "w-full flex items-end justify-around");
        builder.OpenElement(4, "div");
        // Touch devices act on touchstart, as soon as a finger lands. Clicks go through
        // Utils.PreventOnMobile.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Fenrilin.Infrastructure.Utils.PreventOnMobile(StartChat)));
        builder.AddAttribute(6, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, StartChat));
        builder.AddAttribute(7, "class", "flex items-center space-x-2 px-5 h-10 rounded bg-gradient-to-br from-orange-light to-orange-dark text-white shadow-lg");
        builder.AddMarkupContent(8, "<p class=\"text-xs tracking-wide text-black font-semibold\">Start Chat</p>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        _app.CurrentPageChanged += OnPageChanged;
        base.OnInitialized();
    }

    /// <summary>
    /// Read through on each access, so it always reflects the app's current user record.
    /// </summary>
    private UserRecord User => _app.State.User;

    protected void StartChat()
    {
        // Only the Manual suspension type blocks the action. Every other value falls through to
        // StartChatState.
        if (User.UserState.SuspensionType == UserSuspensionType.Manual)
        {
            // The navigation lambda is handed to the dialog service, which decides when it runs.
            _dialogService.ShowMessage(
                "That action is no longer available because your account has been disabled. Please contact [nav=\"mailto:support@messaging.example\"]support[/nav] for additional information.",
                () => _app.NavigateTo<ExpiredNumberState>());
            return;
        }
        
        _app.NavigateTo<StartChatState>();
    }

    private void OnPageChanged(PageState pageState)
    {
        // The page-change event can fire off the renderer's context, so the re-render is
        // marshalled with InvokeAsync.
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        _app.CurrentPageChanged -= OnPageChanged;
    }
}
