/*
 * Implements the system notification interface; both notification calls accept their arguments and
 * return immediately without doing anything.
 */
using Fenrilin.Api.Contracts;

namespace Fenrilin.Notifications;

public class WebSystemNotificationService : ISystemNotificationService
{
    public void ShowNewMessagesNotification(Message message, string messageSender)
    {
    }

    public void ShowNotification(string title, string body, string navigation = null)
    {
    }
}
