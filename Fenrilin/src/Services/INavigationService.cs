/*
 * Sends a navigation key to one of three targets by its first character. A "#" key names a page
 * state type that is found by reflection. A "$" key names a conversation id in the user's
 * conversations. Any other key goes to NavigateToUrl, the only navigation member without a default
 * body.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Fenrilin.UI;

namespace Fenrilin.Services;

public interface INavigationService
{
    FenrilinApp App { get; }

    void NavigateToUrl(string url);

    void NavigateTo(string key)
    {
        if (key.StartsWith("#"))
        {
            NavigateToPage(key);
        }
        else if (key.StartsWith("$"))
        {
            NavigateToConversation(key);
        }
        else
        {
            NavigateToUrl(key);
        }
    }

    void NavigateToPage(string pageKey)
    {
        // The "#" is dropped and the rest is joined to UpgradeState's namespace. For example,
        // "#UpgradeState" becomes that namespace plus ".UpgradeState". The type must be in the
        // same assembly as UpgradeState.
        var typeName = typeof(UpgradeState).Namespace + "." + pageKey[1..];
        var pageStateType = typeof(UpgradeState).Assembly.GetType(typeName);
        if (pageStateType == null)
            throw new ArgumentException("Invalid page state " + typeName);

        App.GetType()
            .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy)
            .Where(
                m =>
                    m.Name == nameof(App.NavigateTo) && m.GetParameters().Length == 0
            )
            .ToArray()
            .First()
            .MakeGenericMethod(pageStateType)
            .Invoke(App, Array.Empty<object>());
    }

    void NavigateToConversation(string key)
    {
        var id = key[1..];
        // An id that is not among the user's conversations is ignored, and no navigation happens.
        if (App.User.Conversations.TryGetValue(id, out var conversation))
        {
            App.NavigateTo<ChatState>(s => s with { Conversation = conversation.Ref });
        }
    }
}
