/*
 * Abstract base record for overlays whose only state is an optional Continuation delegate, null by
 * default.
 */
using Microsoft.AspNetCore.Components;

namespace Fenrilin.UI.Services;

public abstract record Overlay(Action? Continuation = null);
