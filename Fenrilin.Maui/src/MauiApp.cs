using Fenrilin.UI;
using Microsoft.AspNetCore.Components.WebView.Maui;

namespace Fenrilin.Maui;

/// <summary>
/// The MAUI application: its one window shows a page holding the Blazor WebView, which loads
/// wwwroot/index.html and renders the Fenrilin project's root component into its "#app" element.
/// </summary>
public class MauiApp : Application
{
    protected override Window CreateWindow(IActivationState? activationState)
    {
        var blazorWebView = new BlazorWebView { HostPage = "wwwroot/index.html" };
        blazorWebView.RootComponents.Add(new RootComponent { Selector = "#app", ComponentType = typeof(Main) });

        return new Window(new ContentPage { Content = blazorWebView });
    }
}
