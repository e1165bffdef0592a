using System.Net;
using Newtonsoft.Json;

namespace Fenrilin.Api.Contracts.ApiRoutes;

/// <summary>
/// Saves the record when its ETag matches the server's. A stale ETag is answered 409; that is
/// returned here as IsConflict with the server's current record, so the caller can apply its change
/// again and retry.
/// </summary>
public static class UpdateUserRecord
{
    public const string Route = "api/user-record";

    public record UpdateUserRecordResponse(bool IsConflict, UserRecord UserRecord);

    public static async Task<UpdateUserRecordResponse> SendAsync(HttpClient client, UserRecord userRecord)
    {
        try
        {
            return await Sender.SendAsync<UpdateUserRecordResponse>(client, HttpMethod.Put, Route, JsonConvert.SerializeObject(userRecord));
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.Conflict)
        {
            // Sender drops the body of a failed reply, so the server's copy is read again.
            var current = await GetUserRecord.GetAsync(client);
            return new UpdateUserRecordResponse(true, current.UserRecord);
        }
    }
}
