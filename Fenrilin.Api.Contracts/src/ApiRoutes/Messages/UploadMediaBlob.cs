using Newtonsoft.Json;

namespace Fenrilin.Api.Contracts.ApiRoutes.Messages;

/// <summary>
/// Uploads a file from disk as the multipart field "File"; the reply gives the URL it is served at.
/// </summary>
public static class UploadMediaBlob
{
    public const string Route = "api/messages/media";

    public record UploadMediaBlobResponse(string MediaUrl);

    public static Task<UploadMediaBlobResponse> SendAsync(HttpClient client, string temporaryFilename, string contentType, string originalName) =>
        Sender.SendFileAsync<UploadMediaBlobResponse>(client, Route, temporaryFilename, originalName, contentType);
}
