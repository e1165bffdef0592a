using Microsoft.Extensions.Logging;

namespace Fenrilin.Framework.UI;

/// <summary>
/// Holds the app state and the page states, and navigates between pages with a back history.
/// </summary>
public class StatefulApp<TState> where TState : class
{
    private readonly object _lock = new();
    private readonly Dictionary<Type, PageState> _pageStates = new();
    private readonly Stack<PageState> _history = new();
    /// <summary>
    /// Private, so handlers join and leave only through AddAppStateHandler and
    /// RemoveAppStateHandler.
    /// </summary>
    private event Action<TState, TState>? AppStateChanged;

    public StatefulApp(TState state, ILogger logger)
    {
        State = state;
        Logger = logger;
    }

    public TState State { get; private set; }

    public ILogger Logger { get; }

    public PageState? NavigationState { get; private set; }

    public event Action<PageState>? CurrentPageChanged;

    public event Action<PageState>? PageStateChanged;

    /// <summary>
    /// Handlers get the old and the new state on every update, equal or not.
    /// </summary>
    public void UpdateState(Func<TState, TState> update)
    {
        TState old, current;
        // update runs under the lock. Concurrent updates apply one after another, each seeing the
        // last result.
        lock (_lock)
        {
            old = State;
            current = update(old);
            State = current;
        }

        // Raised outside the lock, so handlers may update again. With two threads, events can
        // arrive in a different order than the updates.
        AppStateChanged?.Invoke(old, current);
    }

    public void AddAppStateHandler(Action<TState, TState> handler) => AppStateChanged += handler;

    public void RemoveAppStateHandler(Action<TState, TState> handler) => AppStateChanged -= handler;

    public TPageState GetPageState<TPageState>() where TPageState : PageState, new()
    {
        lock (_lock)
        {
            // A type never stored yields a fresh default on each call, and that default is not
            // saved.
            return _pageStates.TryGetValue(typeof(TPageState), out var state) ? (TPageState)state : new TPageState();
        }
    }

    public void UpdatePageState<TPageState>(Func<TPageState, TPageState> update) where TPageState : PageState, new()
    {
        TPageState state;
        lock (_lock)
        {
            // GetPageState takes the same lock again; Monitor locks are reentrant, so this does
            // not deadlock.
            state = update(GetPageState<TPageState>());
            _pageStates[typeof(TPageState)] = state;
            // Keeps the shown page in step with its stored state without pushing history.
            if (NavigationState is TPageState)
            {
                NavigationState = state;
            }
        }

        PageStateChanged?.Invoke(state);
    }

    public void NavigateTo<TPageState>() where TPageState : PageState, new() => NavigateTo(GetPageState<TPageState>());

    public void NavigateTo<TPageState>(Func<TPageState, TPageState> update) where TPageState : PageState, new()
    {
        UpdatePageState(update);
        // Two separate lock sections: another thread may change this page state between the update
        // and the navigation.
        NavigateTo(GetPageState<TPageState>());
    }

    public void NavigateTo(PageState state)
    {
        lock (_lock)
        {
            if (NavigationState != null)
            {
                // The current page is pushed even when navigating to the same type, so going back
                // returns to it.
                _history.Push(NavigationState);
            }

            Show(state);
        }

        CurrentPageChanged?.Invoke(state);
    }

    /// <summary>
    /// Returns to the previous page; with no history it stays where it is.
    /// </summary>
    public void NavigateBack()
    {
        PageState? previous;
        lock (_lock)
        {
            if (!_history.TryPop(out previous))
            {
                return;
            }

            // The popped page overwrites the stored state of its type, dropping changes made to
            // that type while away.
            Show(previous);
        }

        CurrentPageChanged?.Invoke(previous);
    }

    private void Show(PageState state)
    {
        // Every shown state becomes the stored one for its type, so GetPageState returns it later.
        _pageStates[state.GetType()] = state;
        NavigationState = state;
    }
}
