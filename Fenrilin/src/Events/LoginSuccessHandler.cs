/*
 * Finishes a successful login by validating the app's user record, then loading messages, syncing
 * subscriptions, pulling incoming messages and tagging analytics with the user id. It then chooses
 * the first screen and, for a new user, shows a welcome message. Finally it streams in-memory log
 * entries to the server until logout. Closed accounts and empty records stop early and return to
 * login.
 */
using Fenrilin.Api.Contracts.Enums;
using Fenrilin.Commands;
using Fenrilin.Events.Analytics;
using Fenrilin.Framework.Events;
using Fenrilin.Framework.UI;
using Fenrilin.Messaging;
using Fenrilin.Services;
using Fenrilin.UI;
using Fenrilin.UI.Services;
using Fenrilin.User;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace Fenrilin.Events;

public record LoginSuccessHandler(
    Mediator Mediator,
    FenrilinApp App,
    MessageRepository MessageRepository,
    UserStateRepository UserStateRepository,
    DialogService DialogService,
    INavigationService NavigationService,
    ILogger<LoginSuccessHandler> Logger,
    IFirebaseAnalyticsService FirebaseAnalyticsService
) : IMessageHandler<LoginSuccessEvent>
{
    public async Task HandleAsync(LoginSuccessEvent e)
    {
        // Disposed when the method exits, so the overlay also closes on both early returns.
        using var busy = DialogService.ShowBusyOverlay();
        var userRecord = App.User;
        Logger.LogInformation(
            "Logged in as {Email} {UserId}",
            userRecord.UserState.Email,
            userRecord.UserId
        );

        // An empty user record means there is nothing to log in with, so the user is sent back to
        // the login screen.
        if (App.State.User == Api.Contracts.UserRecord.Empty)
        {
            DialogService.ShowError(
                "Invalid user information. Please try reinstalling the application."
            );
            App.NavigateTo<LoginState>();
            return;
        }

        if (userRecord.UserState.IsClosed)
        {
            App.NavigateTo<LoginState>(
                s => s with { Step = LoginStep.RedirectedAfterAccountClosed }
            );
            return;
        }

        // Set only after both rejection checks pass.
        App.UpdateState(s => s with { LoggedIn = true });

        MessageRepository.LoadMessageContainer(userRecord);

        // On every platform except iOS, subscription settings are awaited before the info update
        // is sent, so the update runs after the settings are fetched.
        if (App.State.DevicePlatform != DevicePlatform.iOS)
        {
            await Mediator.SendAndWait(new GetSubscriptionSettingsCommand());
            Mediator.Send(new UpdateSubscriptionInfoCommand());
        }

        Mediator.Send(new PullIncomingMessagesCommand(e.IsNewUser));
        await FirebaseAnalyticsService.SetUserIdAsync(userRecord.UserId);

        // A pending conversation is opened only if it belongs to this user; otherwise the normal
        // first-page rules apply.
        if (
            !string.IsNullOrWhiteSpace(App.State.ConversationToOpenOnLogin)
            && userRecord.Conversations.ContainsKey(App.State.ConversationToOpenOnLogin)
        )
            Mediator.Send(new TryOpenConversationCommand(App.State.ConversationToOpenOnLogin));
        else
            NavigateToInitialPage(userRecord);

        if (e.IsNewUser)
        {
            // Uses the event's record, not App.User; with no numbers this is null, which is logged
            // as an error and skips the analytics event.
            var phoneNumber = e.UserRecord.UserState.PhoneNumbers.FirstOrDefault();
            ShowWelcomeMessage(phoneNumber);

            if (phoneNumber != null)
                await FirebaseAnalyticsService.LogEvent(
                    new TNAssignedEventPayload { PhoneNumber = phoneNumber }
                );
        }

        StartClientLogsUploading();
    }

    private void ShowWelcomeMessage(string? phoneNumber)
    {
        if (string.IsNullOrWhiteSpace(phoneNumber))
        {
            Logger.LogError("Phone number not set after the registration");
            return;
        }
        // Parses the digits as a number and groups them, e.g. "5551234567" becomes "555-123-4567".
        var formatted = $"{Convert.ToInt64(phoneNumber):###-###-####}";
        DialogService.ShowMessage(
            $"Welcome to Fenrilin! Your Fenrilin forever free second number, {formatted}, is ready to use. "
                + "To confirm your new number has been set up correctly, you will receive your first text from Fenrilin Support in about 10 seconds. Cheers!"
        );
    }

    private void NavigateToInitialPage(Api.Contracts.UserRecord userRecord)
    {
        // Order matters: locked wins over disabled, and an account with no phone numbers also
        // lands on the expired-number screen.
        if (userRecord.UserState.IsLocked)
            App.NavigateTo<UpgradeState>();
        else if (userRecord.UserState.IsDisabled)
            App.NavigateTo<ExpiredNumberState>();
        else if (userRecord.UserState.PhoneNumbers.Any())
        {
            // A preset navigation key takes precedence over the default recent-chats page.
            if (!string.IsNullOrWhiteSpace(App.InitialNavigationKey))
                NavigationService.NavigateTo(App.InitialNavigationKey);
            else
                App.NavigateTo<RecentChatsState>();
        }
        else
            App.NavigateTo<ExpiredNumberState>();
    }

    private void StartClientLogsUploading()
    {
        // Logs are batched every 30 seconds, and empty batches are dropped. Disposing detaches the
        // LogAdded handler; a log out disposes it, so each login uploads once.
        var uploading = Observable
            .Create<Api.Contracts.ClientLogEntry>(observer =>
            {
                // Each new log entry is pushed straight into the stream.
                InMemoryLoggingProvider.InMemoryLogger.LogAdded +=
                    observer.OnNext;
                return Disposable.Create(() =>
                {
                    InMemoryLoggingProvider
                        .InMemoryLogger
                        .LogAdded -= observer.OnNext;
                });
            })
            .Buffer(TimeSpan.FromSeconds(30))
            .Where(buffer => buffer.Any())
            .Subscribe(buffer =>
                Mediator.Send(
                    new UploadClientLogsCommand(buffer.ToArray())
                )
            );
        // Declared before assignment so the handler can refer to its own subscription; it removes
        // both subscriptions on the first logout.
        IDisposable? loggedOut = null;
        loggedOut = Mediator.On<UserLoggedOutCommand>(_ =>
        {
            uploading.Dispose();
            loggedOut?.Dispose();
        });
    }
}
