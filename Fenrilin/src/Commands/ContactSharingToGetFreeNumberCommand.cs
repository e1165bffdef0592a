/*
 * Asks the API to grant a free number in exchange for shared contact emails, logging before and
 * after the call. Any failure is logged and shown to the user as an error dialog instead of
 * propagating.
 */
using Microsoft.Extensions.Logging;
using Fenrilin.Api;
using Fenrilin.Framework.Events;
using Fenrilin.UI.Services;

namespace Fenrilin.Commands;

public record ContactSharingToGetFreeNumberCommand(string[] Emails, string Number) : ICommand
{
    private record ContactSharingToGetFreeNumberHandler(IApiService ApiService, DialogService DialogService, ILogger<ContactSharingToGetFreeNumberHandler> Logger) : IMessageHandler<ContactSharingToGetFreeNumberCommand>
    {
        public async Task HandleAsync(ContactSharingToGetFreeNumberCommand e)
        {
            try
            {
                Logger.LogInformation("Sending request");
                // Both values pass through unchanged; no check for an empty or null email array
                // happens here.
                await ApiService.ContactSharingToGetFreeNumber(e.Emails, e.Number);
                Logger.LogInformation("Request sent");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error while sharing contacts to get free number");
                DialogService.ShowError("Failed to get free number, please try again after some time");
            }
        }
    }
}
