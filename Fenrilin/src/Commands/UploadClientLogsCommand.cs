using Fenrilin.Api;
using Fenrilin.Api.Contracts;
using Fenrilin.Framework.Events;

namespace Fenrilin.Commands;

public record UploadClientLogsCommand(ClientLogEntry[] Logs) : ICommand
{
    private record Handler(IApiService Api) : IMessageHandler<UploadClientLogsCommand>
    {
        public async Task HandleAsync(UploadClientLogsCommand e)
        {
            try
            {
                await Api.UploadClientLogs(e.Logs);
            }
            catch (Exception ex)
            {
                // Written to the console, not to a logger: a logged failure would become a log entry
                // to upload, and a failing upload would feed itself.
                Console.WriteLine($"Uploading client logs failed: {ex.Message}");
            }
        }
    }
}
