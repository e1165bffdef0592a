// The rules, branches and error paths the jobs rest on, through the client's own services and the
// API stand-in.
using System.Net;
using Bunit;
using Fenrilin.Api.Contracts;
using Fenrilin.Api.Contracts.Data;
using Fenrilin.Api.Contracts.Formatters;
using Fenrilin.Commands;
using Fenrilin.EventSourcing;
using Fenrilin.Messaging;
using Fenrilin.Stores;
using Fenrilin.UI;
using Fenrilin.UI.Components;
using Fenrilin.UI.MenuPages;
using Fenrilin.UI.Pages;
using ErrorOverlay = Fenrilin.UI.Services.ErrorOverlay;
using Fenrilin.User;
using Microsoft.AspNetCore.Components;

namespace Fenrilin.Tests;

/// <summary>
/// The collection shares one stub store across these tests, so they use fresh emails and users
/// rather than fixed ones.
/// </summary>
[Collection("stub")]
public class RuleTests(StubFixture stub, ExpiringStubFixture expiring)
{
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Bad format, no invitation, old version and the review account each stop before mailing. Only
    /// the plain invited address reaches the sign-in link call checked below.
    /// </summary>
    [Theory]
    [InlineData("not-an-email", "1.0.0", "Please enter a valid email address")]
    [InlineData("someone@nowhere.org", "1.0.0", "Only users that have been invited")]
    [InlineData("new@example.com", "0.9", "Please update your application")]
    [InlineData("review@example.com", "1.0.0", "Accept")]
    [InlineData("new@example.com", "1.0.0", "please tap on the link in the email sent to new@example.com")]
    public async Task TheLoginPageChecksTheEmailBeforeTheLinkIsMailed(string email, string version, string shown)
    {
        await using var a = new Client(stub, version: version);
        await a.Start();
        var cut = a.RenderLoginPage();

        // The email field may not be rendered yet, so the lookup is retried.
        await Wait.Retry(() => cut.Find("input[type=email]").InputAsync(email));
        await cut.TapAsync("Continue");

        cut.WaitForAssertion(() => Assert.Contains(shown, cut.Markup));
        Assert.Equal(shown.StartsWith("please tap"), a.Ctx.JSInterop.Invocations.Any(i => i.Identifier == "firebase.signinWithEmailLink"));
    }

    [Fact]
    public async Task AnEmailCorrectedWithinAMinuteGetsItsOwnLink()
    {
        await using var a = new Client(stub);
        await a.Start();
        var cut = a.RenderLoginPage();

        // Two fresh addresses in a row must each get their own link call. Hiding the overlay
        // clears the first confirmation before the second entry.
        var emails = new[] { StubFixture.NewEmail(), StubFixture.NewEmail() };
        foreach (var email in emails)
        {
            a.Dialogs.HideOverlay();
            await Wait.Retry(() => cut.Find("input[type=email]").InputAsync(email));
            await cut.TapAsync("Continue");
            cut.WaitForAssertion(() => Assert.Contains($"the email sent to {email}", cut.Markup));
        }

        // Each address is sent as the first argument, in the order entered.
        Assert.Equal(emails, a.Ctx.JSInterop.Invocations["firebase.signinWithEmailLink"].Select(i => (string)i.Arguments[0]!));
    }

    [Theory]
    [InlineData("{new}@example.com", true, "", "Token verification can only be skipped for the review account")]
    [InlineData("someone@nowhere.org", false, "", "This email address has not been invited")]
    [InlineData("{new}@example.com", false, "12a", "An area code is three digits")]
    public async Task ARefusedLoginShowsTheServersReasonAndKeepsNoToken(string email, bool bypass, string areaCode, string error)
    {
        await using var a = new Client(stub);
        await a.Start();
        // A random part makes the address new even in the shared store.
        email = email.Replace("{new}", Guid.NewGuid().ToString("N"));
        var request = bypass
            ? new LoginRequest { email = email, bypassTokenVerification = true }
            : stub.Store.VerifySignInLink(stub.Store.SendSignInLink(email, "http://127.0.0.1/login?verifyLink=1"));
        request.PreferredAreaCode = areaCode;

        // The server refuses a bypass for a non-review account, an uninvited address and a
        // non-numeric area code. Its message is shown as is, and neither a token nor a login is
        // left behind.
        Assert.False(await a.Mediator.SendQuery(new RequestLoginCommand(request)));
        Assert.Equal(error, Assert.IsType<ErrorOverlay>(a.Dialogs.Overlay).Error);
        Assert.False(a.Api.HasApiToken() || a.App.State.LoggedIn);
    }

