// Stand-in for the Fenrilin API server: all of its state, in memory, and the rules each route
// applies to it. Also holds the sign-in stand-in's one-time links and sign-in tokens.
using System.Collections.Immutable;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Fenrilin.Api.Contracts;
using Fenrilin.Api.Contracts.Data;
using Fenrilin.Api.Contracts.Enums;
using Fenrilin.Api.Contracts.Formatters;
using Fenrilin.EventSourcing;
using Microsoft.AspNetCore.WebUtilities;
using Routes = Fenrilin.Api.Contracts.ApiRoutes;

namespace Fenrilin.ApiStub;

public class StubSettings
{
    public int AccessTokenLifetimeMinutes { get; set; }
    public int SignInLinkLifetimeMinutes { get; set; }
    public bool OpenRegistration { get; set; }
    public string[] AllowedEmails { get; set; } = [];
    public string[] AllowedEmailDomains { get; set; } = [];
    public string ReviewAccountEmail { get; set; } = "";
    public string MinimumAppVersion { get; set; } = "";
    public int FreeSegments { get; set; }
    public int FreeSegmentResetDays { get; set; }
    public int TotalConversationsAllowed { get; set; }
    public int NumberLifetimeDays { get; set; }
    public int FreeNumberDelayHours { get; set; }
    public int ContactSharingMinimumEmails { get; set; }
    public string SupportWelcomeMessage { get; set; } = "";
    public int SupportWelcomeDelaySeconds { get; set; }
    public SubscriptionSettings SubscriptionSettings { get; set; } = SubscriptionSettings.Empty;
}

/// <summary>
/// Thrown by a rule that refuses a request; the server answers with its status code and message.
/// </summary>
public class StubException(int statusCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}

public record SentOutsideMessage(string FromUserId, string To, Message Message);

public record StoredClientLog(string UserId, ClientLogEntry Entry);

/// <summary>
/// One lock guards everything. Users are keyed by a generated user id; a number once given to a
/// user is never given to anyone else, so a user's past numbers stay theirs to take back.
/// </summary>
public class Store(StubSettings settings, ILogger<Store> logger)
{
    private readonly object _lock = new();
    private readonly Dictionary<string, UserRecord> _records = new();
    private readonly Dictionary<string, List<EventBase>> _events = new();
    private readonly Dictionary<string, List<Message>> _messages = new();
    private readonly Dictionary<string, string> _numberUsers = new();
    private readonly Dictionary<string, (string UserId, DateTime Expires)> _accessTokens = new();
    private readonly Dictionary<string, (string UserId, string AccessToken)> _refreshTokens = new();
    private readonly Dictionary<string, (string Email, DateTime Expires, bool Used)> _signInCodes = new();
    private readonly Dictionary<string, (string Email, DateTime Expires)> _signInTokens = new();
    private readonly Dictionary<string, List<string>> _outbox = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _invitedEmails = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DevicePlatform> _appInstances = new();
    private readonly Dictionary<string, (byte[] Content, string ContentType)> _media = new();
    private readonly List<StoredClientLog> _clientLogs = new();
    private readonly List<string> _anonymousFeatureRequests = new();
    private readonly List<SentOutsideMessage> _sentOutside = new();

    public IReadOnlyList<StoredClientLog> ClientLogs { get { lock (_lock) return _clientLogs.ToList(); } }
    public IReadOnlyList<string> AnonymousFeatureRequests { get { lock (_lock) return _anonymousFeatureRequests.ToList(); } }
    public IReadOnlyList<SentOutsideMessage> SentOutside { get { lock (_lock) return _sentOutside.ToList(); } }
    public IReadOnlyDictionary<string, DevicePlatform> AppInstances { get { lock (_lock) return _appInstances.ToDictionary(); } }

    // ---- sign-in stand-in ----

    public string SendSignInLink(string email, string returnUrl)
    {
        if (!MailAddress.TryCreate(email, out _))
        {
            throw new StubException(StatusCodes.Status400BadRequest, "Invalid email address");
        }

        var code = NewToken();
        var link = $"{returnUrl}{(returnUrl.Contains('?') ? "&" : "?")}email={Uri.EscapeDataString(email)}&oobCode={code}";
        lock (_lock)
        {
            _signInCodes[code] = (email, DateTime.UtcNow.AddMinutes(settings.SignInLinkLifetimeMinutes), false);
            if (!_outbox.TryGetValue(email, out var links))
            {
                _outbox[email] = links = new List<string>();
            }
            links.Add(link);
        }

        logger.LogInformation("Sign-in link mailed to {Email}: {Link}", email, link);
        return link;
    }

