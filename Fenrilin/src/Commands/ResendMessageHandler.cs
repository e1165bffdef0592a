/*
 * Passes the message to the API for resending, and exceptions from the call reach the caller.
 */
using Fenrilin.Api;
using Fenrilin.Framework.Events;

namespace Fenrilin.Commands;

public record ResendMessageHandler(IApiService Api) : IMessageHandler<ResendMessageCommand>
{
	public async Task HandleAsync(ResendMessageCommand e)
	{
		await Api.ResendMessageAsync(e.Message);
	}
}
