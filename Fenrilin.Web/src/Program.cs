using Fenrilin;
using Fenrilin.Api.Contracts.Enums;
using Fenrilin.Billing;
using Fenrilin.Contacts;
using Fenrilin.Framework.Events;
using Fenrilin.Messaging;
using Fenrilin.Notifications;
using Fenrilin.Services;
using Fenrilin.Storage;
using Fenrilin.Stubs;
using Fenrilin.UI;
using Fenrilin.Web.Services;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Extensions.DependencyInjection;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<Main>("#app");

var settings = new FenrilinSettings();
// The host configuration is bound onto the settings before registration, so every consumer sees
// the bound values.
builder.Configuration.Bind(settings);
builder.Services.AddSingleton(settings);
builder.Logging.AddProvider(new InMemoryLoggingProvider());

FenrilinInitializer.ConfigureDefaultServices<WebSystemNotificationService, WebSystemIntentService>(builder.Services,
    false, false, false, typeof(Program).Assembly.GetName().Version?.ToString(3), "1", false);
builder.Services.AddSingleton<IAuthService, WebAuthService>();
builder.Services.AddSingleton<INavigationService, WebNavigationService>();
builder.Services.AddSingleton<IContactPickerService, MockContactPickerService>();
builder.Services.AddSingleton<IClipboardService, BrowserClipboardService>();
builder.Services.AddSingleton<IEmailService, MailtoEmailService>();
builder.Services.AddSingleton<BrowserStorage>();
// Both storage interfaces resolve to the one BrowserStorage singleton, so settings and tokens
// share localStorage.
builder.Services.AddSingleton<IPersistentStorage>(sp => sp.GetRequiredService<BrowserStorage>());
builder.Services.AddSingleton<ISecureStorageService>(sp => sp.GetRequiredService<BrowserStorage>());
builder.Services.AddSingleton<IBillingService, BillingStandIn>();
builder.Services.AddSingleton<IFirebaseAnalyticsService, AnalyticsStandIn>();

var host = builder.Build();
await host.Services.GetRequiredService<FenrilinInitializer>().Start(DevicePlatform.Desktop, false, false);
// Not awaited, so the loop runs alongside RunAsync for the app's lifetime. It begins only after
// Start has finished.
_ = PullIncomingMessages(host.Services.GetRequiredService<Mediator>());
await host.RunAsync();

// A browser gets no push notifications, so new messages are pulled every few seconds instead.
static async Task PullIncomingMessages(Mediator mediator)
{
    using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
    // WaitForNextTickAsync returns false only once the timer is disposed. The first pull comes 5
    // seconds after start.
    while (await timer.WaitForNextTickAsync())
    {
        mediator.Send(new PullIncomingMessagesCommand(true));
    }
}