    public IReadOnlyList<string> Outbox(string email)
    {
        lock (_lock) return _outbox.TryGetValue(email, out var links) ? links.ToList() : [];
    }

    /// <summary>
    /// The link may be absolute or relative ("login?verifyLink=1&amp;email=..&amp;oobCode=..").
    /// A code works once; the sign-in token it gives works for one login.
    /// </summary>
    public LoginRequest VerifySignInLink(string link)
    {
        var queryStart = link.IndexOf('?');
        var code = queryStart < 0 ? "" : QueryHelpers.ParseQuery(link[queryStart..])["oobCode"].ToString();
        lock (_lock)
        {
            if (!_signInCodes.TryGetValue(code, out var signIn) || signIn.Used || signIn.Expires < DateTime.UtcNow)
            {
                throw new StubException(StatusCodes.Status400BadRequest, "The sign-in link is invalid, expired or already used");
            }

            _signInCodes[code] = signIn with { Used = true };
            var token = NewToken();
            _signInTokens[token] = (signIn.Email, DateTime.UtcNow.AddMinutes(settings.SignInLinkLifetimeMinutes));
            return new LoginRequest { email = signIn.Email, stsTokenManager = new StsTokenManager { accessToken = token } };
        }
    }

    // ---- accounts and tokens ----

    public Routes.CheckEmail.CheckEmailResponse CheckEmail(Routes.CheckEmail.CheckEmailRequest request)
    {
        lock (_lock)
        {
            return new(IsEmailAllowed(request.Email), IsProperVersion(request.AppVersion), IsReviewAccount(request.Email));
        }
    }

