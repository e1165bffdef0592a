/*
 * Renders a screen for choosing one of three tiers (Premium, Ad Free, Anonymous) by building the
 * render tree by hand, and reports the chosen tier through the OnTierSelected callback. On
 * initialization it flips a coin to set the order of the two free tiers. It shows a price taken
 * from the app's cached subscription settings, then subscribes to settings changes and sends a
 * command to fetch them. The first change notification recomputes the monthly price, re-renders
 * and unsubscribes, and Dispose drops the handler if no notification came. The layout is tighter
 * on iOS.
 */
using Fenrilin.Api.Contracts;
using Fenrilin.Api.Contracts.Enums;
using Fenrilin.Commands;
using Fenrilin.Framework.Events;
using Fenrilin.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Fenrilin.UI.Components;

public class PrefferedTierQuestionnaireDialog : ComponentBase, IDisposable
{
    private const string PremiumArticleUrl = "https://support.textapp.example/kb/article/606-what-are-the-benefits-to-upgrading-to-premium/";
    private const string FreeTiersArticleUrl = "https://support.textapp.example/kb/article/637-what-is-the-difference-between-ad-free-and-anonymous/";
    private const string SupportUrl = "https://support.textapp.example/home";
    private const string TermsUrl = "http://terms.textapp.example";
    private const string PrivacyUrl = "http://privacy.textapp.example";
    /// <summary>
    /// All three tier buttons share these classes, and the Premium button prefixes them with "w ".
    /// </summary>
    private const string TierButtonClass = "flex items-center justify-center py-[0.7rem] bg-gradient-to-br from-orange-light to-orange-dark rounded-lg";

    [Parameter] public bool Reorder { get; set; } = false;
    [Parameter] public Func<PrefferedTier, Task>? OnTierSelected { get; set; }
    [Parameter] public Func<Task>? OnLogInClicked { get; set; }
    [Inject] private FenrilinApp _app { get; set; }
    [Inject] private DialogService _dialogService { get; set; }
    [Inject] private Mediator _mediator { get; set; }
    /// <summary>
    /// This is the price shown in the Premium list, set by RefreshSubscriptionPrice rather than by
    /// the parent.
    /// </summary>
    public decimal MinimalMonthlyPrice { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // iOS gets less spacing and padding and wider option columns, 90% instead of 80%.
        var isCompact = _app.State.DevicePlatform == DevicePlatform.iOS;
        var columnClass = isCompact ? "w-[90%]" : "w-[80%]";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex flex-col w-full h-full text-[0.85rem] "
            + (isCompact ? "space-y-2 px-6 pb-1" : "space-y-3 p-6")
            + " items-center justify-between rounded-xl");
        builder.AddMarkupContent(2, "<div class=\"w-full\"><img src=\"_content/Fenrilin/images/logo.png\" class=\"mx-auto w-[60%]\"></div>\n\n    ");

        // Each option sits in its own region so the helper methods can start their sequence
        // numbers at 0 without clashing with the numbers used in this method.
        builder.OpenRegion(3);
        RenderPremiumOption(builder, columnClass);
        builder.CloseRegion();

        // The two branches use different region numbers, 4–5 against 6–7, so a change of order is
        // diffed as different regions and one option is not patched into the other.
        if (Reorder)
        {
            builder.OpenRegion(4);
            RenderAdFreeOption(builder, columnClass);
            builder.CloseRegion();
            builder.OpenRegion(5);
            RenderAnonymousOption(builder, columnClass);
            builder.CloseRegion();
        }
        else
        {
            builder.OpenRegion(6);
            RenderAnonymousOption(builder, columnClass);
            builder.CloseRegion();
            builder.OpenRegion(7);
            RenderAdFreeOption(builder, columnClass);
            builder.CloseRegion();
        }

        builder.OpenRegion(8);
        RenderFooter(builder);
        builder.CloseRegion();

