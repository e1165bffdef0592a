/*
 * Renders Authorized when the app's current user has a non-blank UserId and NotAuthorized
 * otherwise. It re-renders whenever the app reports a state change.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Fenrilin.UI.Components;

public class AuthenticatedArea : ComponentBase, IDisposable
{
    [Inject]
    private FenrilinApp App { get; set; }

    [Parameter]
    public RenderFragment Authorized { get; set; }

    [Parameter]
    public RenderFragment NotAuthorized { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A UserId that is only whitespace counts as signed out.
        if (!string.IsNullOrWhiteSpace(App.User.UserId))
        {
            builder.AddContent(0, Authorized);
            return;
        }

        builder.AddContent(1, NotAuthorized);
    }
    
    protected override void OnInitialized()
    {
        App.AddAppStateHandler(AppChanged);
        base.OnInitialized();
    }
    
    private void AppChanged(FenrilinState old, FenrilinState current)
    {
        // The state handler may run outside the renderer's context, so the re-render goes through
        // InvokeAsync.
        InvokeAsync(StateHasChanged);
    }
    
    public void Dispose()
    {
        // Unregistering stops the app from calling back into a removed component.
        App.RemoveAppStateHandler(AppChanged);
    }
}
