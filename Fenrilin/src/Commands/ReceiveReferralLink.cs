/*
 * Handles a ReceiveReferralLink command by reading the referral query parameter from its URL and
 * storing it as the app state's InstallReferrer. Any parse failure is logged and swallowed.
 */
using System.Web;
using Fenrilin.Framework.Events;
using Fenrilin.UI;

namespace Fenrilin.Commands;

public record ReceiveReferralLink(string Url) : ICommand
{
    private record Handler(FenrilinApp App, ILogger<Handler> Logger) : IMessageHandler<ReceiveReferralLink>
    {
        public Task HandleAsync(ReceiveReferralLink message)
        {
            try
            {
                Logger.LogInformation("Received referral link: {MessageUrl}", message.Url);
                // Throws on a relative or malformed URL. The catch below then logs it and leaves
                // state unchanged.
                var rawUri = new Uri(message.Url);

                var parsedQueryString = HttpUtility.ParseQueryString(rawUri.Query);
                // Get returns null when the parameter is absent, so InstallReferrer is then set to
                // null.
                var refString = parsedQueryString.Get("referral");

                Logger.LogInformation("Referral: {Referral}", refString);

                App.UpdateState(s => s with { InstallReferrer = refString });
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Error parsing referral link");
            }

            return Task.CompletedTask;
        }
    }
}
