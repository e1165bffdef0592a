using Fenrilin.Api.Contracts.Enums;
using Newtonsoft.Json;

namespace Fenrilin.Api.Contracts.ApiRoutes;

/// <summary>
/// Registers an app instance and its platform before sign-in; the reply carries nothing the client
/// reads, success is the status code.
/// </summary>
public static class InitializeApp
{
    public const string Route = "api/initialize-app";

    public record InitializeAppRequest(string AppInstanceId, DevicePlatform DevicePlatform);

    public record InitializeAppResponse;

    public static Task<InitializeAppResponse> SendAsync(HttpClient client, InitializeAppRequest request) =>
        Sender.SendAsync<InitializeAppResponse>(client, HttpMethod.Post, Route, JsonConvert.SerializeObject(request));
}
