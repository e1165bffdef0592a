namespace Fenrilin.Events.Analytics;

/// <summary>
/// An analytics event: its name and its parameters as string key-value pairs.
/// </summary>
public interface IEventPayload
{
    string EventName { get; }
    Dictionary<string, string> GetPayload();
}
