/*
 * Overlay variant carrying a Blazor RenderFragment and a DisableEscape flag; Continuation is
 * passed through to Overlay.
 */
using Microsoft.AspNetCore.Components;
 
namespace Fenrilin.UI.Services;

public record DialogOverlay(RenderFragment RenderFragment, bool DisableEscape = false, Action? Continuation = null) : Overlay(Continuation);
