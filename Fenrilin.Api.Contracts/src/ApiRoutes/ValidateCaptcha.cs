using Newtonsoft.Json;

namespace Fenrilin.Api.Contracts.ApiRoutes;

/// <summary>
/// A rejected captcha is answered with an error status, which Sender throws; the reply carries
/// nothing the client reads.
/// </summary>
public static class ValidateCaptcha
{
    public const string Route = "api/captcha/validate";

    public record ValidateCaptchaRequest(string CaptchaResponse);

    public record ValidateCaptchaResponse;

    public static Task<ValidateCaptchaResponse> SendAsync(HttpClient client, string captchaResponse) =>
        Sender.SendAsync<ValidateCaptchaResponse>(client, HttpMethod.Post, Route, JsonConvert.SerializeObject(new ValidateCaptchaRequest(captchaResponse)));
}
