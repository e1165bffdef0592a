using Newtonsoft.Json;

namespace Fenrilin.Api.Contracts.ApiRoutes;

public static class UploadClientLogs
{
    public const string Route = "api/client-logs";

    /// <summary>
    /// The list is sent as a bare JSON array, not wrapped in a record.
    /// </summary>
    public static Task SendAsync(HttpClient client, IReadOnlyList<ClientLogEntry> logs) =>
        Sender.SendAsync(client, HttpMethod.Post, Route, JsonConvert.SerializeObject(logs));
}
