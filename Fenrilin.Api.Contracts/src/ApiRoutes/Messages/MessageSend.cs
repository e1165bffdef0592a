using Newtonsoft.Json;

namespace Fenrilin.Api.Contracts.ApiRoutes.Messages;

/// <summary>
/// Sends a message the client created (its Id and Timestamp are kept); the server delivers it and
/// stores the sender's copy with the resulting status.
/// </summary>
public static class MessageSend
{
    public const string Route = "api/messages/send";

    public record MessageSendRequest(Message Message);

    public static Task SendAsync(HttpClient client, MessageSendRequest request) =>
        Sender.SendAsync(client, HttpMethod.Post, Route, JsonConvert.SerializeObject(request));
}
