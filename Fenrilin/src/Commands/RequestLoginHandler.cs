/*
 * Logs the user in through the API: it adds the analytics app instance id to the request, sends
 * it, and shows any error, warning or announcement. It then refreshes the user record and
 * publishes a login success event. Any exception is logged and becomes a login fail event, and the
 * caller gets false.
 */
using Microsoft.Extensions.Logging;
using static Fenrilin.User.UserStateRepository;
using Fenrilin.Api;
using Fenrilin.UI;
using Fenrilin.Api.Contracts.Data;
using Fenrilin.Events;
using Fenrilin.UI.Services;
using Fenrilin.User;
using Fenrilin.Framework.Events;
using Fenrilin.Services;
using Fenrilin.Api.Contracts;

namespace Fenrilin.Commands;

public record RequestLoginHandler(
    Mediator Mediator,
    IApiService Api,
    DialogService DialogService,
    FenrilinApp App,
    ILogger<RequestLoginHandler> Logger,
    IFirebaseAnalyticsService FirebaseAnalyticsService) : IQueryHandler<RequestLoginCommand,bool>
{
	public async Task<bool> HandleAsync(RequestLoginCommand evt)
	{

		try
		{
			var loginRequest = evt.Request;
			loginRequest.AppInstanceId = await FirebaseAnalyticsService.GetAppInstanceIdAsync();

			var response = await Api.LoginWithFirebaseAsync(loginRequest); // Cannot be null

			// An error stops the login before the refresh or any event, while warnings and
			// announcements only inform and let it continue.
			if (response.Error is not null)
			{
				DialogService.ShowError(response.Error);
				return false;
			}

			if (response.Warning is not null)
			{
				DialogService.ShowMessage(response.Warning);
			}

			if (response.LatestAnnouncement is not null)
				DialogService.ShowMessage(response.LatestAnnouncement.Body);

			var queryResult = await Mediator.SendQuery(new RefreshUserRecordCommandQuery());

			if (!queryResult.HasData)
			{
				return false;
			}

			// A user who is not an existing user is flagged as new.
			Mediator.Send(new LoginSuccessEvent(response.JwtToken, response.RefreshToken, App.User, !response.ExistingUser));

			return true;
		}
		catch (Exception e)
		{
			Logger.LogError(e, "Login failed");
			// The fail event is awaited through SendAndWait, unlike the success event, which is
			// sent with Send.
			await Mediator.SendAndWait(new LoginFailEvent("Login failed", e));

			return false;
		}
	}
}
