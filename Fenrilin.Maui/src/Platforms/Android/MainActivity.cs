/*
 * Android launcher activity that pulls shared services from the MAUI container, creates two
 * notification channels, and turns incoming intents into mediator messages. Intents reach
 * ProcessIntent from OnCreate and from OnNewIntent. ProcessIntent handles a link URL, a
 * JSON-serialized command extra, and a conversation reference from a new-messages notification. A
 * login-success subscription asks Firebase Messaging for the push token, and OnSuccess forwards
 * that token as a command. The lifecycle overrides keep FenrilinApp.IsInForeground in step: it is
 * set true on create, start and post-resume, and false on stop.
 */
using Android.App;
using Android.Gms.Extensions;
using Android.Gms.Tasks;
using Android.OS;
using Android.Runtime;
using AndroidX.Core.App;
using Firebase.Messaging;
using Fenrilin.Api.Contracts.PushNotifications;
using Fenrilin.Commands;
using Fenrilin.Events;
using Fenrilin.Framework.Events;
using Fenrilin.Messaging;
using Fenrilin.Services;
using Fenrilin.UI;
using Fenrilin.UI.Services;
using Fenrilin.User;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Activity = Android.App.Activity;
using NotificationImportance = Android.App.NotificationImportance;
using Result = Android.App.Result;
using Task = System.Threading.Tasks.Task;

namespace Fenrilin.Maui.Platforms.Android;

/// <summary>
/// SingleTop means an intent aimed at this activity while it is on top goes to OnNewIntent rather
/// than creating a second instance. The listed configuration changes are handled in place, so
/// rotation or a theme switch does not rerun OnCreate.
/// </summary>
[Activity(Theme = "@style/My.SplashTheme", 
    MainLauncher = true, 
    ConfigurationChanges =
        global::Android.Content.PM.ConfigChanges.ScreenSize | global::Android.Content.PM.ConfigChanges.Orientation |
        global::Android.Content.PM.ConfigChanges.UiMode | global::Android.Content.PM.ConfigChanges.ScreenLayout |
        global::Android.Content.PM.ConfigChanges.SmallestScreenSize | global::Android.Content.PM.ConfigChanges.Density,
    Exported = true,
    LaunchMode = global::Android.Content.PM.LaunchMode.SingleTop
)]
[IntentFilter(
    [global::Android.Content.Intent.ActionView],
    Categories = [global::Android.Content.Intent.CategoryDefault, global::Android.Content.Intent.CategoryBrowsable],
    DataScheme = "https",
    DataHosts = ["dev-links.example", "app-links.example", "dev-auth.example", "app-auth.example"]
)]
public class MainActivity : MauiAppCompatActivity, IOnSuccessListener
{
    /// <summary>
    /// These fields are filled in OnCreate, and every other member dereferences them with !, so
    /// they depend on OnCreate having run first.
    /// </summary>
    private Mediator? _mediator;
    private FenrilinApp? _fenrilinApp;
    private UserStateRepository? _userStateRepository;
    private ILogger<MainActivity>? _logger;
    private DialogService? _dialogService;
    private MessageRepository? _messageRepository;
    private INavigationService? _navigationService;
    private FenrilinSettings? _settings;
    private IDisposable? _loginSuccessSubscription;
    
    /// <summary>
    /// OnActivityResult only acts on results carrying this request code.
    /// </summary>
    private const int PICK_ACCOUNT_REQUEST = 16;
    
    protected override void OnCreate(Bundle? savedInstanceState)
    {
        // The ??= keeps services that are already resolved if OnCreate runs again on this
        // instance. GetService returns null for an unregistered type and the ! only silences the
        // compiler, so a missing registration shows up as a NullReferenceException where the field
        // is first used.
        _mediator ??= MauiProgram.App.Services.GetService<Mediator>()!;
        _fenrilinApp ??= MauiProgram.App.Services.GetService<FenrilinApp>()!;
        _userStateRepository ??= MauiProgram.App.Services.GetService<UserStateRepository>()!;
        _logger ??= MauiProgram.App.Services.GetService<ILogger<MainActivity>>()!;
        _dialogService ??= MauiProgram.App.Services.GetService<DialogService>()!;
        _messageRepository ??= MauiProgram.App.Services.GetService<MessageRepository>()!;
        _navigationService ??= MauiProgram.App.Services.GetService<INavigationService>()!;
        _settings ??= MauiProgram.App.Services.GetService<FenrilinSettings>()!;
        
        _logger.LogInformation("MainActivity");

        // Each LoginSuccessEvent asks Firebase for the current FCM token, and Firebase calls
        // OnSuccess on this activity with the result. The returned handle is disposed in
        // OnDestroy.
        _loginSuccessSubscription = _mediator.On<LoginSuccessEvent>(_ => FirebaseMessaging.Instance.GetToken().AddOnSuccessListener(this));

        base.OnCreate(savedInstanceState);

        Platform.Init(this, savedInstanceState);

        CreateNotificationChannel();
        // This is the launching intent; later intents reach ProcessIntent through OnNewIntent.
        ProcessIntent(Intent);

        // Paired with the -= in OnDestroy so a recreated activity does not leave an extra handler
        // attached.
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        VersionTracking.Track();

        _fenrilinApp.IsInForeground = true;
    }

