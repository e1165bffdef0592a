using Newtonsoft.Json;

namespace Fenrilin.Api.Contracts.ApiRoutes;

public static class UserProfileExists
{
    public const string Route = "api/users/exists";

    public record UserProfileExistsRequest(string Email);

    public record UserProfileExistsResponse(bool Result);

    /// <summary>
    /// Result says whether a profile exists for the email. An error status throws instead of giving
    /// false.
    /// </summary>
    public static Task<UserProfileExistsResponse> SendAsync(HttpClient client, UserProfileExistsRequest request) =>
        Sender.SendAsync<UserProfileExistsResponse>(client, HttpMethod.Post, Route, JsonConvert.SerializeObject(request));
}
