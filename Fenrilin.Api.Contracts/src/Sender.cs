/*
 * Sends HTTP requests through a caller's HttpClient, throws on a non-success status, and returns
 * the response body as a string. The generic overloads pass that body to Json.NET and return the
 * deserialized object. JSON requests use the string SendAsync, and file uploads use the string
 * SendFileAsync as multipart form data.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Fenrilin.Api.Contracts;

internal static class Sender
{
    public static async Task<T> SendAsync<T>(HttpClient client, HttpMethod requestType, string requestUri, string? jsonRequest = null)
    {
        T? response = JsonConvert.DeserializeObject<T>(await SendAsync(client, requestType, requestUri, jsonRequest));
        // A body of JSON null deserializes to null, so callers get an exception instead of a null
        // result. For a value type T this check never fires.
        if (response == null)
        {
            throw new InvalidOperationException("Couldn't deserialize response");
        }

        return response;
    }
    
    public static async Task<T> SendFileAsync<T>(HttpClient client, string requestUri, string filePath, string fileName, string contentType)
    {
        T? response = JsonConvert.DeserializeObject<T>(await SendFileAsync(client, requestUri, filePath, fileName, contentType));
        if (response == null)
        {
            throw new InvalidOperationException("Couldn't deserialize response");
        }

        return response;
    }
    
    public static async Task<string> SendAsync(HttpClient client, HttpMethod requestType, string requestUri, string? jsonRequest = null)
    {
        var request = new HttpRequestMessage(requestType, requestUri);
        // With no jsonRequest, the request carries no content, which suits bodiless calls such as
        // GET.
        if (jsonRequest != null)
        {
            request.Content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");
        }

        HttpResponseMessage response = await client.SendAsync(request);
        
        // A non-2xx status throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadAsStringAsync();
    }
    
    /// <summary>
    /// filePath is the path opened on disk, while fileName is the name reported in the "File" form
    /// part. The stream stays open until the upload has finished.
    /// </summary>
    public static async Task<string> SendFileAsync(HttpClient client, string requestUri, string filePath, string fileName, string contentType)
    {
        using MultipartFormDataContent content = new();
        // FileMode.Open throws if the file is missing. Both usings dispose only after the response
        // body has been read.
        await using FileStream stream = new(filePath, FileMode.Open);
        var fileContent = new StreamContent(stream);
        // An invalid media type makes Parse throw before anything is sent.
        fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        // The form field name is always "File", and fileName goes into the part's
        // Content-Disposition header.
        content.Add(fileContent, "File", fileName);
        HttpResponseMessage response = await client.PostAsync(requestUri, content);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }
}
