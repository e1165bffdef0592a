/*
 * Renders the home screen at route "/". The header shows the user's email and either the first
 * phone number, formatted and tappable to copy, or a prompt to fix a missing number. Below it come
 * the user's conversations and a bottom bar. User data is read from app state on each render.
 * Tapping a conversation runs OpenChat, which checks the phone number and account status before it
 * navigates to the chat page with that conversation set in ChatState.
 */
using System;
using Fenrilin.Api.Contracts;
using Fenrilin.Framework.UI;
using Fenrilin.Infrastructure;
using Fenrilin.Services;
using Fenrilin.UI.Components;
using Fenrilin.UI.Infrastructure;
using Fenrilin.UI.Layouts;
using Fenrilin.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Threading.Tasks;

namespace Fenrilin.UI.Pages;

[Route("/")]
public class RecentChatsPage : FenrilinPage<RecentChatsState>
{
    /// <summary>
    /// This is a property and not a field, so each render reads the user from the current app
    /// state.
    /// </summary>
    private UserRecord User => App.State.User;

    /// <summary>
    /// The render tree is built by hand. Each sequence number is fixed to its place in the source
    /// and is not tied to the data, so the numbers inside the conversation loop repeat on every
    /// pass, as Blazor's diffing expects.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TopDrawerLayout>(0);
        builder.AddAttribute(1, "Header", (RenderFragment)(header =>
        {
            header.OpenElement(2, "div");
            header.AddAttribute(3, "class", "w-full flex justify-between pl-0 pr-4");
            // With no phone number, the header shows the email and a prompt that opens the
            // expired-number page. Otherwise it shows the email and the first number, and tapping
            // them copies that number.
            if (User.UserState.PhoneNumbers.Count == 0)
            {
                header.OpenElement(4, "div");
                header.AddAttribute(5, "class", "flex-1 items-start flex flex-col text-sm pt-1");
                header.OpenElement(6, "div");
                header.AddAttribute(7, "class", "font-semibold");
                header.AddContent(8, App.User.UserState.Email);
                header.CloseElement();
                header.AddMarkupContent(9, "\n\n                    ");
                header.OpenElement(10, "span");
                header.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RedirectToExpiredNumberPage));
                header.AddAttribute(12, "class", "text-xs px-1 py-1 rounded bg-gradient-to-b from-[#fbe4c6] to-[#f49458ff] border border-[#f6b864] font-semibold");
                header.AddMarkupContent(13, "\n                        No numbers found. Tap here to fix.\n                    ");
                header.CloseElement();
                header.CloseElement();
            }
            else
            {
                header.OpenElement(14, "div");
                header.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(CopyPhoneNumberToClipboard)));
                header.AddAttribute(16, "class", "flex-1 items-start flex flex-col text-sm pt-1");
                header.OpenElement(17, "div");
                header.AddAttribute(18, "class", "font-semibold");
                header.AddContent(19, App.User.UserState.Email);
                header.CloseElement();
                header.AddMarkupContent(20, "\n                    ");
                header.OpenElement(21, "div");
                header.AddAttribute(22, "class");
                // The number is converted to a long before formatting, so it must hold digits
                // only, or Convert.ToInt64 throws. For example, "5551234567" shows as
                // "555-123-4567". With eleven digits, "15551234567", the extra digit joins the
                // first group: "1555-123-4567".
                header.AddContent(23, string.Format("{0:###-###-####}", Convert.ToInt64(App.State.User.UserState.PhoneNumbers[0])));
                header.CloseElement();
                header.CloseElement();
            }

            header.OpenComponent<HamburgerButton>(24);
            // Both handlers open the main menu. The click goes through Utils.PreventOnMobile, and
            // the touch-start handler calls it directly.
            header.AddAttribute(25, "OnClick", Utils.PreventOnMobile(new Action(() => App.ShowMainMenu())));
            header.AddAttribute(26, "OnTouchStart", new Action(() => App.ShowMainMenu()));
            header.CloseComponent();
            header.CloseElement();
        }));
        builder.AddAttribute(27, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(28, "div");
            content.AddAttribute(29, "class", "h-full overflow-y-auto pb-24");
            // With no conversations at all, only a centred placeholder message is rendered.
            if (User.Conversations.Count == 0)
            {
                content.AddMarkupContent(30, "<div class=\"h-full p-2 grid place-items-center\"><div>No recent chats</div></div>");
            }
            else
            {
                content.OpenElement(31, "div");
                content.AddAttribute(32, "class", "flex flex-col space-y-1");
                // For a locked user, the list container is still rendered but left empty, so no
                // conversations appear.
                if (!User.UserState.IsLocked)
                {
                    // Blocked conversations are left out. The support conversation gets
                    // long.MaxValue as its sort key so it stays on top, and the rest follow by
                    // last message time, newest first. For example, support, then 1700, then 1200.
                    var conversations = User.Conversations.Values
                        .Where(c => !c.IsBlocked)
                        .OrderByDescending(c => c.Ref.Type == ConversationType.Support ? long.MaxValue : c.LastMessageTimestamp);

                    foreach (var conversation in conversations)
                    {
                        content.OpenElement(33, "div");
                        content.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => OpenChat(conversation))));
                        // Conversations with unread messages get the gradient highlight and bold
                        // text, and the rest get a plain grey background.
                        content.AddAttribute(35, "class", "inline-flex space-x-4 items-center justify-between w-full h-12 px-6 py-2 rounded "
                            + (conversation.HasUnreadMessages ? "bg-gradient-to-b from-[#fbe4c6] to-[#f49458ff] border border-[#f6b864] font-semibold" : "bg-gray-50"));
                        content.OpenElement(36, "div");
                        content.AddAttribute(37, "class", "flex-1 inline-flex flex-col items-start justify-center w-36 h-10 overflow-hidden");
                        // While the user has no phone number, the support conversation shows an
                        // external support link in place of its name and last message, and
                        // OpenChat ignores taps on it for the same condition.
                        if (conversation.Ref.Type == ConversationType.Support && !App.State.User.UserState.PhoneNumbers.Any())
                        {
                            content.AddMarkupContent(38, "<a href=\"https://support.textline.example/\" target=\"_blank\" class=\"underline text-sm\">Fenrilin Support</a>");
                        }
                        else
                        {
                            content.OpenElement(39, "div");
                            content.AddAttribute(40, "class", "text-sm flex items-start");
                            content.OpenElement(41, "span");
                            content.AddContent(42, conversation.TruncatedName());
                            content.CloseElement();
                            content.CloseElement();
                            content.OpenElement(43, "p");
                            content.AddAttribute(44, "class", "text-xs overflow-hidden " + (conversation.HasUnreadMessages ? "font-semibold text-black" : "text-gray-400"));
                            content.AddContent(45, conversation.LastMessage);
                            content.CloseElement();
                        }
                        content.CloseElement();
                        content.CloseElement();
                    }
                }
                content.CloseElement();
            }
            content.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(46, "\n\n");
        builder.OpenComponent<BottomBar>(47);
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // The subscription is set up before the base class's initialization runs.
        SubscribeToAppState();
        base.OnInitialized();
    }

    /// <summary>
    /// Takes the first character of each of the first two space-separated parts, skipping empty
    /// parts. For example, "Red Fox" gives "RF". "Red  Fox" with two spaces splits into "Red", "",
    /// "Fox", and the empty second part leaves only "R". A single word gives its first letter, and
    /// an empty name gives "".
    /// </summary>
    string GetInitials(string contactName)
    {
        var parts = contactName.Split(' ');
        if (parts.Length >= 2)
        {
            var firstNames = parts
                .Take(2)
                .Where(s => !string.IsNullOrEmpty(s))
                .Select(s => s[0]);
            return string.Join("", firstNames);
        }
        else if (!string.IsNullOrEmpty(contactName))
        {
            return contactName[0].ToString();
        }
        else
        {
            return "";
        }
    }

    /// <summary>
    /// Opens a conversation only after two checks. A support conversation is ignored while the user
    /// has no phone number. A disabled account never navigates: a device ban shows a message whose
    /// callback leads to the expired-number page, and any other suspension type returns silently.
    /// </summary>
    async Task OpenChat(ConversationInfo conversation)
    {
        var isNotSigned = !App.User.UserState.PhoneNumbers.Any();
        if (conversation.Ref.Type == ConversationType.Support && isNotSigned)
            return;

        if (this.User.UserState.IsDisabled)
        {
            if (User.UserState.SuspensionType == UserSuspensionType.DeviceBan)
            {
                _dialogService.ShowMessage(
                    "That action is no longer available because your account has been disabled. "
                        + "Please contact [nav=\"mailto:support@textline.example\"]support[/nav] for additional information.",
                    () => App.NavigateTo<ExpiredNumberState>()
                );
            }
            return;
        }

        // The chat page state is derived from its current value with only Conversation replaced by
        // this conversation's reference.
        App.NavigateTo(
            (ChatState c) =>
            {
                return c with { Conversation = conversation.Ref };
            }
        );
    }

    void RedirectToExpiredNumberPage()
    {
        App.NavigateTo<ExpiredNumberState>();
    }

    /// <summary>
    /// Copies the first phone number and confirms it with a message. Nothing happens when the user
    /// has no number.
    /// </summary>
    async Task CopyPhoneNumberToClipboard()
    {
        var phoneNumber = User.UserState?.PhoneNumbers.FirstOrDefault();
        if (!string.IsNullOrEmpty(phoneNumber))
        {
            await _clipboardService.CopyToClipboard(phoneNumber);
            _dialogService.ShowMessage("Your Fenrilin number has been copied to the clipboard.");
        }
    }

    /// <summary>
    /// Injected by the component framework and set before any render or handler runs.
    /// </summary>
    [Inject]
    private DialogService _dialogService { get; set; } = default!;

    [Inject]
    private Fenrilin.Services.IClipboardService _clipboardService { get; set; } = default!;
}
