using Fenrilin.Api.Contracts;

namespace Fenrilin.Notifications;

public interface ISystemNotificationService
{
    void ShowNewMessagesNotification(Message message, string messageSender);
    /// <summary>
    /// navigation is optional and defaults to null when not passed.
    /// </summary>
    void ShowNotification(string title, string body, string navigation = null);
}
