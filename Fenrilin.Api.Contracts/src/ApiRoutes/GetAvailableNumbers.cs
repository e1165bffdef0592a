namespace Fenrilin.Api.Contracts.ApiRoutes;

/// <summary>
/// The caller's past numbers that nobody holds now, so they can be taken back.
/// </summary>
public static class GetAvailableNumbers
{
    public const string Route = "api/numbers/available";

    public record GetAvailableNumbersResponse(string[] Numbers);

    public static Task<GetAvailableNumbersResponse> SendAsync(HttpClient client) =>
        Sender.SendAsync<GetAvailableNumbersResponse>(client, HttpMethod.Get, Route);
}
