// Stand-in for the analytics service: it logs each event and the user id, and gives this app
// instance an id of its own, made once per run.
using Fenrilin.Events.Analytics;
using Fenrilin.Services;
using Microsoft.Extensions.Logging;

namespace Fenrilin.Stubs;

public class AnalyticsStandIn : IFirebaseAnalyticsService
{
    private readonly ILogger<AnalyticsStandIn> _logger;
    private readonly string _appInstanceId = Guid.NewGuid().ToString("N");

    public AnalyticsStandIn(ILogger<AnalyticsStandIn> logger)
    {
        _logger = logger;
    }

    public Task LogEvent(IEventPayload eventPayload)
    {
        _logger.LogInformation("Analytics event {EventName}: {Payload}", eventPayload.EventName,
            string.Join(", ", eventPayload.GetPayload().Select(p => $"{p.Key}={p.Value}")));
        return Task.CompletedTask;
    }

    public Task<string?> GetAppInstanceIdAsync() => Task.FromResult<string?>(_appInstanceId);

    public Task SetUserIdAsync(string userId)
    {
        _logger.LogInformation("Analytics user id {UserId}", userId);
        return Task.CompletedTask;
    }
}
