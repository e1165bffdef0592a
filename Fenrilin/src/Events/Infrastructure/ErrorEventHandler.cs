/*
 * Handles error events by logging the exception and message, then showing the message in an error
 * dialog when the event asks for an overlay; returns a finished task.
 */
using System.Threading.Tasks;
using Fenrilin.Framework.Events;
using Fenrilin.UI.Services;
using Microsoft.Extensions.Logging;
namespace Fenrilin.Events.Infrastructure;
public class ErrorEventHandler
    : IMessageHandler<ErrorEvent>
{
    private readonly DialogService _dialogService;
    private readonly ILogger _logger;

    public ErrorEventHandler(DialogService dialogService, ILogger<ErrorEventHandler> logger)
    {
        _dialogService = dialogService;
        _logger = logger;
    }

    public Task HandleAsync(ErrorEvent e) {
        return HandleErrorEvent(e);
    }

    private Task HandleErrorEvent(ErrorEvent errorEvent)
    {
        // Logging runs first, so every error is recorded whether or not it is shown.
        _logger.LogError(errorEvent.Exception, errorEvent.Message);
        if (errorEvent.ShowMessageOverlay)
        {
            _dialogService.ShowError(errorEvent.Message);
        }
        return Task.CompletedTask;
    }
}
