// Shared setup: the API stand-in started in-process on 127.0.0.1, a client container built the way
// the web start builds it, and tiny in-memory doubles of the browser-only services.
using Bunit;
using Bunit.Rendering;
using Fenrilin.Api;
using Fenrilin.Api.Contracts.Enums;
using Fenrilin.ApiStub;
using Fenrilin.Billing;
using Fenrilin.Commands;
using Fenrilin.Contacts;
using Fenrilin.Framework.Events;
using Fenrilin.Notifications;
using Fenrilin.Services;
using Fenrilin.Storage;
using Fenrilin.Stubs;
using Fenrilin.UI;
using Fenrilin.UI.Components;
using Fenrilin.UI.Pages;
using DialogService = Fenrilin.UI.Services.DialogService;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Fenrilin.Tests;

public class StubFixture : IAsyncLifetime
{
    private readonly string[] _settings;
    private WebApplication _server = null!;

    public StubFixture() => _settings = [];

    protected StubFixture(params string[] settings) => _settings = settings;

    public string Url { get; private set; } = "";
    public Store Store { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        _server = Program.Build(["--urls", "http://127.0.0.1:0", "--Stub:SupportWelcomeDelaySeconds=0",
            "--Logging:LogLevel:Default=Warning", .. _settings]);
        await _server.StartAsync();
        Url = _server.Urls.First();
        Store = _server.Services.GetRequiredService<Store>();
    }

    public async Task DisposeAsync()
    {
        await _server.StopAsync();
        await _server.DisposeAsync();
    }

    /// <summary>A container signed in as a new user of this stub.</summary>
    public async Task<Client> SignedIn(string? areaCode = null)
    {
        var client = new Client(this);
        await client.SignIn(NewEmail(), areaCode);
        return client;
    }

    public static string NewEmail() => $"{Guid.NewGuid():N}@example.com";
}

/// <summary>A stub whose numbers expire at the next request (free users).</summary>
public class ExpiringStubFixture() : StubFixture("--Stub:NumberLifetimeDays=0");

[CollectionDefinition("stub")]
public class StubCollection : ICollectionFixture<StubFixture>, ICollectionFixture<ExpiringStubFixture>;

public sealed class Client : IAsyncDisposable
{
    static Client() => BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(5);

    public Client(StubFixture stub, MemoryStorage? storage = null, string version = "1.0.0")
    {
        Stub = stub;
        Storage = storage ?? new MemoryStorage { ["preffered-tier-questionnaire-completed"] = "Premium" };
        Ctx = new BunitContext();
        Ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var services = Ctx.Services;
        services.AddSingleton<ILoggerFactory>(new LoggerFactory([new InMemoryLoggingProvider()], new LoggerFilterOptions { MinLevel = LogLevel.Information }));
        services.AddSingleton(typeof(ILogger<>), typeof(Logger<>));
        services.AddSingleton(new FenrilinSettings { ApiEndpoint = stub.Url, IsDevelopment = true });
        FenrilinInitializer.ConfigureDefaultServices<WebSystemNotificationService, BrowserDouble>(services, false, false, false, version, "1", false);
        services.AddSingleton<IAuthService, WebAuthService>();
        services.AddSingleton<INavigationService, WebNavigationService>();
        services.AddSingleton<IContactPickerService, MockContactPickerService>();
        services.AddSingleton<IBillingService, BillingStandIn>();
        services.AddSingleton<IFirebaseAnalyticsService, AnalyticsStandIn>();
        services.AddSingleton<ISecureStorageService>(Storage);
        services.AddSingleton<IPersistentStorage>(Storage);
        services.AddSingleton<IClipboardService>(sp => (BrowserDouble)sp.GetRequiredService<ISystemIntentService>());
        services.AddSingleton<IEmailService>(sp => (BrowserDouble)sp.GetRequiredService<ISystemIntentService>());
    }

    public StubFixture Stub { get; }
    public MemoryStorage Storage { get; }
    public BunitContext Ctx { get; }
    public T Get<T>() where T : notnull => Ctx.Services.GetRequiredService<T>();
    public FenrilinApp App => Get<FenrilinApp>();
    public Mediator Mediator => Get<Mediator>();
    public IApiService Api => Get<IApiService>();
    public DialogService Dialogs => Get<DialogService>();
    public BrowserDouble Browser => (BrowserDouble)Get<ISystemIntentService>();
    public BillingStandIn Billing => (BillingStandIn)Get<IBillingService>();
    public string UserId => App.User.UserId;
    public string Number => App.User.UserState.PhoneNumbers[0];

