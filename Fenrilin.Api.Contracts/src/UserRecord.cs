/*
 * Models a user document as an immutable record: every mutator returns a copy built with a `with`
 * expression and leaves the original unchanged, so callers must keep the returned value.
 * Conversations are keyed by the Reference string of their ConversationRef. Conversation methods
 * either replace the matching entry, return the record unchanged when the key is absent, or throw.
 * NewMessageReceived ties these together: it prices the message against the current record,
 * updates or creates the conversation, and then deducts the cost from the segment balance.
 */
#nullable enable
namespace Fenrilin.Api.Contracts;

using Newtonsoft.Json;
using System;
using System.Collections.Immutable;
using System.Linq;

/// <summary>
/// Each positional parameter is re-declared below as an init-only property initialized from that
/// parameter, so every field can be set through `with`.
/// </summary>
public record UserRecord(string UserId, UserState UserState, int SegmentCount, int TotalConversationsAllowed,
    ImmutableList<string> PushNotificationTokens, ImmutableList<string> RequestedFeatures,
    ImmutableDictionary<string, ConversationInfo> Conversations, UserSubscriptionInfo? SubscriptionInfo = null,
    DateTime? NumberExpirationDate = null, DateTime? FreeNumberRequestDate = null, DateTime? LatestAnnouncementReceivedAt = null,
    long? LastMessageTimestamp = null, bool MmsReceived = false, bool MmsSent = false, bool UsedContactSharingToGetFreeNumber = false,
    string? InstallReferrer = null, string? ETag = null, string? AppInstanceId = null)
{
    public string UserId { get; init; } = UserId;
    public UserState UserState { get; init; } = UserState;
    public int SegmentCount { get; init; } = SegmentCount;
    public int TotalConversationsAllowed { get; init; } = TotalConversationsAllowed;
    public ImmutableList<string> PushNotificationTokens { get; init; } = PushNotificationTokens;
    public ImmutableList<string> RequestedFeatures { get; init; } = RequestedFeatures;
    public ImmutableDictionary<string, ConversationInfo> Conversations { get; init; } = Conversations;
    public UserSubscriptionInfo? SubscriptionInfo { get; init; } = SubscriptionInfo;
    public DateTime? NumberExpirationDate { get; init; } = NumberExpirationDate;
    public DateTime? FreeNumberRequestDate { get; init; } = FreeNumberRequestDate;
    public DateTime? LatestAnnouncementReceivedAt { get; init; } = LatestAnnouncementReceivedAt;
    public long? LastMessageTimestamp { get; init; } = LastMessageTimestamp;
    public bool MmsReceived { get; init; } = MmsReceived;
    public bool MmsSent { get; init; } = MmsSent;
    public bool UsedContactSharingToGetFreeNumber { get; init; } = UsedContactSharingToGetFreeNumber;
    public string? InstallReferrer { get; init; } = InstallReferrer;
    [JsonProperty("_etag")] public string? ETag { get; init; } = ETag;
    public string? AppInstanceId { get; init; } = AppInstanceId;

    /// <summary>
    /// The null-conditional makes this a lifted comparison, so a missing SubscriptionInfo yields
    /// false rather than throwing.
    /// </summary>
    [JsonIgnore] public bool HasValidSubscription => SubscriptionInfo?.ExpirationDate > DateTime.UtcNow;
    [JsonIgnore] public bool IsDisabled => UserState.IsDisabled;
    [JsonIgnore] public bool IsLocked => UserState.IsLocked;
    [JsonIgnore] public bool IsClosed => UserState.IsClosed;

    /// <summary>
    /// Counts only conversations whose IsSupport() is false; an empty dictionary gives 0.
    /// </summary>
    [JsonIgnore] public int NonSupportConversationCount => Conversations.Values.Count(c => !c.IsSupport());

    /// <summary>
    /// Builds a new instance on every access, with an empty user ID, zero counts, empty collections
    /// and default values for all optional fields.
    /// </summary>
    public static UserRecord Empty => new UserRecord("", UserState.Empty, 0, 0, ImmutableList<string>.Empty, ImmutableList<string>.Empty,
        ImmutableDictionary<string, ConversationInfo>.Empty);

    /// <summary>
    /// For example, user ID "abc" gives the document ID "user-record:abc".
    /// </summary>
    public static string GetDocumentId(string userId) => $"user-record:{userId}";
    
    /// <summary>
    /// Use this where a missing conversation is an error; TryGetConversation is the non-throwing
    /// alternative.
    /// </summary>
    public ConversationInfo GetConversationOrThrow(ConversationRef conversationRef)
    {
        if (!Conversations.TryGetValue(conversationRef.Reference, out var conversation))
        {
            throw new Exception($"Conversation {conversationRef} not found");
        }

        return conversation;
    }
    
    public bool TryGetConversation(ConversationRef conversationRef, out ConversationInfo? conversationInfo) =>
        Conversations.TryGetValue(conversationRef.Reference, out conversationInfo);

    /// <summary>
    /// No lower bound is applied: subtracting 5 from a balance of 3 gives -2.
    /// </summary>
    public UserRecord SubtractSegments(int count)
    {
        return this with { SegmentCount = this.SegmentCount - count };
    }

    public UserRecord NewMessageReceived(ConversationRef conversationReference, Message message)
    {
        // The cost is computed from this record before any change, so it reflects the state prior
        // to the new message.
        var segmentsCost = message.GetMessageCost(this);
        var content = message.Content;
        var messageTimestamp = message.Timestamp;

        if (Conversations.TryGetValue(conversationReference.Reference, out var conversationInfo))
        {
            // UpdateConversationInfo leaves SegmentCount untouched, so the outer `with` can safely
            // use this.SegmentCount; with 10 segments and a cost of 2 the result holds 8.
            return UpdateConversationInfo(conversationInfo.NewMessageReceived(segmentsCost, content)) with
            {
                SegmentCount = this.SegmentCount - segmentsCost,
                LastMessageTimestamp = messageTimestamp
            };
        }

        // A message from an unknown conversation creates an entry named "Unknown" before it is
        // recorded.
        conversationInfo = ConversationInfo.Empty with { Ref = conversationReference, Name = "Unknown" };

        return AddConversation(conversationInfo.NewMessageReceived(segmentsCost, content)) with
        {
            SegmentCount = this.SegmentCount - segmentsCost,
            LastMessageTimestamp = messageTimestamp
        };
    }

    public UserRecord AddConversation(ConversationInfo conversationInfo)
    {
        // ImmutableDictionary.Add rejects a key that already holds a different value, so this
        // suits new conversations only; UpdateConversationInfo overwrites instead.
        return this with { Conversations = Conversations.Add(conversationInfo.Ref.Reference, conversationInfo) };
    }

    public UserRecord UpdateConversationInfo(ConversationInfo conversationInfo)
    {
        return this with { Conversations = Conversations.SetItem(conversationInfo.Ref.Reference, conversationInfo) };
    }

    public UserRecord UpdateConversationName(ConversationRef conversation, string newName)
    {
        // An absent conversation leaves the record as it is rather than throwing.
        if (Conversations.TryGetValue(conversation.Reference, out var conversationInfo))
        {
            var updatedConversationInfo = conversationInfo with { Name = newName };
            return this with { Conversations = Conversations.SetItem(conversation.Reference, updatedConversationInfo) };
        }

        return this;
    }

    public UserRecord RemoveConversation(ConversationRef conversationRef)
    {
        // Removing a key that is not present returns the dictionary unchanged.
        return this with { Conversations = Conversations.Remove(conversationRef.Reference) };
    }

    public UserRecord BlockConversation(ConversationRef conversationRef)
    {
        // Blocking a missing conversation is a no-op, and so is unblocking one in
        // UnblockConversation.
        if (Conversations.TryGetValue(conversationRef.Reference, out var conversationInfo))
        {
            return this with
            {
                Conversations = Conversations.SetItem(conversationRef.Reference,
                    conversationInfo with { IsBlocked = true })
            };
        }

        return this;
    }

    public UserRecord UnblockConversation(ConversationRef conversationRef)
    {
        if (Conversations.TryGetValue(conversationRef.Reference, out var conversationInfo))
        {
            return this with
            {
                Conversations = Conversations.SetItem(conversationRef.Reference,
                    conversationInfo with { IsBlocked = false })
            };
        }

        return this;
    }

    public UserRecord SetNumberExpirationDate(DateTime dateTime)
    {
        return this with { NumberExpirationDate = dateTime };
    }

    public UserRecord RequestFreeNumber(DateTime requestDate)
    {
        return this with { FreeNumberRequestDate = requestDate };
    }

    public UserRecord RemoveFreeNumberRequest()
    {
        return this with { FreeNumberRequestDate = null };
    }

    public UserRecord FeatureRequested(string featureName)
    {
        // A null list is replaced by a new list that holds just this feature.
        if (RequestedFeatures == null)
        {
            return this with { RequestedFeatures = ImmutableList<string>.Empty.Add(featureName) };
        }

        // The list is kept free of duplicates: a feature that is already present leaves the list
        // unchanged.
        return this with
        {
            RequestedFeatures = RequestedFeatures.Contains(featureName)
                ? RequestedFeatures
                : RequestedFeatures.Add(featureName)
        };
    }

    public UserRecord NewAnnouncementReceived(Announcement announcement)
    {
        return this with { LatestAnnouncementReceivedAt = announcement.DateTime };
    }

    public UserRecord AddPushNotificationToken(string token)
    {
        // Tokens are matched by exact string, so adding an existing token keeps the list as it
        // was.
        return this with
        {
            PushNotificationTokens = PushNotificationTokens.Contains(token)
                ? PushNotificationTokens
                : PushNotificationTokens.Add(token)
        };
    }

    public UserRecord SetConversationUnread(ConversationRef conversationRef, bool hasUnreadMessages)
    {
        // Unlike the block methods, this throws when the conversation is missing.
        var conversation = GetConversationOrThrow(conversationRef);
        return this with
        {
            Conversations = Conversations.SetItem(conversationRef.Reference, conversation.SetUnread(hasUnreadMessages))
        };
    }

    public UserRecord UpdateCurrentAppInstance(string appInstanceId)
    {
        return this with { AppInstanceId = appInstanceId };
    }
}
