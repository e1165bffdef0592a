namespace Fenrilin.Api.Contracts.PushNotifications;

/// <summary>
/// A command that arrived as a system notification; IsHandled is set once the app has acted on it.
/// </summary>
public interface ISystemNotificationCommand
{
    bool IsHandled { get; set; }
}

/// <summary>
/// A command that carries a navigation key ("#PageState", "$conversation" or a URL).
/// </summary>
public interface INavigationCommand
{
    string? Navigation { get; }
}
