/*
 * Lets a user start a conversation by typing a display name and phone number or by picking a phone
 * contact. On arrival, OnNavigatedTo sends users without a number to the expired-number page and
 * sends free users at their conversation limit back. CreateNewChat checks the fields with
 * InfoIsValid, adds the conversation with a digits-only number under a busy overlay, clears the
 * fields and opens the chat. SelectFromPhoneContacts fills in the name and asks the user to choose
 * when the contact has several distinct numbers.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Fenrilin.Api.Contracts;
using Fenrilin.Contacts;
using Fenrilin.Framework.UI;
using Fenrilin.UI.Components;
using Fenrilin.UI.Infrastructure;
using Fenrilin.UI.Layouts;
using Fenrilin.UI.Services;
using Fenrilin.User;
using Fenrilin.Infrastructure;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace Fenrilin.UI.Pages;

public class StartChatPage : FenrilinPage<StartChatState>
{
    /// <summary>
    /// Both fields are bound to the text inputs below. OnNavigatedTo clears only the number, so a
    /// name typed earlier stays when the page is opened again.
    /// </summary>
    private string _name = "";
    private string _enteredNumber = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TopDrawerLayout>(0);
        builder.AddAttribute(1, "Header", (RenderFragment)(header =>
        {
            header.OpenElement(2, "div");
            header.AddAttribute(3, "class", "flex items-center justify-between w-full pl-0 pr-4");
            header.OpenComponent<BackToRecentChats>(4);
            header.CloseComponent();
            header.AddMarkupContent(5, "\n            \n            ");
            header.AddMarkupContent(6, "<h2 class=\"text-lg\">Add Contact</h2>\n\n            ");
            header.OpenComponent<ThreeDotButton>(7);
            header.AddAttribute(8, "OnClick", Utils.PreventOnMobile(new Action(() => App.ShowMainMenu())));
            header.AddAttribute(9, "OnTouchStart", new Action(() => App.ShowMainMenu()));
            header.CloseComponent();
            header.CloseElement();
        }));
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(11, "div");
            content.AddAttribute(12, "class", "h-full p-5");
            content.OpenElement(13, "div");
            content.AddAttribute(14, "class", "flex flex-col items-center space-y-4");

            content.OpenElement(15, "div");
            content.AddAttribute(16, "class", "w-full px-2");
            content.OpenElement(17, "input");
            content.AddAttribute(18, "type", "text");
            content.AddAttribute(19, "class", "w-full bg-gray-50 rounded-lg p-2 overflow-hidden");
            content.AddAttribute(20, "placeholder", "Display Name");
            content.AddAttribute(21, "value", BindConverter.FormatValue(_name));
            // The binder runs on "oninput", so the field is updated on every keystroke and not
            // only when the input loses focus.
            content.AddAttribute(22, "oninput", EventCallback.Factory.CreateBinder(this, value => _name = value, _name));
            content.SetUpdatesAttributeName("value");
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(23, "\n        \n                ");

            content.OpenElement(24, "div");
            content.AddAttribute(25, "class", "w-full px-2");
            content.OpenElement(26, "input");
            content.AddAttribute(27, "type", "tel");
            content.AddAttribute(28, "class", "w-full bg-gray-50 rounded-lg p-2 overflow-hidden");
            content.AddAttribute(29, "placeholder", "Phone Number");
            content.AddAttribute(30, "value", BindConverter.FormatValue(_enteredNumber));
            content.AddAttribute(31, "oninput", EventCallback.Factory.CreateBinder(this, value => _enteredNumber = value, _enteredNumber));
            content.SetUpdatesAttributeName("value");
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(32, "\n        \n                ");

            content.OpenElement(33, "div");
            // The button handles both click and touchend. The click path goes through
            // Utils.PreventOnMobile, and the touch path calls CreateNewChat directly.
            content.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Utils.PreventOnMobile(new Func<Task>(CreateNewChat))));
            content.AddAttribute(35, "ontouchend", EventCallback.Factory.Create<TouchEventArgs>(this, new Func<Task>(CreateNewChat)));
            content.AddAttribute(36, "class", "relative flex items-center text-green-500 px-4 py-2 transition active:scale-90");
            content.AddMarkupContent(37, "<div class=\"flex items-center justify-center flex-1 h-full px-4 py-2 bg-gradient-to-br from-yellow-300 to-red-400 rounded-lg\"><p class=\"text-base font-medium text-center text-white\">Start chatting</p></div>");
            content.CloseElement();
            content.AddMarkupContent(38, "\n        \n                ");
            content.AddMarkupContent(39, "<div class=\"text-center\">or</div>\n        \n                ");

            content.OpenElement(40, "div");
            content.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Utils.PreventOnMobile(new Func<Task>(SelectFromPhoneContacts))));
            // This button reacts on touchstart, unlike the start-chatting button, which reacts on
            // touchend.
            content.AddAttribute(42, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, new Func<Task>(SelectFromPhoneContacts)));
            content.AddMarkupContent(43, "<div class=\"flex items-center justify-center flex-1 h-full px-4 py-4 bg-gradient-to-br from-orange-light to-orange-dark rounded-lg\"><p class=\"text-base font-medium text-center text-white\">Select from phone contacts</p></div>");
            content.CloseElement();

            content.CloseElement();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override void OnNavigatedTo()
    {
        // A user with no phone number is sent to the expired-number page before any other check
        // runs.
        if (App.User.UserState.PhoneNumbers.IsEmpty)
        {
            App.NavigateTo<ExpiredNumberState>();
        }
        else
        {
            _enteredNumber = "";
            if (!App.User.HasValidSubscription)
            {
                // Support conversations do not count toward the free limit. With
                // TotalConversationsAllowed at 10, a free user with 10 other conversations hits 10
                // >= 10, gets the upgrade message and is sent back.
                var nonSupportConversationCount = App.User.Conversations.Values.Count(c => !c.IsSupport());
                if (nonSupportConversationCount >= App.User.TotalConversationsAllowed)
                {
                    _dialogService.ShowMessage(
                        $"Free accounts are limited to 10 conversations. You have been involved in at least {App.User.TotalConversationsAllowed} conversations. [nav=\"#UpgradeState\"]Tap here to upgrade to Fenrilin Premium[/nav] to get unlimited conversations."
                    );
                    App.NavigateBack();
                }
            }
        }
    }

    /// <summary>
    /// The name must have non-whitespace text, and the number is judged by its digits only. Five or
    /// six digits pass unless they start with 1: "23456" passes and "12345" fails. Otherwise
    /// exactly ten digits are needed, not starting with 1 or 0: "(555) 123-4567" passes and
    /// "1-555-123-4567", with eleven digits, fails.
    /// </summary>
    private bool InfoIsValid()
    {
        if (string.IsNullOrWhiteSpace(_name))
            return false;

        var digitsOnly = Regex.Replace(_enteredNumber, @"[^\d]", "");
        var length = digitsOnly.Length;
        if (length == 5 || length == 6)
        {
            return !digitsOnly.StartsWith("1");
        }

        return digitsOnly.Length == 10
            && !digitsOnly.StartsWith("1")
            && !digitsOnly.StartsWith("0");
    }

    async Task CreateNewChat()
    {
        if (!InfoIsValid())
        {
            _dialogService.ShowMessage("Please enter a valid name and phone number");
            return;
        }

        try
        {
            ConversationInfo conversation;
            // The busy overlay is disposed when the using block ends, so it closes both after
            // navigation and when an exception leaves the block.
            using (_dialogService.ShowBusyOverlay())
            {
                // The conversation is stored with the digits-only form of the number, whatever
                // formatting the user typed.
                var numberDigits = Regex.Replace(_enteredNumber, @"[^\d]", "");
                conversation = await _userStateRepository.AddConversation(
                    App.State.User,
                    _name,
                    numberDigits
                );

                // The fields are cleared only after the conversation was added, so after a failure
                // the user's entries stay in place for another try.
                _enteredNumber = "";
                _name = "";

                App.NavigateTo(
                    (ChatState c) =>
                    {
                        return c with { Conversation = conversation.Ref };
                    }
                );
            }
        }
        catch (Exception e)
        {
            // Any failure is logged, and the user sees a general error message.
            _logger.LogError(e, "Creating new chat failed");
            _dialogService.ShowError("Creating new chat failed");
        }
    }

    async Task SelectFromPhoneContacts()
    {
        try
        {
            var result = await _contactPicker.PickContactAsync();
            // Denied permission shows an error and stops. A granted result with no contact means
            // the picker closed without a choice, and the method returns quietly.
            if (!result.PermissionGranted)
            {
                _dialogService.ShowError("This feature requires access to your contacts.");
                return;
            }

            if (result?.Result == null)
                return;

            var numbers = result.Result.PhoneNumbers;

            // Numbers are deduplicated by their digits, and the first spelling of each is kept.
            // For example, "(555) 123-4567" and "555-123-4567" become the single entry "(555)
            // 123-4567".
            numbers = numbers
                .Select(number => (Number: number, Digits: Regex.Replace(number, @"[^\d]", "")))
                .DistinctBy(t => t.Digits)
                .Select(t => t.Number)
                .ToArray();

            // The name is filled in even when the contact has no numbers, and in that case the
            // entered number stays unchanged.
            _name = result.Result.Name;

            if (numbers.Length == 1)
            {
                _enteredNumber = numbers[0];
            }
            else if (numbers.Length > 1)
            {
                // With several numbers, a cancellable dialog lists one tappable row for each. A
                // tap passes that row's number to SelectContactNumber.
                _dialogService.ShowDialog(
                    cancellable: true,
                    content: b =>
                    {
                        b.OpenElement(0, "div");
                        b.AddAttribute(1, "class", "flex flex-col space-y-2 items-center");

                        b.AddMarkupContent(2, "<div class=\"text-lg\">Please choose a number</div>");

                        foreach (var number in numbers)
                        {
                            // Each row uses the same sequence numbers, because they mark a place
                            // in the source and not a loop iteration.
                            b.OpenElement(3, "div");
                            b.AddAttribute(4, "class", "px-7 py-1.5");
                            b.AddAttribute(
                                5,
                                "onclick",
                                EventCallback.Factory.Create<MouseEventArgs>(
                                    this,
                                    _ =>
                                    {
                                        SelectContactNumber(number);
                                    }
                                )
                            );
                            b.AddContent(6, number);
                            b.CloseElement();
                        }

                        b.CloseElement();
                        b.AddMarkupContent(7, "\n");
                    }
                );
            }
        }
        catch (Exception e)
        {
            // Picker failures are only logged, and no message is shown to the user.
            _logger.LogError(e, "Selecting from phone contacts failed");
        }
    }

    /// <summary>
    /// Stores the chosen number in the phone field and closes the choice dialog.
    /// </summary>
    void SelectContactNumber(string number)
    {
        _enteredNumber = number;
        _dialogService.HideOverlay();
    }

    [Inject]
    private ILogger<StartChatPage> _logger { get; set; } = default!;

    [Inject]
    private IContactPickerService _contactPicker { get; set; } = default!;

    [Inject]
    private DialogService _dialogService { get; set; } = default!;

    [Inject]
    private UserStateRepository _userStateRepository { get; set; } = default!;
}
