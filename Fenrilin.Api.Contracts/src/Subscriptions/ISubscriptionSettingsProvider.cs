namespace Fenrilin.Api.Contracts.Subscriptions;

/// <summary>
/// Prices are decimal, so amounts keep exact cents without floating-point rounding.
/// </summary>
public interface ISubscriptionSettingsProvider
{
    string MonthlySubscriptionProductId { get; }
    string YearlySubscriptionProductId { get; }
    string ManualSubscriptionProductId { get; }
    decimal YearlySubscriptionPrice { get; }
    decimal MonthlySubscriptionPrice { get; }
}
