/*
 * Buys a subscription for the requested number of months, passing the billing service a SHA-256
 * hash of the user id. On success it reports the purchase to the backend, acknowledges it with the
 * billing service, and navigates to the back link or to the expired-number page. A failed purchase
 * becomes an exception, so the shared catch logs it and shows an error dialog. Other results are
 * only logged.
 */
using System;
using System.Threading.Tasks;
using Fenrilin.Billing;
using Fenrilin.Framework.Events;
using Fenrilin.Framework.UI;
using Fenrilin.UI;
using Fenrilin.UI.Services;
using Microsoft.Extensions.Logging;
using Fenrilin.Api;
using Fenrilin.Infrastructure;

namespace Fenrilin.Commands;

public record UpgradeSubscriptionCommand(int Months, PageState? BackLink) : ICommand;

public record UpgradeSubscriptionHandler(IBillingService BillingService, IApiService ApiService, DialogService DialogService, FenrilinApp App, ILogger<UpgradeSubscriptionHandler> Logger) : IMessageHandler<UpgradeSubscriptionCommand>
{
    public async Task HandleAsync(UpgradeSubscriptionCommand e)
    {
        try
        {
            Logger.LogInformation("Upgrade Subscription for {monthsCount} months requested", e.Months);

            // The hash goes to the billing service with the month count.
            var hash = App.User.UserId.CalculateSHA256Hash();
            var purchaseResult = await BillingService.UpgradeSubscription(e.Months, hash);

            if (purchaseResult is SubscriptionSuccess purchaseSuccess)
            {
                Logger.LogInformation("Upgrade Subscription for {productName} succeded with result id {resultId}", purchaseSuccess.ProductName, purchaseSuccess.Id);
                // Runs before the acknowledgement. If this call throws, the purchase is not
                // acknowledged, no navigation happens and the error dialog appears.
                await ApiService.UpdateSubscriptionAsync(purchaseSuccess.ProductName, purchaseSuccess.Id, purchaseSuccess.ResultPurchaseToken, purchaseSuccess.TransactionDateUtc, purchaseSuccess.ExpirationDate, purchaseSuccess.DeveloperPayload, purchaseSuccess.Signature, purchaseSuccess.OriginalJson, purchaseSuccess.AppleStoreReceipt);
                Logger.LogInformation("Upgrade Subscription - backend purchase acknowledge message sent.");

                await BillingService.AcknowledgePurchaseAsync(purchaseSuccess.ResultPurchaseToken);
                Logger.LogInformation("Upgrade Subscription - billing service purchase acknowledge message sent.");

                // A null back link sends the user to the expired-number page instead.
                if (e.BackLink != null)
                {
                    App.NavigateTo(e.BackLink);
                }
                else
                {
                    App.NavigateTo<ExpiredNumberState>();
                }
            }
            else if (purchaseResult is SubscriptionFail subscriptionFail)
            {
                Logger.LogWarning("Upgrade Subscription failed with message {message}", subscriptionFail.ErrorMessage);
                // Thrown only to reach the catch below, which puts this message in the dialog.
                throw new Exception(subscriptionFail.ErrorMessage);
            }
            else
            {
                // No dialog and no navigation happen for this case.
                Logger.LogWarning("Upgrade Subscription - unknown result");
            }
        }
        catch (Exception e1)
        {
            // Only the exception message is logged, not the exception object.
            Logger.LogError("Upgrade Subscription failed: {message}", e1.Message);
            DialogService.ShowError("Upgrading failed: " + e1.Message);
        }
    }
}
