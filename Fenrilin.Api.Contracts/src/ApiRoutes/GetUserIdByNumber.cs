using Newtonsoft.Json;

namespace Fenrilin.Api.Contracts.ApiRoutes;

/// <summary>
/// A number that no user of the server holds answers 404, which Sender throws.
/// </summary>
public static class GetUserIdByNumber
{
    public const string Route = "api/users/by-number";

    public record Request(string Number);

    public record Response(string UserId);

    public static Task<Response> SendAsync(HttpClient client, Request request) =>
        Sender.SendAsync<Response>(client, HttpMethod.Post, Route, JsonConvert.SerializeObject(request));
}
