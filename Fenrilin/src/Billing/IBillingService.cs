namespace Fenrilin.Billing;

/// <summary>
/// The app store's billing: a purchase or a query answers SubscriptionSuccess or SubscriptionFail.
/// </summary>
public interface IBillingService
{
    Task<SubscriptionResult> UpgradeSubscription(int months, string userIdHash);
    Task<SubscriptionResult> QuerySubscriptionsAsync();
    Task AcknowledgePurchaseAsync(string purchaseToken);
}

public abstract record SubscriptionResult;

public record SubscriptionSuccess(string ProductName, string Id, string ResultPurchaseToken, DateTime TransactionDateUtc,
    DateTime ExpirationDate, string? DeveloperPayload, string Signature, string OriginalJson, string AppleStoreReceipt) : SubscriptionResult;

public record SubscriptionFail(string ErrorMessage) : SubscriptionResult;
