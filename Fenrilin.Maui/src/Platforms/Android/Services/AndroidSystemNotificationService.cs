using Android.App;
using Android.Content;
using AndroidX.Core.App;
using Fenrilin.Api.Contracts;
using Fenrilin.Api.Contracts.PushNotifications;
using Fenrilin.Framework.Events;
using Fenrilin.Notifications;
using Microsoft.Maui.ApplicationModel;
using Newtonsoft.Json;

namespace Fenrilin.Maui.Platforms.Android.Services;

/// <summary>
/// Shows notifications on the channels MainActivity creates. Tapping one opens MainActivity with
/// the extras its ProcessIntent reads: "Channel", "ConversationReference" and "Command".
/// </summary>
public class AndroidSystemNotificationService : ISystemNotificationService
{
    private int _lastNotificationId;

    public void ShowNewMessagesNotification(Message message, string messageSender)
    {
        var intent = CreateActivityIntent("NewMessagesNotification");
        intent.PutExtra("ConversationReference", message.ConversationRef.Reference);

        Show("NewMessagesNotification", messageSender, message.Content, intent);
    }

    public void ShowNotification(string title, string body, string navigation = null)
    {
        var intent = CreateActivityIntent("UserNotification");
        if (navigation != null)
        {
            // Serialized as a push command is, so MainActivity navigates to it on the tap.
            intent.PutExtra("Command", JsonConvert.SerializeObject(new NotificationNavigationCommand(navigation), typeof(ICommand),
                new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto }));
        }

        Show("UserNotification", title, body, intent);
    }

    private static Intent CreateActivityIntent(string channel)
    {
        var intent = new Intent(Platform.AppContext, typeof(MainActivity));
        intent.AddFlags(ActivityFlags.SingleTop | ActivityFlags.ClearTop);
        intent.PutExtra("Channel", channel);
        return intent;
    }

    private void Show(string channel, string title, string body, Intent intent)
    {
        var id = Interlocked.Increment(ref _lastNotificationId);

        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // From Android 13 on, nothing shows until the user allows notifications.
            if (await Permissions.RequestAsync<Permissions.PostNotifications>() != PermissionStatus.Granted)
                return;

            var context = Platform.AppContext;
            var notification = new NotificationCompat.Builder(context, channel)
                .SetSmallIcon(global::Android.Resource.Drawable.StatNotifyChat)
                .SetContentTitle(title)
                .SetContentText(body)
                .SetAutoCancel(true)
                .SetContentIntent(PendingIntent.GetActivity(context, id, intent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable))
                .Build();

            NotificationManagerCompat.From(context).Notify(id, notification);
        });
    }
}

/// <summary>
/// A notification's navigation key ("#PageState", "$conversation" or a URL), carried to MainActivity.
/// </summary>
public record NotificationNavigationCommand(string? Navigation) : ICommand, INavigationCommand;