    [Fact]
    public async Task RevokedTokensSignTheUserOutToTheRevokedDialog()
    {
        await using var a = await stub.SignedIn();
        // Revoking on the server makes the next refresh fail. The client then clears both stored
        // tokens and shows the revoked step.
        stub.Store.RevokeTokens(a.UserId);

        Assert.False((await a.Mediator.SendQuery(new RefreshUserRecordCommandQuery())).HasData);

        Assert.Equal(LoginStep.RedirectedAfterAccessRevoked, Assert.IsType<LoginState>(a.App.NavigationState).Step);
        Assert.Equal((null, null), await a.Get<ITokenStore>().GetTokens());
        Assert.False(a.App.State.LoggedIn || a.Api.HasApiToken());
        var cut = a.Render(typeof(LoginPage));
        Assert.Contains("Your access has been revoked", cut.Markup);
        await cut.TapAsync("OK");
        cut.WaitForAssertion(() => Assert.Contains("Enter your email address below", cut.Markup));
    }

    [Fact]
    public async Task AnExpiredAccessTokenIsRefreshedAndTheRequestRepeatedWithItsBody()
    {
        await using var a = await stub.SignedIn();
        var (access, refresh) = await a.Get<ITokenStore>().GetTokens();
        // Only the access token is made invalid while the refresh token still works. "Video"
        // showing up in the record proves the request was repeated with its body after the
        // refresh.
        a.Api.SetApiTokens("expired-token", refresh!);

        await a.Api.SendFeatureRequest("Video");

        Assert.Contains("Video", (await a.Api.GetUserRecordAsync()).RequestedFeatures);
        var (newAccess, newRefresh) = await a.Get<ITokenStore>().GetTokens();
        Assert.NotEqual((access, refresh), (newAccess, newRefresh));
        Assert.True(a.App.State.LoggedIn);
    }

    [Theory]
    [InlineData(UserSuspensionType.Disabled, typeof(ExpiredNumberState), "refresh")]
    [InlineData(UserSuspensionType.Closed, typeof(LoginState), "update")]
    [InlineData(UserSuspensionType.Closed, typeof(LoginState), "reload")]
    public async Task ASuspensionOnTheServerTakesTheUserToItsPage(UserSuspensionType type, Type page, string arrival)
    {
        await using var signedIn = await stub.SignedIn();
        // The suspension is written straight to the event store at the current version. The client
        // has to pick it up by refreshing, by its next write, or by starting fresh on the same
        // storage.
        await signedIn.Get<IAggregateEventStore>().AppendAsync("", [new UserState.Suspended(type, null, "test")], signedIn.App.User.UserState.Version);
        await using var reloaded = arrival == "reload" ? new Client(stub, signedIn.Storage) : null;
        var a = reloaded ?? signedIn;

        if (reloaded != null)
            await reloaded.Start();
        else if (arrival == "update")
            await a.Get<UserStateRepository>().ChangeConversationName(a.App.User, ConversationRef.Support, "Help desk");
        else
            await a.Mediator.SendQuery(new RefreshUserRecordCommandQuery());

        Assert.IsType(page, a.App.NavigationState);
        if (type == UserSuspensionType.Closed)
        {
            Assert.Equal(LoginStep.RedirectedAfterAccountClosed, ((LoginState)a.App.NavigationState!).Step);
            var cut = a.Render(typeof(Main));
            Assert.Contains("Your account has been closed", cut.Markup);
            // A closed account is not described as suspended.
            Assert.DoesNotContain("suspended", cut.Markup);
            await cut.TapAsync("Visit support");
            await Wait.Until(() => a.Get<NavigationManager>().Uri.Contains("account-closed"));
        }
    }

