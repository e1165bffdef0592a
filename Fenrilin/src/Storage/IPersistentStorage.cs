namespace Fenrilin.Storage;

/// <summary>
/// Plain, unencrypted key-value storage that outlives the app session.
/// </summary>
public interface IPersistentStorage
{
    Task SetAsync(string key, string value);
    Task<string?> GetAsync(string key);
}
