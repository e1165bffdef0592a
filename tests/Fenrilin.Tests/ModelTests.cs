using System.Collections.Immutable;
using Fenrilin.Api.Contracts;
using Fenrilin.Api.Contracts.Formatters;
using Fenrilin.Messaging;

namespace Fenrilin.Tests;

public class ModelTests
{
    private static readonly ConversationRef Ann = new(ConversationType.User, "ann");

    /// <summary>
    /// Each started 160 characters to an outside number is one segment, so 0 and 160 both cost 1
    /// and 161 costs 2. A free user chat of 481 characters costs 4 because 481/160 rounds up. A
    /// subscriber or the support chat costs 0.
    /// </summary>
    [Theory]
    [InlineData(ConversationType.ExternalNumber, 0, false, 1)]
    [InlineData(ConversationType.ExternalNumber, 160, false, 1)]
    [InlineData(ConversationType.ExternalNumber, 161, false, 2)]
    [InlineData(ConversationType.User, 481, false, 4)]
    [InlineData(ConversationType.User, 481, true, 0)]
    [InlineData(ConversationType.Support, 481, false, 0)]
    public void MessageCostsOneSegmentPerStarted160CharactersForFreeUsers(ConversationType type, int length, bool subscribed, int cost)
    {
        var user = UserRecord.Empty with
        {
            SubscriptionInfo = subscribed ? new UserSubscriptionInfo("m", null, "t", DateTime.UtcNow, DateTime.UtcNow.AddDays(1), null, "", "", "") : null
        };
        var message = new Message("m1", new ConversationRef(type, "x"), MessageDirection.Outgoing, new string('a', length), 0);
        Assert.Equal(cost, message.GetMessageCost(user));
    }

    [Fact]
    public void LongConversationNamesAreTruncatedTo24Characters()
    {
        // A 24-character name is kept whole. A 25-character name keeps its first 21 characters
        // plus "...", which is 24 again.
        Assert.Equal("Exactly twenty-four chr.", (ConversationInfo.Empty with { Name = "Exactly twenty-four chr." }).TruncatedName());
        Assert.Equal("Twenty-five character...", (ConversationInfo.Empty with { Name = "Twenty-five characters!!!" }).TruncatedName());
    }

    [Fact]
    public void MessagesReplaceTheirEarlierCopyByIdAndTheNewestTimestampCounts()
    {
        var sent = new Message("m1", Ann, MessageDirection.Outgoing, "hi", 300);
        // The last copy of m1 replaces the first by id. The support message goes to its own
        // window, so "ann" holds 2 messages.
        var container = MessageContainer.Empty.AddMessages([
            sent, new Message("m2", Ann, MessageDirection.Incoming, "yo", 200),
            new Message("s1", ConversationRef.Support, MessageDirection.Incoming, "welcome", 100),
            sent with { Status = MessageStatus.NotDelivered }
        ]);

        var window = container["ann"];
        Assert.Equal((2, MessageStatus.NotDelivered), (window.Messages.Count, window.Messages[0].Status));
        // Adding a message already in the window leaves its size unchanged.
        Assert.Equal(window.Size, window.AddMessage(sent).Size);
        Assert.Equal(300, container.GetMaximumMessageTimestamp());
        Assert.Equal(0, MessageContainer.Empty.GetMaximumMessageTimestamp());
        Assert.Empty(MessageContainer.Empty["unknown"].Messages);
        Assert.Equal(["m2"], container.RemoveMessage(sent)["ann"].Messages.Select(m => m.Id));
        // Windows compare by content, so a rebuilt list with equal messages is equal.
        Assert.Equal(window, new MessageWindow("ann", ImmutableList.Create(window.Messages.ToArray()), window.Size));
    }

    /// <summary>
    /// Only exactly ten digits get dashes. Eleven digits, short numbers and null pass through, null
    /// as an empty string.
    /// </summary>
    [Theory]
    [InlineData("4155550100", "415-555-0100")]
    [InlineData("(415) 555 0100", "415-555-0100")]
    [InlineData("14155550100", "14155550100")]
    [InlineData("55512", "55512")]
    [InlineData(null, "")]
    public void PhoneNumbersOfTenDigitsAreShownWithDashes(string? number, string shown) =>
        Assert.Equal(shown, PhoneNumberFormatter.FormatAsPhoneNumber(number!));
}
