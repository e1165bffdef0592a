using Newtonsoft.Json;

namespace Fenrilin.Api.Contracts.ApiRoutes;

/// <summary>
/// Every message of the caller with a Timestamp (Unix milliseconds) after From, oldest first.
/// </summary>
public static class SyncMessages
{
    public const string Route = "api/messages/sync";

    public record SyncMessagesRequest(long From);

    public record SyncMessagesResponse(IReadOnlyList<Message> NewMessages);

    public static Task<SyncMessagesResponse> PullIncomingMessagesAsync(HttpClient client, SyncMessagesRequest request) =>
        Sender.SendAsync<SyncMessagesResponse>(client, HttpMethod.Post, Route, JsonConvert.SerializeObject(request));
}
