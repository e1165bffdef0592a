using Fenrilin.Api.Contracts.Data;
using Newtonsoft.Json;

namespace Fenrilin.Api.Contracts.ApiRoutes;

/// <summary>
/// Signs in with the token from the email-link sign-in (or the review-account bypass). A refused
/// sign-in still answers 200, with LoginResponse.Error set.
/// </summary>
public static class Login
{
    public const string Route = "api/login";

    public static Task<LoginResponse> SendAsync(HttpClient client, LoginRequest loginRequest) =>
        Sender.SendAsync<LoginResponse>(client, HttpMethod.Post, Route, JsonConvert.SerializeObject(loginRequest));
}
