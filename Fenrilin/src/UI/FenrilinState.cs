using Fenrilin.Api.Contracts;
using Fenrilin.Api.Contracts.Data;
using Fenrilin.Api.Contracts.Enums;
using Fenrilin.Framework.UI;
using Fenrilin.Messaging;

namespace Fenrilin.UI;

public record FenrilinState(
    UserRecord User,
    MessageContainer MessageContainer,
    DevicePlatform DevicePlatform = DevicePlatform.Desktop,
    bool LoggedIn = false,
    bool IsMainMenuVisible = false,
    bool IsChatMenuVisible = false,
    Type? SelectedPage = null,
    string? ConversationToOpenOnLogin = null,
    string? InstallReferrer = null,
    string? PhoneAccountEmail = null)
{
    /// <summary>
    /// All other fields take their defaults here: Desktop platform, logged out, menus hidden and no
    /// selected page.
    /// </summary>
    public FenrilinState() : this(UserRecord.Empty, MessageContainer.Empty)
    {
    }
}

public enum LoginStep
{
    Initial,
    PrefferedTierQuestionnaire,
    WaitingForEmailLink,
    VerifyingEmailLink,
    TermsOfService,
    AreaCodeSelection,
    LoggingIn,
    RedirectedAfterAccessRevoked,
    RedirectedAfterAccountClosed
}

public record LoginState(LoginStep Step, string? Email, LoginRequest? LoginRequest = null) : PageState
{
    /// <summary>
    /// The default is the Initial step with no email and no request. Page state types used with
    /// FenrilinPage need a public parameterless constructor.
    /// </summary>
    public LoginState() : this(LoginStep.Initial, null)
    {
    }
}

public record RecentChatsState : PageState;

public record StartChatState : PageState;

public record ChatState(ConversationRef? Conversation = null) : PageState
{
    /// <summary>
    /// A constructor whose parameters are all optional does not satisfy a new() constraint, so this
    /// explicit parameterless one is required. It leaves no conversation selected.
    /// </summary>
    public ChatState() : this((ConversationRef?)null)
    {
    }
}

public record ChatSettingsState(ConversationInfo? Conversation = null) : PageState
{
    public ChatSettingsState() : this((ConversationInfo?)null)
    {
    }
}

public record LockoutState : PageState;