    [Fact]
    public async Task TwoDevicesChangingTheSameRecordBothLand()
    {
        await using var a = await stub.SignedIn();
        // Sharing storage makes the second client the same user. Its record is taken before the
        // first client adds Ann, so the rename below starts from an older copy.
        await using var secondDevice = new Client(stub, a.Storage);
        await secondDevice.Start();
        var stale = secondDevice.App.User;

        await a.Get<UserStateRepository>().AddConversation(a.App.User, "Ann", "2025550111");
        await secondDevice.Get<UserStateRepository>().ChangeConversationName(stale, ConversationRef.Support, "Help desk");

        var record = await a.Api.GetUserRecordAsync();
        // The stale rename must not drop Ann, and both changes end up on the server.
        Assert.Equal(("Ann", "Help desk"), (record.Conversations["2025550111"].Name, record.Conversations["support"].Name));
        Assert.Equal("Help desk", secondDevice.App.User.Conversations["support"].Name);
    }

    [Fact]
    public async Task AConversationWithAFenrilinNumberIsAUserChatAndAddingItAgainOnlyRenamesIt()
    {
        await using var a = await stub.SignedIn();
        await using var b = await stub.SignedIn();
        var repository = a.Get<UserStateRepository>();

        // A number owned by a Fenrilin user becomes a user chat keyed by user id. Any other number
        // stays an outside chat keyed by its digits.
        Assert.Equal(new ConversationRef(ConversationType.User, b.UserId), (await repository.AddConversation(a.App.User, "Bob", b.Number)).Ref);
        Assert.Equal(new ConversationRef(ConversationType.ExternalNumber, "2125550123"), (await repository.AddConversation(a.App.User, "Shop", "2125550123")).Ref);
        await repository.AddConversation(a.App.User, "Robert", b.Number);

        var conversations = (await a.Api.GetUserRecordAsync()).Conversations;
        // Three conversations are support, Bob and Shop: adding Bob's number again only renamed
        // it.
        Assert.Equal((3, "Robert"), (conversations.Count, conversations[b.UserId].Name));
    }

    /// <summary>
    /// An empty name, ten digits starting with 1 or 0, six digits and eight digits are all refused,
    /// and the page stays open.
    /// </summary>
    [Theory]
    [InlineData("", "4155550100")]
    [InlineData("Ann", "1415555010")]
    [InlineData("Ann", "0415555010")]
    [InlineData("Ann", "155512")]
    [InlineData("Ann", "41555501")]
    public async Task StartChatRefusesAMissingNameOrABadNumber(string name, string number)
    {
        await using var a = await stub.SignedIn();
        a.App.NavigateTo<StartChatState>();
        var cut = a.Render(typeof(StartChatPage), typeof(Overlay));

        await Wait.Retry(() => cut.Find("input[type=text]").InputAsync(name));
        await Wait.Retry(() => cut.Find("input[type=tel]").InputAsync(number));
        await cut.TapAsync("Start chatting");

        cut.WaitForAssertion(() => Assert.Contains("Please enter a valid name and phone number", cut.Markup));
        Assert.IsType<StartChatState>(a.App.NavigationState);
    }

