/*
 * Wraps MAUI SecureStorage. Reads return null both for a missing key and for a read error, which
 * is logged. Writes let exceptions propagate to the caller. Remove runs synchronously and discards
 * whether the key existed.
 */
using Fenrilin.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;

namespace Fenrilin.Maui.Services;

public class SecureStorageService : ISecureStorageService
{
    private readonly ISecureStorage _secureStorage;
    private readonly ILogger<SecureStorageService> _logger;

    public SecureStorageService(ILogger<SecureStorageService> logger)
    {
        _secureStorage = SecureStorage.Default;
        _logger = logger;
    }

    public async Task<string?> GetAsync(string key)
    {
        string? storageValue = null;
        try
        {
            storageValue = await _secureStorage.GetAsync(key);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error getting a value from secure storage.");
        }

        return storageValue;
    }

    public async Task SetAsync(string key, string value)
    {
        await _secureStorage.SetAsync(key, value);
    }

    public Task Remove(string key)
    {
        _secureStorage.Remove(key);
        return Task.CompletedTask;
    }
}
