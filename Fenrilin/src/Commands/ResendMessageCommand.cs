using Fenrilin.Api.Contracts;
using Fenrilin.Framework.Events;

namespace Fenrilin.Commands;

/// <summary>
/// This command is used to resend a message.
/// </summary>
/// <param name="Message">The message to resend.</param>
public record ResendMessageCommand(Message Message) : ICommand;
