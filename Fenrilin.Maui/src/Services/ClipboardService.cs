/*
 * Wraps the MAUI default clipboard for copying and reading text; both calls are awaited, so their
 * exceptions reach the caller.
 */
using Fenrilin.Services;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace Fenrilin.Maui.Services;

public class ClipboardService : IClipboardService
{
    private readonly IClipboard _clipboard;

    public ClipboardService()
    {
        _clipboard = Clipboard.Default;
    }

    public async Task CopyToClipboard(string text)
    {
        await _clipboard.SetTextAsync(text);
    }

    public async Task<string> ReadFromClipboard()
    {
        return await _clipboard.GetTextAsync();
    }
}
