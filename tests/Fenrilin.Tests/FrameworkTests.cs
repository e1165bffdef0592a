using Fenrilin.Api.Contracts;
using Fenrilin.Framework.Events;
using Fenrilin.Framework.UI;
using Fenrilin.UI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Fenrilin.Tests;

public class FrameworkTests
{
    /// <summary>
    /// Both message types are nested in this class, so the assembly scan in NewMediator finds them
    /// together with the private handler records below.
    /// </summary>
    public record Ping(string Text) : ICommand;

    public record Echo(string Text) : IQuery<Echo, string>;

    public record Boom : IQuery<Boom, int>;

    public class Log : List<string>;

    private record PingHandler(Log Log) : IMessageHandler<Ping>
    {
        public async Task HandleAsync(Ping message)
        {
            // The yield makes the handler finish asynchronously, so the log check after
            // SendAndWait holds only if SendAndWait awaits the handler to the end.
            await Task.Yield();
            if (message.Text == "fail") throw new InvalidOperationException("fail");
            // The lock is there because Send does not wait for its handler, so additions can
            // overlap with other handler runs.
            lock (Log) Log.Add(message.Text);
        }
    }

    private record EchoHandler(Log Log) : IQueryHandler<Echo, string>
    {
        /// <summary>
        /// The answer includes the log count, so it also shows how many Pings have completed: after
        /// "one" it is "hi/1".
        /// </summary>
        public Task<string> HandleAsync(Echo query) => Task.FromResult($"{query.Text}/{Log.Count}");
    }

    private record BoomHandler : IQueryHandler<Boom, int>
    {
        public Task<int> HandleAsync(Boom query) => throw new InvalidOperationException("boom");
    }

    private static Mediator NewMediator(Log log)
    {
        // The Log is a singleton, so the handlers the container builds write to the same instance
        // the test reads.
        var services = new ServiceCollection().AddLogging().AddSingleton(log);
        Mediator.Register(services, typeof(FrameworkTests).Assembly);
        return services.BuildServiceProvider().GetRequiredService<Mediator>();
    }

    [Fact]
    public async Task MediatorRunsNestedPrivateHandlersWithTheirServicesAndAnswersQueries()
    {
        var log = new Log();
        var mediator = NewMediator(log);

        await mediator.SendAndWait(new Ping("one"));
        Assert.Equal(["one"], log);
        Assert.Equal("hi/1", await mediator.SendQuery(new Echo("hi")));

        await Assert.ThrowsAsync<InvalidOperationException>(() => mediator.SendAndWait(new Ping("fail")));
        mediator.Send(new Ping("fail")); // fire and forget: the failure is logged, not thrown
        await Assert.ThrowsAsync<InvalidOperationException>(() => mediator.SendQuery(new Boom()));
        // ValueOnException makes the query return the given value when the handler throws, instead
        // of rethrowing.
        Assert.Equal(-1, await mediator.SendQuery(new Boom(), o => o.ValueOnException(-1)));
    }

    [Fact]
    public async Task MediatorSubscribersGetMatchingMessagesUntilDisposed()
    {
        var mediator = NewMediator(new Log());
        var seen = new List<string>();
        var all = mediator.On<Ping>(p => seen.Add("all:" + p.Text));
        using var filtered = mediator.On<Ping>(p => p.Text.StartsWith('a'), p => seen.Add("a:" + p.Text));

        await mediator.SendAndWait(new Ping("apple"));
        // Only the unfiltered subscription is disposed here. "berry" reaches neither subscriber,
        // and "avocado" reaches only the filtered one.
        all.Dispose();
        await mediator.SendAndWait(new Ping("berry"));
        await mediator.SendAndWait(new Ping("avocado"));

        // The list is sorted, so the test does not depend on the order in which subscribers are
        // called.
        Assert.Equal(["a:apple", "a:avocado", "all:apple"], seen.Order());
    }

    [Fact]
    public void NavigationKeepsABackHistoryAndTheCurrentPageState()
    {
        var app = new FenrilinApp(NullLogger<FenrilinApp>.Instance);
        var changes = new List<PageState>();
        app.CurrentPageChanged += changes.Add;

        app.NavigateBack(); // nothing to go back to
        // With an empty history, going back leaves the state null.
        Assert.Null(app.NavigationState);

        app.NavigateTo<RecentChatsState>();
        app.NavigateTo<ChatState>(s => s with { Conversation = ConversationRef.Support });
        app.UpdatePageState<ChatState>(s => s with { Conversation = new ConversationRef(ConversationType.User, "u1") });
        Assert.Equal("u1", Assert.IsType<ChatState>(app.NavigationState).Conversation!.Reference);

        app.NavigateTo<SettingsState>();
        app.NavigateBack();
        Assert.Equal("u1", Assert.IsType<ChatState>(app.NavigationState).Conversation!.Reference);
        app.NavigateBack();
        Assert.IsType<RecentChatsState>(app.NavigationState);
        Assert.Equal(typeof(Fenrilin.UI.Pages.RecentChatsPage), app.State.SelectedPage);
        // The count fixes how many of the steps above raise CurrentPageChanged.
        Assert.Equal(5, changes.Count);
    }

