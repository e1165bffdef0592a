/*
 * Declares a messages state record on the event-sourcing aggregate base, carrying its version and
 * uncommitted events.
 */
using Fenrilin.EventSourcing;
using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace Fenrilin.Api.Contracts;

public record MessagesState(
    int Version,
    ImmutableList<EventBase> UncommittedEvents)
    : EventAggregate<MessagesState>(Version, UncommittedEvents)
{
    /// <summary>
    /// Returns this same instance for every event, so applying an event leaves the record's own
    /// fields unchanged.
    /// </summary>
    protected override MessagesState Apply(EventBase @event)
    {
        return this;
    }
}
