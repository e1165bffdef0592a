namespace Fenrilin.Framework.Events;

public interface IMessage;

public interface ICommand : IMessage;

/// <summary>
/// A message answered by exactly one handler with a result.
/// </summary>
public interface IQuery<TQuery, TResult> : IMessage where TQuery : IQuery<TQuery, TResult>;

public interface IMessageHandler<in T> where T : IMessage
{
    Task HandleAsync(T message);
}

public interface IQueryHandler<in TQuery, TResult> where TQuery : IQuery<TQuery, TResult>
{
    Task<TResult> HandleAsync(TQuery query);
}

public class QueryOptions<TResult>
{
    internal bool HasValueOnException { get; private set; }
    internal TResult? Value { get; private set; }

    /// <summary>
    /// Answers this value instead of throwing when the handler fails.
    /// </summary>
    public QueryOptions<TResult> ValueOnException(TResult value)
    {
        HasValueOnException = true;
        Value = value;
        return this;
    }
}
