/*
 * Builds the MAUI Blazor host application. It hooks Android back-press and activity creation,
 * registers fonts, configuration, logging and services, builds the app into the static App field,
 * and then starts the resolved FenrilinInitializer with the detected platform. The generic type
 * parameters let each caller supply its own notification, intent, auth, navigation and analytics
 * implementations. The back-press hook reads App, so it relies on CreateMauiApp having assigned
 * App first.
 */
using Fenrilin.Billing;
using Fenrilin.Contacts;
using Fenrilin.Maui.Billing;
using Fenrilin.Maui.Services;
using Fenrilin.Notifications;
using Fenrilin.Services;
using Fenrilin.Storage;
using Fenrilin.UI;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.Maui.Platform;
using Newtonsoft.Json;
using Plugin.FirebasePushNotification;

namespace Fenrilin.Maui;

public static class MauiProgram
{
   public static Microsoft.Maui.Hosting.MauiApp App;

   public static Microsoft.Maui.Hosting.MauiApp CreateMauiApp   <TSystemNotificationService, 
      TSystemIntentService, 
      TAuthService,
      TNavigationService,
      TFirebaseAnalyticsService>()

      where TSystemNotificationService : class, ISystemNotificationService
      where TSystemIntentService : class, ISystemIntentService
      where TAuthService : class, IAuthService
      where TNavigationService : class, INavigationService
      where TFirebaseAnalyticsService : class, IFirebaseAnalyticsService
   {
      var builder = Microsoft.Maui.Hosting.MauiApp.CreateBuilder();
      builder
         .UseMauiApp<MauiApp>()
         .ConfigureLifecycleEvents(lifecycle =>
         {
            lifecycle.AddAndroid(android =>
            {
               android.OnBackPressed(activity =>
               {
                  // Resolved at the back press itself, by which time App has been built and set.
                  var app = App.Services.GetService<FenrilinApp>();

                  app.NavigateBack();

                  // Returning true reports the back press as handled, so Android's default back
                  // handling for the activity does not run.
                  return true;

               });

               android.OnCreate((activity, bundle) =>
               {
                  // Firebase is initialized with the activity in each OnCreate callback.
                  Firebase.FirebaseApp.InitializeApp(activity);
               });
            });
         })
         .ConfigureFonts(fonts =>
         {
            fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
         });

      builder.Services.AddMauiBlazorWebView();

      #region Setup App

      // Configuration is loaded synchronously during startup so that this one instance can be
      // registered as a singleton.
      FenrilinSettings conf = LoadConfig();
      builder.Services.AddSingleton(conf);

      builder.Services.AddMemoryCache();
      builder.Services.AddLogging(b =>
      {
         // Categories starting with "Microsoft" or "System" log from Information upward, while all
         // other categories log from Debug upward, including to the in-memory provider.
         b.SetMinimumLevel(LogLevel.Debug)
           .AddFilter("Microsoft", LogLevel.Information)
           .AddFilter("System", LogLevel.Information)
           .AddProvider(
               new InMemoryLoggingProvider()
           );
      });
      var (android, ios) = GetCurrentPlatforms();
      var isTablet = DeviceInfo.Idiom == DeviceIdiom.Tablet;
      // Passes the platform flags, app version and build strings, and tablet idiom into the shared
      // default registrations.
      FenrilinInitializer.ConfigureDefaultServices<TSystemNotificationService, TSystemIntentService>(builder.Services, true, android, ios, AppInfo.Current.VersionString, AppInfo.Current.BuildString, isTablet);
      builder.Services.AddSingleton<IContactPickerService, ContactPicker>();
      builder.Services.AddSingleton<IBillingService, BillingService>();
      builder.Services.AddSingleton<IPersistentStorage, PersistentStorage>();
      builder.Services.AddSingleton<INavigationService, TNavigationService>();
      builder.Services.AddSingleton<ISecureStorageService, SecureStorageService>();
      builder.Services.AddSingleton<IEmailService, EmailService>();
      // These three are scoped, so each service scope gets its own instance, unlike the singletons
      // above.
      builder.Services.AddScoped<IFirebaseAnalyticsService, TFirebaseAnalyticsService>();
      builder.Services.AddScoped<IClipboardService, ClipboardService>();
      builder.Services.AddScoped<IAuthService, TAuthService>();

      // App must be set here, before any back press can occur, because the Android hook resolves
      // FenrilinApp through it.
      App = builder.Build();

      var initializer = App.Services.GetService<FenrilinInitializer>();

      Fenrilin.Api.Contracts.Enums.DevicePlatform platform;
      // Matches the platform's string name, so any other platform, such as "WinUI", maps to
      // Desktop.
      switch (DeviceInfo.Current.Platform.ToString())
      {
         case "Android":
            platform = Fenrilin.Api.Contracts.Enums.DevicePlatform.Android;
            break;
         case "iOS":
            platform = Fenrilin.Api.Contracts.Enums.DevicePlatform.iOS;
            break;
         default:
            platform = Fenrilin.Api.Contracts.Enums.DevicePlatform.Desktop;
            break;
      }

      initializer.Start(platform, false, VersionTracking.IsFirstLaunchEver);

      #endregion

      return App;
   }


   private static (bool android, bool iOS) GetCurrentPlatforms()
   {
      var isAndroid = false;
      var isiOS = false;

      isAndroid = true;

      return (isAndroid, isiOS);
   }

   /// <summary>
   /// Reads env-config.json from the app package, deserializes it, and then overwrites the database
   /// and web root paths, for example giving LocalApplicationData/db.sqlite and
   /// LocalApplicationData/wwwroot.
   /// </summary>
   private static FenrilinSettings LoadConfig()
   {
      using var entry = FileSystem.OpenAppPackageFileAsync("env-config.json").Result;
      using var reader = new StreamReader(entry);

      var settings = JsonConvert.DeserializeObject<FenrilinSettings>(reader.ReadToEnd());

      settings.LocalDatabasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "db.sqlite");
      settings.WebRootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "wwwroot");
      settings.DefaultProfile = "";

      return settings;
   }
}
