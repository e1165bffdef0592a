namespace Fenrilin.Api.Contracts.ApiRoutes;

public static class GetSubscriptionSettings
{
    public const string Route = "api/subscription/settings";

    /// <summary>
    /// The reply deserializes straight into SubscriptionSettings, with no wrapper record.
    /// </summary>
    public static Task<SubscriptionSettings> SendAsync(HttpClient client) =>
        Sender.SendAsync<SubscriptionSettings>(client, HttpMethod.Get, Route);
}
