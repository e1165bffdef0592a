/*
 * Renders a Blazor overlay layer that reads its state from the shared dialog service. A
 * new-message banner sits at the top, and when the service holds an overlay there is also a dimmed
 * backdrop with an error box, a message box made of mixed parts, a custom dialog fragment or a
 * full busy screen. The component subscribes to the service's change event on initialization,
 * re-renders through InvokeAsync whenever it fires, and unsubscribes in Dispose. Clicks go back to
 * the service to hide the overlay or banner, or to the app to navigate. Message parts can also
 * open a page state through reflection or start composing an email.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Fenrilin.Api.Contracts;
using Fenrilin.Infrastructure;
using Fenrilin.Services;
using Fenrilin.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Fenrilin.UI.Components;

public class Overlay : ComponentBase, IDisposable
{
    /// <summary>
    /// Shared by the OK buttons of the error and message boxes so both render with the same
    /// gradient styling.
    /// </summary>
    private const string OkButtonClass =
        "flex items-center justify-center flex-1 h-full px-16 py-2 bg-gradient-to-br from-orange-light to-orange-dark rounded-lg";

    [Inject] private IEmailService _emailService { get; set; } = null!;
    [Inject] private FenrilinApp _app { get; set; } = null!;
    [Inject] private DialogService _dialogService { get; set; } = null!;

    RenderFragment _content = DefaultContent;

    private static RenderFragment DefaultContent = __builder2 =>
    {
        __builder2.AddMarkupContent(62, "<div></div>");
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // New message banner sliding in from the top
        builder.OpenElement(0, "div");
        // The banner element is always emitted, and only its top offset and opacity switch.
        // Keeping it in the DOM lets the top/opacity transition animate both sliding in and
        // sliding out.
        builder.AddAttribute(1, "class",
            "absolute inset-x-0 h-16 px-6 bg-white text-sm flex items-center justify-between shadow rounded-bl-xl rounded-br-xl transition-[top,opacity] "
            + (_dialogService.NewMessageBadge != null ? "top-0 opacity-100" : "-top-16 opacity-0"));
        // Read into a local so the click lambdas below capture this render's badge rather than
        // re-reading the service when clicked.
        var badge = _dialogService.NewMessageBadge;
        if (badge != null)
        {
            builder.OpenElement(2, "div");
            // Clicking the sender text opens the conversation, and NavigateToConversation also
            // dismisses the banner.
            builder.AddAttribute(3, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => NavigateToConversation(badge.Message.ConversationRef)));
            builder.AddAttribute(4, "class", "");
            builder.AddContent(5, "New message from ");
            builder.AddContent(6, GetMessageSenderId(badge.Message));
            builder.CloseElement();
            builder.AddMarkupContent(7, "\n        ");
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => _dialogService.HideNewMessageNotification()));
            builder.AddAttribute(10, "class",
                "px-2 py-1 rounded bg-gradient-to-br from-orange-light to-orange-dark text-center text-white text-sm");
            builder.AddContent(11, "OK");
            builder.CloseElement();
        }
        builder.CloseElement();

        // With no overlay only the banner is rendered, so the backdrop and dialog box exist only
        // while an overlay is set.
        if (_dialogService.Overlay == null) return;

        // Dimmed background
        builder.OpenElement(12, "div");
        // Backdrop clicks pass fromBackground = true, which lets HideOverlay refuse the close for
        // message overlays.
        builder.AddAttribute(13, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs _) => HideOverlay(true)));
        builder.AddAttribute(14, "class", "absolute h-full w-full opacity-50 bg-gray-300 left-0 top-0");
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n    ");

        // Dialog box
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class",
            "absolute bg-white left-[50%] top-[50%] translate-y-[-50%] translate-x-[-50%] w-5/6 flex justify-center items-center rounded");
        // A BusyOverlay matches none of these branches, so for it the box renders empty and the
        // busy screen further down covers it.
        if (_dialogService.Overlay is ErrorOverlay errorOverlay)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "flex flex-col space-y-4 items-center pt-4 pb-6 px-8");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class");
            builder.AddContent(22, errorOverlay.Error);
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n                ");
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => HideOverlay()));
            builder.AddAttribute(26, "class", OkButtonClass);
            builder.AddMarkupContent(27, "<p class=\"text-base font-semibold text-center text-white\">OK</p>");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_dialogService.Overlay is MessageOverlay messageOverlay)
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "flex flex-col space-y-4 items-center pt-5 pb-6 px-8");
            builder.OpenElement(30, "div");
            // Parts render inline in list order. A part whose type is not matched by a case below
            // produces no output.
            foreach (var part in messageOverlay.Parts)
            {
                switch (part)
                {
                    case TextDialogMessagePart textPart:
                        builder.OpenElement(31, "span");
                        builder.AddAttribute(32, "class");
                        builder.AddContent(33, textPart.Text);
                        builder.CloseElement();
                        break;
                    case LinkDialogMessagePart linkPart:
                        builder.OpenElement(34, "a");
                        builder.AddAttribute(35, "href", linkPart.Url);
                        builder.AddAttribute(36, "target", "_blank");
                        builder.AddAttribute(37, "class", "text-blue-500");
                        builder.AddContent(38, linkPart.Text);
                        builder.CloseElement();
                        break;
                    case AppLinkDialogMessagePart appLinkPart:
                        builder.OpenElement(39, "a");
                        // App links get no href. They navigate inside the app through
                        // NavigateToState, which also closes the overlay first.
                        builder.AddAttribute(40, "onclick",
                            EventCallback.Factory.Create<MouseEventArgs>(this,
                                () => NavigateToState(appLinkPart.PageState)));
                        builder.AddAttribute(41, "class", "text-blue-500");
                        builder.AddContent(42, appLinkPart.Text);
                        builder.CloseElement();
                        break;
                    case MailtoMessagePart mailPart:
                        builder.OpenElement(43, "a");
                        builder.AddAttribute(44, "onclick",
                            EventCallback.Factory.Create<MouseEventArgs>(this,
                                () => TryComposeEmail(mailPart.Email)));
                        builder.AddAttribute(45, "class", "text-blue-500");
                        builder.AddContent(46, mailPart.Text);
                        builder.CloseElement();
                        break;
                }
            }
            builder.CloseElement();
            builder.AddMarkupContent(47, "\n                ");
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => HideOverlay()));
            builder.AddAttribute(50, "class", OkButtonClass);
            builder.AddMarkupContent(51, "<p class=\"text-base text-center text-black\">OK</p>");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_dialogService.Overlay is DialogOverlay dialogOverlay)
        {
            builder.OpenElement(52, "div");
            // The click handler wraps the whole fragment, so any click inside the dialog tries to
            // close it unless the overlay sets DisableEscape.
            builder.AddAttribute(53, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => HideOverlay()));
            builder.AddAttribute(54, "class", "flex flex-col space-y-4 items-center pt-4 pb-6 px-8");
            builder.AddContent(55, dialogOverlay.RenderFragment);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Busy screen
        if (_dialogService.Overlay is BusyOverlay busyOverlay)
        {
            // Emitted after the backdrop and dialog box with full height and width, so it sits
            // over both while the busy overlay is active.
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class",
                "absolute flex flex-col bg-white text-orange-light items-center justify-center h-full w-full space-y-4");
            builder.AddMarkupContent(58,
                "<svg xmlns=\"http://www.w3.org/2000/svg\" class=\"h-6 w-6\" fill=\"none\" viewBox=\"0 0 24 24\" stroke=\"currentColor\" stroke-width=\"2\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" d=\"M17 8h2a2 2 0 012 2v6a2 2 0 01-2 2h-2v4l-4-4H9a1.994 1.994 0 01-1.414-.586m0 0L11 14h4a2 2 0 002-2V6a2 2 0 00-2-2H5a2 2 0 00-2 2v6a2 2 0 002 2h2v4l.586-.586z\"></path></svg>");
            // The caption is optional. With a null message only the icon is shown.
            if (busyOverlay.Message != null)
            {
                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "text-lg font-semibold text-gray-600");
                builder.AddContent(61, busyOverlay.Message);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    protected override void OnInitialized()
    {
        // Paired with the unsubscribe in Dispose. Every overlay change triggers a re-render of
        // this component.
        _dialogService.OverlayChanged += OnOverlayChanged;
        base.OnInitialized();
    }

    private void OnOverlayChanged()
    {
        // The event may be raised outside the renderer's synchronization context, so
        // StateHasChanged is dispatched through InvokeAsync.
        InvokeAsync(StateHasChanged);
    }

    private void HideOverlay()
    {
        HideOverlay(false);
    }
    
    /// <summary>
    /// Closing is blocked in two cases: a message overlay clicked on its backdrop, and a dialog
    /// overlay with DisableEscape set (from any source). Example: a DisableEscape dialog stays open
    /// for both backdrop and inner clicks, while a message overlay still closes from its OK button.
    /// </summary>
    private void HideOverlay(bool fromBackground)
    {
        if (_dialogService.Overlay is MessageOverlay && fromBackground) return;
        if (_dialogService.Overlay is DialogOverlay { DisableEscape: true }) return;
        _dialogService.HideOverlay();
    }

    /// <summary>
    /// Resolves the banner label in order: the known conversation's name, then the raw reference
    /// for external-number conversations, else the fixed text "unknown contact".
    /// </summary>
    private object GetMessageSenderId(Message message)
    {
        if (_app.User.Conversations.TryGetValue(message.ConversationRef.Reference, out var conversation))
        {
            return conversation.Name;
        }
        if (message.ConversationRef.Type == ConversationType.ExternalNumber)
        {
            return message.ConversationRef.Reference;
        }
        return "unknown contact";
    }

    /// <summary>
    /// Navigates only when the conversation is in the user's list. The banner is hidden in either
    /// case, so clicking an unknown sender just dismisses it.
    /// </summary>
    private void NavigateToConversation(ConversationRef conversationRef)
    {
        if (_app.User.Conversations.TryGetValue(conversationRef.Reference,
                out var conversation))
        {
            _app.NavigateTo<ChatState>(s =>
                s with
                {
                    Conversation = conversation.Ref
                }
            );
        }
        _dialogService.HideNewMessageNotification();
    }

    /// <summary>
    /// Calls NavigateTo&lt;T&gt;() with a runtime Type by finding the first public instance method
    /// named NavigateTo with zero parameters and closing it over pageState. First throws if no such
    /// method exists. The overlay is hidden before the navigation call.
    /// </summary>
    private void NavigateToState(Type pageState)
    {
        HideOverlay();
        _app.GetType()
            .GetMethods(System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.FlattenHierarchy)
            .First(m
                => m.Name == nameof(FenrilinApp.NavigateTo)
                   && m.GetParameters().Length == 0)
            .MakeGenericMethod(pageState)
            .Invoke(_app, Array.Empty<object>());
    }
    
    /// <summary>
    /// Hides the overlay before awaiting the email service, so the dialog closes even if composing
    /// is slow. It passes an empty string as the first argument and a one-element recipient array.
    /// </summary>
    private async Task TryComposeEmail(string emailAddress)
    {
        HideOverlay();
        await _emailService.TryComposeEmail(string.Empty, new[] { emailAddress });
    }

    /// <summary>
    /// Removes the handler so the service stops holding this component and no longer calls
    /// StateHasChanged on it after disposal.
    /// </summary>
    public void Dispose()
    {
        _dialogService.OverlayChanged -= OnOverlayChanged;
    }
}
