using Newtonsoft.Json;

namespace Fenrilin.Api.Contracts.ApiRoutes;

/// <summary>
/// A specific number when given, otherwise a new number in the area code (empty or null means any).
/// </summary>
public static class AssignNumber
{
    public const string Route = "api/numbers/assign";

    public record AssignNumberRequest(string? SpecificNumber, string? AreaCode);

    public record AssignNumberResponse(string Number);

    public static Task<AssignNumberResponse> SendAsync(HttpClient client, string? specificNumber, string? areaCode) =>
        Sender.SendAsync<AssignNumberResponse>(client, HttpMethod.Post, Route, JsonConvert.SerializeObject(new AssignNumberRequest(specificNumber, areaCode)));
}
