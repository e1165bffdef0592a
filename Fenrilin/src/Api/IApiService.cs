using Fenrilin.Api.Contracts;
using Fenrilin.Api.Contracts.Data;
using Fenrilin.Commands;
using static Fenrilin.Api.Contracts.ApiRoutes.CheckEmail;
using static Fenrilin.Api.Contracts.ApiRoutes.InitializeApp;
using static Fenrilin.Api.Contracts.ApiRoutes.SyncMessages;
using static Fenrilin.Api.Contracts.ApiRoutes.UpdateUserRecord;
using static Fenrilin.Api.Contracts.ApiRoutes.UserState;
using static Fenrilin.Api.Contracts.ApiRoutes.ValidateCaptcha;

namespace Fenrilin.Api
{
	/// <summary>
	/// The Fenrilin API as the client uses it; ApiService implements it over HTTP.
	/// </summary>
	public interface IApiService
	{
		/// <summary>
		/// ApiService ignores retries and calls the login route once.
		/// </summary>
		Task<LoginResponse> LoginWithFirebaseAsync(LoginRequest loginRequest, int retries = 3);
		Task<string> AssignNumber(string specificNumber, string areaCode);
		Task SendMessageAsync(Contracts.Message message);
		Task<string> UploadMedia(MediaFileInfo media);
		Task<string[]> GetAvailableNumbers();
		Task RequestFreeNumberAsync();
		Task<bool> UserProfileExists(string email);
		Task<UserRecord> GetUserRecordAsync();
		Task<UpdateUserRecordResponse> UpdateUserRecordAsync(UserRecord userRecord);
		/// <summary>
		/// The server receives skipLast and takeLast unchanged.
		/// </summary>
		Task<IReadOnlyList<Contracts.Message>> LoadMessages(string conversationReference, int skipLast, int takeLast);
		Task<SyncMessagesResponse> PullIncomingMessagesAsync(SyncMessagesRequest syncMessagesRequest);
		/// <summary>
		/// Passing (null, null) clears both tokens and drops the X-API-Key header.
		/// </summary>
		void SetApiTokens(string apiKey, string refreshKey);
		/// <summary>
		/// This is true while an access token is held, whether or not the server still accepts it.
		/// </summary>
		bool HasApiToken();
		Task<UserStateResponse> PullUserStateEventsAsync(int minimumVersion);
		Task PushUserStateEventsAsync(IEnumerable<EventSourcing.EventBase> eventsToPush, int version);
		Task SendFeatureRequest(string featureName);
		/// <summary>
		/// Returns null when the server answers 404 for the number.
		/// </summary>
		Task<string> GetUserIdByNumber(string number);
		Task ResendMessageAsync(Contracts.Message message);
		Task<CheckEmailResponse> CheckEmail(string email, string appInstanceId, string appVersion);
		Task<InitializeAppResponse> InitializeApp(string appInstanceId, Contracts.Enums.DevicePlatform devicePlatform);
		Task ContactSharingToGetFreeNumber(string[] emails, string number);
		Task UploadClientLogs(IReadOnlyList<ClientLogEntry> logs);
		Task<SubscriptionSettings> GetSubscriptionSettingsAsync();
		Task<ValidateCaptchaResponse> ValidateCaptcha(string captchaResponse);
		Task UpdateSubscriptionAsync(string productName, string successId, string purchaseToken, DateTime subscriptionDate, DateTime expirationDate, string developerPayload, string signature, string originalJson, string appleStoreReceipt);
	}
}
