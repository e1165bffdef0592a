using Fenrilin.Api;
using Fenrilin.Commands.QueryResultDetails;
using Fenrilin.Framework.Events;

namespace Fenrilin.Queries;

/// <summary>
/// The user's earlier numbers that can be taken back.
/// </summary>
public record GetAvailableNumbersQuery : IQuery<GetAvailableNumbersQuery, ObjectQueryResult<string[]>>
{
    private record Handler(IApiService Api, ILogger<GetAvailableNumbersQuery> Logger)
        : IQueryHandler<GetAvailableNumbersQuery, ObjectQueryResult<string[]>>
    {
        public async Task<ObjectQueryResult<string[]>> HandleAsync(GetAvailableNumbersQuery query)
        {
            try
            {
                // The array from the API is wrapped as-is in an Ok result.
                return new ObjectQueryResult<string[]>.Ok(await Api.GetAvailableNumbers());
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Error retrieving available numbers");
                // Every exception is logged and turned into an Error result, so failures reach the
                // caller as a result and not as an exception.
                return ObjectQueryResult<string[]>.Error.CreateFromCommonException(e);
            }
        }
    }
}