    public void InitializeApp(Routes.InitializeApp.InitializeAppRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.AppInstanceId))
        {
            throw new StubException(StatusCodes.Status400BadRequest, "AppInstanceId is required");
        }

        lock (_lock) _appInstances[request.AppInstanceId] = request.DevicePlatform;
    }

    public bool UserProfileExists(string email)
    {
        lock (_lock) return FindUserByEmail(email) != null;
    }

    /// <summary>
    /// A refused login answers with Error set and no tokens. A new user is created when the email is
    /// allowed, with a number in PreferredAreaCode (empty means any) and the support conversation.
    /// </summary>
    public LoginResponse Login(LoginRequest request)
    {
        var email = request.email?.Trim() ?? "";
        lock (_lock)
        {
            if (request.bypassTokenVerification)
            {
                if (!IsReviewAccount(email))
                {
                    return Refused("Token verification can only be skipped for the review account");
                }
            }
            else if (request.stsTokenManager?.accessToken is not { } token
                     || !_signInTokens.Remove(token, out var signIn)
                     || signIn.Expires < DateTime.UtcNow
                     || !SameEmail(signIn.Email, email))
            {
                return Refused("The sign-in token is invalid or expired");
            }

            var record = FindUserByEmail(email);
            var existingUser = record != null;
            if (record == null)
            {
                if (!IsEmailAllowed(email))
                {
                    return Refused("This email address has not been invited");
                }

                if (!IsValidAreaCode(request.PreferredAreaCode))
                {
                    return Refused("An area code is three digits");
                }

                record = CreateUser(email, request.PreferredAreaCode);
            }

            if (!string.IsNullOrWhiteSpace(request.AppInstanceId))
            {
                record = Save(record.UpdateCurrentAppInstance(request.AppInstanceId));
            }

            var (accessToken, refreshToken) = IssueTokens(record.UserId);
            return new LoginResponse(accessToken, refreshToken, record.UserId, existingUser, null!);
        }

        static LoginResponse Refused(string error) => new(null!, null!, null!, false, null!, error);
    }

    public RefreshTokenResponse RefreshTokens(string refreshToken)
    {
        lock (_lock)
        {
            if (refreshToken == null || !_refreshTokens.Remove(refreshToken, out var old))
            {
                throw new StubException(StatusCodes.Status401Unauthorized, "Unknown or revoked refresh token");
            }

            _accessTokens.Remove(old.AccessToken);
            var (accessToken, newRefreshToken) = IssueTokens(old.UserId);
            return new RefreshTokenResponse(accessToken, newRefreshToken);
        }
    }

    /// <summary>
    /// Revokes every access and refresh token of the user (the server's side of "access revoked").
    /// </summary>
    public void RevokeTokens(string userId)
    {
        lock (_lock)
        {
            foreach (var token in _accessTokens.Where(t => t.Value.UserId == userId).Select(t => t.Key).ToList())
            {
                _accessTokens.Remove(token);
            }
            foreach (var token in _refreshTokens.Where(t => t.Value.UserId == userId).Select(t => t.Key).ToList())
            {
                _refreshTokens.Remove(token);
            }
        }
    }

    /// <summary>
    /// Returns the user id of the first valid access token among the candidates, or null. The
    /// user's due work (segment reset, number expiry, a due free number) runs here.
    /// </summary>
    public string? Authenticate(IEnumerable<string> tokens)
    {
        lock (_lock)
        {
            foreach (var token in tokens)
            {
                if (_accessTokens.TryGetValue(token, out var access) && access.Expires > DateTime.UtcNow && _records.ContainsKey(access.UserId))
                {
                    RunDueWork(access.UserId);
                    return access.UserId;
                }
            }

            return null;
        }
    }

    // ---- user record and user state ----

    public UserRecord GetUserRecord(string userId)
    {
        lock (_lock) return _records[userId];
    }

    /// <summary>
    /// A stale ETag gives (true, the server's record) and changes nothing. Otherwise the parts a
    /// client may change (conversations, push tokens, requested features, app instance, referrer)
    /// are taken from the request and the rest stays the server's.
    /// </summary>
    public (bool IsConflict, UserRecord UserRecord) UpdateUserRecord(string userId, UserRecord update)
    {
        lock (_lock)
        {
            var stored = _records[userId];
            if (update.ETag != stored.ETag)
            {
                return (true, stored);
            }

            return (false, Save(stored with
            {
                Conversations = update.Conversations ?? stored.Conversations,
                PushNotificationTokens = update.PushNotificationTokens ?? stored.PushNotificationTokens,
                RequestedFeatures = update.RequestedFeatures ?? stored.RequestedFeatures,
                AppInstanceId = update.AppInstanceId,
                InstallReferrer = update.InstallReferrer
            }));
        }
    }

    public Routes.UserState.UserStateResponse PullEvents(string userId, int minimumVersion)
    {
        lock (_lock)
        {
            var events = _events[userId];
            return new(events.Skip(Math.Max(0, minimumVersion)).ToArray(), events.Count);
        }
    }

    public void PushEvents(string userId, EventBase[] pushed, int version)
    {
        lock (_lock)
        {
            var events = _events[userId];
            if (version != events.Count)
            {
                throw new StubException(StatusCodes.Status409Conflict, $"The event stream is at version {events.Count}, not {version}");
            }

            events.AddRange(pushed);
            var record = _records[userId];
            Save(record with { UserState = record.UserState.Load(pushed, events.Count) });
        }
    }

    public void RequestFeature(string userId, string featureName)
    {
        RequireText(featureName, "FeatureName");
        lock (_lock) Save(_records[userId].FeatureRequested(featureName));
    }

    public void RequestFeatureAnonymously(string featureName)
    {
        RequireText(featureName, "FeatureName");
        lock (_lock) _anonymousFeatureRequests.Add(featureName);
    }

    public void UpdateSubscription(string userId, Routes.Subscription.UpdateSubscriptionRequest request)
    {
        var products = settings.SubscriptionSettings;
        if (request.ProductName != products.MonthlySubscriptionProductId && request.ProductName != products.YearlySubscriptionProductId)
        {
            throw new StubException(StatusCodes.Status400BadRequest, $"Unknown product '{request.ProductName}'");
        }

        if (string.IsNullOrWhiteSpace(request.PurchaseToken) || request.ExpirationDate <= request.SubscriptionDate)
        {
            throw new StubException(StatusCodes.Status400BadRequest, "A purchase needs a token and an expiration after its date");
        }

        lock (_lock)
        {
            Save(_records[userId] with
            {
                SubscriptionInfo = new UserSubscriptionInfo(request.ProductName, request.SuccessId, request.PurchaseToken, request.SubscriptionDate,
                    request.ExpirationDate, request.DeveloperPayload, request.Signature, request.OriginalJson, request.AppleStoreReceipt)
            });
        }
    }

    public void AddClientLogs(string userId, IReadOnlyList<ClientLogEntry> logs)
    {
        lock (_lock) _clientLogs.AddRange(logs.Select(entry => new StoredClientLog(userId, entry)));
    }

    // ---- numbers ----

    public string GetUserIdByNumber(string number)
    {
        lock (_lock) return HolderOf(NormalizeNumber(number)) ?? throw new StubException(StatusCodes.Status404NotFound, "No user holds this number");
    }

    /// <summary>
    /// Subscribers get any free number; a free user only a first number (a replacement goes through
    /// the free-number request or contact sharing). A specific number must be new or one of the
    /// user's own past numbers.
    /// </summary>
    public string AssignNumber(string userId, string? specificNumber, string? areaCode)
    {
        lock (_lock)
        {
            var record = _records[userId];
            if (!record.HasValidSubscription && _numberUsers.ContainsValue(userId))
            {
                throw new StubException(StatusCodes.Status403Forbidden, "Free accounts get a new number through the free number request");
            }

            string number;
            if (!string.IsNullOrWhiteSpace(specificNumber))
            {
                number = NormalizeNumber(specificNumber);
                if (number.Length != 10 || record.UserState.PhoneNumbers.Contains(number)
                    || (_numberUsers.TryGetValue(number, out var user) && user != userId))
                {
                    throw new StubException(StatusCodes.Status409Conflict, "This number is not available");
                }
            }
            else
            {
                number = NewNumber(areaCode);
            }

            Save(GiveNumber(record, number));
            return number;
        }
    }

    public string[] GetAvailableNumbers(string userId)
    {
        lock (_lock)
        {
            var current = _records[userId].UserState.PhoneNumbers;
            return _numberUsers.Where(n => n.Value == userId && !current.Contains(n.Key)).Select(n => n.Key).ToArray();
        }
    }

    /// <summary>
    /// Sets FreeNumberRequestDate to now plus the delay (24 h); the number is assigned on the first
    /// request after that date. A pending request keeps its date.
    /// </summary>
    public void RequestFreeNumber(string userId)
    {
        lock (_lock)
        {
            var record = _records[userId];
            if (record.UserState.PhoneNumbers.Any())
            {
                throw new StubException(StatusCodes.Status409Conflict, "The account already has a number");
            }

            if (record.FreeNumberRequestDate == null)
            {
                Save(record.RequestFreeNumber(DateTime.UtcNow.AddHours(settings.FreeNumberDelayHours)));
                RunDueWork(userId);
            }
        }
    }

    /// <summary>
    /// Once per account: the shared emails (at least the configured count, distinct) become invited
    /// and the user's past number is given back at once.
    /// </summary>
    public void ContactSharingToGetFreeNumber(string userId, string[] emails, string number)
    {
        lock (_lock)
        {
            var record = _records[userId];
            if (record.UsedContactSharingToGetFreeNumber)
            {
                throw new StubException(StatusCodes.Status409Conflict, "Contact sharing was already used");
            }

            var shared = (emails ?? []).Where(e => !string.IsNullOrWhiteSpace(e)).Select(e => e.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (shared.Count < settings.ContactSharingMinimumEmails)
            {
                throw new StubException(StatusCodes.Status400BadRequest, $"At least {settings.ContactSharingMinimumEmails} distinct email addresses are needed");
            }

            number = NormalizeNumber(number ?? "");
            if (!_numberUsers.TryGetValue(number, out var user) || user != userId || record.UserState.PhoneNumbers.Contains(number))
            {
                throw new StubException(StatusCodes.Status409Conflict, "The number is not one of the account's past numbers");
            }

            _invitedEmails.UnionWith(shared);
            Save(GiveNumber(record, number) with { UsedContactSharingToGetFreeNumber = true });
        }
    }

    // ---- messages ----

    /// <summary>
    /// Stores the sender's copy (Outgoing, with the resulting status) and delivers it: to a user of
    /// this server by user id or by a number they hold (mirrored as Incoming, pointing back at the
    /// sender), to an outside number, or to support. A resend delivers again a message that did not
    /// get through, without charging it again.
    /// </summary>
    public Message SendMessage(string userId, Message message, bool resend)
    {
        if (string.IsNullOrWhiteSpace(message?.Id) || message.ConversationRef == null)
        {
            throw new StubException(StatusCodes.Status400BadRequest, "A message needs an Id and a ConversationRef");
        }

        lock (_lock)
        {
            var messages = _messages[userId];
            var existing = messages.FindIndex(m => m.Id == message.Id);
            if (existing >= 0 && (!resend || messages[existing].Status is MessageStatus.Sent or MessageStatus.Delivered))
            {
                throw new StubException(StatusCodes.Status409Conflict, "This message was already sent");
            }

            var sender = _records[userId];
            if (!sender.TryGetConversation(message.ConversationRef, out var conversation))
            {
                throw new StubException(StatusCodes.Status404NotFound, $"Conversation {message.ConversationRef} not found");
            }

            var (recipientId, from) = FindRecipient(sender, message.ConversationRef);

            var cost = existing >= 0 ? 0 : message.GetMessageCost(sender);
            if (cost > sender.SegmentCount)
            {
                throw new StubException(StatusCodes.Status403Forbidden, "No free messages left until the next reset");
            }

            var hasMedia = message.MediaUrls is { Length: > 0 };
            Save(sender.SubtractSegments(cost).UpdateConversationInfo(conversation! with
            {
                MessageCount = conversation.MessageCount + 1,
                SegmentCount = conversation.SegmentCount + cost,
                LastMessage = message.Content,
                LastMessageTimestamp = NowMilliseconds()
            }) with
            {
                LastMessageTimestamp = message.Timestamp,
                MmsSent = sender.MmsSent || hasMedia
            });

            MessageStatus status;
            if (recipientId == null)
            {
                _sentOutside.Add(new SentOutsideMessage(userId, message.ConversationRef.Reference, message));
                status = message.ConversationRef.Type == ConversationType.Support ? MessageStatus.Delivered : MessageStatus.Sent;
            }
            else
            {
                status = Deliver(recipientId, from!, sender, message);
            }

            var stored = message with { Direction = MessageDirection.Outgoing, Status = status };
            if (existing >= 0)
            {
                messages[existing] = stored;
            }
            else
            {
                messages.Add(stored);
            }

            return stored;
        }
    }

    public IReadOnlyList<Message> Sync(string userId, long from)
    {
        lock (_lock) return _messages[userId].Where(m => m.Timestamp > from).OrderBy(m => m.Timestamp).ToList();
    }

    /// <summary>
    /// Skips the skipLast newest messages of the conversation, takes the takeLast before them and
    /// returns those oldest first.
    /// </summary>
    public IReadOnlyList<Message> History(string userId, string conversationReference, int skipLast, int takeLast)
    {
        lock (_lock)
        {
            return _messages[userId]
                .Where(m => m.ConversationRef.Reference == conversationReference)
                .OrderByDescending(m => m.Timestamp)
                .Skip(Math.Max(0, skipLast))
                .Take(Math.Max(0, takeLast))
                .Reverse()
                .ToList();
        }
    }

    public string StoreMedia(byte[] content, string contentType)
    {
        var id = NewToken();
        lock (_lock) _media[id] = (content, contentType);
        return id;
    }

    public (byte[] Content, string ContentType)? GetMedia(string id)
    {
        lock (_lock) return _media.TryGetValue(id, out var media) ? media : null;
    }

    // ---- inside the lock ----

    private UserRecord CreateUser(string email, string? areaCode)
    {
        var userId = Guid.NewGuid().ToString("N");
        _events[userId] = new List<EventBase>();
        _messages[userId] = new List<Message>();

        var record = new UserRecord(userId, UserState.Empty, settings.FreeSegments, settings.TotalConversationsAllowed,
                ImmutableList<string>.Empty, ImmutableList<string>.Empty, ImmutableDictionary<string, ConversationInfo>.Empty)
            .AddConversation(ConversationInfo.Empty with { Ref = ConversationRef.Support, Name = "Support" });
        record = ChangeState(record, state => state.CreateUser(email, userId).ResetSegments(settings.FreeSegments, settings.FreeSegmentResetDays));
        record = Save(GiveNumber(record, NewNumber(areaCode)));

        ScheduleSupportWelcome(userId);
        return record;
    }

    /// <summary>
    /// The welcome text from support arrives SupportWelcomeDelaySeconds after the number is assigned
    /// (at once when 0).
    /// </summary>
    private void ScheduleSupportWelcome(string userId)
    {
        if (settings.SupportWelcomeDelaySeconds <= 0)
        {
            DeliverSupportWelcome(userId);
            return;
        }

        _ = Task.Delay(TimeSpan.FromSeconds(settings.SupportWelcomeDelaySeconds)).ContinueWith(_ =>
        {
            lock (_lock) DeliverSupportWelcome(userId);
        });
    }

    private void DeliverSupportWelcome(string userId) =>
        Receive(_records[userId], new Message(NewToken(), ConversationRef.Support, MessageDirection.Incoming,
            settings.SupportWelcomeMessage, NowMilliseconds(), MessageStatus.Delivered));

    /// <summary>
    /// Returns the recipient's user id and the conversation the mirrored message is filed under, or
    /// (null, null) when the message leaves this server (support or a number nobody here holds).
    /// </summary>
    private (string? RecipientId, ConversationRef? From) FindRecipient(UserRecord sender, ConversationRef to)
    {
        switch (to.Type)
        {
            case ConversationType.User:
                return _records.ContainsKey(to.Reference)
                    ? (to.Reference, new ConversationRef(ConversationType.User, sender.UserId))
                    : throw new StubException(StatusCodes.Status404NotFound, "No such user");
            case ConversationType.ExternalNumber:
                var senderNumber = sender.UserState.PhoneNumbers.FirstOrDefault()
                                   ?? throw new StubException(StatusCodes.Status403Forbidden, "The account has no number to send from");
                var holder = HolderOf(NormalizeNumber(to.Reference));
                return holder == null ? (null, null) : (holder, new ConversationRef(ConversationType.ExternalNumber, senderNumber));
            default:
                return (null, null);
        }
    }

    /// <summary>
    /// A recipient who blocked the conversation does not get the message. A conversation that is
    /// new to a free recipient past the allowed conversation count arrives hidden.
    /// </summary>
    private MessageStatus Deliver(string recipientId, ConversationRef from, UserRecord sender, Message message)
    {
        var recipient = _records[recipientId];
        var hidden = false;
        if (recipient.TryGetConversation(from, out var known))
        {
            if (known!.IsBlocked)
            {
                return MessageStatus.NotDelivered;
            }
        }
        else
        {
            hidden = !recipient.HasValidSubscription && recipient.NonSupportConversationCount >= recipient.TotalConversationsAllowed;
            var senderNumber = sender.UserState.PhoneNumbers.FirstOrDefault();
            recipient = recipient.AddConversation(ConversationInfo.Empty with
            {
                Ref = from,
                Name = senderNumber == null ? "Unknown" : PhoneNumberFormatter.FormatAsPhoneNumber(senderNumber)
            });
        }

        Receive(recipient, new Message(NewToken(), from, MessageDirection.Incoming, message.Content, NowMilliseconds(),
            MessageStatus.Delivered, message.MediaUrls, hidden));
        return MessageStatus.Delivered;
    }

    /// <summary>
    /// Files an incoming message: the record counts it (UserRecord.NewMessageReceived), and a text
    /// from another user or number renews the number's expiration date.
    /// </summary>
    private void Receive(UserRecord record, Message message)
    {
        _messages[record.UserId].Add(message);
        record = record.NewMessageReceived(message.ConversationRef, message);
        if (message.ConversationRef.Type != ConversationType.Support && record.UserState.PhoneNumbers.Any())
        {
            record = record.SetNumberExpirationDate(DateTime.UtcNow.AddDays(settings.NumberLifetimeDays));
        }

        Save(record with { MmsReceived = record.MmsReceived || message.MediaUrls is { Length: > 0 } });
    }

    /// <summary>
    /// Segment reset when due; a free user's numbers expire at NumberExpirationDate; a free-number
    /// request whose date has passed gets a new number.
    /// </summary>
    private void RunDueWork(string userId)
    {
        var now = DateTime.UtcNow;
        var record = _records[userId];
        var original = record;

        if (record.UserState.NextSegmentReset <= now)
        {
            record = ChangeState(record, state => state.ResetSegments(settings.FreeSegments, settings.FreeSegmentResetDays)) with
            {
                SegmentCount = settings.FreeSegments
            };
        }

        if (!record.HasValidSubscription && record.NumberExpirationDate <= now && record.UserState.PhoneNumbers.Any())
        {
            record = ChangeState(record, state => state.PhoneNumbers.Aggregate(state, (s, number) => s.RemoveNumber(number)));
        }

        if (record.FreeNumberRequestDate <= now && record.UserState.PhoneNumbers.IsEmpty)
        {
            record = GiveNumber(record, NewNumber(null));
        }

        if (!ReferenceEquals(record, original))
        {
            Save(record);
        }
    }

    private UserRecord GiveNumber(UserRecord record, string number)
    {
        _numberUsers[number] = record.UserId;
        return ChangeState(record, state => state.AssignNumber(number))
            .RemoveFreeNumberRequest()
            .SetNumberExpirationDate(DateTime.UtcNow.AddDays(settings.NumberLifetimeDays));
    }

    /// <summary>
    /// Appends the state's new events to the user's stream and stores the state committed at the
    /// stream's length.
    /// </summary>
    private UserRecord ChangeState(UserRecord record, Func<UserState, UserState> change)
    {
        var state = change(record.UserState);
        var events = _events[record.UserId];
        events.AddRange(state.UncommittedEvents);
        return record with { UserState = state.Commit(events.Count) };
    }

    private UserRecord Save(UserRecord record) =>
        _records[record.UserId] = record with { ETag = Guid.NewGuid().ToString("N") };

    private (string AccessToken, string RefreshToken) IssueTokens(string userId)
    {
        var accessToken = NewToken();
        var refreshToken = NewToken();
        _accessTokens[accessToken] = (userId, DateTime.UtcNow.AddMinutes(settings.AccessTokenLifetimeMinutes));
        _refreshTokens[refreshToken] = (userId, accessToken);
        return (accessToken, refreshToken);
    }

    /// <summary>
    /// A new 10-digit number in the area code (any when empty) that was never given to anyone.
    /// </summary>
    private string NewNumber(string? areaCode)
    {
        if (!IsValidAreaCode(areaCode))
        {
            throw new StubException(StatusCodes.Status400BadRequest, "An area code is three digits");
        }

        while (true)
        {
            var code = string.IsNullOrWhiteSpace(areaCode) ? Random.Shared.Next(200, 1000).ToString() : areaCode.Trim();
            var number = code + Random.Shared.Next(200, 1000) + Random.Shared.Next(0, 10000).ToString("D4");
            if (!_numberUsers.ContainsKey(number))
            {
                return number;
            }
        }
    }

    private string? HolderOf(string number) =>
        _numberUsers.TryGetValue(number, out var userId) && _records[userId].UserState.PhoneNumbers.Contains(number) ? userId : null;

    private UserRecord? FindUserByEmail(string? email) =>
        _records.Values.FirstOrDefault(r => SameEmail(r.UserState.Email, email));

    private bool IsEmailAllowed(string? email) =>
        !string.IsNullOrWhiteSpace(email)
        && (settings.OpenRegistration
            || settings.AllowedEmails.Any(allowed => SameEmail(allowed, email))
            || settings.AllowedEmailDomains.Any(domain => email.Trim().EndsWith("@" + domain, StringComparison.OrdinalIgnoreCase))
            || _invitedEmails.Contains(email.Trim())
            || IsReviewAccount(email)
            || FindUserByEmail(email) != null);

    private bool IsReviewAccount(string? email) =>
        !string.IsNullOrWhiteSpace(settings.ReviewAccountEmail) && SameEmail(settings.ReviewAccountEmail, email);

    private bool IsProperVersion(string? appVersion) =>
        Version.TryParse(appVersion, out var version) && version >= Version.Parse(settings.MinimumAppVersion);

    private static bool IsValidAreaCode(string? areaCode) =>
        string.IsNullOrWhiteSpace(areaCode) || Regex.IsMatch(areaCode.Trim(), @"^\d{3}$");

    private static bool SameEmail(string? a, string? b) =>
        string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Digits only; an 11-digit number starting with the country code 1 loses it.
    /// </summary>
    private static string NormalizeNumber(string number)
    {
        var digits = Regex.Replace(number, @"\D", "");
        return digits.Length == 11 && digits[0] == '1' ? digits[1..] : digits;
    }

    private static void RequireText(string? value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new StubException(StatusCodes.Status400BadRequest, $"{name} is required");
        }
    }

    private static long NowMilliseconds() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
}
