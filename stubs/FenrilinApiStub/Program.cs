// Stand-in for the Fenrilin API server, with the endpoints of the email-link sign-in stand-in
// (signin-standin.js). An in-memory minimal API on 127.0.0.1: every ApiRoutes route the client
// calls, its bodies in Newtonsoft.Json as Sender writes and reads them.
using Fenrilin.Api.Contracts.ApiRoutes;
using Fenrilin.Api.Contracts.ApiRoutes.Messages;
using Fenrilin.Api.Contracts.Data;
using Newtonsoft.Json;

namespace Fenrilin.ApiStub;

public static class Program
{
    public record SendLinkRequest(string Email, string ReturnUrl);

    public record VerifyLinkRequest(string Link);

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Builds the server without starting it; a test passes "--urls", "http://127.0.0.1:0", starts
    /// it and reads the bound address from app.Urls.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var settings = builder.Configuration.GetSection("Stub").Get<StubSettings>() ?? throw new InvalidOperationException("The Stub settings are missing");
        builder.Services.AddSingleton(settings);
        builder.Services.AddSingleton<Store>();
        builder.Services.AddCors(options => options.AddDefaultPolicy(policy =>
            policy.SetIsOriginAllowed(IsLocalOrigin).AllowAnyHeader().AllowAnyMethod()));

