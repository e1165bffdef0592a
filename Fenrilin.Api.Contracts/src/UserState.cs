/*
 * Models a user account as an event-sourced record that tracks email, phone numbers, free segment
 * allowance and suspension. Public commands validate against the current state and pass a new
 * event to the inherited Append. Apply sends each event to a private When handler, which returns a
 * modified copy. Only those handlers change state fields. The Is* flags are computed on read
 * against the current UTC clock.
 */
using System.Collections.Immutable;
using Newtonsoft.Json;
using Fenrilin.EventSourcing;

namespace Fenrilin.Api.Contracts;

public record UserState(
    string UserId,
    string Email,
    DateTime CreatedAt,
    ImmutableList<string> PhoneNumbers,
    int FreeSegmentsAllowed,
    DateTime NextSegmentReset,
    DateTime? SuspendExpirationDate,
    UserSuspensionType? SuspensionType,
    int SuspensionCount,
    int Version,
    ImmutableList<EventBase> UncommittedEvents) : EventAggregate<UserState>(Version, UncommittedEvents)
{
    /// <summary>
    /// Builds a new instance on every access, so NextSegmentReset is 30 days from that moment
    /// rather than a fixed date.
    /// </summary>
    [JsonIgnore]
    public static UserState Empty => new UserState("", "", DateTime.MinValue, ImmutableList<string>.Empty, 0, DateTime.UtcNow.AddDays(30), default, default, 0, 0, ImmutableList<EventBase>.Empty);

    /// <summary>
    /// A null expiration means the suspension never ends. A null SuspensionType makes the lifted
    /// comparison false. Any type whose enum value is at or above Disabled counts.
    /// </summary>
    [JsonIgnore]
    public bool IsDisabled => (SuspendExpirationDate is null || SuspendExpirationDate > DateTime.UtcNow)
                              && SuspensionType >= UserSuspensionType.Disabled;

    /// <summary>
    /// Same rule as IsDisabled with Locked as the threshold. For example, a suspension that expired
    /// yesterday yields false whatever its type.
    /// </summary>
    [JsonIgnore]
    public bool IsLocked => (SuspendExpirationDate is null || SuspendExpirationDate > DateTime.UtcNow)
                            && SuspensionType >= UserSuspensionType.Locked;

    [JsonIgnore]
    public bool IsClosed => (SuspendExpirationDate is null || SuspendExpirationDate > DateTime.UtcNow)
                            && SuspensionType >= UserSuspensionType.Closed;

    public UserState CreateUser(string email, string userId)
    {
        // A Version above zero means history already exists, so creating the user twice is
        // rejected.
        if (Version > 0)
        {
            throw new InvalidOperationException("User already exists");
        }

        // The timestamp is set here because When(UserCreated) copies it into CreatedAt.
        return Append(new UserCreated(email, userId)
        {
            DateTime = DateTime.UtcNow
        });
    }

    public UserState AssignNumber(string number)
    {
        // Assigning an already held number adds no event and returns the same instance.
        return PhoneNumbers.Contains(number)
            ? this
            : Append(new NumberAssigned(number));
    }

    public UserState RemoveNumber(string number)
    {
        // Removing a number that is not held throws instead of being ignored, unlike AssignNumber.
        return PhoneNumbers.Contains(number)
            ? Append(new NumberRemoved(number))
            : throw new InvalidOperationException("Number not assigned");
    }

    public UserState ResetSegments(int segmentCount, int freeResetDateRenewalDays)
    {
        // The next reset date is counted from now, not from the previous NextSegmentReset.
        return Append(new SegmentsReset(segmentCount, DateTime.UtcNow.AddDays(freeResetDateRenewalDays)));
    }

    public UserState SuspendUser(UserSuspensionType suspensionType, TimeSpan? period, string? reason)
    {
        // A null period stores a null expiration, which the Is* flags treat as indefinite.
        DateTime? expDate = period is null ? null : DateTime.UtcNow + period;
        return Append(new Suspended(suspensionType, expDate, reason));
    }

    public UserState UnsuspendUser()
    {
        return Append(new Unsuspended());
    }

    public UserState ChangeEmail(string newEmail)
    {
        return Append(new EmailChanged(newEmail));
    }

    private UserState When(UserCreated userCreated)
    {
        return this with
        {
            UserId = userCreated.UserId,
            Email = userCreated.Email,
            CreatedAt = userCreated.DateTime
        };
    }

    private UserState When(NumberAssigned e)
    {
        return this with
        {
            PhoneNumbers = PhoneNumbers.Add(e.Number)
        };
    }

    private UserState When(NumberRemoved e)
    {
        return this with
        {
            PhoneNumbers = PhoneNumbers.Remove(e.Number)
        };
    }

    private UserState When(Suspended e)
    {
        // Each suspension increments SuspensionCount, and the new type replaces any earlier one.
        return this with
        {
            SuspensionType = e.SuspensionType,
            SuspensionCount = SuspensionCount + 1,
            SuspendExpirationDate = e.ExpirationDate
        };
    }

    private UserState When(Unsuspended e)
    {
        // SuspensionCount is left as is, so it keeps counting past suspensions.
        return this with
        {
            SuspensionType = null,
            SuspendExpirationDate = null
        };
    }

    private UserState When(SegmentsReset e)
    {
        return this with
        {
            FreeSegmentsAllowed = e.NewAmount,
            NextSegmentReset = e.NextSegmentReset
        };
    }

    private UserState When(EmailChanged e)
    {
        return this with
        {
            Email = e.NewEmail
        };
    }

    protected override UserState Apply(EventBase eventRecord)
    {
        // Event types without a handler leave the state unchanged.
        return eventRecord switch
        {
            UserCreated e => When(e),
            NumberAssigned e => When(e),
            NumberRemoved e => When(e),
            Suspended e => When(e),
            Unsuspended e => When(e),
            SegmentsReset e => When(e),
            EmailChanged e => When(e),
            _ => this
        };
    }

    public record UserCreated(string Email, string UserId) : EventBase
    {
        /// <summary>
        /// This is settable so that CreateUser can stamp the creation time.
        /// </summary>
        public override DateTime DateTime { get; set; }
    }

    public record NumberAssigned(string Number) : EventBase;

    public record NumberRemoved(string Number) : EventBase;

    public record SegmentsReset(int NewAmount, DateTime NextSegmentReset) : EventBase;

    public record Suspended(UserSuspensionType SuspensionType, DateTime? ExpirationDate, string Reason) : EventBase;

    public record Unsuspended() : EventBase;

    public record EmailChanged(string NewEmail) : EventBase;
}
