/*
 * Asks the billing service for the current subscription and, on a successful result, compares its
 * expiration date with the one already held in app state. The full purchase details go to the
 * backend through the API service only when the two dates differ. Any exception is logged and
 * swallowed, so the caller never sees a failure.
 */
using System;
using System.Threading.Tasks;
using Fenrilin.Billing;
using Fenrilin.Framework.Events;
using Fenrilin.UI;
using Microsoft.Extensions.Logging;
using Fenrilin.Api;

namespace Fenrilin.Commands;

public record UpdateSubscriptionInfoCommand : ICommand;

public record UpdateSubscriptionInfoHandler(IBillingService BillingService, FenrilinApp App, IApiService ApiService, ILogger<UpdateSubscriptionInfoHandler> Logger) : IMessageHandler<UpdateSubscriptionInfoCommand>
{
    public async Task HandleAsync(UpdateSubscriptionInfoCommand e)
    {
        try
        {
            Logger.LogInformation("Update subscription info: " + App.State.DevicePlatform);
            var purchaseResult = await BillingService.QuerySubscriptionsAsync();
            // Any result other than SubscriptionSuccess falls through without logging or calling
            // the backend.
            if (purchaseResult is SubscriptionSuccess purchaseSuccess)
            {
                Logger.LogInformation("Upgrade Subscription: subscription found name: {ProductName}, id {Id}, expirationData {expirationDate}", purchaseSuccess.ProductName, purchaseSuccess.Id, purchaseSuccess.ExpirationDate);

                // Null when the user has no subscription info, and null never equals the fetched
                // date, so such a user always reaches the backend call.
                var knownExpirationDate = App.State.User.SubscriptionInfo?.ExpirationDate;
                // This check only logs. Whether the backend is called depends solely on the
                // expiration comparison below.
                if (App.State.User.SubscriptionInfo?.ProductName == App.SubscriptionSettings?.ManualSubscriptionProductId)
                {
                    Logger.LogWarning("Overriding manual subscription with in-app purchase.");
                }

                // When the dates are equal the backend call is skipped, so repeated runs with an
                // unchanged subscription send nothing.
                if (knownExpirationDate != purchaseSuccess.ExpirationDate)
                {
                    Logger.LogInformation("Upgrade Subscription: send to the backend. Known expiration date {KnownExpirationDate}; Fetched expiration date {FetchedExpirationDate}", knownExpirationDate, purchaseSuccess.ExpirationDate);
                    await ApiService.UpdateSubscriptionAsync(purchaseSuccess.ProductName, purchaseSuccess.Id, purchaseSuccess.ResultPurchaseToken, purchaseSuccess.TransactionDateUtc, purchaseSuccess.ExpirationDate, purchaseSuccess.DeveloperPayload, purchaseSuccess.Signature, purchaseSuccess.OriginalJson, purchaseSuccess.AppleStoreReceipt);
                }
            }
        }
        catch (Exception exception)
        {
            Logger.LogError(exception, "Failed to update subscription");
        }
    }
}
