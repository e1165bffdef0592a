/*
 * Base class for app pages that adds mediator event handling to the stateful page base. Each
 * Handle call registers a handler, optionally filtered, and passes the subscription to
 * AddDisposable, which ties it to the page's disposables.
 */
using Fenrilin.Framework.Events;
using Fenrilin.Framework.UI;
using Fenrilin.UI.Infrastructure;
using Fenrilin.UI.Services;
using Fenrilin.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using System;

namespace Fenrilin.UI.Infrastructure;

public abstract class FenrilinPage<TPageState>
    : StatefulPage<TPageState, FenrilinApp, FenrilinState>
    where TPageState : PageState, new()
{
    [Inject] protected Mediator Mediator { get; set; } = default!;

    public void Handle<TEvent>(Action<TEvent> action)
        where TEvent : IMessage => AddDisposable(Mediator.On(action));

    public void Handle<TEvent>(Func<TEvent, bool> filter, Action<TEvent> action)
        where TEvent : IMessage => AddDisposable(Mediator.On(filter, action));
}
