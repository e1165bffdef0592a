/*
 * Exposes subscription product identifiers and prices by reading them from the app's subscription
 * settings on every property access, so nothing is cached here and later changes to those settings
 * show through.
 */
using Fenrilin.Api.Contracts.Subscriptions;
using Fenrilin.UI;


namespace Fenrilin.Providers;

internal class ClientSubscriptionSettingsProvider: ISubscriptionSettingsProvider
{
    public ClientSubscriptionSettingsProvider(FenrilinApp app)
    {
        _app = app;
    }
    
    /// <summary>
    /// Held for the object's lifetime; every property dereferences it.
    /// </summary>
    private readonly FenrilinApp _app;

    public string MonthlySubscriptionProductId => _app.SubscriptionSettings.MonthlySubscriptionProductId;

    public string YearlySubscriptionProductId => _app.SubscriptionSettings.YearlySubscriptionProductId;

    public string ManualSubscriptionProductId => _app.SubscriptionSettings.ManualSubscriptionProductId;

    public decimal YearlySubscriptionPrice => _app.SubscriptionSettings.YearlySubscriptionPrice;

    public decimal MonthlySubscriptionPrice => _app.SubscriptionSettings.MonthlySubscriptionPrice;
}