    protected override void OnDestroy()
    {
        _loginSuccessSubscription?.Dispose();
        AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;

        base.OnDestroy();
    }

    /// <summary>
    /// Registers the NewMessagesNotification and UserNotification channel IDs; ProcessIntent later
    /// compares the Channel extra with the first ID. Creating an existing ID again only updates its
    /// name and description, so repeating this on every OnCreate still leaves one channel per ID.
    /// </summary>
    private void CreateNotificationChannel()
    {
        // Notification channels are new in API 26 (and not a part of the support library).
        // There is no need to create a notification channel on older versions of Android.
        if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
        {
            var channel = new NotificationChannel(
                "NewMessagesNotification",
                "New messages",
                NotificationImportance.Default)
            {
                Description = "New messages notification channel"
            };

            // If no manager comes back, the ?. calls skip channel creation without error.
            var notificationManager =
                (global::Android.App.NotificationManager?)GetSystemService(NotificationService);

            notificationManager?.CreateNotificationChannel(channel);

            // The same variable is reused for the second channel after the first has been
            // registered.
            channel = new NotificationChannel(
                "UserNotification",
                "System notifications",
                NotificationImportance.Default)
            {
                Description = "System notification channel"
            };

            notificationManager?.CreateNotificationChannel(channel);
        }
    }

