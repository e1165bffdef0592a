/*
 * Opens the platform email composer with the given subject and recipients and an empty plain-text
 * body. Any exception is logged instead of rethrown, so the returned task completes without
 * faulting.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Fenrilin.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel.Communication;

namespace Fenrilin.Maui.Services;

/// <summary>
/// <inheritdoc cref="IEmailService"/>
/// </summary>
public record EmailService(ILogger<EmailService> Logger) : IEmailService
{
    /// <inheritdoc/>
    public async Task TryComposeEmail(string subject, params string[] recipients)
    {
        try
        {
            // RU: На случай если no default email account - то хоть как-то уведомить.
            var message = new EmailMessage
            {
                Subject = subject,
                Body = string.Empty,
                BodyFormat = EmailBodyFormat.PlainText,
                To = new List<string>(recipients)
            };
            // Awaiting inside the try means a failure raised while the composer opens is also
            // caught and logged.
            await Email.Default.ComposeAsync(message);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Email composing failed");
        }
    }
}
