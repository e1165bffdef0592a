using Fenrilin.Infrastructure;

namespace Fenrilin.Commands.QueryResultDetails;

public enum QueryResultFailureReason
{
    Unknown,
    NetworkError,
    InternalServicesError,
    InternalServicesAccessDenied
}

/// <summary>
/// A query's answer: Ok with its data, or Error with the reason it failed.
/// </summary>
public abstract record ObjectQueryResult<T>
{
    public bool HasData => this is Ok;

    public record Ok(T Data) : ObjectQueryResult<T>;

    public record Error(QueryResultFailureReason Reason, string Message) : ObjectQueryResult<T>
    {
        public static Error CreateFromCommonException(Exception exception) =>
            new(exception.TryExtractFailureReasonFromException(), exception.Message);
    }
}
