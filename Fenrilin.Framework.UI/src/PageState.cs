namespace Fenrilin.Framework.UI;

/// <summary>
/// The state of one page; the app keeps the last one of each type and shows the current one.
/// </summary>
public abstract record PageState;

/// <summary>
/// A page reached from the main menu.
/// </summary>
public abstract record MainMenuState : PageState;

/// <summary>
/// Marks the page states that the main menu lists.
/// </summary>
public interface IMainMenuItemState;
