using Newtonsoft.Json;

namespace Fenrilin.Api.Contracts.ApiRoutes;

public static class ContactSharingToGetFreeNumber
{
    public const string Route = "api/numbers/contact-sharing";

    public record ContactSharingRequest(string[] Emails, string Number);

    /// <summary>
    /// No reply body is read. An error status from the server throws instead.
    /// </summary>
    public static Task SendAsync(HttpClient client, string[] emails, string number) =>
        Sender.SendAsync(client, HttpMethod.Post, Route, JsonConvert.SerializeObject(new ContactSharingRequest(emails, number)));
}
