/*
 * Implements the navigation interface and holds the app passed in; NavigateToUrl returns without
 * doing anything.
 */
using Fenrilin.UI;

namespace Fenrilin.Services;

public class WebNavigationService : INavigationService
{
    public WebNavigationService(FenrilinApp app)
    {
        App = app;
    }

    public void NavigateToUrl(string url)
    {
    }

    public FenrilinApp App { get; }
}
