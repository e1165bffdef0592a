using Fenrilin.Framework.Events;

namespace Fenrilin.Events;

/// <summary>
/// A sign-in email link opened the app; the login page verifies it.
/// </summary>
public record EmailLinkReceivedEvent(string EmailLink) : ICommand;
