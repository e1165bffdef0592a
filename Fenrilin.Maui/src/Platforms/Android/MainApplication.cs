/*
 * Creates the Android application object and hands five platform service types as generic
 * arguments to the shared MauiProgram.CreateMauiApp, which builds the app from them.
 */
using System;
using Android.App;
using Android.Runtime;
using Fenrilin.Maui.Platforms.Android.Services;
using Fenrilin.Services;
using Microsoft.Maui.Hosting;

namespace Fenrilin.Maui.Platforms.Android;

[Application]
public class MainApplication : MauiApplication
{
    /// <summary>
    /// The Android runtime uses this handle constructor to wrap the native application object.
    /// </summary>
    public MainApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership)
    {
    }

    protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp()
    {
        return MauiProgram.CreateMauiApp<
            AndroidSystemNotificationService,
            AndroidSystemIntentService,
            WebAuthService,
            AndroidNavigationService,
            AndroidFirebaseAnalyticsService>();
    }
}
