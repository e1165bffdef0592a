namespace Fenrilin.Api.Contracts.ApiRoutes;

/// <summary>
/// Asks for a new free number; it is assigned once UserRecord.FreeNumberRequestDate has passed.
/// </summary>
public static class RequestFreeNumber
{
    public const string Route = "api/numbers/request-free";

    public static Task SendAsync(HttpClient client) =>
        Sender.SendAsync(client, HttpMethod.Post, Route);
}
