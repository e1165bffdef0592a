using Newtonsoft.Json;

namespace Fenrilin.Api.Contracts.ApiRoutes;

public static class Subscription
{
    public const string Route = "api/subscription";

    /// <summary>
    /// The two DateTime values are written in Newtonsoft's default ISO 8601 form, which keeps their
    /// Kind.
    /// </summary>
    public record UpdateSubscriptionRequest(string ProductName, string SuccessId, string PurchaseToken, DateTime SubscriptionDate,
        DateTime ExpirationDate, string DeveloperPayload, string Signature, string OriginalJson, string AppleStoreReceipt);

    public static Task SendAsync(HttpClient client, UpdateSubscriptionRequest request) =>
        Sender.SendAsync(client, HttpMethod.Post, Route, JsonConvert.SerializeObject(request));
}
