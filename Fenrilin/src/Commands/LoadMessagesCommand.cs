using Fenrilin.Framework.Events;
using Fenrilin.Messaging;
using Fenrilin.UI;

namespace Fenrilin.Commands;

/// <summary>
/// Makes sure the newest 20 messages of a conversation are loaded.
/// </summary>
public record LoadMessagesCommand(string ConversationReference) : ICommand
{
    private record Handler(FenrilinApp App, MessageRepository MessageRepository) : IMessageHandler<LoadMessagesCommand>
    {
        public Task HandleAsync(LoadMessagesCommand e) =>
            MessageRepository.MakeSureWindowLoaded(App.MessageContainer[e.ConversationReference], 20);
    }
}
