/*
 * Forwards a RequestFeatureCommand's feature name to the API with no local error handling, so
 * failures propagate to the caller.
 */
using Fenrilin.Api;
using Fenrilin.Framework.Events;

namespace Fenrilin.Commands;

public record RequestFeatureCommand(string FeatureName): ICommand;
internal record RequestFeatureHandler(IApiService ApiService, ILogger<RequestFeatureHandler> _logger) : IMessageHandler<RequestFeatureCommand>
{
    public async Task HandleAsync(RequestFeatureCommand e)
    {
        await ApiService.SendFeatureRequest(e.FeatureName);
    }
}
