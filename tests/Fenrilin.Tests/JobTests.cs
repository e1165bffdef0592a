// One test per job of ../shared/jobs.md, through the services FenrilinInitializer registers, the
// web start's host services and the API stand-in.
using Bunit;
using Fenrilin.Api.Contracts;
using Fenrilin.Api.Contracts.Formatters;
using Fenrilin.Api.Contracts.Subscriptions;
using Fenrilin.Commands;
using Fenrilin.EventSourcing;
using Fenrilin.Events;
using Fenrilin.Messaging;
using Fenrilin.Services;
using Fenrilin.Stores;
using Fenrilin.Stubs;
using Fenrilin.UI;
using Fenrilin.UI.Components;
using Fenrilin.UI.MenuPages;
using Fenrilin.UI.Pages;
using Fenrilin.User;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Fenrilin.Tests;

/// <summary>
/// Both fixtures come from the "stub" collection, so these tests run one at a time against shared
/// servers.
/// </summary>
[Collection("stub")]
public class JobTests(StubFixture stub, ExpiringStubFixture expiring)
{
    [Fact]
    public async Task Job01_SignInByEmailLinkSavesTheTokensAndOpensRecentChats()
    {
        await using var a = new Client(stub);
        var email = StubFixture.NewEmail();
        await a.SignIn(email, "415");

        var (access, refresh) = await a.Get<ITokenStore>().GetTokens();
        Assert.False(string.IsNullOrEmpty(access) || string.IsNullOrEmpty(refresh));
        Assert.True(a.App.State.LoggedIn);
        Assert.IsType<RecentChatsState>(a.App.NavigationState);
        Assert.Equal(email, a.App.User.UserState.Email);
        // The number is drawn from the area code asked for at sign-in.
        Assert.StartsWith("415", a.Number);
    }

    [Fact]
    public async Task Job02_ASavedSessionIsRestoredAndLogOutFromTheMenuEndsIt()
    {
        await using var a = await stub.SignedIn();
        // A second client over the first one's storage acts as a page reload: the saved tokens
        // restore the session without signing in.
        await using var reloaded = new Client(stub, a.Storage);
        await reloaded.Start();
        Assert.True(reloaded.App.State.LoggedIn);
        Assert.Equal(a.UserId, reloaded.UserId);
        Assert.IsType<RecentChatsState>(reloaded.App.NavigationState);

        reloaded.App.ShowMainMenu();
        await reloaded.Render(typeof(MainMenu)).TapAsync("Log out");
        await Wait.Until(() => reloaded.App.NavigationState is LoginState { Step: LoginStep.Initial });
        Assert.False(reloaded.App.State.LoggedIn);
        // Logging out clears both tokens.
        Assert.Equal((null, null), await reloaded.Get<ITokenStore>().GetTokens());
    }

    [Fact]
    public async Task Job03_FirstTimeSetupGoesThroughTierTermsAndAreaCodeToANumberAndTheSupportWelcome()
    {
        // Empty storage shows the tier questionnaire.
        await using var a = new Client(stub, new MemoryStorage());
        await a.Start();
        var cut = a.RenderLoginPage();
        await cut.TapAsync("Free: Anonymous");
        Assert.Equal("Anonymous", a.Storage["preffered-tier-questionnaire-completed"]);
        var email = StubFixture.NewEmail();
        await Wait.Retry(() => cut.Find("input[type=email]").InputAsync(email));
        await cut.TapAsync("Continue");
        var mailing = Assert.Single(a.Ctx.JSInterop.Invocations, i => i.Identifier == "firebase.signinWithEmailLink");
        Assert.Equal(email, mailing.Arguments[0]);
        // The link is built from the continue URL that the page passed to the JS call.
        var link = stub.Store.SendSignInLink(email, (string)mailing.Arguments[1]!); // what the sign-in stand-in's script does

        await using var opened = new Client(stub, a.Storage); // the mailed link opens the web app again
        // The link is in the URL before Start, so start-up finds it.
        opened.Get<NavigationManager>().NavigateTo(link);
        await opened.Start();
        cut = opened.RenderLoginPage();
        await Wait.Until(() => opened.Ctx.JSInterop.Invocations.Any(i => i.Identifier == "firebase.verifyEmailLink"));
        // The verification result is handed back as JSON, the way the JS callback would return it.
        await ((WebAuthService)opened.Get<IAuthService>()).VerifySuccess(JsonConvert.SerializeObject(stub.Store.VerifySignInLink(link)));
        await cut.TapAsync("Accept");
        await Wait.Retry(() => cut.Find("input[type=text]").ChangeAsync("212"));
        await cut.TapAsync("Continue");

        await Wait.Until(() => opened.App.NavigationState is RecentChatsState);
        Assert.StartsWith("212", opened.Number);
        cut.WaitForAssertion(() => Assert.Contains($"Your Fenrilin forever free second number, {PhoneNumberFormatter.FormatAsPhoneNumber(opened.Number)}", cut.Markup));
        await Wait.Until(() => opened.App.MessageContainer["support"].Messages.Any(m => m.Direction == MessageDirection.Incoming));
    }

