using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Fenrilin.Framework.Events;

/// <summary>
/// Dispatches messages to the handlers found in the scanned assemblies (resolved from DI on each
/// message) and to the On&lt;T&gt; subscribers. Dispatch goes by the message's runtime type.
/// </summary>
public class Mediator
{
    private readonly IServiceProvider _services;
    private readonly ILogger<Mediator> _logger;
    private readonly ILookup<Type, Type> _handlers;
    /// <summary>
    /// Used as a concurrent set; the byte value is ignored.
    /// </summary>
    private readonly ConcurrentDictionary<Subscription, byte> _subscriptions = new();

    private Mediator(IServiceProvider services, ILogger<Mediator> logger, ILookup<Type, Type> handlers)
    {
        _services = services;
        _logger = logger;
        _handlers = handlers;
    }

    /// <summary>
    /// Registers the mediator and every handler class (nested and private ones included) of the
    /// given assemblies.
    /// </summary>
    public static void Register(IServiceCollection services, params Assembly[] assemblies)
    {
        // One message type can have several handlers. A class handling several types appears once
        // under each.
        var handlers = FindHandlers(assemblies).ToLookup(h => h.MessageType, h => h.HandlerType);
        // Distinct keeps a class that handles several messages from being registered more than
        // once.
        foreach (var handlerType in handlers.SelectMany(h => h).Distinct())
        {
            services.AddTransient(handlerType);
        }

        // Built as a singleton, so handlers are resolved from the root provider, not from a
        // request scope.
        services.AddSingleton(sp => new Mediator(sp, sp.GetRequiredService<ILogger<Mediator>>(), handlers));
    }

    private static IEnumerable<(Type MessageType, Type HandlerType)> FindHandlers(IEnumerable<Assembly> assemblies) =>
        from type in assemblies.Distinct().SelectMany(a => a.GetTypes())
        where type is { IsClass: true, IsAbstract: false, ContainsGenericParameters: false }
        from contract in type.GetInterfaces()
        where contract.IsGenericType
              && (contract.GetGenericTypeDefinition() == typeof(IMessageHandler<>)
                  || contract.GetGenericTypeDefinition() == typeof(IQueryHandler<,>))
        select (contract.GetGenericArguments()[0], type);

    /// <summary>
    /// Fire and forget: failures are logged and do not reach the caller.
    /// </summary>
    public void Send<T>(T message) where T : IMessage
    {
        // The task is discarded. SendAndLog catches everything, so no exception goes unobserved.
        _ = SendAndLog(message);
    }

    private async Task SendAndLog(IMessage message)
    {
        try
        {
            await SendAndWait(message);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Handling {Message} failed", message.GetType().Name);
        }
    }

    /// <summary>
    /// Completes when every handler has finished; the first failure is rethrown.
    /// </summary>
    public async Task SendAndWait<T>(T message) where T : IMessage
    {
        // Subscribers run first and synchronously, before any handler starts. Their failures are
        // only logged.
        Notify(message);
        // Lookup is by exact runtime type, so a handler of a base type gets nothing, and no
        // handler means immediate completion. A handler that throws synchronously surfaces as
        // TargetInvocationException and stops the later ones from starting.
        var tasks = _handlers[message.GetType()]
            .Select(handlerType => (Task)handlerType.GetMethod("HandleAsync", [message.GetType()])!
                .Invoke(_services.GetRequiredService(handlerType), [message])!)
            .ToArray();
        // WhenAll waits for every handler task before rethrowing the first failure.
        await Task.WhenAll(tasks);
    }

    public async Task<TResult> SendQuery<TQuery, TResult>(IQuery<TQuery, TResult> query, Action<QueryOptions<TResult>>? configure = null)
        where TQuery : IQuery<TQuery, TResult>
    {
        var options = new QueryOptions<TResult>();
        configure?.Invoke(options);
        // configure runs outside the try, so an exception from it is never swallowed.
        try
        {
            Notify(query);
            // Single throws when zero or several handlers match. With ValueOnException, that is
            // logged and the fallback is returned.
            var handlerType = _handlers[query.GetType()].Single();
            var handler = (IQueryHandler<TQuery, TResult>)_services.GetRequiredService(handlerType);
            return await handler.HandleAsync((TQuery)query);
        }
        catch (Exception e) when (options.HasValueOnException)
        {
            _logger.LogError(e, "Query {Query} failed", query.GetType().Name);
            return options.Value!;
        }
    }

    public IDisposable On<T>(Action<T> action) where T : IMessage => On<T>(_ => true, action);

    public IDisposable On<T>(Func<T, bool> filter, Action<T> action) where T : IMessage
    {
        // The filter tests with "is T", so a subscriber of a base type also sees derived messages,
        // unlike handlers.
        var subscription = new Subscription(this, m => m is T t && filter(t), m => action((T)m));
        _subscriptions.TryAdd(subscription, 0);
        return subscription;
    }

    private void Notify(IMessage message)
    {
        // Keys is a snapshot, so subscribing or disposing inside a subscriber does not disturb
        // this loop.
        foreach (var subscription in _subscriptions.Keys.Where(s => s.Filter(message)))
        {
            try
            {
                subscription.Action(message);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Subscriber of {Message} failed", message.GetType().Name);
            }
        }
    }

    private sealed class Subscription(Mediator mediator, Func<IMessage, bool> filter, Action<IMessage> action) : IDisposable
    {
        public Func<IMessage, bool> Filter { get; } = filter;
        public Action<IMessage> Action { get; } = action;

        /// <summary>
        /// Keyed by reference, so each On call has its own entry. Disposing twice finds nothing and
        /// does no harm.
        /// </summary>
        public void Dispose() => mediator._subscriptions.TryRemove(this, out _);
    }
}
