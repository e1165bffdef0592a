namespace Fenrilin.Api.Contracts;

public record ConversationRef(ConversationType Type, string Reference)
{
    /// <summary>
    /// A new instance on each read, but record equality makes every Support ref compare equal.
    /// </summary>
    public static ConversationRef Support => new(ConversationType.Support, "support");

    public override string ToString() => $"{Type}:{Reference}";
}

/// <summary>
/// Timestamp is in Unix milliseconds.
/// </summary>
public record Message(string Id, ConversationRef ConversationRef, MessageDirection Direction, string Content, long Timestamp,
    MessageStatus Status = MessageStatus.Sent, string[]? MediaUrls = null, bool IsHidden = false)
{
    public const int SegmentLength = 160;

    public DateTime GetDateTime() => DateTimeOffset.FromUnixTimeMilliseconds(Timestamp).UtcDateTime;

    /// <summary>
    /// Subscribers and the support chat pay nothing; otherwise each started 160 characters is one
    /// segment, and a message always costs at least one.
    /// </summary>
    public int GetMessageCost(UserRecord user) =>
        user.HasValidSubscription || ConversationRef.Type == ConversationType.Support
            ? 0
            : Math.Max(1, ((Content?.Length ?? 0) + SegmentLength - 1) / SegmentLength);
}

public record ConversationInfo(ConversationRef Ref, int MessageCount, int SegmentCount, string Name, bool IsBlocked,
    bool HasUnreadMessages = false, string? LastMessage = null, long LastMessageTimestamp = 0)
{
    public const int MaxDisplayNameLength = 24;

    /// <summary>
    /// An ExternalNumber ref with an empty reference, not Support.
    /// </summary>
    public static ConversationInfo Empty => new(new ConversationRef(ConversationType.ExternalNumber, ""), 0, 0, "", false);

    public bool IsSupport() => Ref.Type == ConversationType.Support;

    public string TruncatedName() =>
        Name.Length > MaxDisplayNameLength ? Name[..(MaxDisplayNameLength - 3)] + "..." : Name;

    public ConversationInfo NewMessageReceived(int segmentsCost, string content) => this with
    {
        MessageCount = MessageCount + 1,
        SegmentCount = SegmentCount + segmentsCost,
        LastMessage = content,
        LastMessageTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        HasUnreadMessages = true
    };

    public ConversationInfo SetUnread(bool hasUnreadMessages) => this with { HasUnreadMessages = hasUnreadMessages };
}

public record ClientLogEntry(DateTime DateTime, string Level, string Category, string Message);
