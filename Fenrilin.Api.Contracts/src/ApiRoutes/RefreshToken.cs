using Fenrilin.Api.Contracts.Data;
using Newtonsoft.Json;

namespace Fenrilin.Api.Contracts.ApiRoutes;

/// <summary>
/// Trades a refresh token for a new token pair; the old pair stops working. An unknown or revoked
/// refresh token answers 401, which Sender throws as HttpRequestException.
/// </summary>
public static class RefreshToken
{
    public const string Route = "api/token/refresh";

    public record RefreshTokenRequest(string RefreshToken);

    public static Task<RefreshTokenResponse> SendAsync(HttpClient client, string refreshToken) =>
        Sender.SendAsync<RefreshTokenResponse>(client, HttpMethod.Post, Route, JsonConvert.SerializeObject(new RefreshTokenRequest(refreshToken)));
}
