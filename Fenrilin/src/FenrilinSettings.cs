namespace Fenrilin;

/// <summary>
/// The host's settings, read from its configuration file at start.
/// </summary>
public class FenrilinSettings
{
    public string ApiEndpoint { get; set; } = "";
    public bool IsDevelopment { get; set; }
    public string AndroidBundleName { get; set; } = "";
    public string LocalDatabasePath { get; set; } = "";
    public string WebRootPath { get; set; } = "";
    public string DefaultProfile { get; set; } = "";
    public string FirebaseAppDomain { get; set; } = "";
}
