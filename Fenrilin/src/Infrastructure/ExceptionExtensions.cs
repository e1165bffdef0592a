/*
 * Maps an exception to a query failure reason by its type and, for HTTP errors, its status code.
 */
using System.Net;
using Fenrilin.Commands.QueryResultDetails;

namespace Fenrilin.Infrastructure;

public static class ExceptionExtensions
{
    public static QueryResultFailureReason TryExtractFailureReasonFromException<T>(this T exception)
        where T : Exception
    {
        // Arms are tested in order, so the Unauthorized case must come before the general
        // HttpRequestException arm; anything unmatched is Unknown.
        return exception switch
        {
            HttpRequestException { StatusCode: HttpStatusCode.Unauthorized } =>
                QueryResultFailureReason.InternalServicesAccessDenied,

            HttpRequestException =>
                QueryResultFailureReason.InternalServicesError,

            WebException =>
                QueryResultFailureReason.NetworkError,

            _ =>
                QueryResultFailureReason.Unknown
        };
    }
}
