using Fenrilin.Api.Contracts;
using Fenrilin.Framework.Events;
using Fenrilin.UI;

namespace Fenrilin.User;

/// <summary>
/// The server has accepted this record; it becomes the app's user.
/// </summary>
public record UpdateUserRecordState(UserRecord UserRecord) : ICommand
{
    private record Handler(FenrilinApp App) : IMessageHandler<UpdateUserRecordState>
    {
        public Task HandleAsync(UpdateUserRecordState e)
        {
            Commands.RefreshUserRecordHandler.Apply(App, e.UserRecord);
            return Task.CompletedTask;
        }
    }
}