    /// <summary>What the billing stand-in answers once a test sets it to a completed purchase.</summary>
    public static SubscriptionSuccess Paid(string product = "fenrilin.premium.yearly") =>
        new(product, "order-1", "purchase-1", DateTime.UtcNow, DateTime.UtcNow.AddYears(1), null, "signature", "{}", "");

    public Task Start() => Get<FenrilinInitializer>().Start(DevicePlatform.Desktop, false, false);

    /// <summary>
    /// The sign-in link as the stand-in mails it, then the login query the login page sends; returns
    /// once the first page after login shows and the first pull (support welcome) has landed.
    /// </summary>
    public async Task SignIn(string email, string? areaCode = null)
    {
        await Start();
        var link = Stub.Store.SendSignInLink(email, "http://127.0.0.1/login?verifyLink=1");
        var request = Stub.Store.VerifySignInLink(link);
        request.PreferredAreaCode = areaCode!;
        Assert.True(await Mediator.SendQuery(new RequestLoginCommand(request)));
        await Wait.Until(() => App.NavigationState is ChatState || App.NavigationState is not (null or LoginState) && Dialogs.NewMessageBadge != null);
    }

    /// <summary>Renders the components side by side, as the root component shows a page with the Overlay.</summary>
    public IRenderedComponent<ContainerFragment> Render(params Type[] components) => Ctx.Render(builder =>
    {
        foreach (var component in components)
        {
            builder.OpenComponent(0, component);
            builder.CloseComponent();
        }
    });

    /// <summary>The login page with the Overlay, once its initialization (which sets the email field) is done.</summary>
    public IRenderedComponent<ContainerFragment> RenderLoginPage()
    {
        var cut = Render(typeof(LoginPage), typeof(Overlay));
        cut.WaitForState(() => cut.FindComponent<LoginPage>().RenderCount > 1);
        return cut;
    }

    public ValueTask DisposeAsync() => Ctx.DisposeAsync();
}

public static class Wait
{
    public static Task Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));

    public static async Task Until(Func<Task<bool>> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the condition");
            await Task.Delay(20);
        }
    }

    /// <summary>Clicks the innermost element with a click handler whose text holds the given text.</summary>
    public static Task TapAsync<T>(this IRenderedComponent<T> cut, string text) where T : IComponent =>
        Retry(() => cut.FindAll("*").Last(e => e.HasAttribute("blazor:onclick") && e.TextContent.Contains(text)).ClickAsync(new()));

    /// <summary>Retries a UI action until its element is rendered (and not replaced by a re-render meanwhile).</summary>
    public static async Task Retry(Func<Task> action)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await action();
                return;
            }
            catch (Exception e) when (attempt < 100 && e is UnknownEventHandlerIdException or ElementNotFoundException or InvalidOperationException)
            {
                await Task.Delay(20);
            }
        }
    }
}

/// <summary>Stands in for the browser's localStorage (settings and session tokens).</summary>
public class MemoryStorage : Dictionary<string, string>, ISecureStorageService, IPersistentStorage
{
    public Task<string?> GetAsync(string key) => Task.FromResult(TryGetValue(key, out var value) ? value : null);
    public Task SetAsync(string key, string value) => Task.FromResult(this[key] = value);
    public new Task Remove(string key) => Task.FromResult(base.Remove(key));
}

/// <summary>Stands in for the browser's clipboard, mailto link and share sheet; records what they got.</summary>
public class BrowserDouble : IClipboardService, IEmailService, ISystemIntentService
{
    public List<string> Calls { get; } = new();
    public Task CopyToClipboard(string text) => Record($"clipboard:{text}");
    public Task<string> ReadFromClipboard() => Task.FromResult("");
    public Task TryComposeEmail(string subject, params string[] recipients) => Record($"mailto:{string.Join(',', recipients)}");
    public Task SharePlainText(string subject, string text) => Record($"share:{text}");
    private Task Record(string call)
    {
        lock (Calls) Calls.Add(call);
        return Task.CompletedTask;
    }
}
