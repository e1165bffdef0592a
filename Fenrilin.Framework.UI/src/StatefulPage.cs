using Microsoft.AspNetCore.Components;

namespace Fenrilin.Framework.UI;

/// <summary>
/// A page bound to one page state type: it is told when the app navigates to it and when its state
/// changes, and it releases its subscriptions when disposed.
/// </summary>
public abstract class StatefulPage<TPageState, TApp, TState> : ComponentBase, IDisposable
    where TPageState : PageState, new()
    where TApp : StatefulApp<TState>
    where TState : class
{
    private readonly List<IDisposable> _disposables = new();
    /// <summary>
    /// SetParametersAsync runs again each time the parent re-renders. This flag keeps the app event
    /// handlers from being added more than once.
    /// </summary>
    private bool _attached;

    [Inject] protected TApp App { get; set; } = default!;

    /// <summary>
    /// Setting it replaces the page's state in the app and tells the page.
    /// </summary>
    protected TPageState State
    {
        get => App.GetPageState<TPageState>();
        // The old state is ignored; the given value replaces it whole, and the app then raises
        // PageStateChanged.
        set => App.UpdatePageState<TPageState>(_ => value);
    }

    public override async Task SetParametersAsync(ParameterView parameters)
    {
        // The base call runs the initialization and parameter steps first, so the navigation hooks
        // below see an initialized page.
        await base.SetParametersAsync(parameters);
        if (_attached)
        {
            return;
        }

        _attached = true;
        App.CurrentPageChanged += OnCurrentPageChanged;
        App.PageStateChanged += OnPageStateChanged;
        // A page created while its state is already the navigation target gets no
        // CurrentPageChanged event for it, so it is told here.
        if (App.NavigationState is TPageState)
        {
            await NavigatedTo();
        }
    }

    protected void SubscribeToAppState() => SubscribeToAppState((_, _) => InvokeAsync(StateHasChanged));

    protected void SubscribeToAppState(Action<TState, TState> handler)
    {
        App.AddAppStateHandler(handler);
        OnDispose(() => App.RemoveAppStateHandler(handler));
    }

    protected virtual void OnStateChanged(TPageState state)
    {
    }

    protected virtual Task OnStateChangedAsync(TPageState state) => Task.CompletedTask;

    protected virtual void OnNavigatedTo()
    {
    }

    protected virtual Task OnNavigatedToAsync() => Task.CompletedTask;

    protected void AddDisposable(IDisposable disposable) => _disposables.Add(disposable);

    protected void OnDispose(Action action) => AddDisposable(new DisposeAction(action));

    private void OnCurrentPageChanged(PageState state)
    {
        if (state is TPageState)
        {
            // App events can come from any thread, so the work is moved onto the component's
            // dispatcher.
            InvokeAsync(NavigatedTo);
        }
    }

    private void OnPageStateChanged(PageState state)
    {
        if (state is TPageState pageState)
        {
            InvokeAsync(async () =>
            {
                // The sync hook runs before the async one, and the page re-renders only after both
                // have finished.
                OnStateChanged(pageState);
                await OnStateChangedAsync(pageState);
                StateHasChanged();
            });
        }
    }

    private async Task NavigatedTo()
    {
        OnNavigatedTo();
        await OnNavigatedToAsync();
        StateHasChanged();
    }

    public virtual void Dispose()
    {
        App.CurrentPageChanged -= OnCurrentPageChanged;
        App.PageStateChanged -= OnPageStateChanged;
        // Disposables run in the order they were added. The list is cleared so that a second
        // Dispose does not run them again.
        _disposables.ForEach(d => d.Dispose());
        _disposables.Clear();
    }

    private sealed class DisposeAction(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
