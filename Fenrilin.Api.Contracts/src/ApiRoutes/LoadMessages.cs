namespace Fenrilin.Api.Contracts.ApiRoutes;

/// <summary>
/// History of one conversation: the takeLast messages before the skipLast newest ones, in
/// chronological order.
/// </summary>
public static class LoadMessages
{
    public const string Route = "api/messages/history";

    public record LoadMessagesResponse(IReadOnlyList<Message> Messages);

    public static Task<LoadMessagesResponse> GetAsync(HttpClient client, string conversationReference, int skipLast, int takeLast) =>
        Sender.SendAsync<LoadMessagesResponse>(client, HttpMethod.Get,
            $"{Route}?conversation={Uri.EscapeDataString(conversationReference)}&skipLast={skipLast}&takeLast={takeLast}");
}
