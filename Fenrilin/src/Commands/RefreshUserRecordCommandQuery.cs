/*
 * Fetches the user record from the API, installs it as the app's user, and navigates when the
 * record newly loses its phone numbers or becomes closed, locked or disabled. HandleAsync turns
 * any exception from the fetch or from Apply into an error result rather than rethrowing.
 */
using Fenrilin.Api;
using Fenrilin.Api.Contracts;
using Fenrilin.Commands.QueryResultDetails;
using Fenrilin.Framework.Events;
using Fenrilin.UI;
using Fenrilin.UI.Services;
using Fenrilin.User;
using Newtonsoft.Json;

namespace Fenrilin.Commands;

public record RefreshUserRecordCommandQuery: IQuery<RefreshUserRecordCommandQuery, ObjectQueryResult<UserRecord>>;
public record RefreshUserRecordHandler(IApiService Api, UserStateRepository UserStateRepository, FenrilinApp App, DialogService DialogService, ILogger<RefreshUserRecordHandler> Logger) : IQueryHandler<RefreshUserRecordCommandQuery, ObjectQueryResult<UserRecord>>
{
    public async Task<ObjectQueryResult<UserRecord>> HandleAsync(RefreshUserRecordCommandQuery request)
    {
        try
        {
            Logger.LogInformation("Retrieving user record");

            var newUserRecord = await Api.GetUserRecordAsync();

            Apply(App, newUserRecord);

            Logger.LogDebug("User record updated: {UserRecord}", JsonConvert.SerializeObject(newUserRecord));
            return new ObjectQueryResult<UserRecord>.Ok(newUserRecord);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Error retrieving user record");
            // An exception thrown inside Apply also lands here, possibly after the new record has
            // already replaced the old one in state.
            return ObjectQueryResult<UserRecord>.Error.CreateFromCommonException(e);
        }
    }

    /// <summary>
    /// Makes the record the app's user and navigates on its transitions. UpdateUserRecordState runs
    /// this too, so a record the server returns on an update gets the same checks.
    /// </summary>
    public static void Apply(FenrilinApp App, UserRecord newUserRecord)
    {
        // Read before the state update so the transition checks below compare the previous user
        // with the new one.
        var oldUserRecord = App.User;

        App.UpdateState(s => s with { User = newUserRecord });

        // Checked on its own, outside the chain below, so losing all numbers and becoming closed
        // in one refresh navigates twice, ending on login.
        if (oldUserRecord.UserState.PhoneNumbers.Any() && newUserRecord.UserState.PhoneNumbers.IsEmpty)
        {
            App.NavigateTo<ExpiredNumberState>();
        }

        // Only one of closed, locked and disabled is acted on, in that order. For example, a
        // record that becomes both closed and locked goes to login, not upgrade.
        if (!oldUserRecord.IsClosed && newUserRecord.IsClosed)
        {
            App.NavigateTo<LoginState>(s => s with { Step = LoginStep.RedirectedAfterAccountClosed });
        }
        else if (!oldUserRecord.IsLocked && newUserRecord.IsLocked)
        {
            App.NavigateTo<UpgradeState>();
        }
        else if (!oldUserRecord.IsDisabled && newUserRecord.IsDisabled)
        {
            App.NavigateTo<ExpiredNumberState>();
        }
    }
}
