using Fenrilin.EventSourcing;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Fenrilin.Api.Contracts.ApiRoutes;

/// <summary>
/// The caller's UserState event stream. Events travel with their type names ("$type") so the
/// concrete UserState events round-trip; only EventBase types are accepted when reading.
/// </summary>
public static class UserState
{
    public const string Route = "api/user-state/events";

    public static readonly JsonSerializerSettings EventJsonSettings = new()
    {
        TypeNameHandling = TypeNameHandling.Auto,
        SerializationBinder = new EventTypeBinder()
    };

    /// <summary>
    /// Events is every stored event with a version above the requested minimum, in order; Version is
    /// the stream's current version.
    /// </summary>
    public record UserStateResponse(EventBase[] Events, int Version);

    /// <summary>
    /// Version is the stream version the events were appended to; a different stored version is
    /// answered 409.
    /// </summary>
    public record UserStatePushRequest(EventBase[] Events, int Version);

    public static async Task<UserStateResponse> PullAsync(HttpClient client, int minimumVersion)
    {
        var json = await Sender.SendAsync(client, HttpMethod.Get, $"{Route}?minimumVersion={minimumVersion}");
        return JsonConvert.DeserializeObject<UserStateResponse>(json, EventJsonSettings)
               ?? throw new InvalidOperationException("Couldn't deserialize response");
    }

    public static Task PushAsync(HttpClient client, IEnumerable<EventBase> events, int version) =>
        Sender.SendAsync(client, HttpMethod.Post, Route,
            JsonConvert.SerializeObject(new UserStatePushRequest(events.ToArray(), version), EventJsonSettings));

    private class EventTypeBinder : DefaultSerializationBinder
    {
        public override Type BindToType(string? assemblyName, string typeName)
        {
            var type = assemblyName == typeof(EventBase).Assembly.GetName().Name ? base.BindToType(assemblyName, typeName) : null;
            return type != null && typeof(EventBase).IsAssignableFrom(type)
                ? type
                : throw new JsonSerializationException($"'{typeName}' is not an event type");
        }
    }
}