    [Fact]
    public async Task TheChatLoadsTheNewest20MessagesThenOlderOnesOnScrollUp()
    {
        await using var a = await stub.SignedIn();
        var shop = await a.Get<UserStateRepository>().AddConversation(a.App.User, "Shop", "2125550123");
        // Timestamps start 100 seconds back, so h1..h25 are ordered and older than anything
        // stamped Now.
        var start = Now - 100_000;
        for (var i = 1; i <= 25; i++)
        {
            await a.Api.SendMessageAsync(new Message($"h{i}", shop.Ref, MessageDirection.Outgoing, $"text {i}.", start + i));
        }

        await using var reloaded = new Client(stub, a.Storage);
        await reloaded.Start();
        reloaded.App.NavigateTo<ChatState>(s => s with { Conversation = shop.Ref });
        var cut = reloaded.Ctx.Render<ChatPage>();
        string[] Loaded() => reloaded.App.MessageContainer["2125550123"].Messages.Select(m => m.Id).Order().ToArray();

        int ScrolledDown() => reloaded.Ctx.JSInterop.Invocations["chatMessagesScrollDown"].Count;

        // The newest 20 of 25 are h6..h25.
        cut.WaitForAssertion(() => Assert.Equal(Enumerable.Range(6, 20).Select(i => $"h{i}").Order(), Loaded()));
        cut.WaitForAssertion(() => Assert.Equal(2, ScrolledDown())); // after the first load, and after its render
        await cut.InvokeAsync(() => cut.Instance.OnTopScroll());
        cut.WaitForAssertion(() => Assert.Equal(25, Loaded().Length));
        cut.WaitForAssertion(() => Assert.Contains("text 1.", cut.Markup));
        // The oldest message is rendered above the newest.
        Assert.True(cut.Markup.IndexOf("text 1.", StringComparison.Ordinal) < cut.Markup.IndexOf("text 25.", StringComparison.Ordinal));
        // Loading older messages on scroll-up does not scroll down again.
        Assert.Equal(2, ScrolledDown());

        // A message that arrives while older ones are fetched stays.
        await a.Api.SendMessageAsync(new Message("h0", shop.Ref, MessageDirection.Outgoing, "text 0.", start));
        var repository = reloaded.Get<MessageRepository>();
        var fetching = repository.MakeSureWindowLoaded(reloaded.App.MessageContainer["2125550123"], 26);
        repository.AddMessages([new Message("h26", shop.Ref, MessageDirection.Incoming, "text 26.", Now)]);
        await fetching;
        Assert.Equal(Enumerable.Range(0, 27).Select(i => $"h{i}").Order(), Loaded());
    }

    [Fact]
    public async Task SyncReturnsOnlyMessagesAfterTheGivenTimeOldestFirst()
    {
        await using var a = await stub.SignedIn();
        var shop = await a.Get<UserStateRepository>().AddConversation(a.App.User, "Shop", "2125550123");
        // Messages are sent out of order. The pull from 1000 excludes 1000 itself and returns the
        // rest oldest first.
        foreach (var timestamp in new long[] { 3000, 1000, 2000 })
        {
            await a.Api.SendMessageAsync(new Message($"t{timestamp}", shop.Ref, MessageDirection.Outgoing, "hi", timestamp));
        }

        // Filtering on the prefix ignores messages this test did not send.
        var synced = (await a.Api.PullIncomingMessagesAsync(new(1000))).NewMessages.Where(m => m.Id.StartsWith('t'));
        Assert.Equal(["t2000", "t3000"], synced.Select(m => m.Id));
    }

    [Fact]
    public async Task AFailedMessageIsResentFromTheChatOnce()
    {
        await using var a = await stub.SignedIn();
        await using var b = await stub.SignedIn();
        var bob = await a.Get<UserStateRepository>().AddConversation(a.App.User, "Bob", b.Number);
        // The message is only stored locally as not delivered, so the resend tap is what delivers
        // it.
        var failed = new Message(Guid.NewGuid().ToString(), bob.Ref, MessageDirection.Outgoing, "Are you there?", Now, MessageStatus.NotDelivered);
        a.Get<MessageRepository>().AddMessage(failed);
        a.App.NavigateTo<ChatState>(s => s with { Conversation = bob.Ref });
        var cut = a.Render(typeof(ChatPage));

        Assert.Contains("Not Delivered", cut.Markup);
        await cut.TapAsync("resend");

        await Wait.Until(async () =>
        {
            await b.Mediator.SendAndWait(new PullIncomingMessagesCommand(false));
            return b.App.MessageContainer[a.UserId].Messages.Any(m => m.Content == "Are you there?");
        });
        // A second resend of the same id is refused with 409 Conflict.
        var again = await Assert.ThrowsAsync<HttpRequestException>(() => a.Api.ResendMessageAsync(failed));
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
    }

