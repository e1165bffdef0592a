/*
 * Keeps the app's UI state in an immutable FenrilinState and changes it only by passing record
 * `with` copies to UpdateState. Static properties hold platform and version details that are set
 * from outside. A handler on the base class's page-change event closes both menus and records the
 * page type that matches the new page state. ShowChatMenu writes the conversation into
 * ChatSettingsState before it makes the chat menu visible.
 */
using Fenrilin.Api.Contracts;
using Fenrilin.Framework.UI;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;
using Fenrilin.Messaging;

namespace Fenrilin.UI;

[SuppressMessage("ReSharper", "UnusedMember.Global")]
public class FenrilinApp : StatefulApp<FenrilinState>
{
	#region CallbackEvents

	public event Action<SubscriptionSettings>? SubscriptionSettingsChanged;

	#endregion

	#region Environment

	public static bool IsMobile { get; set; }
	public static bool IsAndroid { get; set; }
	public static bool IsIOS { get; set; }
	public static bool IsVirtual { get; set; }
	public static string? CurrentVersion { get; set; }
	public static string? CurrentBuild { get; set; }

	#endregion

	#region State

	public UserRecord User => State.User;

	public MessageContainer MessageContainer => State.MessageContainer;

	public bool IsInForeground { get; set; } = true;

	public string? InitialNavigationKey { get; set; }

	private SubscriptionSettings? subscriptionSettings = Api.Contracts.SubscriptionSettings.Empty;
	public SubscriptionSettings? SubscriptionSettings
	{
		get => subscriptionSettings;
		set
		{
			subscriptionSettings = value;
			// Raised on every assignment, including a repeated value or null; the null-forgiving
			// operator only silences the compiler.
			SubscriptionSettingsChanged?.Invoke(value!);
		}
	}
	#endregion

	public FenrilinApp(ILogger<FenrilinApp> logger) : base(new FenrilinState(), logger)
	{
		// Wiring the handler here means every page change updates SelectedPage from the moment the
		// app is constructed.
		CurrentPageChanged += OnCurrentPageChanged;
	}

	private void OnCurrentPageChanged(PageState pageState)
	{
		// The check skips a state update when neither menu is open.
		if(State.IsMainMenuVisible || State.IsChatMenuVisible)
		{
			UpdateState(s => s with
			{
				IsMainMenuVisible = false,
				IsChatMenuVisible = false
			});
		}

		// Page state types not listed fall back to RecentChatsPage, so an unknown state still
		// selects a page; a LoginState, for example, selects LoginPage.
		UpdateState(s => s with
		{
			SelectedPage = pageState switch
			{
				RecentChatsState => typeof(Fenrilin.UI.Pages.RecentChatsPage),
				ChatState => typeof(Fenrilin.UI.Pages.ChatPage),
				ChatSettingsState => typeof(Fenrilin.UI.Pages.ChatSettingsPage),
				StartChatState => typeof(Fenrilin.UI.Pages.StartChatPage),
				ExpiredNumberState => typeof(Fenrilin.UI.MenuPages.ExpiredNumberPage),
				UpgradeState => typeof(Fenrilin.UI.MenuPages.UpgradePage),
				BlockedContactsState => typeof(Fenrilin.UI.MenuPages.BlockedContactsPage),
				SettingsState => typeof(Fenrilin.UI.MenuPages.SettingsPage),
				LoginAnotherDeviceState => typeof(Fenrilin.UI.MenuPages.LoginAnotherDevicePage),
				AddAdditionalNumberState => typeof(Fenrilin.UI.MenuPages.AddAdditionalNumberPage),
				HelpState => typeof(Fenrilin.UI.MenuPages.HelpPage),
				LoginState => typeof(Fenrilin.UI.Pages.LoginPage),
				_ => typeof(Fenrilin.UI.Pages.RecentChatsPage)
			}
		});
	}

	public void UpdateUser(Func<UserRecord, UserRecord> update)
	{
		UpdateState(s => s with
		{
			User = update(s.User)
		});
	}

	public void ShowMainMenu()
	{
		UpdateState(s => s with
		{
			IsMainMenuVisible = true
		});
	}

	public void HideMainMenu()
	{
		UpdateState(s => s with
		{
			IsMainMenuVisible = false
		});
	}

	public void ShowChatMenu(ConversationInfo conversation)
	{
		// Setting the conversation first means the menu already holds it when IsChatMenuVisible
		// turns true.
		UpdatePageState<ChatSettingsState>(s => s with
		{
			Conversation = conversation
		});

		UpdateState(s => s with
		{
			IsChatMenuVisible = true
		});
	}

	public void HideChatMenu()
	{
		UpdateState(s => s with
		{
			IsChatMenuVisible = false
		});
	}
}
