using Fenrilin.Api.Contracts;
using Fenrilin.Infrastructure;
using Microsoft.AspNetCore.Components;

namespace Fenrilin.UI.Services;

/// <summary>
/// Holds the one overlay on screen and the new-message badge; the Overlay component renders them
/// whenever OverlayChanged fires.
/// </summary>
public class DialogService
{
    private readonly DialogMessageParser _parser;
    private readonly ILogger<DialogService> _logger;

    public DialogService(DialogMessageParser parser, ILogger<DialogService> logger)
    {
        _parser = parser;
        _logger = logger;
    }

    public event Action? OverlayChanged;

    public Overlay? Overlay { get; private set; }

    public NewMessageBadge? NewMessageBadge { get; private set; }

    public void ShowError(string error, Action? continuation = null) => Show(new ErrorOverlay(error, continuation));

    /// <summary>
    /// The message may hold [nav=...]...[/nav] links; a malformed one is shown as plain text.
    /// </summary>
    public void ShowMessage(string message, Action? continuation = null)
    {
        List<DialogMessagePart> parts;
        try
        {
            parts = _parser.Parse(message).ToList();
        }
        catch (ArgumentException e)
        {
            _logger.LogWarning(e, "Invalid dialog message");
            parts = [new TextDialogMessagePart(message)];
        }

        Show(new MessageOverlay(parts, continuation));
    }

    /// <summary>
    /// A dialog that is not cancellable ignores clicks outside its own buttons. When no Overlay
    /// component listens, the dialog cannot show and, if asked, that is logged.
    /// </summary>
    public void ShowDialog(RenderFragment content, bool cancellable = true, bool showGenericMessageIfNoOverlay = true)
    {
        if (OverlayChanged == null && showGenericMessageIfNoOverlay)
        {
            _logger.LogWarning("A dialog was requested while no overlay is shown");
        }

        Show(new DialogOverlay(content, !cancellable));
    }

    /// <summary>
    /// Disposing the result hides the busy overlay, unless another overlay has replaced it.
    /// </summary>
    public IDisposable ShowBusyOverlay(string? message = null)
    {
        var busy = new BusyOverlay(message);
        Show(busy);
        return new HideBusy(this, busy);
    }

    /// <summary>
    /// Hides the current overlay and then runs its continuation.
    /// </summary>
    public void HideOverlay()
    {
        var hidden = Overlay;
        Show(null);
        hidden?.Continuation?.Invoke();
    }

    public void ShowNewMessageNotification(Message message)
    {
        NewMessageBadge = new NewMessageBadge(message);
        OverlayChanged?.Invoke();
    }

    public void HideNewMessageNotification()
    {
        NewMessageBadge = null;
        OverlayChanged?.Invoke();
    }

    private void Show(Overlay? overlay)
    {
        Overlay = overlay;
        OverlayChanged?.Invoke();
    }

    private sealed class HideBusy(DialogService dialogService, BusyOverlay busy) : IDisposable
    {
        public void Dispose()
        {
            if (dialogService.Overlay == busy)
            {
                dialogService.Show(null);
            }
        }
    }
}
