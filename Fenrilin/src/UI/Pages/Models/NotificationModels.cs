/*
 * Property bags shaped like a push notification payload: sender, collapse key, a title and body,
 * and a data part holding a command and a user id.
 */
namespace Fenrilin.UI.Pages.Models;
    public class Notification
    {
        public string title { get; set; }
        public string body { get; set; }
    }

    public class Data
    {
        public string Command { get; set; }
        public string UserId { get; set; }
    }

    public class GcmPushNotification
    {
        public string from { get; set; }
        public string collapseKey { get; set; }
        public Notification notification { get; set; }
        public Data data { get; set; }
    }
