using System.Collections.Immutable;

namespace Fenrilin.EventSourcing;

public abstract record EventBase
{
    public virtual DateTime DateTime { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Version counts the events already stored; appended events wait in UncommittedEvents until the
/// store accepts them.
/// </summary>
public abstract record EventAggregate<T>(int Version, ImmutableList<EventBase> UncommittedEvents)
    where T : EventAggregate<T>
{
    protected abstract T Apply(EventBase @event);

    protected T Append(EventBase @event)
    {
        var next = Apply(@event);
        return (T)(next with { UncommittedEvents = next.UncommittedEvents.Add(@event) });
    }

    /// <summary>
    /// Replays stored events on top of this state and sets the stored version.
    /// </summary>
    public T Load(IEnumerable<EventBase> events, int version) =>
        (T)(events.Aggregate((T)this, (state, e) => state.Apply(e)) with { Version = version });

    public T Commit(int version) => (T)(this with { Version = version, UncommittedEvents = ImmutableList<EventBase>.Empty });
}
