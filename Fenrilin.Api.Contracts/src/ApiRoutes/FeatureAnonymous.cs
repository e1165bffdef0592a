using Newtonsoft.Json;

namespace Fenrilin.Api.Contracts.ApiRoutes;

/// <summary>
/// A feature request from someone not signed in (e.g. the tier questionnaire before login).
/// </summary>
public static class FeatureAnonymous
{
    public const string Route = "api/features/anonymous";

    public record FeatureRequest(string FeatureName);

    public static Task SendAsync(HttpClient client, FeatureRequest request) =>
        Sender.SendAsync(client, HttpMethod.Post, Route, JsonConvert.SerializeObject(request));
}
