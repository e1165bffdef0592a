/*
 * Declares record types for a new-message badge and for busy, error and message overlays.
 */
using System;
using System.Collections.Generic;
using Fenrilin.Api.Contracts;
using Fenrilin.Infrastructure;

namespace Fenrilin.UI.Services
{
    public record NewMessageBadge(Message Message);
    /// <summary>
    /// Continuation defaults to null and is passed straight to the Overlay base, as in the two
    /// records below.
    /// </summary>
    public record BusyOverlay(string Message, Action Continuation = null) : Overlay(Continuation);
    public record ErrorOverlay(string Error, Action Continuation = null) : Overlay(Continuation);
    public record MessageOverlay(IEnumerable<DialogMessagePart> Parts, Action Continuation = null) : Overlay(Continuation);
}
