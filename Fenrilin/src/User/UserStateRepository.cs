using Fenrilin.Api;
using Fenrilin.Api.Contracts;
using static Fenrilin.Api.Contracts.ApiRoutes.UpdateUserRecord;
using Fenrilin.EventSourcing;
using Fenrilin.Framework.Events;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Memory;
using System.Collections.Concurrent;
using JetBrains.Annotations;

namespace Fenrilin.User;

/// <summary>
/// Represents a repository for user states, allowing for the adding, removing, blocking, and unblocking of conversations,
/// as well as changing conversation names.
///
/// User record changes are sent to the server through the API service.
/// </summary>
/// <seealso cref="Fenrilin.EventSourcing.EventAggregateRepository{UserState}" />
[UsedImplicitly]
public class UserStateRepository : EventAggregateRepository<UserState>
{
	private readonly IApiService _api;
	private readonly Mediator _mediator;

	private readonly ConcurrentDictionary<int,UserRecord> _userStateCache = new();

	public UserStateRepository(
		IMemoryCache memoryCache,
		IAggregateEventStore eventStore,
		IApiService api,
		Mediator mediator,
		ILogger<UserStateRepository> logger) : base(memoryCache, eventStore, logger, "UserState", 10)
	{
		_api = api;
		_mediator = mediator;
	}

	/// <summary>
	/// Adds a new conversation to the user state and getting a reference to the conversation.
	/// </summary>
	public async Task<ConversationInfo> AddConversation(UserRecord userRecord, string name, string phoneNumber)
	{
		// A missing or empty user id means the number is not registered, so the conversation is keyed by the
		// phone number as an external number.
		var userId = await _api.GetUserIdByNumber(phoneNumber);

		var conversationType = !string.IsNullOrEmpty(userId) ? ConversationType.User : ConversationType.ExternalNumber;
		var conversationReference = !string.IsNullOrEmpty(userId) ? userId : phoneNumber;
		var conversationRef = new ConversationRef(conversationType, conversationReference);

		userRecord = await UpdateUserRecord(userRecord, user =>
		{
			// Adding a conversation that already exists only renames it, and only when the name
			// differs, so repeated adds leave one entry and skip needless writes.
			if (user.Conversations.TryGetValue(conversationRef.Reference, out var conversation))
			{
				if (conversation.Name != name)
				{
					user = user.UpdateConversationName(conversation.Ref, name);
				}
			}
			else
			{
				conversation = new ConversationInfo(conversationRef, 0, 0, name, false);
				user = user.AddConversation(conversation);
			}

			return user;
		});

		// The lookup happens after the save, so if every save attempt conflicted this can throw
		// when the server's record lacks the conversation.
		return userRecord.GetConversationOrThrow(conversationRef);
	}

	/// <summary>
	/// Removes a conversation from the user state.
	/// </summary>
	public async Task<UserRecord> RemoveConversation(UserRecord userRecord, ConversationRef conversationRef)
	{
		userRecord = await UpdateUserRecord(userRecord, user =>
		{
			return user.RemoveConversation(conversationRef);
		});

		return userRecord;
	}

	/// <summary>
	/// Blocks a conversation.
	/// </summary>
	public async Task<UserRecord> BlockConversation(UserRecord userRecord, ConversationRef conversationRef)
	{
		userRecord = await UpdateUserRecord(userRecord, user =>
		{
			return user.BlockConversation(conversationRef);
		});

		return userRecord;
	}

	/// <summary>
	/// Unblocks a conversation.
	/// </summary>
	public async Task<UserRecord> UnblockConversation(UserRecord userRecord, ConversationRef conversationRef)
	{
		userRecord = await UpdateUserRecord(userRecord, user =>
		{
			return user.UnblockConversation(conversationRef);
		});

		return userRecord;
	}

	/// <summary>
	/// Changes the name of a conversation.
	/// </summary>
	public async Task<UserRecord> ChangeConversationName(UserRecord userRecord, ConversationRef conversationRef, string newName)
	{
		userRecord = await UpdateUserRecord(userRecord, user =>
		{
			// If the conversation is missing or the name is unchanged, the record is sent back as
			// it is.
			if (user.Conversations.TryGetValue(conversationRef.Reference, out var conversation) && conversation.Name != newName)
			{
				user = user.UpdateConversationName(conversation.Ref, newName);
			}

			return user;
		});

		return userRecord;
	}

	/// <summary>
	/// Applies the mutation and saves it, retrying on conflict: on a conflict the server's record
	/// replaces the local copy and the mutation is applied again to it. The loop runs at most four
	/// times (i from 3 down to 0); if every attempt conflicts, the last server record is returned
	/// without the change and without notifying the mediator.
	/// </summary>
	public async Task<UserRecord> UpdateUserRecord(UserRecord userRecord, Func<UserRecord, UserRecord> mutate)
	{
		// A record without a user id cannot be saved, so this fails before any API call is made.
		if(string.IsNullOrWhiteSpace(userRecord.UserId))
		{
			throw new InvalidOperationException("Invalid user record");
		}

		for(var i = 3; i >= 0; i--)
		{
			// The mutation runs again on every attempt, so it must work from whatever record it is
			// given rather than from values captured earlier.
			userRecord = mutate(userRecord);

			var result = await _api.UpdateUserRecordAsync(userRecord);
			if(result.IsConflict)
			{
				userRecord = result.UserRecord;
			}
			else
			{
				// Other listeners are told about the new record only after the server has accepted
				// it, and the caller waits for them to finish before it gets the record back.
				await _mediator.SendAndWait(new UpdateUserRecordState(userRecord));
				return userRecord;
			}
		}

		return userRecord;
	}

	private async Task<UserState> ExecuteAndSave(int userProfileId, Func<UserState, UserState> transform)
	{
		var newState = (await base.ExecuteAndSave(this.GetEventStreamId(userProfileId), null, transform)).AggregateAfter;
		await _mediator.SendAndWait(new UpdateUserState(newState));

		return newState;
	}

	private string GetEventStreamId(int userProfileId)
	{
		// The stream id includes the profile id, so each user gets an event stream of its own, for
		// example "user-state-42".
		return $"user-state-" + userProfileId;
	}

	protected override UserState Empty => UserState.Empty;
}
