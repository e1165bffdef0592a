using Android.Content;
using Fenrilin.Services;
using Microsoft.Maui;

namespace Fenrilin.Maui.Platforms.Android.Services;

public class AndroidSystemIntentService : ISystemIntentService
{
    /// <summary>
    /// The chooser's task is already complete when it returns, so this does not wait for the user
    /// to pick a target.
    /// </summary>
    public Task SharePlainText(string subject, string text)
    {
        var sendingIntent = new Intent(Intent.ActionSend);

        // Setting the MIME type and adding a subject.
        sendingIntent.SetType("text/plain");
        sendingIntent.PutExtra(Intent.ExtraSubject, subject);

        // Adding text to Intent with ActionSend.
        sendingIntent.PutExtra(Intent.ExtraText, text);
        // Android requires NewTask when an activity is started from the application context rather
        // than from an activity.
        sendingIntent.AddFlags(ActivityFlags.NewTask);
        
        // Creating an Intent chooser.
        var chooserIntent = Intent.CreateChooser(sendingIntent, "Share using");

        // Adding the flags to Chooser Intent.
        chooserIntent.AddFlags(ActivityFlags.NewTask);
        
        // Using the application context to start the new intent.
        MauiApplication.Current.StartActivity(chooserIntent);
        
        return Task.CompletedTask;
    }
}
