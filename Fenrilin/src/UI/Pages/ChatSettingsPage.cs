/*
 * Renders the settings panel for the open conversation. The panel has a close control, delete and
 * block actions that ask for confirmation first, placeholder actions that record interest in a
 * feature, and a help link. Delete and block open a DialogService dialog, and its Yes button runs
 * the matching async handler under a busy overlay. On success the handler navigates to
 * RecentChatsState; any exception instead shows an error message. Every placeholder item shows the
 * same message and sends a RequestFeatureCommand with its own feature name.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Fenrilin.Commands;
using Fenrilin.Messaging;
using Fenrilin.User;
using Fenrilin.Infrastructure;
using Fenrilin.UI.Services;
using Fenrilin.UI.Infrastructure;

namespace Fenrilin.UI.Pages;

/// <summary>
/// Component for the ChatSettingsPage.
/// </summary>
public class ChatSettingsPage : FenrilinPage<ChatSettingsState>
{

    /// <summary>
    /// Removes the local message store of a deleted conversation; see DeleteNumber.
    /// </summary>
    [Inject]
    private MessageRepository _messageRepository { get; set; } = null!;

    /// <summary>
    /// Performs the block and remove operations for the current user's conversation list.
    /// </summary>
    [Inject]
    private UserStateRepository _userStateRepository { get; set; } = null!;

    [Inject]
    private NavigationManager _navigationManager { get; set; } = null!;

    /// <summary>
    /// Shows the confirmation dialogs, busy overlay, error and info messages; the dialogs' No
    /// buttons close them through HideOverlay.
    /// </summary>
    [Inject]
    private DialogService _popup { get; set; } = null!;

    /// <summary>
    /// The sequence numbers passed to the builder are how Blazor matches frames between renders, so
    /// they must stay constant literals; renumbering or reusing them makes the diff treat elements
    /// as new.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "relative h-full w-full bg-white rounded-tl-xl rounded-bl-xl");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "h-full flex flex-col text-sm");
        __builder.OpenElement(4, "div");
        // The click handler is wrapped in Utils.PreventOnMobile while the touchstart handler calls
        // HideChatMenu directly, so both paths close the chat menu; change them together.
        __builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Utils.PreventOnMobile(() => { base.App.HideChatMenu(); })));
        __builder.AddAttribute(6, "ontouchstart", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this, () => { base.App.HideChatMenu(); }));
        __builder.AddAttribute(7, "class", "p-4");
        __builder.AddMarkupContent(8, "<svg xmlns=\"http://www.w3.org/2000/svg\" class=\"h-4 w-4\" fill=\"none\" viewBox=\"0 0 24 24\" stroke=\"currentColor\" stroke-width=\"1\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" d=\"M6 18L18 6M6 6l12 12\"></path></svg>");
        __builder.CloseElement();
        // Whitespace-only markup keeps the spacing that sits between elements in the rendered
        // HTML.
        __builder.AddMarkupContent(9, "\n        ");
        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", "flex flex-col flex-1 ml-2 space-y-4 px-2 py-4");
        __builder.AddMarkupContent(12, "<div class=\"text-lg pb-2 text-center\">Conversation Settings</div>\n            ");
        __builder.OpenElement(13, "div");
        // Clicking this row only opens the confirmation dialog; the delete itself runs from the
        // dialog's Yes button.
        __builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowDeleteContactDialog));
        __builder.AddAttribute(15, "class", "flex items-center space-x-2");
        // This icon defines the gradient grad1 that every later icon strokes with url(#grad1), so
        // removing or reordering this row changes the colour of those icons too.
        __builder.AddMarkupContent(16, "<svg xmlns=\"http://www.w3.org/2000/svg\" class=\"h-5 w-5\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"url(#grad1)\"><defs><linearGradient id=\"grad1\" x1=\"0%\" y1=\"0%\" x2=\"0%\" y2=\"150%\"><stop offset=\"0%\" style=\"stop-color:#FEBB46;stop-opacity:1\"></stop>\n                            <stop offset=\"100%\" style=\"stop-color:#F78380;stop-opacity:1\"></stop></linearGradient></defs>\n                    <path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M9 13h6M3 17V7a2 2 0 012-2h6l2 2h6a2 2 0 012 2v8a2 2 0 01-2 2H5a2 2 0 01-2-2z\"></path></svg>\n\n                ");
        __builder.AddMarkupContent(17, "<div>Delete chat</div>");
        __builder.CloseElement();
        __builder.AddMarkupContent(18, "\n            ");
        __builder.OpenElement(19, "div");
        // Like delete, block goes through a confirmation dialog rather than acting at once.
        __builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowBlockNumberDialog));
        __builder.AddAttribute(21, "class", "flex items-center space-x-2");
        __builder.AddMarkupContent(22, "<svg xmlns=\"http://www.w3.org/2000/svg\" class=\"h-5 w-5 text-[#F78380]\" viewBox=\"0 0 24 24\" stroke=\"url(#grad1)\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M18.364 18.364A9 9 0 005.636 5.636m12.728 12.728A9 9 0 015.636 5.636m12.728 12.728L5.636 5.636\" fill=\"none\"></path></svg>\n                ");
        __builder.AddMarkupContent(23, "<div>Block number</div>");
        __builder.CloseElement();
        __builder.AddMarkupContent(24, "\n            ");
        __builder.OpenElement(25, "div");
        // This row uses its own handler instead of ShowFeatureNotAvailableDialog, but the two
        // behave the same, and the feature name sent is "DisappearingMessages".
        __builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, DisappearingMessages));
        __builder.AddAttribute(27, "class", "flex items-center space-x-2");
        __builder.AddMarkupContent(28, "<svg xmlns=\"http://www.w3.org/2000/svg\" class=\"h-5 w-5 text-[#F78380]\" fill=\"none\" viewBox=\"0 0 24 24\" stroke=\"url(#grad1)\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M12 15v2m-6 4h12a2 2 0 002-2v-6a2 2 0 00-2-2H6a2 2 0 00-2 2v6a2 2 0 002 2zm10-10V7a4 4 0 00-8 0v4h8z\"></path></svg>\n                ");
        __builder.AddMarkupContent(29, "<div>Disappearing messages</div>");
        __builder.CloseElement();
        __builder.AddMarkupContent(30, "\n\n            ");
        __builder.OpenElement(31, "div");
        // Each placeholder row passes a distinct feature name, here "Video", which is the only
        // thing that tells the recorded requests apart.
        __builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { ShowFeatureNotAvailableDialog("Video"); }));
        __builder.AddAttribute(33, "class", "flex items-center space-x-2");
        __builder.AddMarkupContent(34, "<svg xmlns=\"http://www.w3.org/2000/svg\" class=\"h-5 w-5 text-[#F78380]\" fill=\"none\" viewBox=\"0 0 24 24\" stroke=\"url(#grad1)\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M7 4v16M17 4v16M3 8h4m10 0h4M3 12h18M3 16h4m10 0h4M4 20h16a1 1 0 001-1V5a1 1 0 00-1-1H4a1 1 0 00-1 1v14a1 1 0 001 1z\"></path></svg>\n                ");
        __builder.AddMarkupContent(35, "<div>Attach video</div>");
        __builder.CloseElement();
        __builder.AddMarkupContent(36, "\n            ");
        __builder.OpenElement(37, "div");
        __builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { ShowFeatureNotAvailableDialog("VideoCall"); }));
        __builder.AddAttribute(39, "class", "flex items-center space-x-2");
        __builder.AddMarkupContent(40, "<svg xmlns=\"http://www.w3.org/2000/svg\" class=\"h-5 w-5 text-[#F78380]\" fill=\"none\" viewBox=\"0 0 24 24\" stroke=\"url(#grad1)\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M3 9a2 2 0 012-2h.93a2 2 0 001.664-.89l.812-1.22A2 2 0 0110.07 4h3.86a2 2 0 011.664.89l.812 1.22A2 2 0 0018.07 7H19a2 2 0 012 2v9a2 2 0 01-2 2H5a2 2 0 01-2-2V9z\"></path>\n                    <path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M15 13a3 3 0 11-6 0 3 3 0 016 0z\"></path></svg>\n                ");
        __builder.AddMarkupContent(41, "<div>Video call</div>");
        __builder.CloseElement();
        __builder.AddMarkupContent(42, "\n            ");
        __builder.OpenElement(43, "div");
        __builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { ShowFeatureNotAvailableDialog("Call"); }));
        __builder.AddAttribute(45, "class", "flex items-center space-x-2");
        __builder.AddMarkupContent(46, "<svg xmlns=\"http://www.w3.org/2000/svg\" class=\"h-5 w-5 text-[#F78380]\" fill=\"none\" viewBox=\"0 0 24 24\" stroke=\"url(#grad1)\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M3 5a2 2 0 012-2h3.28a1 1 0 01.948.684l1.498 4.493a1 1 0 01-.502 1.21l-2.257 1.13a11.042 11.042 0 005.516 5.516l1.13-2.257a1 1 0 011.21-.502l4.493 1.498a1 1 0 01.684.949V19a2 2 0 01-2 2h-1C9.716 21 3 14.284 3 6V5z\"></path></svg>\n                ");
        __builder.AddMarkupContent(47, "<div>Make call</div>");
        __builder.CloseElement();
        __builder.AddMarkupContent(48, "\n            ");
        __builder.OpenElement(49, "div");
        __builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { ShowFeatureNotAvailableDialog("Search"); }));
        __builder.AddAttribute(51, "class", "flex items-center space-x-2");
        __builder.AddMarkupContent(52, "<svg xmlns=\"http://www.w3.org/2000/svg\" class=\"h-5 w-5 text-[#F78380]\" fill=\"none\" viewBox=\"0 0 24 24\" stroke=\"url(#grad1)\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M21 21l-6-6m2-5a7 7 0 11-14 0 7 7 0 0114 0z\"></path></svg>\n                ");
        __builder.AddMarkupContent(53, "<div>Search</div>");
        __builder.CloseElement();
        __builder.AddMarkupContent(54, "\n            ");
        // Help is static markup with no handler and opens in a new browsing context through target
        // _blank.
        __builder.AddMarkupContent(55, "<a href=\"https://support.chatservice.example\" target=\"_blank\" class=\"flex items-center space-x-2\"><svg xmlns=\"http://www.w3.org/2000/svg\" class=\"h-5 w-5 text-[#F78380]\" fill=\"none\" viewBox=\"0 0 24 24\" stroke=\"url(#grad1)\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M12 6.253v13m0-13C10.832 5.477 9.246 5 7.5 5S4.168 5.477 3 6.253v13C4.168 18.477 5.754 18 7.5 18s3.332.477 4.5 1.253m0-13C13.168 5.477 14.754 5 16.5 5c1.747 0 3.332.477 4.5 1.253v13C19.832 18.477 18.247 18 16.5 18c-1.746 0-3.332.477-4.5 1.253\"></path></svg>\n                <div>Help</div></a>");
        // Closes, in order, the item list, the flex column and the outer container opened at the
        // top.
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Builds the block confirmation as a fragment for DialogService; the lambda reads
    /// State.Conversation.Name when the dialog renders, not when this method is called.
    /// </summary>
    RenderFragment blockNumberDialog()  {
        return __builder2 =>
        {
            // These sequence numbers continue on from BuildRenderTree's so they stay unique within
            // the component.
            __builder2.OpenElement(56, "div");
            __builder2.AddAttribute(57, "class", "flex flex-col space-y-4 items-center");
            __builder2.OpenElement(58, "div");
            __builder2.AddAttribute(59, "class", "text-lg text-orange-600");
            __builder2.AddContent(60, "Block ");
            __builder2.AddContent(61, base.State.Conversation.Name);
            __builder2.AddContent(62, "?");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(63, "\n\n        ");
            __builder2.OpenElement(64, "div");
            __builder2.AddAttribute(65, "class", "flex space-x-4");
            __builder2.OpenElement(66, "button");
            // Yes runs BlockNumber, which handles its own overlay, navigation and errors.
            __builder2.AddAttribute(67, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, BlockNumber));
            __builder2.AddAttribute(68, "class", "px-2 py-1 rounded bg-gradient-to-br from-orange-light to-orange-dark text-center text-white text-sm");
            __builder2.AddContent(69, "Yes");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(70, "\n            ");
            __builder2.OpenElement(71, "button");
            // No only hides the overlay, and nothing is changed.
            __builder2.AddAttribute(72, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { _popup.HideOverlay(); }));
            __builder2.AddAttribute(73, "class", "px-2 py-1 rounded bg-gray-600 text-center text-white text-sm");
            __builder2.AddContent(74, "No");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        ;
    }

    /// <summary>
    /// Same shape as blockNumberDialog, but Yes runs DeleteNumber and the text names a chat
    /// deletion.
    /// </summary>
    RenderFragment deleteNumberDialog()  {
        return __builder2 =>
        {
            __builder2.OpenElement(75, "div");
            __builder2.AddAttribute(76, "class", "flex flex-col space-y-4 items-center");
            __builder2.OpenElement(77, "div");
            __builder2.AddAttribute(78, "class", "text-lg text-orange-600");
            __builder2.AddContent(79, "Delete chat with ");
            __builder2.AddContent(80, base.State.Conversation.Name);
            __builder2.AddContent(81, "?");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(82, "\n\n        ");
            __builder2.OpenElement(83, "div");
            __builder2.AddAttribute(84, "class", "flex space-x-4");
            __builder2.OpenElement(85, "button");
            __builder2.AddAttribute(86, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, DeleteNumber));
            __builder2.AddAttribute(87, "class", "px-2 py-1 rounded bg-gradient-to-br from-orange-light to-orange-dark text-center text-white text-sm");
            __builder2.AddContent(88, "Yes");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(89, "\n            ");
            __builder2.OpenElement(90, "button");
            __builder2.AddAttribute(91, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { _popup.HideOverlay(); }));
            __builder2.AddAttribute(92, "class", "px-2 py-1 rounded bg-gray-600 text-center text-white text-sm");
            __builder2.AddContent(93, "No");
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(94, "\n");
        }
        ;
    }

    private void ShowBlockNumberDialog()
    {
        // A fresh fragment is built on each call; the second argument is passed as false for both
        // dialogs.
        _popup.ShowDialog(blockNumberDialog(), false);
    }

    private void ShowDeleteContactDialog()
    {
        _popup.ShowDialog(deleteNumberDialog(), false);
    }

    /// <summary>
    /// Blocks the conversation for the current user, then leaves this page for the recent chats
    /// list.
    /// </summary>
    private async Task BlockNumber()
    {
        try
        {
            // The overlay handle is disposed when the try block exits, so it is released before
            // the catch shows an error and also after navigation on success.
            using var _ = _popup.ShowBusyOverlay(null);
            // Requests a render before the await yields, so the busy overlay can appear while the
            // block call is pending.
            StateHasChanged();
            await _userStateRepository.BlockConversation(App.State.User, State.Conversation.Ref);
            // Navigation is reached only if BlockConversation completes without throwing.
            App.NavigateTo<RecentChatsState>();
        }
        catch (Exception)
        {
            // Every exception type gets this same message; the page stays open and the user can
            // try again.
            _popup.ShowError("Number block operation failed");
        }
    }

    /// <summary>
    /// Deletes the conversation in two steps, the awaited user-state removal first and then the
    /// local message store.
    /// </summary>
    private async Task DeleteNumber()
    {
        try
        {
            using var _ = _popup.ShowBusyOverlay(null);
            StateHasChanged();
            // If this call throws, the catch runs before the message store is touched, so local
            // messages are kept.
            await _userStateRepository.RemoveConversation(App.State.User, State.Conversation.Ref);
            // Called without await and keyed by Conversation.Ref.Reference. If it throws after the
            // step above succeeded, the conversation has already left the user state but the error
            // message is still shown.
            _messageRepository.RemoveConversation(State.Conversation.Ref.Reference);
            App.NavigateTo<RecentChatsState>();
        }
        catch (Exception)
        {
            // Shows one fixed message for a failure in either removal step.
            _popup.ShowError("Chat deletion operation failed");
        }
    }

    private void DisappearingMessages() {
        // The message is shown before the request is sent, so the user sees it even if Send fails.
        _popup.ShowMessage("This feature is not yet available but by pressing this button we have registered that you would like to see this feature.", null);
        Mediator.Send(new RequestFeatureCommand("DisappearingMessages"));
    }

    /// <summary>
    /// Shared by the video, video call, call and search rows; featureName is whatever literal the
    /// calling lambda passes.
    /// </summary>
    private void ShowFeatureNotAvailableDialog(string featureName) {
        _popup.ShowMessage("This feature is not yet available but by pressing this button we have registered that you would like to see this feature.", null);
        Mediator.Send(new RequestFeatureCommand(featureName));
    }
}
