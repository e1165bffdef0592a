/*
 * Collects entries from the static in-memory logger and shows them in a toggleable panel. Entries
 * are stored only when settings report development, so outside development the list stays empty. A
 * click anywhere on the panel switches between a small "logs" link and a full-height list.
 */
using Fenrilin.Api.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Fenrilin.UI.Components;

public class DebugLogs : ComponentBase, IDisposable
{
    [Inject] private FenrilinSettings _settings { get; set; }
    /// <summary>
    /// Entries are only appended, never removed, while the component lives.
    /// </summary>
    private List<ClientLogEntry> _logs = new();
    private bool _isVisible;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "absolute left-0 top-0 cursor-pointer w-full overflow-y-scroll opacity-95 " + (_isVisible ? "h-full" : ""));
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _isVisible = !_isVisible));
        if (_isVisible)
        {
            builder.OpenElement(3, "div");
            // The reversed column puts the newest entry at the top, because entries are appended
            // in arrival order.
            builder.AddAttribute(4, "class", "w-full bg-white flex flex-col-reverse");
            foreach (var log in _logs)
            {
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "text-sm");
                builder.AddContent(7, log.Message);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(8, "<div class=\"text-xs underline opacity-75\">logs</div>");
        }
        builder.CloseElement();
    }
    
    protected override void OnInitialized()
    {
        InMemoryLoggingProvider.InMemoryLogger.LogAdded += LogsChanged;
        base.OnInitialized();
    }

    void LogsChanged(ClientLogEntry entry)
    {
        if (!_settings.IsDevelopment)
            return;
        
        // LogAdded can be raised from any thread. Adding and re-rendering inside InvokeAsync keeps
        // the list from changing while BuildRenderTree is enumerating it.
        InvokeAsync(() =>
        {
            _logs.Add(entry);
            StateHasChanged();
        });
    }
    
    public void Dispose()
    {
        // The logger is static, so without this it would keep calling this component after it is
        // removed.
        InMemoryLoggingProvider.InMemoryLogger.LogAdded -= LogsChanged;
    }
}
