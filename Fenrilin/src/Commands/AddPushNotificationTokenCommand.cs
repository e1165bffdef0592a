using Fenrilin.Framework.Events;
using Fenrilin.UI;
using Fenrilin.User;

namespace Fenrilin.Commands;

/// <summary>
/// Registers the device's push notification token on the user record, so the server can reach
/// this device.
/// </summary>
public record AddPushNotificationTokenCommand(string Token) : ICommand
{
    private record Handler(FenrilinApp App, UserStateRepository UserStateRepository, ILogger<AddPushNotificationTokenCommand> Logger)
        : IMessageHandler<AddPushNotificationTokenCommand>
    {
        public async Task HandleAsync(AddPushNotificationTokenCommand e)
        {
            try
            {
                // A token the record already holds needs no write.
                if (App.User.PushNotificationTokens.Contains(e.Token))
                    return;

                await UserStateRepository.UpdateUserRecord(App.User, user => user.AddPushNotificationToken(e.Token));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error adding push notification token");
            }
        }
    }
}
