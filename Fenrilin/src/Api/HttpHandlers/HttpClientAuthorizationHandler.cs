using System.Net;
using System.Net.Http.Headers;
using Fenrilin.Api.Contracts.ApiRoutes;
using Fenrilin.Api.Contracts.Data;

namespace Fenrilin.Api.HttpHandlers;

/// <summary>
/// Sends the access token as a bearer token. On a 401 it refreshes the tokens once and repeats the
/// request; when the refresh fails too, the unauthorized callback runs and the 401 is returned.
/// </summary>
public class HttpClientAuthorizationHandler : DelegatingHandler
{
    private readonly Uri _baseAddress;
    private readonly Func<(string accessToken, string refreshToken)> _getTokens;
    private readonly Func<(string accessToken, string refreshToken), Task> _afterTokenRefreshed;
    private readonly Func<Task> _afterUnauthorized;

    /// <summary>
    /// The handler creates and owns its own HttpClientHandler, and the refresh client below reuses
    /// it as InnerHandler.
    /// </summary>
    public HttpClientAuthorizationHandler(Uri baseAddress, Func<(string accessToken, string refreshToken)> getTokens,
        Func<(string accessToken, string refreshToken), Task> afterTokenRefreshed, Func<Task> afterUnauthorized)
        : base(new HttpClientHandler())
    {
        _baseAddress = baseAddress;
        _getTokens = getTokens;
        _afterTokenRefreshed = afterTokenRefreshed;
        _afterUnauthorized = afterUnauthorized;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The tokens are read once per request, so the refresh uses the refresh token held when
        // this request started.
        var (accessToken, refreshToken) = _getTokens();
        // The body is kept so the request can be sent again after a refresh.
        var body = request.Content == null ? null : await request.Content.ReadAsByteArrayAsync(cancellationToken);
        Authorize(request, accessToken);
        var response = await base.SendAsync(request, cancellationToken);
        // Without a refresh token the 401 is passed back unchanged, and the unauthorized callback
        // does not run.
        if (response.StatusCode != HttpStatusCode.Unauthorized || string.IsNullOrWhiteSpace(refreshToken))
        {
            return response;
        }

        RefreshTokenResponse refreshed;
        try
        {
            // Building on InnerHandler makes the refresh call skip this handler, so it cannot
            // trigger another refresh. The false argument keeps the shared handler from being
            // disposed.
            using var client = new HttpClient(InnerHandler!, false) { BaseAddress = _baseAddress };
            refreshed = await RefreshToken.SendAsync(client, refreshToken);
        }
        catch (HttpRequestException)
        {
            await _afterUnauthorized();
            return response;
        }

        await _afterTokenRefreshed((refreshed.JwtToken, refreshed.RefreshToken));
        var retry = new HttpRequestMessage(request.Method, request.RequestUri);
        // HttpClient has already copied its default headers into the request, old X-API-Key
        // included, so that one is dropped and the new token is put in its place.
        foreach (var header in request.Headers.Where(h => h.Key != "X-API-Key"))
        {
            retry.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        retry.Headers.Add("X-API-Key", refreshed.JwtToken);
        if (body != null)
        {
            retry.Content = new ByteArrayContent(body);
            // Content headers such as Content-Type belong to the old content and are copied onto
            // the new one.
            foreach (var header in request.Content!.Headers)
            {
                retry.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        Authorize(retry, refreshed.JwtToken);
        response = await base.SendAsync(retry, cancellationToken);
        // A second 401 is final, and no further refresh is tried.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            await _afterUnauthorized();
        }

        return response;
    }

    private static void Authorize(HttpRequestMessage request, string? accessToken)
    {
        request.Headers.Authorization = string.IsNullOrWhiteSpace(accessToken) ? null : new AuthenticationHeaderValue("Bearer", accessToken);
    }
}