        builder.CloseElement();
    }

    private void RenderPremiumOption(RenderTreeBuilder builder, string columnClass)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", columnClass);

        builder.OpenElement(2, "div");
        // The lambda returns the parent's Task, so the event callback awaits the parent's handling
        // of the selection.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTierSelected.Invoke(PrefferedTier.Premium)));
        builder.AddAttribute(4, "class", "w " + TierButtonClass);
        builder.AddMarkupContent(5, "<p class=\"text-xs font-semibold text-center text-gray-900\">Premium</p>");
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n        ");

        builder.OpenElement(7, "ul");
        builder.AddAttribute(8, "class", "text-[0.75rem] list-disc px-5");
        builder.AddMarkupContent(9, "<li>Unlimited texting</li>\n            ");
        builder.OpenElement(10, "li");
        builder.AddContent(11, "$");
        builder.AddContent(12, MinimalMonthlyPrice);
        builder.AddContent(13, " per month");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n            ");
        builder.AddMarkupContent(15, "<li>Ad free</li>");
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n        ");

        builder.AddMarkupContent(17, $"<p class=\"leading-[1.1rem] font-medium\"><a href=\"{PremiumArticleUrl}\" class=\"underline text-[#FF9050]\">Learn </a> about Premium\n        </p>");
        builder.CloseElement();
    }

    private void RenderAdFreeOption(RenderTreeBuilder builder, string columnClass)
    {
        RenderFreeOption(builder, columnClass, PrefferedTier.AdFree, "Free: Ad Free",
            "<li>Ad free</li>\n                <li>Wireless number required</li>\n                <li>Forever free</li>");
    }

    private void RenderAnonymousOption(RenderTreeBuilder builder, string columnClass)
    {
        RenderFreeOption(builder, columnClass, PrefferedTier.Anonymous, "Free: Anonymous",
            "<li>No mobile number required</li>\n                <li>Ad supported</li>\n                <li>Forever free</li>");
    }

    private void RenderFreeOption(RenderTreeBuilder builder, string columnClass, PrefferedTier tier, string title, string features)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", columnClass);

        builder.OpenElement(2, "div");
        // Each call captures its own tier, so every free option's click reports the tier it was
        // rendered for.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTierSelected.Invoke(tier)));
        builder.AddAttribute(4, "class", TierButtonClass);
        builder.AddMarkupContent(5, $"<p class=\"text-xs font-semibold text-center text-gray-900\">{title}</p>");
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n            ");

        // The title and the feature list are inserted as raw markup, so they must already be valid
        // HTML.
        builder.AddMarkupContent(7, $"<ul class=\"text-[0.75rem] list-disc px-5\">{features}</ul>\n            ");
        builder.AddMarkupContent(8, $"<p class=\"leading-[1.1rem] font-medium\"><a href=\"{FreeTiersArticleUrl}\" class=\"underline text-[#FF9050]\">Learn</a> about {title}\n            </p>");
        builder.CloseElement();
    }

    private void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "font-small");
        builder.OpenElement(2, "a");
        // The log-in link takes OnLogInClicked directly as its click handler, without wrapping it
        // in an EventCallback.
        builder.AddAttribute(3, "onclick", (MulticastDelegate?)OnLogInClicked);
        builder.AddAttribute(4, "class", "underline text-[#FF9050]");
        builder.AddContent(5, "Log into your account");
        builder.CloseElement();
        builder.AddMarkupContent(6, " or\n        ");
        builder.AddMarkupContent(7, $"<a href=\"{SupportUrl}\" class=\"underline text-[#FF9050]\">visit support</a>");
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n\n    ");

        builder.AddMarkupContent(9, "<div class=\"text-[0.5rem]\">\n        By tapping above you agree to our "
            + $"<a href=\"{TermsUrl}\" class=\"underline text-[#FF9050]\">Terms of Service</a> and "
            + $"<a href=\"{PrivacyUrl}\" class=\"underline text-[#FF9050]\">Privacy Policy</a></div>");
    }
    
    protected override async Task OnInitializedAsync()
    {
        var random = new Random();
        // Reorder is overwritten here whatever the parent passed, so each dialog shows the free
        // tiers in a random order at about even odds. An even Random.Next() puts Ad Free before
        // Anonymous.
        Reorder = random.Next() % 2 == 0;
        // The cached settings give a price right away, before any fetch completes.
        RefreshSubscriptionPrice(_app.SubscriptionSettings);
        // Because the handler is subscribed before the command is sent, a change raised while the
        // command runs still reaches it.
        _app.SubscriptionSettingsChanged += OnSubscriptionSettingsChanged;
        // The send is not awaited, so initialization does not wait for the settings to arrive.
        _mediator.Send(new GetSubscriptionSettingsCommand());
        await base.OnInitializedAsync();
    }

    private void OnSubscriptionSettingsChanged(SubscriptionSettings settings)
    {
        RefreshSubscriptionPrice(settings);
        // The handler removes itself after the first notification, so later settings changes do
        // not update an open dialog.
        _app.SubscriptionSettingsChanged -= OnSubscriptionSettingsChanged;
    }

    /// <summary>
    /// A dialog closed before any notification came unsubscribes here.
    /// </summary>
    public void Dispose() => _app.SubscriptionSettingsChanged -= OnSubscriptionSettingsChanged;
    
    private void RefreshSubscriptionPrice(SubscriptionSettings settings)
    {
        // A yearly price of zero falls back to 7.95. Otherwise the yearly price is divided by 12
        // and rounded to cents: 95.40 gives 7.95, and 100 gives 8.333… and so 8.33. By default,
        // decimal.Round rounds midpoints to the even digit.
        MinimalMonthlyPrice = settings.YearlySubscriptionPrice == decimal.Zero
            ? 7.95m
            : decimal.Round(settings.YearlySubscriptionPrice / 12, 2);
        // InvokeAsync moves the re-render onto the renderer's context, since the change event may
        // be raised outside it. The returned task is not awaited.
        InvokeAsync(StateHasChanged);
    }
}
