using Fenrilin.Api;
using Fenrilin.Api.Contracts;
using Fenrilin.Framework.Events;
using Fenrilin.Messaging;

namespace Fenrilin.Commands;

/// <summary>
/// Sends an attached file: the message shows at once, the file is uploaded and its URL sent as the
/// message's media. A failure marks the message not delivered.
/// </summary>
public record InitiateMediaMessageCommand(MediaFileInfo Media, ConversationRef Conversation) : ICommand
{
    private record Handler(Mediator Mediator, IApiService Api, MessageRepository MessageRepository, ILogger<InitiateMediaMessageCommand> Logger)
        : IMessageHandler<InitiateMediaMessageCommand>
    {
        public async Task HandleAsync(InitiateMediaMessageCommand e)
        {
            // The text is empty, so the message's content is its media alone.
            var message = new Message(Guid.NewGuid().ToString(), e.Conversation, MessageDirection.Outgoing, string.Empty,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // The message shows before the upload, and AddMessage is called again with the same Id
            // after the upload and on failure.
            MessageRepository.AddMessage(message);

            try
            {
                string mediaUrl;
                try
                {
                    mediaUrl = await Api.UploadMedia(e.Media);
                }
                finally
                {
                    // Deleting in finally removes a temporary copy whether the upload succeeds or
                    // throws.
                    if (e.Media.DeleteAfterUpload)
                        File.Delete(e.Media.TemporaryFilename);
                }

                message = message with { MediaUrls = [mediaUrl] };
                MessageRepository.AddMessage(message);
                await Api.SendMessageAsync(message);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error sending media message");
                // If the upload threw, this copy has no media URL. If the send threw, it keeps the
                // uploaded URL.
                MessageRepository.AddMessage(message with { Status = MessageStatus.NotDelivered });
                return;
            }

            // This is reached only after a successful send.
            await Mediator.SendQuery(new RefreshUserRecordCommandQuery());
        }
    }
}