    [Theory]
    [InlineData(typeof(ChatState), typeof(Fenrilin.UI.Pages.ChatPage))]
    [InlineData(typeof(StartChatState), typeof(Fenrilin.UI.Pages.StartChatPage))]
    [InlineData(typeof(ChatSettingsState), typeof(Fenrilin.UI.Pages.ChatSettingsPage))]
    [InlineData(typeof(ExpiredNumberState), typeof(Fenrilin.UI.MenuPages.ExpiredNumberPage))]
    [InlineData(typeof(UpgradeState), typeof(Fenrilin.UI.MenuPages.UpgradePage))]
    [InlineData(typeof(BlockedContactsState), typeof(Fenrilin.UI.MenuPages.BlockedContactsPage))]
    [InlineData(typeof(SettingsState), typeof(Fenrilin.UI.MenuPages.SettingsPage))]
    [InlineData(typeof(LoginAnotherDeviceState), typeof(Fenrilin.UI.MenuPages.LoginAnotherDevicePage))]
    [InlineData(typeof(AddAdditionalNumberState), typeof(Fenrilin.UI.MenuPages.AddAdditionalNumberPage))]
    [InlineData(typeof(HelpState), typeof(Fenrilin.UI.MenuPages.HelpPage))]
    [InlineData(typeof(LoginState), typeof(Fenrilin.UI.Pages.LoginPage))]
    public void EveryPageStateSelectsItsPageAndClosesTheMenus(Type pageState, Type page)
    {
        var app = new FenrilinApp(NullLogger<FenrilinApp>.Instance);
        // The menu is opened first, so the assertion shows that navigating closes it.
        app.ShowMainMenu();
        // Every state listed needs a parameterless constructor for Activator.
        app.NavigateTo((PageState)Activator.CreateInstance(pageState)!);
        Assert.Equal(page, app.State.SelectedPage);
        Assert.False(app.State.IsMainMenuVisible);
    }

    [Fact]
    public void EventAggregateAppendsUncommittedAndLoadSetsTheStoredVersion()
    {
        var created = UserState.Empty.CreateUser("a@example.com", "u1").AssignNumber("4155550100");
        // The version stays 0 until events are committed or loaded.
        Assert.Equal(0, created.Version);
        Assert.Equal(2, created.UncommittedEvents.Count);
        // Assigning a number the user already holds returns the same instance and adds no event.
        Assert.Same(created, created.AssignNumber("4155550100"));

        // Load takes the stored version as given and leaves no uncommitted events.
        var loaded = UserState.Empty.Load(created.UncommittedEvents, 2);
        Assert.Equal((2, "a@example.com", "4155550100"), (loaded.Version, loaded.Email, loaded.PhoneNumbers.Single()));
        Assert.Empty(loaded.UncommittedEvents);
        // CreateUser on a user that exists throws, and so does removing a number the user does not
        // hold.
        Assert.Throws<InvalidOperationException>(() => loaded.CreateUser("b@example.com", "u2"));
        Assert.Throws<InvalidOperationException>(() => loaded.RemoveNumber("0000000000"));
        // Commit sets the version to the value passed in.
        Assert.Equal(3, loaded.RemoveNumber("4155550100").Commit(3).Version);
    }

    [Theory]
    [InlineData(null, false, false, false)]
    [InlineData(UserSuspensionType.Disabled, true, false, false)]
    [InlineData(UserSuspensionType.DeviceBan, true, false, false)]
    [InlineData(UserSuspensionType.Locked, true, true, false)]
    [InlineData(UserSuspensionType.Closed, true, true, true)]
    public void SuspensionsRiseInSeverity(UserSuspensionType? type, bool disabled, bool locked, bool closed)
    {
        // A null duration is passed for these suspensions.
        var state = type is { } t ? UserState.Empty.SuspendUser(t, null, "test") : UserState.Empty;
        Assert.Equal((disabled, locked, closed), (state.IsDisabled, state.IsLocked, state.IsClosed));
        // A duration of minus one day puts the end in the past, so every type has lapsed. Without
        // a suspension, the unsuspended state is reused.
        var expired = type is { } e ? UserState.Empty.SuspendUser(e, TimeSpan.FromDays(-1), "over") : state;
        Assert.False(expired.IsDisabled);
    }
}
