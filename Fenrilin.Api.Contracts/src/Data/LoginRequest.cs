/*
 * Holds login request data as plain settable properties, including a nested access-token holder
 * and a bypassTokenVerification flag.
 */
namespace Fenrilin.Api.Contracts.Data;

public class LoginRequest
{
    public string UserId { get; set; }

    public string PreferredAreaCode { get; set; }

    public string email { get; set; }

    public StsTokenManager stsTokenManager { get; set; }

    public bool bypassTokenVerification { get; set; }

    public string AppInstanceId { get; set; }
}
