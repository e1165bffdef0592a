using Fenrilin.Api;
using Fenrilin.Api.Contracts.Enums;
using Fenrilin.Api.Contracts.Subscriptions;
using Fenrilin.Commands;
using Fenrilin.EventSourcing;
using Fenrilin.Events;
using Fenrilin.Framework.Events;
using Fenrilin.Infrastructure;
using Fenrilin.Messaging;
using Fenrilin.Notifications;
using Fenrilin.Providers;
using Fenrilin.Services;
using Fenrilin.Stores;
using Fenrilin.UI;
using Fenrilin.UI.Services;
using Fenrilin.User;
using Fenrilin.User.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Fenrilin;

/// <summary>
/// Registers the app's services for a host, and starts the app: a saved session is restored,
/// otherwise the login page shows.
/// </summary>
public class FenrilinInitializer
{
    private readonly FenrilinApp _app;
    private readonly Mediator _mediator;
    private readonly ITokenStore _tokenStore;
    private readonly IApiService _api;
    private readonly ILogger<FenrilinInitializer> _logger;

    public FenrilinInitializer(FenrilinApp app, Mediator mediator, ITokenStore tokenStore, IApiService api, ILogger<FenrilinInitializer> logger)
    {
        _app = app;
        _mediator = mediator;
        _tokenStore = tokenStore;
        _api = api;
        _logger = logger;
    }

    /// <summary>
    /// The host adds its own platform services (storage, clipboard, e-mail, contacts, billing,
    /// analytics, sign-in, navigation) and the settings.
    /// </summary>
    public static void ConfigureDefaultServices<TSystemNotificationService, TSystemIntentService>(IServiceCollection services,
        bool isMobile, bool isAndroid, bool isIOS, string? currentVersion, string? currentBuild, bool isTablet)
        where TSystemNotificationService : class, ISystemNotificationService
        where TSystemIntentService : class, ISystemIntentService
    {
        // These statics are process-wide and are read without an instance; Utils.PreventOnMobile
        // checks IsMobile, for example. A later call overwrites them.
        FenrilinApp.IsMobile = isMobile;
        FenrilinApp.IsAndroid = isAndroid;
        FenrilinApp.IsIOS = isIOS;
        FenrilinApp.CurrentVersion = currentVersion;
        FenrilinApp.CurrentBuild = currentBuild;

        services.AddMemoryCache();
        services.AddSingleton<FenrilinApp>();
        services.AddSingleton<FenrilinInitializer>();
        services.AddSingleton<IApiService, ApiService>();
        services.AddSingleton<ITokenStore, TokenStore>();
        services.AddSingleton<DialogMessageParser>();
        services.AddSingleton<DialogService>();
        services.AddSingleton<MessageRepository>();
        services.AddSingleton<UserStateRepository>();
        services.AddSingleton<IAggregateEventStore, ApiAggregateEventStore>();
        services.AddSingleton<ISubscriptionSettingsProvider, ClientSubscriptionSettingsProvider>();
        services.AddSingleton<Subscriptions>();
        services.AddSingleton<IExternalLoginService, MockExternalLoginService>();
        services.AddSingleton<ISystemNotificationService, TSystemNotificationService>();
        services.AddSingleton<ISystemIntentService, TSystemIntentService>();
        Mediator.Register(services, typeof(FenrilinInitializer).Assembly);
    }

    /// <summary>
    /// On the first launch after an install, tokens left by an earlier install are dropped rather
    /// than restored. Without a session the login page shows.
    /// </summary>
    public async Task Start(DevicePlatform platform, bool isVirtual, bool isFirstLaunch)
    {
        FenrilinApp.IsVirtual = isVirtual;
        _app.UpdateState(s => s with { DevicePlatform = platform });
        // Registered before the restore below, so a restored session's tokens are stored again
        // through the same path as a fresh login.
        _mediator.On<LoginSuccessEvent>(e => _tokenStore.StoreTokens(e.JwtToken, e.RefreshToken));

        if (isFirstLaunch)
        {
            // Cleared before GetTokens, so a fresh install always reads no tokens and shows the
            // login page.
            await _tokenStore.ClearTokens();
        }

        var (accessToken, refreshToken) = await _tokenStore.GetTokens();
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            // The tokens are set on the API before the refresh, so the record query runs with
            // them.
            _api.SetApiTokens(accessToken, refreshToken);
            var userRecord = await _mediator.SendQuery(new RefreshUserRecordCommandQuery());
            // Both must hold: the refreshed record has data, and the API still holds a token
            // afterwards. Otherwise nothing is sent and the app stays on the login page.
            if (userRecord.HasData && _api.HasApiToken())
            {
                _logger.LogInformation("Session restored");
                // IsNewUser is false here, so no welcome dialog is shown and no number-assigned
                // event is sent for a restored session.
                await _mediator.SendAndWait(new LoginSuccessEvent(accessToken, refreshToken!, _app.User, false));
            }
        }
    }
}
