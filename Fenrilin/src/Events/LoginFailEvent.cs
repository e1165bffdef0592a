using Fenrilin.Framework.Events;

namespace Fenrilin.Events;

/// <summary>
/// Carries the failure message and the exception that made the login fail.
/// </summary>
public record LoginFailEvent(string Message, Exception Exception) : ICommand;
