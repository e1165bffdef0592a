/*
 * Builds debounced wrappers: of rapid calls, only the last runs its action, once the interval
 * passes with no newer call.
 */
namespace Fenrilin.Infrastructure;

public static class SynchronizationHelpers
{
    public static Func<Task> DebounceActionFactory(Func<Task> action, TimeSpan interval)
    {
        var last = 0L;

        return () =>
        {
            // Each call takes a ticket from the counter shared by this wrapper; calls at 0 and 100
            // ms with a 300 ms interval leave only the second to run, at 400 ms.
            var current = Interlocked.Increment(ref last);

            return Task.Delay(interval).ContinueWith(async task =>
            {
                if (current == last)
                {
                    await action.Invoke();
                }
            }).Unwrap();
        };
    }

    public static Action DebounceActionFactory(Action action, TimeSpan interval)
    {
        var last = 0L;

        return () =>
        {
            var current = Interlocked.Increment(ref last);

            Task.Delay(interval).ContinueWith(task =>
            {
                if (current == last)
                {
                    action.Invoke();
                }
            });
        };
    }
}
