/*
 * Loads subscription settings from the API into the app object, logging the device platform first,
 * and reports failures as an ErrorEvent sent through the mediator.
 */
using Microsoft.Extensions.Logging;
using Fenrilin.Api;
using Fenrilin.Framework.Events;
using Fenrilin.UI;

namespace Fenrilin.Commands;

public record GetSubscriptionSettingsCommand : ICommand;

public record GetSubscriptionSettingsHandler(Mediator Mediator, FenrilinApp App, IApiService ApiService, ILogger<GetSubscriptionSettingsCommand> Logger) : IMessageHandler<GetSubscriptionSettingsCommand>
{
    public async Task HandleAsync(GetSubscriptionSettingsCommand e)
    {
        try
        {
            Logger.LogInformation($"Get subscription settings: {App.State.DevicePlatform}");
            var settings = await ApiService.GetSubscriptionSettingsAsync();
            // Assigned only after the await succeeds, so a failed call leaves the previous
            // settings in place.
            App.SubscriptionSettings = settings;
        }
        catch (Exception ex)
        {
            Mediator.Send(new ErrorEvent("Failed to get subscription prices", ex, true));
        }
    }
}
