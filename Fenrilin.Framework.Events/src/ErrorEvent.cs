using System;

namespace Fenrilin.Framework.Events;

/// <summary>
/// Global event sent when something goes wrong.
/// </summary>
public record ErrorEvent(string Message, Exception? Exception = null, bool ShowMessageOverlay = false) : ICommand;
