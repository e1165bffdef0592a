/*
 * Wraps one HttpClient aimed at the configured API endpoint, and each public method hands its
 * arguments to a static route helper and usually returns one field of the reply. The auth state is
 * the access and refresh token pair held in two fields. SetApiTokens keeps that pair and the
 * X-API-Key default header in step. The handler built in the constructor reads the pair through
 * GetCurrentAccessTokens and calls back into AfterTokenRefreshed or AfterUnauthorized, so the
 * tokens can change during any request. Until login or an outside call to SetApiTokens supplies a
 * key, requests go out without that header.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Fenrilin.Api.Contracts;
using Fenrilin.Api.Contracts.ApiRoutes;
using ApiRoutes = Fenrilin.Api.Contracts.ApiRoutes;
using static Fenrilin.Api.Contracts.ApiRoutes.CheckEmail;
using static Fenrilin.Api.Contracts.ApiRoutes.InitializeApp;
using static Fenrilin.Api.Contracts.ApiRoutes.Messages.MessageResend;
using static Fenrilin.Api.Contracts.ApiRoutes.Messages.MessageSend;
using static Fenrilin.Api.Contracts.ApiRoutes.Messages.UploadMediaBlob;
using static Fenrilin.Api.Contracts.ApiRoutes.SyncMessages;
using static Fenrilin.Api.Contracts.ApiRoutes.UpdateUserRecord;
using static Fenrilin.Api.Contracts.ApiRoutes.UserProfileExists;
using static Fenrilin.Api.Contracts.ApiRoutes.UserState;
using static Fenrilin.Api.Contracts.ApiRoutes.ValidateCaptcha;
using Fenrilin.Api.Contracts.Data;
using Fenrilin.Api.HttpHandlers;
using Fenrilin.Commands;
using Fenrilin.Framework.Events;
using Fenrilin.Stores;
using Fenrilin.UI;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using LoginResponse = Fenrilin.Api.Contracts.Data.LoginResponse;

namespace Fenrilin.Api
{
	public class ApiService : IApiService
	{
		private readonly ILogger<IApiService> _logger;
		private readonly ITokenStore _tokenStore;
		private readonly Mediator _mediator;
		/// <summary>
		/// Access token, mirrored into the X-API-Key default header; null after AfterUnauthorized
		/// runs.
		/// </summary>
		private string _apiKey;
		/// <summary>
		/// Refresh token; it is never put in a header here and reaches the handler only through
		/// GetCurrentAccessTokens.
		/// </summary>
		private string _refreshKey;
		private readonly HttpClient _httpClient;

		public ApiService (FenrilinSettings settings, ILogger<ApiService> logger, ITokenStore tokenStore, Mediator mediator)
		{
			_logger = logger;
			_tokenStore = tokenStore;
			_mediator = mediator;
			var baseAddress = new Uri(settings.ApiEndpoint);
			// The handler gets delegates rather than token values, so at request time it sees
			// whatever SetApiTokens last stored.
			var handler = new HttpClientAuthorizationHandler (baseAddress, GetCurrentAccessTokens, AfterTokenRefreshed, AfterUnauthorized);
			_httpClient = new HttpClient(handler);
			_httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
			_httpClient.DefaultRequestHeaders.Add("user-agent",
				"Mozilla/5.0 (compatible; MSIE 10.0; " +
				"    Windows NT 6.2; WOW64; Trident/6.0)");
			// The same Uri is used as the client base address, so the route helpers can send
			// relative paths.
			_httpClient.BaseAddress = baseAddress;
		}

		async Task AfterUnauthorized()
		{
			// important we set access/refresh blank otherwise login with invalid refresh token stays in loop => never log
			SetApiTokens(null, null);
			// The tokens are cleared first, so anything running while the logout command is
			// awaited sees no key.
			await _mediator.SendAndWait(new UserLoggedOutCommand(LoggedOutReason.AccessRevoked));
		}

		async Task AfterTokenRefreshed((string accessToken, string refreshToken) tokens)
		{
			// The tokens are persisted before the in-memory copy is updated; if storing throws,
			// the in-memory tokens and header keep their old values.
			await _tokenStore.StoreTokens(tokens.accessToken, tokens.refreshToken);
			SetApiTokens(tokens.accessToken, tokens.refreshToken);
		}

		(string accessToken, string refreshToken) GetCurrentAccessTokens()
		{
			return (_apiKey, _refreshKey);
		}

		public async Task<LoginResponse> LoginWithFirebaseAsync(LoginRequest loginRequest, int retries = 3)
		{
			var response = await Contracts.ApiRoutes.Login.SendAsync(_httpClient, loginRequest);
			// Only the in-memory tokens and header are set, so later calls on this client carry
			// the key; unlike AfterTokenRefreshed, nothing is written to the token store.
			SetApiTokens(response.JwtToken, response.RefreshToken);
			return response;
		}

		public async Task<string> AssignNumber(string specificNumber, string areaCode)
		{
			try
			{
				var response = await ApiRoutes.AssignNumber.SendAsync(_httpClient, specificNumber, areaCode);
				return response.Number;
			}
			catch (Exception e)
			{
				// The failure is logged and then rethrown with its original stack, so callers
				// still see the exception.
				_logger.LogError(e, "Failed to get a new number");
				throw;
			}
		}

		public async Task SendMessageAsync(Contracts.Message message)
		{
			await ApiRoutes.Messages.MessageSend.SendAsync(_httpClient,
				new MessageSendRequest(message));
		}

		public async Task<string> UploadMedia(MediaFileInfo media)
		{
			var response = await ApiRoutes.Messages.UploadMediaBlob.SendAsync(_httpClient, media.TemporaryFilename, media.ContentType, media.OriginalName);
			return response.MediaUrl;
		}

		public async Task<string[]> GetAvailableNumbers()
		{
			var response = await ApiRoutes.GetAvailableNumbers.SendAsync(_httpClient);
			return response.Numbers;
		}

		public async Task RequestFreeNumberAsync()
		{
			await ApiRoutes.RequestFreeNumber.SendAsync(_httpClient);
		}

		public async Task<bool> UserProfileExists(string email)
		{
			var response = await ApiRoutes.UserProfileExists.SendAsync(_httpClient, new UserProfileExistsRequest(email));
			return response.Result;
		}

		public async Task<UserRecord> GetUserRecordAsync()
		{
			// Uses the GET helper of the user record route and returns only the embedded record.
			var response = await GetUserRecord.GetAsync(_httpClient);
			return response.UserRecord;
		}

		public async Task<UpdateUserRecordResponse> UpdateUserRecordAsync(UserRecord userRecord)
		{
			return await UpdateUserRecord.SendAsync(_httpClient, userRecord);
		}

		public async Task<IReadOnlyList<Contracts.Message>> LoadMessages(string conversationReference, int skipLast, int takeLast)
		{
			// The skip and take counts are forwarded unchanged; only the message list of the reply
			// is returned.
			var messages = await Contracts.ApiRoutes.LoadMessages.GetAsync(_httpClient, conversationReference, skipLast, takeLast);
			return messages.Messages;
		}

		public async Task<SyncMessagesResponse> PullIncomingMessagesAsync(SyncMessagesRequest syncMessagesRequest)
		{
			return await Contracts.ApiRoutes.SyncMessages.PullIncomingMessagesAsync(_httpClient, syncMessagesRequest);
		}

		public void SetApiTokens(string apiKey, string refreshKey)
		{
			// If both values match the current ones, the method returns early and leaves the
			// headers alone; for example, calling it with (null, null) twice does nothing the
			// second time.
			if (apiKey == _apiKey && _refreshKey == refreshKey)
			{
				// no change
				return;
			}

			_apiKey = apiKey;
			_refreshKey = refreshKey;

			// The old value is removed first, because Add on DefaultRequestHeaders appends another
			// value instead of replacing the existing one.
			if (_httpClient.DefaultRequestHeaders.Contains("X-API-Key"))
			{
				_httpClient.DefaultRequestHeaders.Remove("X-API-Key");
			}
			// A null, empty or whitespace key leaves no header at all, which is how
			// AfterUnauthorized strips authentication from later requests.
			if (!string.IsNullOrWhiteSpace(_apiKey))
			{
				_httpClient.DefaultRequestHeaders.Add("X-API-Key", _apiKey);
			}
		}

		public bool HasApiToken()
		{
			// Only the access token counts here; a stored refresh token alone still yields false.
			return !string.IsNullOrWhiteSpace(_apiKey);
		}

		public async Task<UserStateResponse> PullUserStateEventsAsync(int minimumVersion)
		{
			return await Contracts.ApiRoutes.UserState.PullAsync(_httpClient, minimumVersion);
		}

		public async Task PushUserStateEventsAsync(IEnumerable<EventSourcing.EventBase> eventsToPush, int version)
		{
			await Contracts.ApiRoutes.UserState.PushAsync(_httpClient, eventsToPush, version);
		}

		public async Task SendFeatureRequest(string featureName)
		{

			// Picks the authenticated feature route when a key is present and the anonymous one
			// otherwise, each with its own request type.
			if (HasApiToken())
			{
				await Feature.SendAsync(_httpClient, new Feature.FeatureRequest(featureName));
			}
			else
			{
				await FeatureAnonymous.SendAsync(_httpClient, new FeatureAnonymous.FeatureRequest(featureName));
			}
		}

		public async Task UpdateSubscriptionAsync(
			string productName,
			string successId,
			string purchaseToken,
			DateTime subscriptionDate,
			DateTime expirationDate,
			string developerPayload,
			string signature,
			string originalJson,
			string appleStoreReceipt)
		{
			// All nine values go into the request in the same order as the parameters, with no
			// checks or conversion here.
			await Subscription.SendAsync(_httpClient, new Subscription.UpdateSubscriptionRequest(productName, successId, purchaseToken, subscriptionDate, expirationDate, developerPayload, signature, originalJson, appleStoreReceipt));
		}

		public async Task<string> GetUserIdByNumber(string number)
		{
			try
			{
				// Looks up the user that owns the given phone number through a request object that
				// wraps that number.
				var response = await Contracts.ApiRoutes.GetUserIdByNumber.SendAsync(_httpClient, new Contracts.ApiRoutes.GetUserIdByNumber.Request(number));
				return response.UserId;
			}
			catch (HttpRequestException e) when (e.StatusCode == System.Net.HttpStatusCode.NotFound)
			{
				return null;
			}
		}

		public async Task ResendMessageAsync(Contracts.Message message)
		{
			await ApiRoutes.Messages.MessageResend.SendAsync(_httpClient,
				new MessageResendRequest(message));
		}

		public async Task<CheckEmailResponse> CheckEmail(string email, string appInstanceId, string appVersion)
		{
			return await Contracts.ApiRoutes.CheckEmail.SendAsync(_httpClient, email, appInstanceId, appVersion);
		}

		public async Task<InitializeAppResponse> InitializeApp(string appInstanceId, Contracts.Enums.DevicePlatform devicePlatform)
		{
			return await ApiRoutes.InitializeApp.SendAsync(_httpClient, new InitializeAppRequest(appInstanceId, devicePlatform));
		}

		public async Task ContactSharingToGetFreeNumber(string[] emails, string number)
		{
			await Contracts.ApiRoutes.ContactSharingToGetFreeNumber.SendAsync(_httpClient, emails, number);
		}

		public async Task UploadClientLogs(IReadOnlyList<ClientLogEntry> logs)
		{
			await Contracts.ApiRoutes.UploadClientLogs.SendAsync(_httpClient, logs);
		}

		public async Task<SubscriptionSettings> GetSubscriptionSettingsAsync()
		{
			return await Contracts.ApiRoutes.GetSubscriptionSettings.SendAsync(_httpClient);
		}

		public async Task<ValidateCaptchaResponse> ValidateCaptcha(string captchaResponse)
		{
			return await Contracts.ApiRoutes.ValidateCaptcha.SendAsync(_httpClient, captchaResponse);
		}
	}
}
