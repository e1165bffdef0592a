using Fenrilin.Api.Contracts.Formatters;
using Fenrilin.Commands;
using Fenrilin.Commands.QueryResultDetails;
using Fenrilin.Contacts;
using Fenrilin.Framework.Events;
using Fenrilin.Queries;
using Fenrilin.UI.Components;
using Fenrilin.UI.Infrastructure;
using Fenrilin.UI.Layouts;
using Fenrilin.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Fenrilin.UI.MenuPages
{
    /// <summary>
    /// Page shown when the user's number has expired, or when a subscriber picks a number.
    /// Unsubscribed users get the upgrade, contact-sharing and delayed new-number options;
    /// subscribers get a list of old numbers plus a new one.
    /// </summary>
    public class ExpiredNumberPage : FenrilinPage<ExpiredNumberState>
    {
        private string _selectedOldNumber = null!;

        [Inject]
        private ILogger<ExpiredNumberPage> _logger { get; set; } = null!;
        [Inject]
        private IContactPickerService _contactPicker { get; set; } = null!;
        [Inject]
        private Mediator _mediator { get; set; } = null!;
        [Inject]
        private DialogService _dialog { get; set; } = null!;

        /// <summary>
        /// Starts empty so the render and the free-number flow have an array before
        /// OnNavigatedToAsync fills it; if the query fails it stays empty.
        /// </summary>
        private string[] _availableOldNumbers = Array.Empty<string>();

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<TopDrawerLayout>(0);
            __builder.AddAttribute(1, "Header", (Microsoft.AspNetCore.Components.RenderFragment)((RenderTreeBuilder __builder2) => {
                __builder2.OpenComponent<SettingsPageHeader>(2);
                __builder2.AddAttribute(3, "Header", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(GetHeader()));
                __builder2.AddAttribute(4, "ShowBackButton", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(ShouldShowBackButton()));
                __builder2.CloseComponent();
            }
            ));
            __builder.AddAttribute(5, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((RenderTreeBuilder __builder2) => {
                __builder2.OpenElement(6, "div");
                __builder2.AddAttribute(7, "class", "p-4 pt-6 flex flex-col space-y-12");
                
                // Branches on the subscription flag, so a change in App.State.User reshapes the
                // whole page; SubscribeToAppState in OnInitialized is what triggers the re-render.
                if (!App.State.User.HasValidSubscription)
                {
                    // A request date still in the future means a new number is pending; once it
                    // passes, the notice disappears and the request button below shows again.
                    if (App.State.User.FreeNumberRequestDate != null && App.State.User.FreeNumberRequestDate.Value > DateTime.UtcNow)
                    {
                        __builder2.OpenElement(8, "div");
                        __builder2.AddAttribute(9, "class", "text-center text-sm");
                        
                        __builder2.AddMarkupContent(10, "\n                        You have already requested a new number.\n                        Your new number will be assigned to you on ");
                        
                        // The request date is compared as UTC and shown in local time.
                        __builder2.AddContent(11, App.State.User.FreeNumberRequestDate.Value.ToLocalTime().ToString("MM/dd/yyyy hh:mm tt"));
                        
                        __builder2.AddMarkupContent(12, "\n                        Tap\n                        ");
                        __builder2.AddMarkupContent(13, "<a href=\"https://support.example/kb/article/618-how-do-i-get-a-new-number-if-my-old-number-expired/\" class=\"text-orange-light underline\">here</a>\n                        for details.\n                    ");
                        __builder2.CloseElement();
                      
                    }
                    
                    __builder2.OpenElement(14, "div");
                    __builder2.AddAttribute(15, "class", "flex flex-col items-center justify-center space-y-3");
                    __builder2.OpenElement(16, "button");
                    // Passes the current state as BackLink so the upgrade page can return here.
                    __builder2.AddAttribute(17, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, (System.Action)(() => App.NavigateTo<UpgradeState>(s => s with { BackLink = State }))));
                    __builder2.AddAttribute(18, "class", "px-4 py-2 rounded bg-gradient-to-br from-orange-light to-orange-dark text-center text-black text-sm");
                    
                    __builder2.AddMarkupContent(19, "\n                        Get my old number back\n                    ");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(20, "\n                    ");
                    __builder2.AddMarkupContent(21, "<div class=\"text-center text-sm\">\n                        You can choose between any of your past numbers or a new number by upgrading to Fenrilin Premium.\n                        Additionally, you get <a href=\"https://support.example/kb/article/606-what-are-the-benefits-to-upgrading-to-fenrilin-premium/\" target=\"_blank\" class=\"text-orange-light underline\">these</a> benefits.\n                    </div>");
                    __builder2.CloseElement();
                    
                    // The contact-sharing offer is hidden once the user has used it.
                    if (!App.State.User.UsedContactSharingToGetFreeNumber)
                    {
                        __builder2.OpenElement(22, "div");
                        __builder2.AddAttribute(23, "class", "flex flex-col items-center justify-center space-y-3");
                        __builder2.OpenElement(24, "button");
                        __builder2.AddAttribute(25, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, (System.Func<Task>)(() => GetBackTheSameNumberForFree())));
                        __builder2.AddAttribute(26, "class", "px-4 py-2 rounded bg-gradient-to-br from-orange-light to-orange-dark text-center text-black text-sm");
                        
                        __builder2.AddMarkupContent(27, "\n                            Get my old number back for free\n                        ");
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(28, "\n                        ");
                        __builder2.AddMarkupContent(29, "<div class=\"text-center text-sm\">\n                            Keep your number for free by allowing Fenrilin to market to your contacts.\n                            Tap\n                            <a href=\"https://support.example/kb/article/617-how-do-i-keep-my-number-for-free-by-promoting-fenrilin-to-my-contacts/\" target=\"_blank\" class=\"text-orange-light underline\">here</a>\n                            for details.\n                        </div>");
                        __builder2.CloseElement();
                       
                    }
                   
                    // The exact negation of the pending-request test above, so only one of the
                    // notice and the request button is ever rendered.
                    if (App.State.User.FreeNumberRequestDate == null || App.State.User.FreeNumberRequestDate.Value <= DateTime.UtcNow)
                    {
                        __builder2.OpenElement(30, "div");
                        __builder2.AddAttribute(31, "class", "flex flex-col items-center space-y-3");
                        
                        __builder2.OpenElement(32, "button");
                        __builder2.AddAttribute(33, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, (System.Action)(() => RequestNewNumber())));
                        __builder2.AddAttribute(34, "class", "px-4 py-2 rounded bg-gradient-to-br from-orange-light to-orange-dark text-center text-black text-sm");
                        
                        __builder2.AddMarkupContent(35, "\n                            Get a new number for free\n                        ");
                        __builder2.CloseElement();
                        
                        __builder2.AddMarkupContent(36, "\n\n                        ");
                        __builder2.AddMarkupContent(37, "<div class=\"text-center text-sm\">\n                            Get a new number after a 24 hour delay. Tap\n                            <a href=\"https://support.example/kb/article/618-how-do-i-get-a-new-number-if-my-old-number-expired/\" target=\"_blank\" class=\"text-orange-light underline\">here</a>\n                            for details.\n                        </div>");
                        __builder2.CloseElement();
                    }
                }
                else
                {
                    
                    __builder2.OpenElement(38, "div");
                    __builder2.AddAttribute(39, "class", "flex flex-col space-y-10 items-center text-lg text-gray-700");
                    
                    // With an empty list only the "New number" button shows.
                    foreach (var oldNumber in _availableOldNumbers)
                    {
                        __builder2.OpenElement(40, "button");
                        // The lambda captures the foreach variable; since C# 5 each iteration gets
                        // its own copy, so each button requests its own number.
                        __builder2.AddAttribute(41, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, (System.Action)(() => RequestNumber(oldNumber))));
                        __builder2.AddAttribute(42, "class", " px-2 py-2 rounded bg-gradient-to-br from-orange-light to-orange-dark text-center text-black text-sm");
                        
                        __builder2.AddContent(43, PhoneNumberFormatter.FormatAsPhoneNumber(oldNumber));
                        __builder2.CloseElement();
                    }
                    
                    __builder2.OpenElement(44, "div");
                    __builder2.AddAttribute(45, "class", "pt-6");
                    
                    __builder2.OpenElement(46, "button");
                    // A null number asks for a new number rather than one of the old ones.
                    __builder2.AddAttribute(47, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, (System.Action)(() => RequestNumber(null))));
                     
                    __builder2.AddAttribute(48, "class", "px-4 py-2 rounded bg-gradient-to-br from-orange-light to-orange-dark text-center text-black text-sm");
                    
                    __builder2.AddContent(49, "New number");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }

                
                __builder2.CloseElement();
            }
           ));
            __builder.CloseComponent();
        }


        /// <summary>
        /// Subscribing before the base call means state changes re-render this page from the start.
        /// </summary>
        protected override void OnInitialized()
        {
            SubscribeToAppState();
            base.OnInitialized();
        }

        protected override async Task OnNavigatedToAsync()
        {
            // The numbers are loaded on every navigation to the page, not once at initialization.
            var result = await _mediator.SendQuery(new GetAvailableNumbersQuery());
           
            if (result is ObjectQueryResult<string[]>.Ok success)
            {
                _availableOldNumbers = success.Data;
            }
            else if (result is ObjectQueryResult<string[]>.Error error && App.State.User.HasValidSubscription
                && error.Reason == QueryResultFailureReason.NetworkError)
            {
                _dialog.ShowError("Could not retrieve available number list. Please check internet connection and retry.");
            }
        }

        /// <summary>
        /// Sends without awaiting, so the confirmation shows whether or not the command succeeds.
        /// The nav markup in the message is left for the dialog service to interpret.
        /// </summary>
        private void RequestNewNumber()
        {
            // The third argument marks this as the delayed free request, as opposed to
            // RequestNumber.
            _mediator.Send(new RequestNumberCommand(null, null, true));
            _dialog.ShowMessage($"Your number request has been received. A new number (not your old number) will be assigned to you in the next 24 hours. If you wish to immediately retrieve your old number and get [nav=\"https://support.example/kb/article/606-what-are-the-benefits-to-upgrading-to-fenrilin-premium/\"]these other great features[/nav], [nav=\"#UpgradeState\"]tap here to upgrade to Fenrilin Premium[/nav].");
        }

        private void RequestNumber(string? selectedNumber)
        {
            // Fire-and-forget; the page gives no feedback here.
            _mediator.Send(new RequestNumberCommand(selectedNumber, null));
        }

        private string FormatNumber(string selectedNumber)
        {
            return PhoneNumberFormatter.FormatAsPhoneNumber(selectedNumber);
        }


        /// <summary>
        /// Reads all contacts, needs at least 100 distinct email addresses and an available old
        /// number, then asks for consent before sending the contact-sharing command.
        /// </summary>
        private async Task GetBackTheSameNumberForFree()
        {

            try
            {
                // A permission refusal comes back as a result flag; other failures, including some
                // denials, end up in the catch below.
                var contactsResult = await _contactPicker.GetAllAsync();

                if (!contactsResult.PermissionGranted)
                {
                    _dialog.ShowError("This feature requires access to your contacts.");
                    return;
                }

                // A null contact list counts as zero emails. Blank emails are dropped and
                // duplicates removed, so 120 contacts sharing 90 addresses counts as 90.
                var emails = contactsResult.Result?
                    .Where(c => !string.IsNullOrWhiteSpace(c.Email))
                    .Select(c => c.Email)
                    .Distinct()
                    .ToArray() ?? Array.Empty<string>();

                // The threshold counts distinct addresses, not contacts.
                if (emails.Length < 100)
                {
                    _dialog.ShowMessage($"This option is not available as your number of contacts is not sufficient. You have {emails.Length} contacts with emails out of required 100.");
                    return;
                }

                // The first available number is taken as the old number. It is empty when the
                // query failed or returned nothing.
                var oldNumber = _availableOldNumbers.FirstOrDefault();
                if (oldNumber == null)
                {
                    _dialog.ShowMessage("Your number is not available anymore");
                    return;
                }

                // The emails and number are captured now; the command is sent only when the user
                // taps Yes. The false argument is passed through to ShowDialog.
                _dialog.ShowDialog((RenderFragment)(dialog =>
                {
                    dialog.OpenElement(50, "div");
                    dialog.AddAttribute(51, "class", "flex flex-col space-y-4");

                    dialog.OpenElement(52, "div");
                    dialog.AddMarkupContent(53, "\n            We will assign your Fenrilin number, ");
                    dialog.AddContent(54, oldNumber);
                    dialog.AddMarkupContent(55, ", back to you and you may continue to use it for free.\n            In return you agree to allow Fenrilin send an email from you to everyone in your contact list promoting Fenrilin.\n            Do you agree?\n        ");
                    dialog.CloseElement();
                    dialog.AddMarkupContent(56, "\n        ");

                    dialog.OpenElement(57, "div");
                    dialog.AddAttribute(58, "class", "flex space-x-4");

                    dialog.OpenElement(59, "button");
                    dialog.AddAttribute(60, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, (System.Action)(() =>
                    {
                        // Sent without awaiting; the wait message replaces the dialog rather than
                        // reporting an outcome.
                        _mediator.Send(new ContactSharingToGetFreeNumberCommand(Emails: emails, Number: oldNumber));
                        _dialog.ShowMessage("Please wait while we are processing your request.");
                    })));
                    dialog.AddAttribute(61, "class", "px-2 py-1 rounded bg-gradient-to-br from-orange-light to-orange-dark text-center text-white text-sm");
                    dialog.AddContent(62, "Yes");
                    dialog.CloseElement();
                    dialog.AddMarkupContent(63, "\n            ");

                    dialog.OpenElement(64, "button");
                    // No just closes the overlay; nothing is sent.
                    dialog.AddAttribute(65, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, (System.Action)(() => _dialog.HideOverlay())));
                    dialog.AddAttribute(66, "class", "px-2 py-1 rounded bg-gray-600 text-center text-white text-sm");
                    dialog.AddContent(67, "No");
                    dialog.CloseElement();

                    dialog.CloseElement();
                    dialog.CloseElement();
                    dialog.AddMarkupContent(68, "\n");
                }), false);
            }
            catch (Exception ex)
            {
                // Any exception, not only permission errors, shows this message; the method name
                // is logged as the message text.
                _dialog.ShowError("Unable to activate this option. Have you denied access to your contacts?");
                _logger.LogError(ex, nameof(GetBackTheSameNumberForFree));
            }
        }


        /// <summary>
        /// Reads App.User here, while the render tree reads App.State.User; the header and the body
        /// must agree on the subscription flag.
        /// </summary>
        private string GetHeader()
        {
            if (!App.User.HasValidSubscription)
            {
                return "Your number has expired";
            }
            else
            {
                return "Choose a number";
            }
        }


        private bool ShouldShowBackButton()
        {
            // A disabled user cannot leave this page through the back button.
            return !App.User.UserState.IsDisabled;
        }
    }


}
