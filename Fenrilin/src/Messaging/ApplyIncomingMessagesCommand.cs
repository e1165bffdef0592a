using Fenrilin.Api.Contracts;
using Fenrilin.Commands;
using Fenrilin.Framework.Events;
using Fenrilin.UI;
using Fenrilin.UI.Services;

namespace Fenrilin.Messaging;

/// <summary>
/// Puts messages pulled from the server into the message container.
/// </summary>
public record ApplyIncomingMessagesCommand(IReadOnlyList<Message> Messages) : ICommand
{
    private record Handler(Mediator Mediator, FenrilinApp App, MessageRepository MessageRepository, DialogService DialogService)
        : IMessageHandler<ApplyIncomingMessagesCommand>
    {
        public async Task HandleAsync(ApplyIncomingMessagesCommand e)
        {
            if (e.Messages.Count == 0)
                return;

            MessageRepository.AddMessages(e.Messages);

            // The server keeps each conversation's last message, unread mark and segment count, and
            // adds the conversations that new senders start, so the record is fetched again when
            // any of that has changed.
            if (e.Messages.Any(m => m.Direction == MessageDirection.Incoming || !App.User.Conversations.ContainsKey(m.ConversationRef.Reference)))
            {
                await Mediator.SendQuery(new RefreshUserRecordCommandQuery());
            }

            // The badge is for messages that arrive while their chat is not the one on screen.
            var openReference = App.NavigationState is ChatState { Conversation: { } open } ? open.Reference : null;
            var newest = e.Messages
                .Where(m => m.Direction == MessageDirection.Incoming && m.ConversationRef.Reference != openReference)
                .MaxBy(m => m.Timestamp);
            if (newest != null)
            {
                DialogService.ShowNewMessageNotification(newest);
            }
        }
    }
}
