using Microsoft.Extensions.Caching.Memory;

namespace Fenrilin.EventSourcing;

public record ExecutionResult<T>(T AggregateBefore, T AggregateAfter);

/// <summary>
/// Loads an aggregate from its event stream (cached), applies a change and appends the new events;
/// when another writer got there first, it reloads and tries again.
/// </summary>
public abstract class EventAggregateRepository<T> where T : EventAggregate<T>
{
    private readonly IMemoryCache _memoryCache;
    private readonly IAggregateEventStore _eventStore;
    private readonly ILogger _logger;
    private readonly string _aggregateName;
    private readonly int _retries;

    protected EventAggregateRepository(IMemoryCache memoryCache, IAggregateEventStore eventStore, ILogger logger, string aggregateName, int retries)
    {
        _memoryCache = memoryCache;
        _eventStore = eventStore;
        _logger = logger;
        _aggregateName = aggregateName;
        _retries = retries;
    }

    protected abstract T Empty { get; }

    /// <summary>
    /// With an expected version the change is made only on that version of the aggregate.
    /// </summary>
    protected async Task<ExecutionResult<T>> ExecuteAndSave(string streamId, int? expectedVersion, Func<T, T> transform)
    {
        var cacheKey = $"{_aggregateName}:{streamId}";
        for (var attempt = 0; ; attempt++)
        {
            var before = _memoryCache.Get<T>(cacheKey) ?? Empty;
            var stored = await _eventStore.ReadAsync(streamId, before.Version);
            before = before.Load(stored.Events, stored.Version);
            if (expectedVersion != null && before.Version != expectedVersion)
            {
                throw new EventStoreConflictException(streamId, before.Version);
            }

            var after = transform(before);
            try
            {
                await _eventStore.AppendAsync(streamId, after.UncommittedEvents, before.Version);
                after = after.Commit(before.Version + after.UncommittedEvents.Count);
                _memoryCache.Set(cacheKey, after);
                return new ExecutionResult<T>(before, after);
            }
            catch (EventStoreConflictException e) when (attempt < _retries)
            {
                _logger.LogWarning(e, "{Aggregate} {StreamId} changed meanwhile, retrying", _aggregateName, streamId);
                _memoryCache.Remove(cacheKey);
            }
        }
    }
}

public interface IAggregateEventStore
{
    /// <summary>
    /// The events stored after fromVersion, and the stream's version.
    /// </summary>
    Task<(IReadOnlyList<EventBase> Events, int Version)> ReadAsync(string streamId, int fromVersion);

    /// <summary>
    /// Throws EventStoreConflictException when the stream is no longer at expectedVersion.
    /// </summary>
    Task AppendAsync(string streamId, IReadOnlyList<EventBase> events, int expectedVersion);
}

public class EventStoreConflictException(string streamId, int version)
    : Exception($"Event stream {streamId} is at version {version}");
