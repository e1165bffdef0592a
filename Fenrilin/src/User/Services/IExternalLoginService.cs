namespace Fenrilin.User.Services;

/// <summary>
/// Gives a one-time code for signing in on another device.
/// </summary>
public interface IExternalLoginService
{
    Task<string> GetLoginCodeAsync();
}
