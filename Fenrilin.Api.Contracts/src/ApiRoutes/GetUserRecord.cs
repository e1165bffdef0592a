namespace Fenrilin.Api.Contracts.ApiRoutes;

public static class GetUserRecord
{
    public const string Route = "api/user-record";

    public record GetUserRecordResponse(UserRecord UserRecord);

    /// <summary>
    /// UpdateUserRecord also calls this after a 409 to fetch the current record.
    /// </summary>
    public static Task<GetUserRecordResponse> GetAsync(HttpClient client) =>
        Sender.SendAsync<GetUserRecordResponse>(client, HttpMethod.Get, Route);
}
