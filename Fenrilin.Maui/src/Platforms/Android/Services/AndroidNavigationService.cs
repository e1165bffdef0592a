using Fenrilin.Services;
using Fenrilin.UI;
using Microsoft.Maui.ApplicationModel;

namespace Fenrilin.Maui.Platforms.Android.Services;

/// <summary>
/// Page and conversation keys navigate inside the app (INavigationService's own methods); any
/// other key is a URL, handed to the system to open (browser, mail or store app).
/// </summary>
public class AndroidNavigationService : INavigationService
{
    public AndroidNavigationService(FenrilinApp app)
    {
        App = app;
    }

    public FenrilinApp App { get; }

    public void NavigateToUrl(string url)
    {
        Launcher.OpenAsync(url);
    }
}
