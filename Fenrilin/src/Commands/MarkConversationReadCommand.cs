using Fenrilin.Api.Contracts;
using Fenrilin.Framework.Events;
using Fenrilin.UI;
using Fenrilin.User;

namespace Fenrilin.Commands;

/// <summary>
/// Clears the unread flag of one conversation on the user record. Errors are logged and not
/// rethrown.
/// </summary>
public record MarkConversationReadCommand(ConversationInfo Conversation) : ICommand
{
    private record Handler(FenrilinApp App, UserStateRepository UserStateRepository, ILogger<MarkConversationReadCommand> Logger)
        : IMessageHandler<MarkConversationReadCommand>
    {
        public async Task HandleAsync(MarkConversationReadCommand e)
        {
            try
            {
                await UserStateRepository.UpdateUserRecord(App.User, user => user.SetConversationUnread(e.Conversation.Ref, false));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error marking conversation read");
            }
        }
    }
}