    [Fact]
    public async Task AnAttachedImageIsUploadedAndArrivesAsMedia()
    {
        await using var a = await stub.SignedIn();
        await using var b = await stub.SignedIn();
        var bob = await a.Get<UserStateRepository>().AddConversation(a.App.User, "Bob", b.Number);
        var file = Path.GetTempFileName();
        await File.WriteAllBytesAsync(file, [1, 2, 3, 4]);

        await a.Mediator.SendAndWait(new InitiateMediaMessageCommand(new MediaFileInfo(file, "cat.png", "image/png", true), bob.Ref));

        // The temp file is removed once the upload is done, and the media URL serves the same four
        // bytes.
        Assert.False(File.Exists(file));
        await b.Mediator.SendAndWait(new PullIncomingMessagesCommand(false));
        var url = b.App.MessageContainer[a.UserId].Messages.Single().MediaUrls!.Single();
        using var http = new HttpClient();
        Assert.Equal([1, 2, 3, 4], await http.GetByteArrayAsync(url));
    }

    [Fact]
    public async Task AFreeUserPastTheConversationAllowanceIsOfferedTheUpgrade()
    {
        await using var a = await stub.SignedIn();
        // With an allowance of 0, even the support chat offers the upgrade.
        a.App.UpdateUser(u => u with { TotalConversationsAllowed = 0 });
        a.App.NavigateTo<ChatState>(s => s with { Conversation = ConversationRef.Support });
        var cut = a.Render(typeof(ChatPage), typeof(Overlay));

        await cut.TapAsync("upgrade");

        Assert.IsType<UpgradeState>(a.App.NavigationState);
    }

    [Fact]
    public async Task ANewMessageShowsTheBadgeOnlyWhenItsChatIsNotOpen()
    {
        await using var a = await stub.SignedIn();
        await using var b = await stub.SignedIn();
        var toA = await b.Get<UserStateRepository>().AddConversation(b.App.User, "A", a.Number);
        // Any earlier notification is dismissed, so the first badge check starts from none.
        a.Dialogs.HideNewMessageNotification();

        a.App.NavigateTo<ChatState>(s => s with { Conversation = new ConversationRef(ConversationType.User, b.UserId) });
        await b.Api.SendMessageAsync(new Message("b1", toA.Ref, MessageDirection.Outgoing, "first", Now));
        await a.Mediator.SendAndWait(new PullIncomingMessagesCommand(false));
        // No badge while the sender's chat is open.
        Assert.Null(a.Dialogs.NewMessageBadge);

        a.App.NavigateTo<RecentChatsState>();
        await b.Api.SendMessageAsync(new Message("b2", toA.Ref, MessageDirection.Outgoing, "second", Now));
        await a.Mediator.SendAndWait(new PullIncomingMessagesCommand(false));
        Assert.Equal("second", a.Dialogs.NewMessageBadge?.Message.Content);
    }

    [Fact]
    public async Task DeletingAChatRemovesItOnTheServerAndItsMessages()
    {
        await using var a = await stub.SignedIn();
        var shop = await a.Get<UserStateRepository>().AddConversation(a.App.User, "Shop", "2125550123");
        a.Get<MessageRepository>().AddMessage(new Message("d1", shop.Ref, MessageDirection.Outgoing, "hi", Now));
        a.App.ShowChatMenu(shop);
        var cut = a.Render(typeof(ChatSettingsPage), typeof(Overlay));

        await cut.TapAsync("Delete chat");
        await cut.TapAsync("Yes");

        // Deleting returns to recent chats and removes the chat from the server and its local
        // message window.
        Assert.IsType<RecentChatsState>(a.App.NavigationState);
        Assert.False((await a.Api.GetUserRecordAsync()).Conversations.ContainsKey("2125550123"));
        Assert.False(a.App.MessageContainer.MessageWindows.ContainsKey("2125550123"));
    }

