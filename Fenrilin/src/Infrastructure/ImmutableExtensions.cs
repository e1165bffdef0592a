/*
 * Returns a new list with the first element equal to oldValue replaced by newValue, or newValue
 * appended if none matches.
 */
using System.Collections.Immutable;

namespace Fenrilin.Infrastructure;

public static class ImmutableExtensions
{
    public static ImmutableList<T> ReplaceValueOrAdd<T>(this ImmutableList<T> list, T oldValue, T newValue)
    {
        if (list.IndexOf(oldValue) >= 0)
        {
            return list.Replace(oldValue, newValue);
        }
        return list.Add(newValue);
    }
}
