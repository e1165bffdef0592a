/*
 * Carries a new user state as a command whose nested handler swaps it into the app state only when
 * its version is newer, logging rather than rethrowing failures.
 */
using Fenrilin.Framework.Events;
using Fenrilin.UI;
using Microsoft.Extensions.Logging;
using Fenrilin.Api.Contracts;

namespace Fenrilin.User;

public record UpdateUserState(UserState UserState) : ICommand {
    private record Handler(FenrilinApp App, ILogger<UpdateUserState> Logger)
        : IMessageHandler<UpdateUserState> {
        public Task HandleAsync(UpdateUserState e) {
            try {
                // Strictly greater, so with a stored version of 5, an incoming 5 is dropped and a
                // 6 replaces it.
                if (e.UserState.Version > this.App.State.User.UserState.Version)
                    this.App.UpdateState(s => s with {
                        User = s.User with {
                            UserState = e.UserState
                        }
                    });
            }
            catch (Exception ex) {
                Logger.LogError(ex, "Error updating user state");
            }

            // Completes synchronously, even after a logged error.
            return Task.CompletedTask;
        }
    }
}
