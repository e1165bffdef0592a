/*
 * Maps subscription periods in months to product ids and prices read from an injected settings
 * provider, and maps product ids back to periods or prices. Only 1 and 12 months are accepted, and
 * other values throw ArgumentException. Price lookup by id also recognizes a manual product priced
 * at 0, and for unknown ids it logs a warning and returns null instead of throwing.
 */
using Microsoft.Extensions.Logging;

namespace Fenrilin.Api.Contracts.Subscriptions;

public class Subscriptions
{
    private readonly ISubscriptionSettingsProvider _subscriptionProductIdProvider;

    private readonly ILogger<Subscriptions> _logger;

    public int MonthlyPeriodMonths { get; } = 1;

    public int YearlyPeriodMonths { get; } = 12;

    public Subscriptions(ISubscriptionSettingsProvider subscriptionProductIdProvider, ILogger<Subscriptions> logger)
    {
        _subscriptionProductIdProvider = subscriptionProductIdProvider;
        _logger = logger;
    }

    public decimal FindProductPriceForInAppPurchase(int months) =>
        months switch
        {
            1 => _subscriptionProductIdProvider.MonthlySubscriptionPrice,
            12 => _subscriptionProductIdProvider.YearlySubscriptionPrice,
            _ => throw new ArgumentException("Invalid subscription period")
        };

    public string FindProductIdForInAppPurchase(int months) =>
        months switch
        {
            1 => _subscriptionProductIdProvider.MonthlySubscriptionProductId,
            12 => _subscriptionProductIdProvider.YearlySubscriptionProductId,
            _ => throw new ArgumentException("Invalid subscription period")
        };

    /// <summary>
    /// Matching uses string ==, so it is ordinal and case-sensitive, and the monthly id is checked
    /// first, so it wins if both ids are equal.
    /// </summary>
    public int FindSubscriptionPeriodForInAppPurchase(string productId) =>
        productId switch
        {
            _ when productId == _subscriptionProductIdProvider.MonthlySubscriptionProductId => MonthlyPeriodMonths,
            _ when productId == _subscriptionProductIdProvider.YearlySubscriptionProductId => YearlyPeriodMonths,
            _ => throw new ArgumentException("Invalid product name")
        };

    public decimal? GetSubscriptionPrice(string productId)
    {
        if (productId == _subscriptionProductIdProvider.MonthlySubscriptionProductId)
            return _subscriptionProductIdProvider.MonthlySubscriptionPrice;

        if (productId == _subscriptionProductIdProvider.YearlySubscriptionProductId)
            return _subscriptionProductIdProvider.YearlySubscriptionPrice;

        // The manual product returns 0 rather than null, so callers can tell it apart from an
        // unknown id.
        if (productId == _subscriptionProductIdProvider.ManualSubscriptionProductId)
            return 0;

        _logger.LogWarning("Invalid product name, {productId}", productId);
        return null;
    }

    /// <summary>
    /// Lazily yields the monthly id, then the yearly id; the manual product is not listed.
    /// </summary>
    public IEnumerable<string> ListInAppPurchaseProducts()
    {
        yield return _subscriptionProductIdProvider.MonthlySubscriptionProductId;

        yield return _subscriptionProductIdProvider.YearlySubscriptionProductId;
    }
}
