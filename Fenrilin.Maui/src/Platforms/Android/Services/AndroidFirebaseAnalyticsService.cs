/*
 * Sends analytics events, reads the app instance ID, and sets the user ID through Firebase
 * Analytics on Android. Each method logs exceptions instead of throwing them. The Firebase
 * instance is bound in the constructor to Platform.CurrentActivity, so an activity must exist when
 * this service is constructed.
 */
using Android.Gms.Extensions;
using Android.OS;
using Firebase.Analytics;
using Fenrilin.Events.Analytics;
using Fenrilin.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using FirebaseAnalytics = Firebase.Analytics.FirebaseAnalytics;
using Task = System.Threading.Tasks.Task;

namespace Fenrilin.Maui.Platforms.Android.Services;

public class AndroidFirebaseAnalyticsService : IFirebaseAnalyticsService
{
    private readonly ILogger<AndroidFirebaseAnalyticsService> _logger;
    private readonly FirebaseAnalytics _firebaseAnalytics;

    public AndroidFirebaseAnalyticsService(ILogger<AndroidFirebaseAnalyticsService> logger)
    {
        _logger = logger;
        _firebaseAnalytics = FirebaseAnalytics.GetInstance(Platform.CurrentActivity!);
    }
    
    /// <summary>
    /// A null payload sends the bare event name. Otherwise each key/value pair is copied into a
    /// Bundle with PutString, so every parameter reaches Firebase as a string.
    /// </summary>
    public async Task LogEvent(IEventPayload eventPayload)
    {
        var payload = eventPayload.GetPayload();
        
        _logger.LogDebug("Sendding event: " + eventPayload.EventName);
        
        try
        {
            if (payload is null)
                _firebaseAnalytics.LogEvent(eventPayload.EventName, null);

            else
            {
                var bundle = new Bundle();

                foreach (var (key, value) in payload) 
                    bundle.PutString(key, value);

                _firebaseAnalytics.LogEvent(eventPayload.EventName, bundle);
            }
        }
        catch(Exception exception)
        {
            _logger.LogError(exception, "Sending analytics event failure.");
        }
    }

    /// <summary>
    /// Starts from string.Empty, so a failed lookup returns that rather than null; a successful
    /// Java result is converted with ToString.
    /// </summary>
    public async Task<string?> GetAppInstanceIdAsync()
    {
        var appInstanceId = string.Empty;

        try
        {
            var result = await _firebaseAnalytics.GetAppInstanceId();
            appInstanceId = result.ToString();
        }
        catch(Exception exception)
        {
            _logger.LogError(exception, "Initialize and send to api, firebase instance id failure.");
        }

        return appInstanceId;
    }

    /// <summary>
    /// A failure is only logged, and the returned task still completes normally.
    /// </summary>
    public async Task SetUserIdAsync(string userId)
    {
        try
        {
            _firebaseAnalytics.SetUserId(userId);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Set firebase analytics user id failure.");
        }
    }
}
