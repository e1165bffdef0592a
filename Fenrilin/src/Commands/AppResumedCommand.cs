/*
 * When the app resumes with a user logged in, the handler pulls incoming messages and refreshes
 * the user record. If a chat with a known conversation is open, it also reloads that chat's
 * messages, all through the mediator. Any exception is logged and not rethrown.
 */
using Fenrilin.Framework.Events;
using Microsoft.Extensions.Logging;
using Fenrilin.UI;
using Fenrilin.Messaging;
using Fenrilin.Api.Contracts;
using Fenrilin.Api.Contracts.PushNotifications;

namespace Fenrilin.Commands;

public record AppResumedCommand: ICommand
{
    private record Handler(Mediator Mediator, FenrilinApp App, ILogger<AppResumedCommand> Logger) : IMessageHandler<AppResumedCommand>
    {
        public async Task HandleAsync(AppResumedCommand e)
        {
            try
            {
                if (!App.State.LoggedIn)
                    return;

                // This send is not awaited, so the user-record refresh below starts without
                // waiting on it.
                Mediator.Send(new PullIncomingMessagesCommand(false));
                await Mediator.SendQuery(new RefreshUserRecordCommandQuery());

                // Other screens, or a chat whose conversation or reference is null, skip the
                // reload.
                if (App.NavigationState is ChatState chatState && chatState.Conversation?.Reference is { } reference)
                    await Mediator.SendAndWait(new LoadMessagesCommand(reference));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error handling AppResumedCommand");
            }
        }
    }
}
