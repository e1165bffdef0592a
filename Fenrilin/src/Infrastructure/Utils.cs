using Fenrilin.UI;

namespace Fenrilin.Infrastructure;

public static class Utils
{
    /// <summary>
    /// Wraps a click handler so it does nothing on mobile, where the touch handler already ran it.
    /// </summary>
    public static Action PreventOnMobile(Action action) => () =>
    {
        if (!FenrilinApp.IsMobile)
        {
            action();
        }
    };

    public static Func<Task> PreventOnMobile(Func<Task> action) => () => FenrilinApp.IsMobile ? Task.CompletedTask : action();
}