    private void CurrentDomain_UnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        // The exception is only written to the console, not logged or rethrown.
        Console.WriteLine(e.ExceptionObject);
    }

    /// <summary>
    /// Callback for the GetToken request made on login: the string form of the result is the token,
    /// sent as AddPushNotificationTokenCommand.
    /// </summary>
    public void OnSuccess(Java.Lang.Object? result)
    {
        _mediator!.Send(new AddPushNotificationTokenCommand(result.ToString()!));
    }

    /// <summary>
    /// Three independent steps run in order: the link check, the Command extra, then the Channel
    /// extra. Any exception, including malformed JSON in JToken.Parse, is logged and skips the
    /// remaining steps for that intent.
    /// </summary>
    private void ProcessIntent(global::Android.Content.Intent? intent)
    {
        try
        {
            _logger!.LogDebug("ProcessIntent: " + intent);

            if (intent == null)
            {
                return;
            }

            CheckAndSendEventIfDynamicLink(intent.DataString);
            
            var commandSerialized = intent.GetStringExtra("Command");
            // The string is parsed once as a JToken so that every $type can be vetted before any
            // object is built from it.
            if (commandSerialized != null && ReferencesOnlyAppTypes(JToken.Parse(commandSerialized)))
            {
                // TypeNameHandling.Auto builds the concrete types named by $type. A result that is
                // not an ICommand is ignored.
                if (JsonConvert.DeserializeObject(commandSerialized,
                        new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto }) is ICommand command)
                {
                    if (command is ISystemNotificationCommand systemNotificationCommand)
                    {
                        // The flag is set before Send, so handlers receive the command with
                        // IsHandled already true.
                        systemNotificationCommand.IsHandled = true;
                    }

                    if (command is INavigationCommand navigationCommand)
                    {
                        var navigationKey = navigationCommand.Navigation;
                        if (navigationKey != null)
                        {
                            // A non-null key is both stored as InitialNavigationKey and navigated
                            // to now. A null key skips both, but the command is still sent.
                            _fenrilinApp!.InitialNavigationKey = navigationKey;
                            _navigationService!.NavigateTo(navigationKey);
                        }
                    }
                    
                    _mediator!.Send(command);
                }
            }

            // This runs whether or not a command was present; an intent without a Channel extra
            // ends here.
            var channel = intent.GetStringExtra("Channel");
            if(channel == null)
                return;

            if (channel == "NewMessagesNotification")
            {
                var conversationReference = intent.GetStringExtra("ConversationReference");
                if (!string.IsNullOrWhiteSpace(conversationReference))
                {
                    // Only the new-messages channel opens a conversation, and only for a non-blank
                    // reference; any other channel value does nothing.
                    _mediator!.Send(new TryOpenConversationCommand(conversationReference));
                }
            }
        }
        catch (Exception unserializeEx)
        {
            _logger!.LogError(unserializeEx, "Error processing intent");
        }
    }
    
    /// <summary>
    /// Any app can start this exported activity, so only the commands meant to arrive from a
    /// notification are read: every "$type" must name one.
    /// </summary>
    private static bool ReferencesOnlyAppTypes(JToken token)
    {
        // A primitive root has no descendants, so it is wrapped as a one-item sequence. A
        // container yields itself and every nested token, so a $type at any depth is checked. JSON
        // with no $type at all passes.
        var tokens = token is JContainer container ? container.DescendantsAndSelf() : [token];
        foreach (var property in tokens.OfType<JProperty>().Where(p => p.Name == "$type"))
        {
            if (property.Value.Type != JTokenType.String)
                return false;

            // Only the text before the first comma is compared, so "Fenrilin.X, Fenrilin" checks
            // "Fenrilin.X". A name containing "[[" (generic arguments) is rejected outright.
            var typeName = ((string)property.Value!).Split(',')[0].Trim();
            if (!typeName.StartsWith("Fenrilin.", StringComparison.Ordinal) || typeName.Contains("[["))
                return false;

            // Type.GetType receives the full string, assembly part included, and yields null for
            // an unknown type. IsAssignableFrom(null) is false, so an unresolvable name fails the
            // check.
            var type = Type.GetType((string)property.Value!);
            if (!typeof(ISystemNotificationCommand).IsAssignableFrom(type) && !typeof(INavigationCommand).IsAssignableFrom(type))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Any other request code or a non-OK result leaves state untouched. An OK result without the
    /// authAccount extra stores an empty string.
    /// </summary>
    protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, global::Android.Content.Intent? data)
    {
        if (requestCode == PICK_ACCOUNT_REQUEST && resultCode == Result.Ok)
        {
            // Extract the email account selected by the user
            var keyAccountName = data?.GetStringExtra("authAccount");

            _fenrilinApp!.UpdateState(s => s with { PhoneAccountEmail = keyAccountName ?? "" });
        }
    }

    protected override void OnStart()
    {
        _fenrilinApp!.IsInForeground = true;
        
        base.OnStart();
    }

    /// <summary>
    /// AppResumedCommand is sent after the base call each time the activity resumes, including
    /// right after the first launch.
    /// </summary>
    protected override void OnPostResume()
    {
        _fenrilinApp!.IsInForeground = true;
        
        base.OnPostResume();
        _mediator!.Send(new AppResumedCommand());
    }

    protected override void OnStop()
    {
        _fenrilinApp!.IsInForeground = false;
        
        base.OnStop();
    }

    /// <summary>
    /// A null intent is ignored; any other intent gets the same handling as the launching intent.
    /// </summary>
    protected override void OnNewIntent(global::Android.Content.Intent? intent)
    {
        base.OnNewIntent(intent);
        
        if (intent == null)
        {
            return;
        }
        
        ProcessIntent(intent);
    }

    /// <summary>
    /// A URL counts as a sign-in link when it starts with the Firebase auth handler path under the
    /// configured FirebaseAppDomain, or contains either link host from the intent filter. For these
    /// the overlay is hidden and EmailLinkReceivedEvent is sent. Otherwise a URL containing
    /// ?referral= becomes ReceiveReferralLink. A null dataString matches neither branch, because ?.
    /// yields null and "is true" is false.
    /// </summary>
    private void CheckAndSendEventIfDynamicLink(string? dataString)
    {
        if (dataString?.StartsWith($"https://{_settings!.FirebaseAppDomain}/__/auth/") is true ||
            dataString?.Contains("dev-links.example") is true ||
            dataString?.Contains("app-links.example") is true)
        {
            //The action that opens acts as a dynamic link. After it the dialog window {"returnUrl": } does not close automatically after the overlay opens 
            _dialogService!.HideOverlay();
            
            _mediator!.Send(new EmailLinkReceivedEvent(dataString));
        }

        else if (dataString?.Contains("?referral=") is true)
        {
            _mediator!.Send(new ReceiveReferralLink(dataString));
        }
    }
}
