/*
 * Wraps one settable access token string, nested inside LoginRequest as stsTokenManager.
 */
namespace Fenrilin.Api.Contracts.Data;

public class StsTokenManager
{
    public string accessToken { get; set; }
}
