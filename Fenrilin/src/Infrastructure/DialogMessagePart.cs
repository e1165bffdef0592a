namespace Fenrilin.Infrastructure;

public abstract record DialogMessagePart(string Text);

public record TextDialogMessagePart(string Text) : DialogMessagePart(Text);

public record LinkDialogMessagePart(string Url, string Text) : DialogMessagePart(Text);

/// <summary>
/// A link to a page of the app; PageState is the page state type to navigate to.
/// </summary>
public record AppLinkDialogMessagePart(Type PageState, string Text) : DialogMessagePart(Text);

public record MailtoMessagePart(string Email, string Text) : DialogMessagePart(Text);
