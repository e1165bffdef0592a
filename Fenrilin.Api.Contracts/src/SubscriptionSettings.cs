/*
 * Groups subscription product ids for three plans with monthly and yearly prices.
 */
namespace Fenrilin.Api.Contracts
{
    public record SubscriptionSettings(string MonthlySubscriptionProductId, string YearlySubscriptionProductId, string ManualSubscriptionProductId, decimal YearlySubscriptionPrice, decimal MonthlySubscriptionPrice)
    {
        /// <summary>
        /// A new instance with empty ids and zero prices on every read.
        /// </summary>
        public static SubscriptionSettings Empty => new(string.Empty, string.Empty, string.Empty, decimal.Zero, decimal.Zero);
    }
}
