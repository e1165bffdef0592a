/*
 * Keeps the access and refresh tokens in secure storage under two fixed keys, and reads, writes
 * and removes them as a pair.
 */
using System.Security.Cryptography;
using System.Threading.Tasks;
using Fenrilin.Services;

namespace Fenrilin.Stores;

public class TokenStore : ITokenStore
{
    private const string ApiKeyStorageKey = "api-key";
    private const string ApiRefreshKeyStorageKey = "api-refresh-key";

    private ISecureStorageService _secureStorageService;

    public TokenStore(ISecureStorageService secureStorageService)
    {
        _secureStorageService = secureStorageService;
    }

    /// <summary>
    /// The two entries are read one at a time, so either value can be null on its own when it was
    /// never stored or has been removed.
    /// </summary>
    public async Task<(string? AccessToken, string? RefreshToken)> GetTokens()
    {
        var accessToken = await _secureStorageService.GetAsync(ApiKeyStorageKey);
        var refreshToken = await _secureStorageService.GetAsync(ApiRefreshKeyStorageKey);

        return (accessToken, refreshToken);
    }

    public async Task StoreTokens(string accessToken, string refreshToken)
    {
        // The access token is written first and the refresh token second, and each write is
        // awaited before the next starts.
        await _secureStorageService.SetAsync(ApiKeyStorageKey, accessToken);
        await _secureStorageService.SetAsync(ApiRefreshKeyStorageKey, refreshToken);
    }

    public async Task ClearTokens()
    {
        await _secureStorageService.Remove(ApiKeyStorageKey);
        await _secureStorageService.Remove(ApiRefreshKeyStorageKey);
    }
}