    [Fact]
    public async Task AFreeNumberRequestIsDue24HoursLater()
    {
        // This fixture signs in users whose number has expired.
        await using var a = await expiring.SignedIn();
        var cut = a.Render(typeof(ExpiredNumberPage), typeof(Overlay));

        await cut.TapAsync("Get a new number for free");

        cut.WaitForAssertion(() => Assert.Contains("Your number request has been received", cut.Markup));
        await Wait.Until(() => a.App.NavigationState is RecentChatsState);
        var record = a.App.User;
        // No number is assigned until the request is due.
        Assert.Empty(record.UserState.PhoneNumbers);
        cut.WaitForAssertion(() => Assert.Contains("You have already requested a new number", cut.Markup));
        // The due date is 24 hours after the request; the lower bound leaves six minutes for the
        // test to run.
        Assert.InRange(record.FreeNumberRequestDate!.Value, DateTime.UtcNow.AddHours(23.9), DateTime.UtcNow.AddHours(24));
    }

    [Fact]
    public async Task ContactSharingNeedsAHundredEmailsOnceAndGivesThePastNumberBack()
    {
        await using var a = await expiring.SignedIn();
        var old = Assert.Single(await a.Api.GetAvailableNumbers());
        var cut = a.Render(typeof(ExpiredNumberPage), typeof(Overlay));
        await cut.TapAsync("Get my old number back for free");
        // Sharing needs 100 contacts with emails, and the page starts at 0 of 100.
        cut.WaitForAssertion(() => Assert.Contains("You have 0 contacts with emails out of required 100", cut.Markup));

        var emails = Enumerable.Range(0, 100).Select(i => $"friend{i}@contacts.example").ToArray();
        await a.Mediator.SendAndWait(new ContactSharingToGetFreeNumberCommand(emails, old));

        var (events, _) = await a.Get<IAggregateEventStore>().ReadAsync("", 0);
        // Sharing gives back the same number, so it now has two assignment events.
        Assert.Equal(2, events.OfType<UserState.NumberAssigned>().Count(e => e.Number == old));
        Assert.True((await a.Api.GetUserRecordAsync()).UsedContactSharingToGetFreeNumber);
        // Shared addresses become invited.
        Assert.True((await a.Api.CheckEmail("friend7@contacts.example", "app", "1.0.0")).IsEmailAllowed);
        await a.Mediator.SendAndWait(new ContactSharingToGetFreeNumberCommand(emails, old));
        // Sharing can only be used once.
        Assert.Equal("Failed to get free number, please try again after some time", Assert.IsType<ErrorOverlay>(a.Dialogs.Overlay).Error);
    }

    [Fact]
    public async Task NumbersComeInTheAreaCodeOnceEachAndOnlySubscribersGetAnother()
    {
        // A requested area code gives that code plus seven digits.
        await using var a = await stub.SignedIn("303");
        await using var b = await stub.SignedIn();
        Assert.Matches(@"^303\d{7}$", a.Number);
        Assert.Equal(b.UserId, await a.Api.GetUserIdByNumber(b.Number));
        Assert.Null(await a.Api.GetUserIdByNumber("0000000000"));

        await a.Mediator.SendAndWait(new RequestNumberCommand(null, "303"));
        // A free user cannot request a second number.
        Assert.Equal("Requesting number failed", Assert.IsType<ErrorOverlay>(a.Dialogs.Overlay).Error);

        a.Billing.SetAnswer(Client.Paid());
        await a.Mediator.SendAndWait(new UpgradeSubscriptionCommand(12, null));
        // After upgrading, a number held by another user is refused with 409 Conflict. The
        // California choice then yields a 213 number.
        var taken = await Assert.ThrowsAsync<HttpRequestException>(() => a.Api.AssignNumber(b.Number, null));
        Assert.Equal(HttpStatusCode.Conflict, taken.StatusCode);
        var cut = a.Render(typeof(AssignNewNumberDialog));
        await cut.TapAsync("California");
        await cut.TapAsync("Request number");
        Assert.Contains((await a.Api.GetUserRecordAsync()).UserState.PhoneNumbers, n => n.StartsWith("213"));
    }

