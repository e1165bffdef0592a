using Newtonsoft.Json;

namespace Fenrilin.Api.Contracts.ApiRoutes.Messages;

/// <summary>
/// Delivers again a message that was not delivered (or never reached the server).
/// </summary>
public static class MessageResend
{
    public const string Route = "api/messages/resend";

    public record MessageResendRequest(Message Message);

    public static Task SendAsync(HttpClient client, MessageResendRequest request) =>
        Sender.SendAsync(client, HttpMethod.Post, Route, JsonConvert.SerializeObject(request));
}
