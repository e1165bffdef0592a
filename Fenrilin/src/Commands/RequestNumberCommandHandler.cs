/*
 * Gets a phone number for the user behind a busy overlay. It asks for a free number, or otherwise
 * assigns by specific number or area code. It then refreshes the user record and opens recent
 * chats, and any failure is logged and shown as one generic error.
 */
using Fenrilin.Api;
using Fenrilin.Framework.Events;
using Fenrilin.UI;
using Fenrilin.UI.Services;
using Fenrilin.User;
using Microsoft.Extensions.Logging;

namespace Fenrilin.Commands;

public record RequestNumberCommandHandler(
    IApiService ApiService,
	FenrilinApp App,
	UserStateRepository UserStateRepository,
	DialogService DialogService,
	ILogger<RequestNumberCommandHandler> Logger,
	Mediator Mediator)
	: IMessageHandler<RequestNumberCommand>
{
	public async Task HandleAsync(RequestNumberCommand e)
	{
		try
		{ 
			// The using declaration disposes the overlay when the try block exits, on success or
			// on an exception.
			using var disposable = DialogService.ShowBusyOverlay("Requesting number...");

			if(e.IsFree)
			{
				await ApiService.RequestFreeNumberAsync();
			}
			else
			{
				await ApiService.AssignNumber(e.SpecificNumber, e.AreaCode);
			}
			// Reached only if the request succeeded; the refresh shows the new number or the pending
			// request.
			await Mediator.SendQuery(new RefreshUserRecordCommandQuery());
			App.NavigateTo<RecentChatsState>();
		}
		catch (Exception ex)
		{
			Logger.LogError(ex, "Error requesting number");
			DialogService.ShowError("Requesting number failed");
		}
	}
}
