/*
 * Records that name page states for navigation, most of them marked as main menu items; only
 * UpgradeState carries data, an optional page to return to.
 */
using Fenrilin.Framework.UI;

namespace Fenrilin.UI;

public record UpgradeState(PageState? BackLink = null) : MainMenuState, IMainMenuItemState
{
    /// <summary>
    /// The cast makes this call the primary constructor instead of itself, leaving BackLink null.
    /// </summary>
    public UpgradeState() : this((PageState?)null)
    {
    }
}

public record BlockedContactsState : MainMenuState, IMainMenuItemState;

public record LoginAnotherDeviceState : MainMenuState, IMainMenuItemState;

public record SettingsState : MainMenuState, IMainMenuItemState;

public record AddAdditionalNumberState : MainMenuState, IMainMenuItemState;

public record HelpState : MainMenuState, IMainMenuItemState;

public record BlockedNumberPageState : MainMenuState, IMainMenuItemState;

/// <summary>
/// Derives from PageState directly, so it is not a main menu item.
/// </summary>
public record ExpiredNumberState : PageState;
