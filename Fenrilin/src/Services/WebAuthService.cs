/*
 * Handles email-link sign-in by calling JavaScript functions through the JS runtime, and checks
 * emails through the API service. Verification is a round trip: VerifyEmailLink stores the
 * caller's callback and passes script a .NET reference to this object. Script later calls
 * VerifySuccess with JSON user data, which is deserialized into a LoginRequest and handed to the
 * stored callback.
 */
using Fenrilin.Api;
using Fenrilin.Api.Contracts;
using static Fenrilin.Api.Contracts.ApiRoutes.CheckEmail;
using Fenrilin.Api.Contracts.Data;
using Fenrilin.Api.Contracts.Enums;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Microsoft.Extensions.DependencyInjection;

namespace Fenrilin.Services;

public class WebAuthService : IAuthService
{
    private readonly IJSRuntime _js;
    private readonly ILogger<WebAuthService> _logger;
    private readonly IApiService _apiService;

    public WebAuthService(IJSRuntime js, ILogger<WebAuthService> logger, IApiService apiService)
    {
        _js = js;
        _logger = logger;
        _apiService = apiService;
    }

    public async Task SignInWithEmailAndLink(string userEmail, string returnUrl)
        => await _js.InvokeVoidAsync("firebase.signinWithEmailLink", userEmail, returnUrl);

    [JSInvokable]
    public async Task VerifySuccess(string userInfo)
    {
        var user = JsonConvert.DeserializeObject<LoginRequest>(userInfo);
        
        if(_successCallback != null)
        {
            await _successCallback(user);
        }
    }

    /// <summary>
    /// Only the latest callback is kept, so a second VerifyEmailLink call replaces it. If it is
    /// null, VerifySuccess still deserializes the data but notifies no one.
    /// </summary>
    private Func<LoginRequest, Task>? _successCallback = null;

    public async Task VerifyEmailLink(string userEmail, string emailLink, Func<LoginRequest, Task>? successCallback)
    {
        _successCallback = successCallback;
        await _js.InvokeVoidAsync("firebase.verifyEmailLink", DotNetObjectReference.Create(this), emailLink);
    }
    
    public async Task<CheckEmailResponse> CheckEmail(string userEmail, string appInstanceId, string appVersion)
        => await _apiService.CheckEmail(userEmail, appInstanceId, appVersion);
}
