using Fenrilin.Api.Contracts;

namespace Fenrilin;

/// <summary>
/// Hands every log entry to the LogAdded subscribers (the debug log view and the client log upload).
/// </summary>
public class InMemoryLoggingProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new InMemoryLogger(categoryName);

    public void Dispose()
    {
    }

    public class InMemoryLogger(string category) : ILogger
    {
        public static event Action<ClientLogEntry>? LogAdded;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            var message = exception == null ? formatter(state, exception) : $"{formatter(state, exception)} {exception}";
            LogAdded?.Invoke(new ClientLogEntry(DateTime.UtcNow, logLevel.ToString(), category, message));
        }
    }
}
