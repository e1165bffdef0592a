using Newtonsoft.Json;

namespace Fenrilin.Api.Contracts.ApiRoutes;

/// <summary>
/// A feature request recorded on the signed-in user's record.
/// </summary>
public static class Feature
{
    public const string Route = "api/features";

    public record FeatureRequest(string FeatureName);

    public static Task SendAsync(HttpClient client, FeatureRequest request) =>
        Sender.SendAsync(client, HttpMethod.Post, Route, JsonConvert.SerializeObject(request));
}
