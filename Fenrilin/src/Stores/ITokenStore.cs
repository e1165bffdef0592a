namespace Fenrilin.Stores;

public interface ITokenStore
{
    /// <summary>
    /// Either token may be null, so callers check both before use.
    /// </summary>
    Task<(string? AccessToken, string? RefreshToken)> GetTokens();
    Task StoreTokens(string accessToken, string refreshToken);
    Task ClearTokens();
}
