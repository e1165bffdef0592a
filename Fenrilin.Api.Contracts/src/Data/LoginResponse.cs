/*
 * Immutable records carrying the results of a login and of a token refresh.
 */
using Newtonsoft.Json;

namespace Fenrilin.Api.Contracts.Data;

/// <summary>
/// Error and Warning are null unless the caller passes them.
/// </summary>
public record LoginResponse(string JwtToken, string RefreshToken, string UserId, bool ExistingUser, Announcement LatestAnnouncement, string Error = null, string Warning = null);

public record RefreshTokenResponse(string JwtToken, string RefreshToken);
