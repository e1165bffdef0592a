// Stand-in for the app store's billing service, which these machines lack. It never takes a
// payment: every purchase and every query answers unpaid (SubscriptionFail), so the app stays on
// the free tier. Only a test's own call to SetAnswer can make it answer otherwise.
using Fenrilin.Billing;

namespace Fenrilin.Stubs;

public class BillingStandIn : IBillingService
{
    public const string UnpaidMessage = "Payments are not available in this build";

    private SubscriptionResult _answer = new SubscriptionFail(UnpaidMessage);

    public List<string> AcknowledgedPurchaseTokens { get; } = new();

    /// <summary>
    /// For tests only: the answer that purchases and queries give from now on.
    /// </summary>
    public void SetAnswer(SubscriptionResult answer) => _answer = answer;

    public Task<SubscriptionResult> UpgradeSubscription(int months, string userIdHash) => Task.FromResult(_answer);

    public Task<SubscriptionResult> QuerySubscriptionsAsync() => Task.FromResult(_answer);

    public Task AcknowledgePurchaseAsync(string purchaseToken)
    {
        AcknowledgedPurchaseTokens.Add(purchaseToken);
        return Task.CompletedTask;
    }
}
