/*
 * Resets the user in app state, clears stored tokens, then opens the login page at a step chosen
 * by the logout reason.
 */
using System.Threading.Tasks;
using Fenrilin.Api.Contracts;
using Fenrilin.Framework.Events;
using Fenrilin.Stores;
using Fenrilin.UI;

namespace Fenrilin.Commands;

public record UserLoggedOutCommand(LoggedOutReason LoggedOutReason) : ICommand;

public record UserLoggedOutHandler(FenrilinApp FenrilinApp, ITokenStore TokenStore) : IMessageHandler<UserLoggedOutCommand>
{
    public async Task HandleAsync(UserLoggedOutCommand e)
    {
        FenrilinApp.UpdateState(s => s with { User = UserRecord.Empty, LoggedIn = false });
        await TokenStore.ClearTokens();
        // Other reasons still clear state and tokens but do not navigate.
        if (e.LoggedOutReason == LoggedOutReason.AccessRevoked)
        {
            FenrilinApp.NavigateTo<LoginState>(s => s with { Step = LoginStep.RedirectedAfterAccessRevoked });
        }
        else if (e.LoggedOutReason == LoggedOutReason.User)
        {
            // Only a logout by the user clears the initial navigation key.
            FenrilinApp.InitialNavigationKey = null;
            FenrilinApp.NavigateTo<LoginState>(s => s with { Step = LoginStep.Initial });
        }
    }
}