    [Fact]
    public async Task Job04_RecentChatsListLastMessagesAndUnreadMarksCopyTheNumberAndOpenAChat()
    {
        await using var a = await stub.SignedIn();
        await using var b = await stub.SignedIn();
        var toA = await b.Get<UserStateRepository>().AddConversation(b.App.User, "A", a.Number);
        await b.Api.SendMessageAsync(new Message("m1", toA.Ref, MessageDirection.Outgoing, "Lunch today?", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        // Pulling first means A has B's message before the page renders.
        await a.Mediator.SendAndWait(new PullIncomingMessagesCommand(false));
        var cut = a.Render(typeof(RecentChatsPage), typeof(Overlay));

        var rows = cut.FindAll("div.h-12");
        // Support shows no last message. B's row is the formatted number followed by the last
        // message.
        Assert.Equal(["Support", PhoneNumberFormatter.FormatAsPhoneNumber(b.Number) + "Lunch today?"], rows.Select(r => r.TextContent.Trim()));
        // The bold class marks the unread conversation.
        Assert.Contains("font-semibold", rows[1].ClassList);

        await cut.TapAsync(PhoneNumberFormatter.FormatAsPhoneNumber(a.Number));
        Assert.Contains($"clipboard:{a.Number}", a.Browser.Calls);
        cut.WaitForAssertion(() => Assert.Contains("copied to the clipboard", cut.Markup));

        await cut.TapAsync("Lunch today?");
        Assert.Equal(new ConversationRef(ConversationType.User, b.UserId), Assert.IsType<ChatState>(a.App.NavigationState).Conversation);
    }

    [Fact]
    public async Task Job05_PickingAContactStartsAChatWithTheChosenNumber()
    {
        await using var a = await stub.SignedIn();
        a.App.NavigateTo<StartChatState>();
        var cut = a.Render(typeof(StartChatPage), typeof(Overlay));

        await cut.TapAsync("Select from phone contacts");
        await cut.TapAsync("555-555-5556");
        await cut.TapAsync("Start chatting");

        var chat = Assert.IsType<ChatState>(a.App.NavigationState);
        // The picked contact is stored as digits only, and those digits are also its conversation
        // key.
        Assert.Equal(new ConversationRef(ConversationType.ExternalNumber, "5555555556"), chat.Conversation);
        Assert.Equal("John Doe", (await a.Api.GetUserRecordAsync()).Conversations["5555555556"].Name);
    }

    [Fact]
    public async Task Job06_ATextSentInTheChatReachesTheOtherUser()
    {
        await using var a = await stub.SignedIn();
        await using var b = await stub.SignedIn();
        var bob = await a.Get<UserStateRepository>().AddConversation(a.App.User, "Bob", b.Number);
        a.App.NavigateTo<ChatState>(s => s with { Conversation = bob.Ref });
        var cut = a.Render(typeof(ChatPage));

        await Wait.Retry(() => cut.FindAll("textarea")[1].InputAsync("Hello Bob"));
        await Wait.Retry(() => cut.Find("div.w-10").ClickAsync(new()));
        cut.WaitForAssertion(() => Assert.Contains("Hello Bob", cut.Markup));
        // The send finishes after the click, so the test waits for the conversation's last
        // message.
        await Wait.Until(() => a.App.User.Conversations[b.UserId].LastMessage == "Hello Bob");

        await b.Mediator.SendAndWait(new PullIncomingMessagesCommand(false));
        var received = Assert.Single(b.App.MessageContainer[a.UserId].Messages);
        Assert.Equal(("Hello Bob", MessageDirection.Incoming), (received.Content, received.Direction));
    }

    [Fact]
    public async Task Job07_ChatSettingsBlockTheNumberAndRecordFeatureRequests()
    {
        await using var a = await stub.SignedIn();
        await using var b = await stub.SignedIn();
        var bob = await a.Get<UserStateRepository>().AddConversation(a.App.User, "Bob", b.Number);
        a.App.NavigateTo<ChatState>(s => s with { Conversation = bob.Ref });
        a.App.ShowChatMenu(bob);
        var cut = a.Render(typeof(ChatSettingsPage), typeof(Overlay));

        await cut.TapAsync("Disappearing messages");
        await cut.TapAsync("Block number");
        await cut.TapAsync("Yes");

        // Confirming the block returns to recent chats at once. The feature request is recorded
        // later, hence the wait.
        Assert.IsType<RecentChatsState>(a.App.NavigationState);
        await Wait.Until(async () => (await a.Api.GetUserRecordAsync()).RequestedFeatures.Contains("DisappearingMessages"));
        Assert.True((await a.Api.GetUserRecordAsync()).Conversations[b.UserId].IsBlocked);
        var toA = await b.Get<UserStateRepository>().AddConversation(b.App.User, "A", a.Number);
        await b.Api.SendMessageAsync(new Message("blocked-1", toA.Ref, MessageDirection.Outgoing, "hi", 1));
        // A cursor of 0 pulls from the start. B's own message comes back not delivered because A
        // blocked B.
        var sent = (await b.Api.PullIncomingMessagesAsync(new(0))).NewMessages.Single(m => m.Id == "blocked-1");
        Assert.Equal(MessageStatus.NotDelivered, sent.Status);
    }

    [Fact]
    public async Task Job08_BlockedContactsAreListedAndUnblocked()
    {
        await using var a = await stub.SignedIn();
        var repository = a.Get<UserStateRepository>();
        var stranger = await repository.AddConversation(a.App.User, "Stranger", "3125550199");
        await repository.BlockConversation(a.App.User, stranger.Ref);
        var cut = a.Render(typeof(BlockedContactsPage));
        Assert.Contains("3125550199", cut.Markup);

        await cut.TapAsync("Unblock");

        Assert.False((await a.Api.GetUserRecordAsync()).Conversations["3125550199"].IsBlocked);
        cut.WaitForAssertion(() => Assert.Equal("You haven't blocked anyone yet", cut.Find("h3").TextContent));
    }

    [Fact]
    public async Task Job09_SettingsShowTheNumberTierAndFetchedSubscriptionSettings()
    {
        await using var a = await stub.SignedIn();
        // Empty settings make the page fetch them.
        a.App.SubscriptionSettings = SubscriptionSettings.Empty;
        a.App.NavigateTo<SettingsState>();
        var cut = a.Render(typeof(SettingsPage));

        cut.WaitForAssertion(() => Assert.Equal("fenrilin.premium.monthly", a.App.SubscriptionSettings!.MonthlySubscriptionProductId));
        Assert.Contains("Fenrilin Free Status", cut.Markup);
        Assert.Contains($"Your number, {PhoneNumberFormatter.FormatAsPhoneNumber(a.Number)}, expires", cut.Markup);
        Assert.Contains($"Until then, you have {a.App.User.SegmentCount} left", cut.Markup);
    }

    [Fact]
    public async Task Job10_BuyingOnTheUpgradePageFailsWithTheUnpaidBillingAndTheUserStaysFree()
    {
        await using var a = await stub.SignedIn();
        a.App.NavigateTo<UpgradeState>();
        var cut = a.Render(typeof(UpgradePage), typeof(Overlay));
        cut.WaitForAssertion(() => Assert.Contains("*Billed $39.99 annually", cut.Markup));

        await cut.TapAsync("Subscribe");

        cut.WaitForAssertion(() => Assert.Contains("Upgrading failed: " + BillingStandIn.UnpaidMessage, cut.Markup));
        Assert.Null((await a.Api.GetUserRecordAsync()).SubscriptionInfo);
    }

    [Fact]
    public async Task Job11_ASubscriberWithAnExpiredNumberTakesAPastNumberBack()
    {
        // Numbers from this server expire at the next request, so sign-in lands on the
        // expired-number page.
        await using var a = await expiring.SignedIn();
        Assert.IsType<ExpiredNumberState>(a.App.NavigationState);
        // The expired number is the only one offered.
        var old = Assert.Single(await a.Api.GetAvailableNumbers());
        a.Billing.SetAnswer(Client.Paid());
        await a.Mediator.SendAndWait(new UpgradeSubscriptionCommand(12, null));
        // The refresh makes the user record show the new subscription before the page renders.
        await a.Mediator.SendQuery(new RefreshUserRecordCommandQuery());

        var cut = a.Render(typeof(ExpiredNumberPage));
        Assert.Contains("Choose a number", cut.Markup);
        await cut.TapAsync(PhoneNumberFormatter.FormatAsPhoneNumber(old));

        await Wait.Until(() => a.App.NavigationState is RecentChatsState);
        Assert.Equal([old], a.App.User.UserState.PhoneNumbers);
    }

    [Fact]
    public async Task Job12_TheMainMenuOpensItsPages()
    {
        await using var a = await stub.SignedIn();
        var cut = a.Render(typeof(Main));

        foreach (var (item, page) in new[] { ("Add number", typeof(AddAdditionalNumberPage)), ("Help", typeof(HelpPage)),
                     ("Login on another device", typeof(LoginAnotherDevicePage)) })
        {
            // The menu is reopened each time, because selecting a page closes it.
            a.App.ShowMainMenu();
            await cut.TapAsync(item);
            Assert.Equal(page, a.App.State.SelectedPage);
        }

        Assert.Contains("Feature is not yet available", a.Render(typeof(AddAdditionalNumberPage)).Markup);
        await cut.TapAsync("Receive login code");
        // The login code is six digits between tags.
        cut.WaitForAssertion(() => Assert.Matches(@">\d{6}<", cut.Markup));
    }

    [Fact]
    public async Task Job13_ALockedAccountShowsTheLockoutNoticeOnTheUpgradePage()
    {
        await using var a = await stub.SignedIn();
        // The client's current version is the expected version, so the append succeeds. The
        // refresh then picks up the lock.
        await a.Get<IAggregateEventStore>().AppendAsync("", [new UserState.Suspended(UserSuspensionType.Locked, null, "reasonable use")],
            a.App.User.UserState.Version);

        await a.Mediator.SendQuery(new RefreshUserRecordCommandQuery());

        Assert.IsType<UpgradeState>(a.App.NavigationState);
        var cut = a.Render(typeof(LockoutPage), typeof(UpgradePage));
        Assert.Contains("your account has been suspended indefinitely", cut.Markup);
        // A locked account gets no link back to recent chats.
        Assert.False(cut.HasComponent<BackToRecentChats>());
    }

    [Fact]
    public async Task Job14_DialogsFollowTheirLinksAndTheNewMessageBadgeOpensTheChat()
    {
        // This client is not signed in, so dialogs are tested without a session.
        await using var a = new Client(stub);
        var ann = new ConversationRef(ConversationType.User, "ann");
        // The conversation exists so the badge can name Ann.
        a.App.UpdateUser(u => u.AddConversation(ConversationInfo.Empty with { Ref = ann, Name = "Ann" }));
        var cut = a.Render(typeof(Overlay));
        const string message = "See [nav=\"#UpgradeState\"]the plans[/nav] or [nav=\"mailto:help@example.org\"]mail us[/nav].";

        a.Dialogs.ShowMessage(message);
        await cut.TapAsync("mail us");
        // A mailto link goes to the email service, which records only the recipients.
        Assert.Equal(["mailto:help@example.org"], a.Browser.Calls);
        a.Dialogs.ShowMessage(message);
        await cut.TapAsync("the plans");
        Assert.IsType<UpgradeState>(a.App.NavigationState);
        // Following a navigation link closes the dialog.
        Assert.Null(a.Dialogs.Overlay);

        using (a.Dialogs.ShowBusyOverlay("Requesting number..."))
        {
            cut.WaitForAssertion(() => Assert.Contains("Requesting number...", cut.Markup));
        }
        // Disposing the busy overlay removes it.
        cut.WaitForAssertion(() => Assert.DoesNotContain("Requesting number...", cut.Markup));
        a.Dialogs.ShowError("Something failed");
        await cut.TapAsync("OK");
        Assert.Null(a.Dialogs.Overlay);

        a.Dialogs.ShowNewMessageNotification(new Message("m1", ann, MessageDirection.Incoming, "hi", 1));
        await cut.TapAsync("New message from Ann");
        Assert.Equal(ann, Assert.IsType<ChatState>(a.App.NavigationState).Conversation);
        Assert.Null(a.Dialogs.NewMessageBadge);
    }

    [Fact]
    public async Task Job15_DebugLogsShowTheAppLogAndClientLogsAreUploaded()
    {
        await using var a = await stub.SignedIn();
        var cut = a.Render(typeof(DebugLogs));
        var id = Guid.NewGuid().ToString("N");

        a.Get<ILogger<JobTests>>().LogWarning("debug line {Id}", id);
        await cut.TapAsync("logs");
        cut.WaitForAssertion(() => Assert.Contains($"debug line {id}", cut.Markup));

        await a.Mediator.SendAndWait(new UploadClientLogsCommand([new ClientLogEntry(DateTime.UtcNow, "Warning", "test", id)]));
        Assert.Contains(stub.Store.ClientLogs, log => log.UserId == a.UserId && log.Entry.Message == id);
    }

    [Fact]
    public async Task Job16_TheStoreSubscriptionAndTheUserStateEventsSyncWithTheServer()
    {
        await using var a = await stub.SignedIn();
        Assert.Equal(4.99m, a.Get<Subscriptions>().FindProductPriceForInAppPurchase(1));

        a.Billing.SetAnswer(Client.Paid("fenrilin.premium.monthly"));
        await a.Mediator.SendAndWait(new UpdateSubscriptionInfoCommand());
        Assert.Equal("fenrilin.premium.monthly", (await a.Api.GetUserRecordAsync()).SubscriptionInfo?.ProductName);

        // Reading from version 0 returns every event together with the current version.
        var (events, version) = await a.Get<IAggregateEventStore>().ReadAsync("", 0);
        var replayed = UserState.Empty.Load(events, version);
        Assert.Equal((a.App.User.UserState.Version, a.App.User.UserState.Email, a.Number), (replayed.Version, replayed.Email, replayed.PhoneNumbers.Single()));
        // An append with an expected version behind the stored one is rejected.
        await Assert.ThrowsAsync<EventStoreConflictException>(() =>
            a.Get<IAggregateEventStore>().AppendAsync("", [new UserState.EmailChanged("x@example.com")], version - 1));
    }

    [Fact]
    public async Task Job17_AndroidIntentsSignInByTheLinkOpenTheNotifiedChatRegisterPushAndResume()
    {
        await using var b = await stub.SignedIn();
        await using var c = await stub.SignedIn();
        // This client has fresh storage and signs in as B through B's email link.
        await using var phone = new Client(stub); // b's account on a second device
        await phone.Start();
        var cut = phone.RenderLoginPage();
        // The referral and the tapped notification arrive before login, and they still apply after
        // sign-in: the support chat opens and the referrer is kept.
        await phone.Mediator.SendAndWait(new ReceiveReferralLink("https://app-links.example/install?referral=friend42"));
        await phone.Mediator.SendAndWait(new TryOpenConversationCommand("support")); // a tapped notification
        var link = stub.Store.SendSignInLink(b.App.User.UserState.Email, "https://app-links.example/login?verifyLink=1");
        // This is not awaited, since it can only finish after the verification the test supplies
        // below.
        phone.Mediator.Send(new EmailLinkReceivedEvent(link));
        await Wait.Until(() => phone.Ctx.JSInterop.Invocations.Any(i => i.Identifier == "firebase.verifyEmailLink"));
        await ((WebAuthService)phone.Get<IAuthService>()).VerifySuccess(JsonConvert.SerializeObject(stub.Store.VerifySignInLink(link)));

        await Wait.Until(() => phone.App.NavigationState is ChatState);
        Assert.Equal(ConversationRef.Support, ((ChatState)phone.App.NavigationState!).Conversation);
        Assert.Equal((b.UserId, "friend42"), (phone.UserId, phone.App.State.InstallReferrer));
        // Navigating by key adds to the history, so going back returns to the chat.
        phone.Get<INavigationService>().NavigateTo("#SettingsState"); // a push command's navigation key
        phone.App.NavigateBack();
        Assert.IsType<ChatState>(phone.App.NavigationState);

        await phone.Mediator.SendAndWait(new AddPushNotificationTokenCommand("push-token-1"));
        Assert.Contains("push-token-1", (await b.Api.GetUserRecordAsync()).PushNotificationTokens);
        var toB = await c.Get<UserStateRepository>().AddConversation(c.App.User, "B", b.Number);
        await c.Api.SendMessageAsync(new Message("wake-1", toB.Ref, MessageDirection.Outgoing, "wake up", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        // Resuming pulls messages, which brings in C's message.
        await phone.Mediator.SendAndWait(new AppResumedCommand());
        await Wait.Until(() => phone.App.MessageContainer[c.UserId].Messages.Any(m => m.Content == "wake up"));
    }
}
