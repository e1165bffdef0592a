using Fenrilin.Services;
using Fenrilin.Storage;
using Microsoft.JSInterop;

namespace Fenrilin.Web.Services;

/// <summary>
/// The browser's localStorage, for settings and for the session tokens alike.
/// </summary>
public class BrowserStorage(IJSRuntime js) : IPersistentStorage, ISecureStorageService
{
    /// <summary>
    /// localStorage.getItem gives null for a key that is not there, and that null is returned here.
    /// </summary>
    public Task<string?> GetAsync(string key) => js.InvokeAsync<string?>("localStorage.getItem", key).AsTask();

    public Task SetAsync(string key, string value) => js.InvokeVoidAsync("localStorage.setItem", key, value).AsTask();

    public Task Remove(string key) => js.InvokeVoidAsync("localStorage.removeItem", key).AsTask();
}

public class BrowserClipboardService(IJSRuntime js) : IClipboardService
{
    public Task CopyToClipboard(string text) => js.InvokeVoidAsync("navigator.clipboard.writeText", text).AsTask();

    public Task<string> ReadFromClipboard() => js.InvokeAsync<string>("navigator.clipboard.readText").AsTask();
}

/// <summary>
/// Opens the user's mail program through a mailto link.
/// </summary>
public class MailtoEmailService(IJSRuntime js) : IEmailService
{
    /// <summary>
    /// Recipients are joined with commas as given. Only the subject is percent-encoded, so "Hi
    /// there" becomes "Hi%20there".
    /// </summary>
    public Task TryComposeEmail(string subject, params string[] recipients) =>
        js.InvokeVoidAsync("open", $"mailto:{string.Join(',', recipients)}?subject={Uri.EscapeDataString(subject)}").AsTask();
}

public class WebSystemIntentService(IJSRuntime js) : ISystemIntentService
{
    public Task SharePlainText(string subject, string text) =>
        js.InvokeVoidAsync("navigator.share", new { title = subject, text }).AsTask();
}
