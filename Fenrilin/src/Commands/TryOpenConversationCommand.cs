/*
 * Opens the conversation when the user already holds that reference, otherwise stores the
 * reference in app state as the conversation to open on login.
 */
using Fenrilin.Api.Contracts;
using Fenrilin.Framework.Events;
using Fenrilin.UI;

namespace Fenrilin.Commands;

/// <summary>
/// Will open a passed conversation at app startup
/// </summary>
public record TryOpenConversationCommand(string ConversationReference) : ICommand
{
	private record TryOpenConversationHandler(FenrilinApp App) : IMessageHandler<TryOpenConversationCommand>
	{
		public Task HandleAsync(TryOpenConversationCommand e)
		{
			if (App.User.Conversations.TryGetValue(e.ConversationReference, out var conversation))
			{
				App.NavigateTo<ChatState>(s => s with { Conversation = conversation.Ref });
			}
			else
			{
				App.UpdateState(s => s with { ConversationToOpenOnLogin = e.ConversationReference });
			}

			// The work is synchronous, so a completed task is returned.
			return Task.CompletedTask;
		}
	}
}
