/*
 * Renders the settings screen, which shows a user their paid or free account status inside a
 * top-drawer layout. BuildRenderTree puts a header in the layout, with a title that depends on
 * whether the user has a valid subscription. It passes BuildChildContent to the layout as the
 * body. Subscribers see their number, paid-through date and, unless the product is the manual one,
 * the renewal price and a platform-specific store link. Free users see number expiry, text
 * allowance and conversation usage, plus an upgrade link. On navigation, a subscription-settings
 * command is awaited before the base navigation logic runs.
 */
using Fenrilin.Api.Contracts;
using Fenrilin.Commands;
using Fenrilin.Framework.Events;
using Fenrilin.UI.Components;
using Fenrilin.UI.Infrastructure;
using Fenrilin.UI.Layouts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Fenrilin.UI.MenuPages;

public class SettingsPage : FenrilinPage<SettingsState>
{
    [Inject] private Mediator _mediator { get; set; }
    [Inject] private Api.Contracts.Subscriptions.Subscriptions _subscriptions { get; set; }
    /// <summary>
    /// Reads App.User on every access, so each render uses whatever user record the app currently
    /// holds rather than a cached copy.
    /// </summary>
    private Api.Contracts.UserRecord User => App.User;
    [Inject] private FenrilinSettings _settings { get; set; }
    [Inject] private FenrilinApp _app { get; set; }

    private DateTime NextSegmentReset => User.UserState.NextSegmentReset;

