/*
 * Keeps each conversation's message window in an immutable dictionary keyed by conversation
 * reference, and every changing method returns a new container while this one stays as it was.
 * Incoming messages go to their window by ConversationRef.Reference, and a window is created the
 * first time a conversation is seen. The newest timestamp across all windows is the point from
 * which the pull handler asks for new messages.
 */
using System.Collections.Immutable;

namespace Fenrilin.Messaging;

public record MessageContainer(
    ImmutableDictionary<string, MessageWindow> MessageWindows)
{
    /// <summary>
    /// Each access builds a new instance with no windows.
    /// </summary>
    public static MessageContainer Empty => new (ImmutableDictionary<string, MessageWindow>.Empty);

    /// <summary>
    /// The lookup never fails: an unknown reference gets a new empty window of size 0, and that
    /// window is not stored, so reading never changes the container.
    /// </summary>
    public MessageWindow this[string conversationReference] => GetMessageWindow(conversationReference);

    private MessageWindow GetMessageWindow(string conversationReference)
    {
        if (MessageWindows.TryGetValue(conversationReference, out var messageWindow))
        {
            return messageWindow;
        }

        return new MessageWindow(conversationReference, ImmutableList<Api.Contracts.Message>.Empty, 0);
    }

    /// <summary>
    /// If the conversation has no window yet, one is created holding just this message. Otherwise
    /// the window's own add either replaces a message with the same Id or appends this one.
    /// </summary>
    public MessageContainer AddMessage(Api.Contracts.Message message)
    {
        var conversationReference = message.ConversationRef.Reference;
        if (!MessageWindows.TryGetValue(conversationReference, out var messageWindow))
        {
            return AddWindow(conversationReference, message);
        }
        return AddMessage(message, conversationReference, messageWindow);
    }

    /// <summary>
    /// Adds the messages in order, each building on the previous result, so a later message with an
    /// Id already seen overwrites the earlier one. An empty sequence returns this same instance.
    /// </summary>
    public MessageContainer AddMessages(IEnumerable<Api.Contracts.Message> messages)
    {
        var container = this;
        foreach (var message in messages)
        {
            container = container.AddMessage(message);
        }

        return container;
    }

    /// <summary>
    /// SetItem replaces the stored window under the same key, so the dictionary keeps one entry per
    /// conversation.
    /// </summary>
    private MessageContainer AddMessage(Api.Contracts.Message message, string conversationReference, MessageWindow window)
    {
        var updatedWindow = window.AddMessage(message);

        return this with
        {
            MessageWindows = MessageWindows.SetItem(conversationReference, updatedWindow)
        };
    }

    /// <summary>
    /// The window is found from the message's own conversation, not by scanning all windows. An
    /// unknown conversation or Id still yields a copy with the same windows.
    /// </summary>
    public MessageContainer RemoveMessage(Api.Contracts.Message message)
    {
        var conversationReference = message.ConversationRef.Reference;
        var windows = MessageWindows;

        if (windows.TryGetValue(conversationReference, out var window))
        {
            windows = windows.SetItem(conversationReference, window.RemoveMessage(message.Id));
        }

        return this with
        {
            MessageWindows = windows
        };
    }

    /// <summary>
    /// ImmutableDictionary.Add throws ArgumentException when the reference already has a window, so
    /// a caller has to check first, as AddMessage does. A null message gives an empty window.
    /// </summary>
    public MessageContainer AddWindow(string conversationReference, Api.Contracts.Message? message = null)
    {
        var messages = message != null
            ? ImmutableList.Create(message)
            : ImmutableList<Api.Contracts.Message>.Empty;
        var window = new MessageWindow(conversationReference, messages, 0);
        var windows = MessageWindows.Add(conversationReference, window);

        return new MessageContainer(windows);
    }

    /// <summary>
    /// SetItem inserts or replaces, so this works for new and known conversations alike, keyed by
    /// the window's own reference.
    /// </summary>
    public MessageContainer UpdateWindow(MessageWindow window)
    {
        return this with
        {
            MessageWindows = MessageWindows.SetItem(window.ConversationReference, window)
        };
    }

    /// <summary>
    /// Removing a reference that has no window leaves the dictionary unchanged.
    /// </summary>
    public MessageContainer RemoveWindow(string conversationReference)
    {
        var windows = MessageWindows.Remove(conversationReference);

        return new MessageContainer(windows);
    }

    /// <summary>
    /// Returns the largest per-window maximum, or 0 when there are no windows or no positive
    /// timestamps. For example, windows peaking at 1,200 and 3,400 give 3,400.
    /// </summary>
    public long GetMaximumMessageTimestamp()
    {
        long maximumMessageTimestamp = 0;

        foreach (var messageWindow in MessageWindows.Values)
        {
            var windowTimestamp = messageWindow.GetMaximumMessageTimestamp();
            if (windowTimestamp > maximumMessageTimestamp)
            {
                maximumMessageTimestamp = windowTimestamp;
            }
        }

        return maximumMessageTimestamp;
    }
}
