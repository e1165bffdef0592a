using Newtonsoft.Json;

namespace Fenrilin.Api.Contracts.ApiRoutes;

public static class CheckEmail
{
    public const string Route = "api/check-email";

    public record CheckEmailRequest(string Email, string AppInstanceId, string AppVersion);

    public record CheckEmailResponse(bool IsEmailAllowed, bool IsProperVersion, bool IsReviewAccount);

    /// <summary>
    /// All three flags come from one reply. An error status throws from Sender rather than giving
    /// false flags.
    /// </summary>
    public static Task<CheckEmailResponse> SendAsync(HttpClient client, string email, string appInstanceId, string appVersion) =>
        Sender.SendAsync<CheckEmailResponse>(client, HttpMethod.Post, Route, JsonConvert.SerializeObject(new CheckEmailRequest(email, appInstanceId, appVersion)));
}
