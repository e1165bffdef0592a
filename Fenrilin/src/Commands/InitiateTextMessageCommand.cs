using Fenrilin.Api;
using Fenrilin.Api.Contracts;
using Fenrilin.Framework.Events;
using Fenrilin.Messaging;

namespace Fenrilin.Commands;

/// <summary>
/// Sends a text typed in a chat; the message shows at once and is marked not delivered if sending
/// fails, so it can be resent.
/// </summary>
public record InitiateTextMessageCommand(string Text, ConversationRef Conversation) : ICommand
{
    private record Handler(Mediator Mediator, IApiService Api, MessageRepository MessageRepository, ILogger<InitiateTextMessageCommand> Logger)
        : IMessageHandler<InitiateTextMessageCommand>
    {
        public async Task HandleAsync(InitiateTextMessageCommand e)
        {
            var message = new Message(Guid.NewGuid().ToString(), e.Conversation, MessageDirection.Outgoing, e.Text,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            MessageRepository.AddMessage(message);

            try
            {
                await Api.SendMessageAsync(message);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error sending message");
                MessageRepository.AddMessage(message with { Status = MessageStatus.NotDelivered });
                return;
            }

            // The conversation's last message and the segment count are kept by the server.
            await Mediator.SendQuery(new RefreshUserRecordCommandQuery());
        }
    }
}
