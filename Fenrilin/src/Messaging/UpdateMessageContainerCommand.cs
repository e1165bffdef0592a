using Fenrilin.Framework.Events;
using Fenrilin.UI;

namespace Fenrilin.Messaging;

public record UpdateMessageContainerCommand(MessageContainer MessageContainer) : ICommand
{
    private record Handler(FenrilinApp App) : IMessageHandler<UpdateMessageContainerCommand>
    {
        public Task HandleAsync(UpdateMessageContainerCommand e)
        {
            // Only MessageContainer is replaced. The record copy carries every other state field
            // over unchanged.
            App.UpdateState(s => s with { MessageContainer = e.MessageContainer });
            return Task.CompletedTask;
        }
    }
}
