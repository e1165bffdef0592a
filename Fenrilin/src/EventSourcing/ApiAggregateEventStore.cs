using System.Net;
using Fenrilin.Api;

namespace Fenrilin.EventSourcing;

/// <summary>
/// The signed-in user's event stream on the Fenrilin API; the server knows the stream from the
/// caller's token.
/// </summary>
public class ApiAggregateEventStore : IAggregateEventStore
{
    private readonly IApiService _api;

    public ApiAggregateEventStore(IApiService api)
    {
        _api = api;
    }

    public async Task<(IReadOnlyList<EventBase> Events, int Version)> ReadAsync(string streamId, int fromVersion)
    {
        var response = await _api.PullUserStateEventsAsync(fromVersion);
        return (response.Events, response.Version);
    }

    public async Task AppendAsync(string streamId, IReadOnlyList<EventBase> events, int expectedVersion)
    {
        try
        {
            await _api.PushUserStateEventsAsync(events, expectedVersion);
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.Conflict)
        {
            throw new EventStoreConflictException(streamId, expectedVersion);
        }
    }
}
