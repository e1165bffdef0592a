/*
 * Pulls new messages from the API, but only while the app is in the foreground and an API token
 * exists. It asks for messages newer than the latest stored timestamp and passes them to
 * ApplyIncomingMessagesCommand through the mediator, waiting for that to finish. When the command
 * asks for it, the first new message may then raise a system notification. Any exception on this
 * path is logged and not rethrown to the caller.
 */
using Microsoft.Extensions.Logging;

namespace Fenrilin.Messaging;

/// <summary>
/// The flag only decides whether the notification step may run after the messages are applied.
/// </summary>
public record PullIncomingMessagesCommand(bool ShowNewMessagesNotification) : Framework.Events.ICommand;

public record PullIncomingMessagesHandler(
        Framework.Events.Mediator Mediator,
        Api.IApiService ApiService,
        UI.FenrilinApp App,
        UI.Services.DialogService DialogService,
        Notifications.ISystemNotificationService SystemNotificationService,
        ILogger<PullIncomingMessagesHandler> Logger)
    : Framework.Events.IMessageHandler<PullIncomingMessagesCommand>
{
    public async Task HandleAsync(PullIncomingMessagesCommand pullIncomingMessagesCommand)
    {
        try
        {
            if (!App.IsInForeground)
            {
                return;
            }

            if (!ApiService.HasApiToken())
            {
                return;
            }

            // Syncs from the newest timestamp across all conversations, not per conversation.
            var from = App.State.MessageContainer.GetMaximumMessageTimestamp();
            // When nothing is stored the maximum is 0, so the start falls back to one minute
            // before now in Unix milliseconds, which is the current time minus 60,000.
            if (from == 0)
            {
                var currentDateTime = DateTimeOffset.Now;
                currentDateTime = currentDateTime.AddMinutes(-1);

                from = currentDateTime.ToUnixTimeMilliseconds();
            }

            var syncMessagesResponse = await ApiService.PullIncomingMessagesAsync(new Api.Contracts.ApiRoutes.SyncMessages.SyncMessagesRequest(from));

            if (syncMessagesResponse.NewMessages.Count > 0)
            {
                Logger.LogDebug("Received new messages ('{NewMessageCount}')", syncMessagesResponse.NewMessages.Count);
            }

            var newMessages = syncMessagesResponse.NewMessages;
            // Sent even when no messages arrived, and awaited so the apply finishes before the
            // notification step.
            await Mediator.SendAndWait(new ApplyIncomingMessagesCommand(newMessages));

            // Checking the count here keeps newMessages[0] below from failing on an empty list.
            if (pullIncomingMessagesCommand.ShowNewMessagesNotification && newMessages.Count > 0)
            {
                ShowNewMessagesNotification(newMessages);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error while pulling incoming messages");
        }
    }

    private void ShowNewMessagesNotification(IReadOnlyList<Api.Contracts.Message> newMessages)
    {
        // Only the first message's conversation is checked for a notification; the other new
        // messages are not looked at.
        var firstMessage = newMessages[0];
        var conversationReference = firstMessage.ConversationRef.Reference;

        HandleFirstMessageFromSupport(conversationReference, firstMessage);
    }

    /// <summary>
    /// Shows a notification only for the support conversation, and only when the user's copy of it
    /// exists and has a MessageCount of at most 1. App.User must be non-null here. Returns true
    /// only when the notification was shown.
    /// </summary>
    private bool HandleFirstMessageFromSupport(string conversationReference, Api.Contracts.Message message)
    {
        if (conversationReference == Api.Contracts.ConversationRef.Support.Reference
            && App.User!.Conversations.TryGetValue(conversationReference, out var supportConversation)
            && supportConversation.MessageCount <= 1)
        {
            SystemNotificationService.ShowNewMessagesNotification(message, supportConversation.Name);
            return true;
        }

        return false;
    }
}
