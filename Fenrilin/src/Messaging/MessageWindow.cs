/*
 * Holds one conversation's messages in an immutable list, plus a Size counter. Size goes up only
 * when a message with a new Id is appended and goes down only when an existing Id is removed.
 * Equality compares the message lists element by element.
 */
using System.Collections.Immutable;

namespace Fenrilin.Messaging;

public record MessageWindow(
    string ConversationReference,
    ImmutableList<Api.Contracts.Message> Messages,
    int Size = 0)
{
    /// <summary>
    /// Default record equality would compare the ImmutableList by reference, so two windows built
    /// separately with the same messages would not be equal. SequenceEqual compares their contents
    /// in order instead.
    /// </summary>
    public virtual bool Equals(MessageWindow? other)
    {
        return ConversationReference == other?.ConversationReference
            && Messages.SequenceEqual(other.Messages)
            && Size == other.Size;
    }

    /// <summary>
    /// Hashes the message count rather than the list itself, so windows that Equals treats as equal
    /// also get the same hash.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine(ConversationReference, Messages.Count, Size);
    }

    /// <summary>
    /// Ids stay unique within a window. A message with a known Id replaces the old one in place,
    /// and both the order and Size are kept.
    /// </summary>
    public MessageWindow AddMessage(Api.Contracts.Message message)
    {
        var existingMessageIndex = Messages.FindIndex(m => m.Id == message.Id);

        if (existingMessageIndex > -1)
        {
            return this with
            {
                Messages = Messages.SetItem(existingMessageIndex, message)
            };
        }

        return this with
        {
            Messages = Messages.Add(message),
            Size = Size + 1
        };
    }

    /// <summary>
    /// Applies each add in order; an empty list returns this same instance.
    /// </summary>
    public MessageWindow AddMessages(IReadOnlyList<Api.Contracts.Message> messages)
    {
        var window = this;
        foreach (var message in messages)
        {
            window = window.AddMessage(message);
        }

        return window;
    }

    /// <summary>
    /// An Id that is not present returns this same instance unchanged.
    /// </summary>
    public MessageWindow RemoveMessage(string messageGuid)
    {
        var messageIndex = Messages.FindIndex(m => m.Id == messageGuid);

        if (messageIndex == -1)
        {
            return this;
        }

        return this with
        {
            Messages = Messages.RemoveAt(messageIndex),
            Size = Size - 1
        };
    }

    /// <summary>
    /// Returns 0 for an empty window.
    /// </summary>
    public long GetMaximumMessageTimestamp()
    {
        long maximumMessageTimestamp = 0;

        foreach (var message in Messages)
        {
            if (message.Timestamp > maximumMessageTimestamp)
            {
                maximumMessageTimestamp = message.Timestamp;
            }
        }

        return maximumMessageTimestamp;
    }
}
