/*
 * Splits a notification into message parts: plain text between [nav=...]...[/nav] tags, and one
 * link part per tag. Each loop pass yields the text before the next tag, classifies the tag
 * target, then drops everything through the closing tag and searches again. Parts are yielded
 * lazily, so a malformed tag throws only when enumeration reaches it, after earlier parts were
 * already returned.
 */
using Fenrilin.UI;

namespace Fenrilin.Infrastructure
{
    public class DialogMessageParser
    {
        public IEnumerable<DialogMessagePart> Parse(string notification)
        {
            while (true)
            {
                var navStart = notification.IndexOf("[nav=", StringComparison.Ordinal);
                if (navStart < 0)
                    break;

                if (navStart > 0)
                {
                    yield return new TextDialogMessagePart(notification.Substring(0, navStart));
                }

                var tagOpenStart = navStart;
                var tagOpenEnd = notification.IndexOf("]", tagOpenStart, StringComparison.Ordinal);
                if (tagOpenEnd < 0)
                {
                    throw new ArgumentException("Invalid notification format");
                }

                var closeTagStart = notification.IndexOf("[/nav]", tagOpenEnd, StringComparison.Ordinal);
                if (closeTagStart < 0)
                {
                    throw new ArgumentException("Invalid notification format");
                }

                // Skips "[nav=" plus one character and drops the character before "]", so the
                // target is expected in quotes: [nav="#Foo"] gives "#Foo".
                var navPath = notification.Substring(tagOpenStart + 6, tagOpenEnd - tagOpenStart - 7);
                var navText = notification.Substring(tagOpenEnd + 1, closeTagStart - tagOpenEnd - 1);

                if (navPath.StartsWith("#"))
                {
                    // A "#" target names a type in UpgradeState's namespace and assembly, e.g.
                    // "#Foo" becomes "<namespace>.Foo".
                    var fullStateName = $"{typeof(UpgradeState).Namespace}.{navPath[1..]}";
                    var state = typeof(UpgradeState).Assembly.GetType(fullStateName);
                    if (state == null)
                    {
                        throw new ArgumentException($"Invalid page state {fullStateName}");
                    }
                    yield return new AppLinkDialogMessagePart(state, navText);
                }
                else if (navPath.StartsWith("mailto:"))
                {
                    yield return new MailtoMessagePart(
                        navPath[7..],
                        navText);
                }
                else
                {
                    // url
                    yield return new LinkDialogMessagePart(
                        navPath,
                        navText);
                }

                // 6 is the length of "[/nav]".
                notification = notification[(closeTagStart + 6)..];
            }

            // An empty remainder yields nothing, so an empty notification produces no parts.
            if (notification.Length > 0)
            {
                yield return new TextDialogMessagePart(notification);
            }
        }
    }
}
