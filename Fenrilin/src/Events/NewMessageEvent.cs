/*
 * When a message is present, the handler adds it to the message repository and finishes at once;
 * with a null message it does nothing and returns a completed task.
 */
using Fenrilin.Api.Contracts;
using Fenrilin.Framework.Events;
using Fenrilin.Messaging;
using System.Threading.Tasks;

namespace Fenrilin.Events;

public record NewMessageEvent(
    Message? Message,
    string? ConversationReference,
    bool ReceivedInBackground
) : ICommand;

public record NewMessageEventHandler(
    MessageRepository MessageRepository,
    Fenrilin.UI.Services.DialogService DialogService,
    Fenrilin.UI.FenrilinApp App,
    Mediator Mediator
) : IMessageHandler<NewMessageEvent>
{
    public Task HandleAsync(NewMessageEvent e)
    {
        if (e.Message != null)
            MessageRepository.AddMessage(e.Message);
        return Task.CompletedTask;
    }
}
