using Fenrilin.Api.Contracts.Data;
using Fenrilin.Events.Analytics;
using static Fenrilin.Api.Contracts.ApiRoutes.CheckEmail;

namespace Fenrilin.Services;

public interface IAuthService
{
    Task SignInWithEmailAndLink(string userEmail, string returnUrl);
    /// <summary>
    /// successCallback is nullable, so implementations must allow verification without any
    /// callback.
    /// </summary>
    Task VerifyEmailLink(string userEmail, string emailLink, Func<LoginRequest, Task>? successCallback);
    Task<CheckEmailResponse> CheckEmail(string userEmail, string appInstanceId, string appVersion);
}

public interface IFirebaseAnalyticsService
{
    Task LogEvent(IEventPayload eventPayload);
    Task<string?> GetAppInstanceIdAsync();
    Task SetUserIdAsync(string userId);
}

public interface ISecureStorageService
{
    Task<string?> GetAsync(string key);
    Task SetAsync(string key, string value);
    Task Remove(string key);
}

public interface IClipboardService
{
    Task CopyToClipboard(string text);
    Task<string> ReadFromClipboard();
}

public interface IEmailService
{
    /// <summary>
    /// recipients is params, so callers may pass addresses inline or as an array, and may pass
    /// none.
    /// </summary>
    Task TryComposeEmail(string subject, params string[] recipients);
}

public interface ISystemIntentService
{
    Task SharePlainText(string subject, string text);
}
