/*
 * Reports the tn_assigned analytics event, with GetPayload exposing the phone number as a
 * one-entry map keyed by the property name.
 */
using System.Collections.Generic;

namespace Fenrilin.Events.Analytics;
public class TNAssignedEventPayload : IEventPayload
{
    public string EventName => "tn_assigned";

    public string PhoneNumber { get; init; } = string.Empty;

    public Dictionary<string, string> GetPayload()
    {
        return new()
        {
            { nameof(PhoneNumber), PhoneNumber },
        };
    }
}
