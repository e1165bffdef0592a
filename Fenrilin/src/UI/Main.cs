using Fenrilin.UI.Components;
using Fenrilin.UI.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Fenrilin.UI;

/// <summary>
/// The root component: the login page or the selected page, the main menu, dialogs, the lockout
/// notice and, in development, the logs.
/// </summary>
public class Main : ComponentBase, IDisposable
{
    [Inject] private FenrilinApp App { get; set; }
    [Inject] private FenrilinSettings Settings { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "relative h-full w-full overflow-hidden");
        builder.OpenComponent<AuthenticatedArea>(2);
        // AuthenticatedArea picks which fragment shows: LoginPage when signed out, otherwise the
        // selected page.
        builder.AddAttribute(3, "NotAuthorized", (RenderFragment)(b =>
        {
            b.OpenComponent<LoginPage>(0);
            b.CloseComponent();
        }));
        builder.AddAttribute(4, "Authorized", (RenderFragment)(b =>
        {
            b.OpenComponent<DynamicComponent>(0);
            // SelectedPage starts as null, so recent chats shows until the first page change sets
            // it.
            b.AddAttribute(1, "Type", App.State.SelectedPage ?? typeof(RecentChatsPage));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        if (App.State.IsMainMenuVisible)
        {
            builder.OpenComponent<MainMenu>(5);
            builder.CloseComponent();
        }

        builder.OpenComponent<Overlay>(6);
        builder.CloseComponent();
        // The login page's own dialogs (account closed) stay above the lockout notice.
        if (App.State.SelectedPage != typeof(LoginPage))
        {
            builder.OpenComponent<LockoutPage>(7);
            builder.CloseComponent();
        }
        if (Settings.IsDevelopment)
        {
            builder.OpenComponent<DebugLogs>(8);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    protected override void OnInitialized() => App.AddAppStateHandler(AppStateChanged);

    /// <summary>
    /// InvokeAsync is needed because app state can change off the renderer's synchronization
    /// context. Every state change re-renders the whole root.
    /// </summary>
    private void AppStateChanged(FenrilinState old, FenrilinState current) => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Removing the handler stops state changes after disposal from reaching this component.
    /// </summary>
    public void Dispose() => App.RemoveAppStateHandler(AppStateChanged);
}
