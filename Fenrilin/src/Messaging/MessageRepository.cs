/*
 * Keeps the app's message state in step with a user's conversations and the API. It builds one
 * window per conversation, adds and removes messages and windows, and fetches older history when a
 * window holds fewer messages than requested. Changes reach the shared state in one of two ways:
 * an UpdateMessageContainerCommand sent through the mediator, or a function passed to the app's
 * UpdateState. Loading errors are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading.Tasks;
using Fenrilin.Api;
using Fenrilin.Api.Contracts;
using Fenrilin.Commands.QueryResultDetails;
using Fenrilin.Framework.Events;
using Fenrilin.Infrastructure;
using Fenrilin.UI;
using Fenrilin.UI.Services;
using Microsoft.Extensions.Logging;

namespace Fenrilin.Messaging;

public class MessageRepository
{
    private readonly Mediator _mediator;
    private readonly IApiService _api;
    private readonly FenrilinApp _app;
    private readonly DialogService _dialogService;
    private readonly ILogger<MessageRepository> _logger;
    /// <summary>
    /// This is read from the app on every access, so AddMessage builds on whatever container is
    /// current at the time of the call.
    /// </summary>
    private MessageContainer MessageContainer => _app.MessageContainer;

    public MessageRepository(Mediator mediator, IApiService api, FenrilinApp app,
        ILogger<MessageRepository> logger, DialogService dialogService)
    {
        _mediator = mediator;
        _api = api;
        _app = app;
        _logger = logger;
        _dialogService = dialogService;
    }

    public void LoadMessageContainer(UserRecord user)
    {
        try
        {
            // Each AddWindow returns a new container, so the result must be reassigned on every
            // loop step.
            var messageContainer = new MessageContainer(ImmutableDictionary<string,MessageWindow>.Empty);

            foreach (var conversation in user.Conversations.Values)
            {
                messageContainer = messageContainer.AddWindow(conversation.Ref.Reference, null);
            }

            // The command is sent only after every window has been added, so a failure partway
            // through leaves the state unchanged.
            _mediator.Send(new UpdateMessageContainerCommand(messageContainer));
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error loading message container");
        }
    }

    public void AddMessage(Message message)
    {
        var newMessageContainer = MessageContainer.AddMessage(message);
        _mediator.Send(new UpdateMessageContainerCommand(newMessageContainer));
    }

    public void DeleteMessage(Message message)
    {
        _app.UpdateState(state => state with {MessageContainer = state.MessageContainer.RemoveMessage(message)});
    }

    public void AddMessages(IReadOnlyList<Message> messages)
    {
        // All messages are folded into the one state handed to the function, so the whole list
        // lands in a single update.
        _app.UpdateState(state =>
        {
            foreach (var message in messages)
            {
                state = state with {MessageContainer = state.MessageContainer.AddMessage(message)};
            }
            return state;
        });
    }

    public void RemoveConversation(string conversationReference)
    {
        _app.UpdateState(state => state with { MessageContainer = state.MessageContainer.RemoveWindow(conversationReference) });
    }

    public async Task MakeSureWindowLoaded(MessageWindow window, int requestedWindowSize)
    {
        try
        {
            var newWindow = await LoadMissingMessages(window, requestedWindowSize);

            // LoadMissingMessages returns the same window when no fetch is needed, and in that
            // case no update is made.
            if (window != newWindow)
            {
                // The fetched messages are added to the window as it is now, so messages that arrived
                // while they were fetched stay.
                _app.UpdateState(state => state with {MessageContainer = state.MessageContainer.UpdateWindow(
                    state.MessageContainer[window.ConversationReference].AddMessages(newWindow.Messages.Except(window.Messages).ToList()))});
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error loading messages");

            // The dialog appears only for network failures on an empty window, so a conversation
            // that already shows messages fails silently.
            if (exception.TryExtractFailureReasonFromException() == QueryResultFailureReason.NetworkError && window.Messages.Count == 0)
            {
                _dialogService.ShowError("Could not retrieve conversation history. Please check internet connection");
            }
        }
    }

    private async Task<MessageWindow> LoadMissingMessages(MessageWindow window, int requestedWindowSize)
    {
        // For example, with size 20 and requested size 50, the call skips the 20 newest messages
        // and takes the 30 before them.
        if (window.Size >= requestedWindowSize) return window;

        var older = await LoadMessages(window.ConversationReference, window.Size, requestedWindowSize - window.Size);
            
        return window.AddMessages(older);
    }

    private Task<IReadOnlyList<Message>> LoadMessages(string conversationReference, int skipLast, int takeLast)
    {
        return _api.LoadMessages(conversationReference, skipLast, takeLast);
    }
}