        var app = builder.Build();
        app.UseCors();
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (Exception e) when (e is StubException or JsonException)
            {
                context.Response.StatusCode = e is StubException stubException ? stubException.StatusCode : StatusCodes.Status400BadRequest;
                await context.Response.WriteAsync(e.Message);
            }
        });

        // Sign-in stand-in
        app.MapGet("/signin-standin.js", () =>
            Results.Content(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "signin-standin.js")), "text/javascript"));
        app.MapPost("/signin/send-link", async (HttpRequest request, Store store) =>
        {
            var body = await Read<SendLinkRequest>(request);
            store.SendSignInLink(body.Email, body.ReturnUrl);
            return Results.Ok();
        });
        app.MapGet("/signin/outbox/{email}", (string email, Store store) => Json(store.Outbox(email)));
        app.MapPost("/signin/verify", async (HttpRequest request, Store store) =>
            Json(store.VerifySignInLink((await Read<VerifyLinkRequest>(request)).Link)));

        // Routes open before sign-in
        app.MapPost(Login.Route, async (HttpRequest request, Store store) =>
            Json(store.Login(await Read<LoginRequest>(request))));
        app.MapPost(RefreshToken.Route, async (HttpRequest request, Store store) =>
            Json(store.RefreshTokens((await Read<RefreshToken.RefreshTokenRequest>(request)).RefreshToken)));
        app.MapPost(CheckEmail.Route, async (HttpRequest request, Store store) =>
            Json(store.CheckEmail(await Read<CheckEmail.CheckEmailRequest>(request))));
        app.MapPost(InitializeApp.Route, async (HttpRequest request, Store store) =>
        {
            store.InitializeApp(await Read<InitializeApp.InitializeAppRequest>(request));
            return Json(new InitializeApp.InitializeAppResponse());
        });
        app.MapPost(UserProfileExists.Route, async (HttpRequest request, Store store) =>
            Json(new UserProfileExists.UserProfileExistsResponse(
                store.UserProfileExists((await Read<UserProfileExists.UserProfileExistsRequest>(request)).Email))));
        app.MapPost(FeatureAnonymous.Route, async (HttpRequest request, Store store) =>
        {
            store.RequestFeatureAnonymously((await Read<FeatureAnonymous.FeatureRequest>(request)).FeatureName);
            return Results.Ok();
        });
        app.MapGet(GetSubscriptionSettings.Route, (StubSettings stubSettings) => Json(stubSettings.SubscriptionSettings));
        // A media URL ends in "___" and the file's name, which the chat shows and checks for images.
        app.MapGet("/media/{file}", (string file, Store store) =>
            store.GetMedia(file.Split("___")[0]) is { } media ? Results.File(media.Content, media.ContentType) : Results.NotFound());

        // Routes for a signed-in user: the access token in X-API-Key or "Authorization: Bearer".
        var user = app.MapGroup("").AddEndpointFilter(async (context, next) =>
        {
            var headers = context.HttpContext.Request.Headers;
            var tokens = headers["X-API-Key"].Concat(headers.Authorization
                .Where(value => value != null && value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                .Select(value => value![7..].Trim()));
            var userId = context.HttpContext.RequestServices.GetRequiredService<Store>().Authenticate(tokens.OfType<string>());
            if (userId == null)
            {
                return Results.Unauthorized();
            }

            context.HttpContext.Items[nameof(userId)] = userId;
            return await next(context);
        });

        user.MapGet(GetUserRecord.Route, (HttpContext context, Store store) =>
            Json(new GetUserRecord.GetUserRecordResponse(store.GetUserRecord(UserId(context)))));
        user.MapPut(UpdateUserRecord.Route, async (HttpContext context, Store store) =>
        {
            var (isConflict, userRecord) = store.UpdateUserRecord(UserId(context), await Read<Api.Contracts.UserRecord>(context.Request));
            return Json(new UpdateUserRecord.UpdateUserRecordResponse(isConflict, userRecord),
                statusCode: isConflict ? StatusCodes.Status409Conflict : StatusCodes.Status200OK);
        });
        user.MapGet(UserState.Route, (HttpContext context, Store store, int minimumVersion) =>
            Json(store.PullEvents(UserId(context), minimumVersion), UserState.EventJsonSettings));
        user.MapPost(UserState.Route, async (HttpContext context, Store store) =>
        {
            var push = await Read<UserState.UserStatePushRequest>(context.Request, UserState.EventJsonSettings);
            store.PushEvents(UserId(context), push.Events ?? [], push.Version);
            return Results.Ok();
        });
        user.MapPost(AssignNumber.Route, async (HttpContext context, Store store) =>
        {
            var body = await Read<AssignNumber.AssignNumberRequest>(context.Request);
            return Json(new AssignNumber.AssignNumberResponse(store.AssignNumber(UserId(context), body.SpecificNumber, body.AreaCode)));
        });
        user.MapGet(GetAvailableNumbers.Route, (HttpContext context, Store store) =>
            Json(new GetAvailableNumbers.GetAvailableNumbersResponse(store.GetAvailableNumbers(UserId(context)))));
        user.MapPost(RequestFreeNumber.Route, (HttpContext context, Store store) =>
        {
            store.RequestFreeNumber(UserId(context));
            return Results.Ok();
        });
        user.MapPost(ContactSharingToGetFreeNumber.Route, async (HttpContext context, Store store) =>
        {
            var body = await Read<ContactSharingToGetFreeNumber.ContactSharingRequest>(context.Request);
            store.ContactSharingToGetFreeNumber(UserId(context), body.Emails, body.Number);
            return Results.Ok();
        });
        user.MapPost(GetUserIdByNumber.Route, async (HttpContext context, Store store) =>
            Json(new GetUserIdByNumber.Response(store.GetUserIdByNumber((await Read<GetUserIdByNumber.Request>(context.Request)).Number ?? ""))));
        user.MapPost(MessageSend.Route, async (HttpContext context, Store store) =>
            Json(store.SendMessage(UserId(context), (await Read<MessageSend.MessageSendRequest>(context.Request)).Message, resend: false)));
        user.MapPost(MessageResend.Route, async (HttpContext context, Store store) =>
            Json(store.SendMessage(UserId(context), (await Read<MessageResend.MessageResendRequest>(context.Request)).Message, resend: true)));
        user.MapPost(UploadMediaBlob.Route, async (HttpContext context, Store store) =>
        {
            var file = (await context.Request.ReadFormAsync()).Files["File"] ?? throw new StubException(StatusCodes.Status400BadRequest, "The form has no File part");
            using var content = new MemoryStream();
            await file.CopyToAsync(content);
            var id = store.StoreMedia(content.ToArray(), file.ContentType);
            return Json(new UploadMediaBlob.UploadMediaBlobResponse($"{context.Request.Scheme}://{context.Request.Host}/media/{id}___{Uri.EscapeDataString(file.FileName)}"));
        });
        user.MapPost(SyncMessages.Route, async (HttpContext context, Store store) =>
            Json(new SyncMessages.SyncMessagesResponse(store.Sync(UserId(context), (await Read<SyncMessages.SyncMessagesRequest>(context.Request)).From))));
        user.MapGet(LoadMessages.Route, (HttpContext context, Store store, string conversation, int skipLast, int takeLast) =>
            Json(new LoadMessages.LoadMessagesResponse(store.History(UserId(context), conversation, skipLast, takeLast))));
        user.MapPost(Feature.Route, async (HttpContext context, Store store) =>
        {
            store.RequestFeature(UserId(context), (await Read<Feature.FeatureRequest>(context.Request)).FeatureName);
            return Results.Ok();
        });
        user.MapPost(Subscription.Route, async (HttpContext context, Store store) =>
        {
            store.UpdateSubscription(UserId(context), await Read<Subscription.UpdateSubscriptionRequest>(context.Request));
            return Results.Ok();
        });
        user.MapPost(UploadClientLogs.Route, async (HttpContext context, Store store) =>
        {
            store.AddClientLogs(UserId(context), await Read<List<Api.Contracts.ClientLogEntry>>(context.Request));
            return Results.Ok();
        });

        return app;
    }

    private static string UserId(HttpContext context) => (string)context.Items["userId"]!;

    private static async Task<T> Read<T>(HttpRequest request, JsonSerializerSettings? jsonSettings = null)
    {
        using var reader = new StreamReader(request.Body);
        return JsonConvert.DeserializeObject<T>(await reader.ReadToEndAsync(), jsonSettings)
               ?? throw new StubException(StatusCodes.Status400BadRequest, "A request body is required");
    }

    private static IResult Json(object value, JsonSerializerSettings? jsonSettings = null, int statusCode = StatusCodes.Status200OK) =>
        Results.Content(JsonConvert.SerializeObject(value, jsonSettings), "application/json", statusCode: statusCode);

    private static bool IsLocalOrigin(string origin) =>
        Uri.TryCreate(origin, UriKind.Absolute, out var uri) && uri.Host is "127.0.0.1" or "localhost";
}
