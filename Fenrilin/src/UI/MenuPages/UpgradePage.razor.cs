using System.Globalization;
using Fenrilin.Api.Contracts.Subscriptions;
using Fenrilin.Commands;
using Fenrilin.Framework.Events;
using Fenrilin.Framework.UI;
using Fenrilin.Infrastructure;
using Fenrilin.UI.Components;
using Fenrilin.UI.Infrastructure;
using Fenrilin.UI.Layouts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Fenrilin.UI.MenuPages;

/// <summary>
/// Premium upsell page. Users without a valid subscription see the yearly and monthly offers; users
/// with one see a status panel instead.
/// </summary>
public class UpgradePage : FenrilinPage<UpgradeState>
{
    [Inject] private Mediator _mediator { get; set; }
    [Inject] private Api.Contracts.Subscriptions.Subscriptions _subscriptions { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TopDrawerLayout>(0);
        builder.AddAttribute(1, "Header", (RenderFragment)(header =>
        {
            header.OpenComponent<SettingsPageHeader>(2);
            header.AddAttribute(3, "Header", "Upgrade to Fenrilin Premium");
            // The back button is hidden while the user state is locked, so a locked user cannot
            // leave this page through the header.
            header.AddAttribute(4, "ShowBackButton", ShouldShowBackButton());
            header.CloseComponent();
        }));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(6, "div");
            content.AddAttribute(7, "class", "h-full grid place-items-center py-4");
            // Only this branch reads prices. Each of the three getters calls
            // FindProductPriceForInAppPurchase again on every render.
            if (!App.State.User.HasValidSubscription)
            {
                content.OpenElement(8, "div");
                content.AddAttribute(9, "class", "h-full flex flex-col items-center justify-between pb-4");
                content.AddMarkupContent(10, "<div><h2 class=\"font-semibold pb-2\">Fenrilin Premium</h2>\n<ul class=\"list-disc text-xs\"><li>Unlimited sending and receiving texts</li>\n<li>Keep your Fenrilin number</li>\n<li>Unlimited conversations</li></ul>\n<div class=\"text-xs mt-4 text-black\"><a href=\"https://support.messaging.example/kb/article/606-what-are-the-benefits-to-upgrading-to-premium/\" target=\"_blank\" rel=\"noopener noreferrer\" class=\"underline text-sm text-orange-500\">Learn more</a>\n about Fenrilin Premium\n</div></div>\n");

                content.OpenElement(11, "div");
                content.AddAttribute(12, "class", "bg-[#ff905022] rounded-lg flex flex-col space-y-5 items-center py-14 px-6");

                content.OpenElement(13, "div");
                content.AddAttribute(14, "class", "text-black text-2xl font-semibold");
                // The headline figure is the yearly price spread over twelve months. The footnote
                // below shows the real annual charge.
                content.AddContent(15, GetMonthlyPriceForYearlyPlan());
                content.AddMarkupContent(16, "*\n");
                content.AddMarkupContent(17, "<div class=\"font-light text-xs text-black text-center\">per month</div>");
                content.CloseElement();

                content.OpenElement(19, "div");
                // The touch handler calls the upgrade directly. The click handler goes through
                // Utils.PreventOnMobile, because touch devices also fire a synthesized click after
                // touchstart.
                content.AddAttribute(20, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, UpgradeToPremiumYearly));
                content.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Fenrilin.Infrastructure.Utils.PreventOnMobile(UpgradeToPremiumYearly)));
                content.AddAttribute(22, "class", "rounded-lg px-8 py-2 text-black text-xs bg-gradient-to-br from-orange-light to-orange-dark");
                content.AddContent(23, "Subscribe");
                content.CloseElement();

                content.OpenElement(25, "div");
                content.AddAttribute(26, "class", "text-font-normal text-[0.65rem]");
                content.AddContent(27, "*Billed ");
                content.AddContent(28, GetYearlyPrice());
                content.AddContent(29, " annually");
                content.CloseElement();

                content.CloseElement();

                content.OpenElement(31, "div");
                content.AddAttribute(32, "class", "text-xs");
                content.OpenElement(33, "a");
                content.AddAttribute(34, "ontouchstart", EventCallback.Factory.Create<TouchEventArgs>(this, UpgradeToPremiumMonthly));
                content.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Fenrilin.Infrastructure.Utils.PreventOnMobile(UpgradeToPremiumMonthly)));
                content.AddAttribute(36, "class", "underline text-orange-600");
                content.AddContent(37, "Subscribe");
                content.CloseElement();
                content.AddMarkupContent(38, "\n monthly for ");
                content.AddContent(39, GetMonthlyPrice());
                content.AddMarkupContent(40, " per month\n");
                content.CloseElement();

                content.CloseElement();
            }
            else
            {
                content.OpenElement(41, "div");
                content.AddAttribute(42, "class", "text-center");
                content.AddMarkupContent(43, "<div>You have a premium subscription until</div>\n");
                content.OpenElement(44, "div");
                content.AddContent(45, DateTime.Now.AddMonths(1).ToString("d"));
                content.CloseElement();
                content.CloseElement();
            }
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Blazor renders once as soon as this first await yields. The price getters can therefore
        // run before the settings command finishes, and the next render shows the final values.
        await _mediator.SendAndWait(new GetSubscriptionSettingsCommand());
        
        // App-state subscription happens only after the settings command has completed.
        SubscribeToAppState();
        await base.OnInitializedAsync();
    }
    
    string GetMonthlyPrice()
    {
        // Formatting is pinned to en-US so prices always show in US dollar form, whatever the
        // device culture is.
        return string.Format(new CultureInfo("en-US"), "{0:C}", _subscriptions.FindProductPriceForInAppPurchase(months: 1));
    }
    
    string GetYearlyPrice()
    {
        return string.Format(new CultureInfo("en-US"), "{0:C}", _subscriptions.FindProductPriceForInAppPurchase(months: 12));
    }
    
    /// <summary>
    /// Decimal division keeps the cents exact before rounding. For example, a yearly price of 59.99
    /// gives 4.99916…, which "C" shows as "$5.00".
    /// </summary>
    string GetMonthlyPriceForYearlyPlan()
    {
        decimal yearlyPrice = _subscriptions.FindProductPriceForInAppPurchase(12);
        decimal monthlyPriceForYearlyPlan = yearlyPrice / 12;
        
        return string.Format(new CultureInfo("en-US"), "{0:C}", monthlyPriceForYearlyPlan);
    }
    
    void UpgradeToPremiumMonthly()
    {
        // BackLink travels with the command so the upgrade flow knows where to return.
        Mediator.Send(new UpgradeSubscriptionCommand(_subscriptions.MonthlyPeriodMonths, State.BackLink));
    }

    void UpgradeToPremiumYearly()
    {
        Mediator.Send(new UpgradeSubscriptionCommand(_subscriptions.YearlyPeriodMonths, State.BackLink));
    }

    bool ShouldShowBackButton()
    {
        return !App.User.UserState.IsLocked;
    }
}
