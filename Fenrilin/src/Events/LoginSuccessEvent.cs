using Fenrilin.Api.Contracts;
using Fenrilin.Framework.Events;

namespace Fenrilin.Events;

/// <summary>
/// Sent once the API has accepted a login and the user record is loaded.
/// </summary>
public record LoginSuccessEvent(string JwtToken, string RefreshToken, UserRecord UserRecord, bool IsNewUser) : ICommand;