    [Fact]
    public async Task TheTextReachesAFenrilinUserByIdOrNumberAndLeavesTheServerForOtherNumbers()
    {
        await using var a = await stub.SignedIn();
        await using var b = await stub.SignedIn();
        var repository = a.Get<UserStateRepository>();
        var bob = await repository.AddConversation(a.App.User, "Bob", b.Number);
        var byNumber = new ConversationRef(ConversationType.ExternalNumber, b.Number);
        await a.Get<UserStateRepository>().UpdateUserRecord(a.App.User, u => u.AddConversation(ConversationInfo.Empty with { Ref = byNumber, Name = "Bob" }));
        var outside = await repository.AddConversation(a.App.User, "Shop", "2125550123");

        // 161 characters cost 2 segments and each short text costs 1, so 500 drops to 496.
        await a.Api.SendMessageAsync(new Message("u1", bob.Ref, MessageDirection.Outgoing, new string('x', 161), Now));
        await a.Api.SendMessageAsync(new Message("n1", byNumber, MessageDirection.Outgoing, "by number", Now));
        await a.Api.SendMessageAsync(new Message("o1", outside.Ref, MessageDirection.Outgoing, "outside", Now));

        var copies = (await a.Api.PullIncomingMessagesAsync(new(0))).NewMessages.ToDictionary(m => m.Id, m => m.Status);
        // Messages to a Fenrilin user, by id or by number, are delivered on the server. The
        // outside number only reaches Sent and is handed to the stub's outgoing list.
        Assert.Equal((MessageStatus.Delivered, MessageStatus.Delivered, MessageStatus.Sent), (copies["u1"], copies["n1"], copies["o1"]));
        Assert.Contains(stub.Store.SentOutside, m => m.Message.Id == "o1" && m.To == "2125550123");
        Assert.Equal(500 - 2 - 1 - 1, (await a.Api.GetUserRecordAsync()).SegmentCount);
        var received = (await b.Api.GetUserRecordAsync()).Conversations;
        // The recipient gets an unread chat named by the sender's formatted number.
        Assert.Equal((PhoneNumberFormatter.FormatAsPhoneNumber(a.Number), true), (received[a.UserId].Name, received[a.UserId].HasUnreadMessages));
        Assert.Equal(ConversationType.ExternalNumber, received[a.Number].Ref.Type);
    }

    [Fact]
    public async Task TheInitializersContainerRendersEveryPageAndComponent()
    {
        await using var a = await stub.SignedIn();
        // A conversation and an open chat menu give the pages that need them something to show.
        a.App.NavigateTo<ChatState>(s => s with { Conversation = ConversationRef.Support });
        a.App.ShowChatMenu(a.App.User.Conversations["support"]);
        var components = typeof(FenrilinApp).Assembly.GetTypes()
            .Where(t => t is { IsPublic: true, IsAbstract: false } && typeof(IComponent).IsAssignableFrom(t)).ToList();
        Assert.Contains(typeof(Main), components);

        // Failures are collected so one run names every component that does not render.
        var failures = new List<string>();
        foreach (var component in components)
        {
            try
            {
                a.Render(component);
            }
            catch (Exception e)
            {
                failures.Add($"{component.Name}: {e.GetBaseException().Message}");
            }
        }

        Assert.Empty(failures);
    }
}