    /// <summary>
    /// The integer arguments are Blazor sequence numbers used to diff renders. Each must stay fixed
    /// and unique for its position in this code, so new elements need fresh numbers rather than
    /// renumbering existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TopDrawerLayout>(0);
        // The header is passed as a RenderFragment, so TopDrawerLayout decides where and when it
        // is rendered.
        builder.AddAttribute(1, "Header", (RenderFragment)(headerBuilder =>
        {
            headerBuilder.OpenComponent<SettingsPageHeader>(2);
            headerBuilder.AddAttribute(3, "Header", App.User.HasValidSubscription ? "Fenrilin Premium Status" : "Fenrilin Free Status");
            headerBuilder.CloseComponent();
        }));
        // The method group is cast to RenderFragment so the layout invokes BuildChildContent with
        // its own builder.
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildChildContent);
        builder.CloseComponent();
    }

    private void BuildChildContent(RenderTreeBuilder builder)
    {
        if (User.HasValidSubscription)
        {
            builder.OpenElement(5, "div");
            // The first stored number is parsed to a long and formatted with dashes, e.g.
            // "5551234567" becomes "555-123-4567". A null entry converts to 0, which prints as
            // just the dashes, and non-numeric text throws FormatException.
            builder.AddContent(6, string.Format("{0:###-###-####}", Convert.ToInt64(User.UserState.PhoneNumbers.FirstOrDefault())));
            builder.AddContent(7, " is paid until ");
            // If SubscriptionInfo is null, the null-conditional yields null content and nothing is
            // rendered for the date.
            builder.AddContent(8, App.State.User.SubscriptionInfo?.ExpirationDate.ToString("MM/dd/yyyy"));
            builder.CloseElement();

            // Only non-manual products show the price and the update-card link. A null
            // SubscriptionInfo gives a null product name, which still enters this block unless the
            // manual id is also null.
            if (User.SubscriptionInfo?.ProductName != App.SubscriptionSettings.ManualSubscriptionProductId)
            {
                builder.OpenElement(9, "div");
                builder.AddContent(10, "Your chosen payment method will be charged $");
                // The price is looked up by product name, so the displayed amount follows the
                // user's current product.
                builder.AddContent(11, _subscriptions.GetSubscriptionPrice(User.SubscriptionInfo?.ProductName));
                builder.AddContent(12, " on ");
                builder.AddContent(13, User.SubscriptionInfo?.ExpirationDate.ToString("MM/dd/yyyy"));
                builder.CloseElement();
                builder.AddMarkupContent(14, "\n                ");
                builder.AddMarkupContent(15, "<div>Unlimited sent and received texts.</div>");

                // Only the two mobile platforms get an update-card link; on any other platform
                // nothing is rendered here.
                if (FenrilinApp.IsAndroid)
                {
                    builder.OpenElement(16, "a");
                    // The package and sku query parameters point the store page at this app's
                    // specific subscription.
                    builder.AddAttribute(17, "href", string.Concat("https://play.google.com/store/account/subscriptions?package=", _settings.AndroidBundleName, "&sku=", App.State.User.SubscriptionInfo?.ProductName));
                    builder.AddAttribute(18, "target", "_blank");
                    builder.AddContent(19, "Update card");
                    builder.CloseElement();
                }
                else if (FenrilinApp.IsIOS)
                {
                    // The iOS link is static markup with no per-product parameters.
                    builder.AddMarkupContent(20, "<a href=\"https://apps.apple.com/account/subscriptions\" target=\"_blank\">Update card</a>");
                }
            }
        }
        else
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "p-4 flex flex-col h-full space-y-4 text-sm overflow-auto");
            builder.AddMarkupContent(23, "<div>\n                    Fenrilin is forever free as long as you use it sparingly.\n                    Tap <a href=\"https://support.example/kb/article/602-how-do-i-keep-my-free-number/\" class=\"underline text-blue-600\" target=\"_blank\">here</a> to learn more about how this works.\n                </div>\n\n                ");
            builder.OpenElement(24, "ul");

            // The list is shown only when an expiration date exists, lies in the future in UTC,
            // and the user has at least one number. The last check is what makes the
            // PhoneNumbers[0] index below safe. Otherwise a single expired item is shown.
            if (User.NumberExpirationDate is DateTime expiration && expiration > DateTime.UtcNow && User.UserState.PhoneNumbers.Any())
            {
                builder.OpenElement(25, "li");
                builder.AddAttribute(26, "class", "list-disc pb-1");
                builder.AddMarkupContent(27, "\n                            Your number, ");
                builder.AddContent(28, string.Format("{0:###-###-####}", Convert.ToInt64(User.UserState.PhoneNumbers[0])));
                builder.AddMarkupContent(29, ", expires 7 days after you last received a text from a unique user.\n                            Your number is currently set to expire on ");
                // "d" is the short date pattern of the current culture, so the format varies by
                // locale.
                builder.AddContent(30, expiration.ToString("d"));
                builder.AddMarkupContent(31, ".\n                            You can reset this expiration date to seven days from now by receiving a text from a unique user.\n                            Tap\n                            ");
                builder.AddMarkupContent(32, "<a href=\"https://support.example/kb/article/608-what-do-you-mean-when-you-say-that-i-must-i-must-receive-a-text-from-a-unique-third-party-every-7-days-to-keep-it-forever-free/\" class=\"underline text-blue-600\" target=\"_blank\">here</a>\n                            to learn more about how we calculate the date your number expires.\n                        ");
                builder.CloseElement();

                builder.OpenElement(33, "li");
                builder.AddAttribute(34, "class", "list-disc pb-1");
                builder.AddMarkupContent(35, "\n                            On ");
                builder.AddContent(36, NextSegmentReset.ToShortDateString());
                builder.AddContent(37, " the number of texts you have to use will reset to ");
                builder.AddContent(38, User.UserState.FreeSegmentsAllowed);
                builder.AddMarkupContent(39, ".\n                            Until then, you have ");
                // SegmentCount is presented as the number of texts still left in the current
                // period.
                builder.AddContent(40, User.SegmentCount);
                builder.AddMarkupContent(41, " left to use.\n                            Tap\n                            ");
                builder.AddMarkupContent(42, "<a href=\"https://support.example/kb/article/609-what-do-you-mean-when-you-say-that-i-may-not-use-more-than-500-texts-in-any-30-day-period-to-keep-it-forever-free/\" class=\"underline text-blue-600\" target=\"_blank\">here</a>\n                            to learn more about how we count texts used.\n                        ");
                builder.CloseElement();

                builder.OpenElement(43, "li");
                builder.AddAttribute(44, "class", "list-disc pb-1");
                builder.AddMarkupContent(45, "\n                            You have used ");
                // Support conversations are excluded from the count, e.g. four conversations with
                // one support thread shows 3.
                builder.AddContent(46, User.Conversations.Values.Count(c => !c.IsSupport()));
                builder.AddContent(47, " of your ");
                builder.AddContent(48, User.TotalConversationsAllowed);
                builder.AddMarkupContent(49, " available conversations.\n                            Tap ");
                builder.AddMarkupContent(50, "<a href=\"https://support.example/kb/article/610-what-do-you-mean-when-you-say-that-i-can-only-use-10-conversations-to-keep-it-forever-free/\" class=\"underline text-blue-600\" target=\"_blank\">here</a> to learn more about conversations.\n                        ");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(51, "<li class=\"text-center\">Subscription is expired.</li>");
            }

            builder.CloseElement();
            builder.AddMarkupContent(52, "\n\n                ");
            builder.OpenElement(53, "div");
            // The class attribute is added without a value.
            builder.AddAttribute(54, "class");
            builder.AddMarkupContent(55, "\n                    To get these restrictions removed, ");
            builder.OpenElement(56, "a");
            // Creating the callback with this as receiver lets the component re-render after the
            // click, which navigates to the upgrade page.
            builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _app.NavigateTo<UpgradeState>()));
            builder.AddAttribute(58, "class", "underline text-blue-600");
            builder.AddContent(59, "tap here to upgrade to Fenrilin Premium");
            builder.CloseElement();
            builder.CloseElement();
            // Closes the outer container div; every Open call in this branch must be matched by a
            // Close call, or the render tree is malformed.
            builder.CloseElement();
        }
    }

    protected override async Task OnNavigatedToAsync()
    {
        // Awaiting the command first means the subscription-settings request completes before the
        // base class handles navigation.
        await _mediator.SendAndWait(new GetSubscriptionSettingsCommand());
        await base.OnNavigatedToAsync();
    }
}
