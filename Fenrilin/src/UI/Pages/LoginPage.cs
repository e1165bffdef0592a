/*
 * Runs the login flow as a step machine in LoginState.Step, rendering one body per step: an
 * optional preferred-tier questionnaire, email entry, waiting for and verifying an email link,
 * terms and area code screens for new users, then a login command sent through Mediator. On
 * initialization it registers the app instance id, subscribes to link events and app-state email
 * changes, and may open the questionnaire. A verification link arrives either as an
 * EmailLinkReceivedEvent or as this page's own URL on first render, and both paths call
 * VerifyEmailLink, which calls back into ProcessLoginRequest. That method logs in existing
 * profiles directly, or parks the LoginRequest in state until terms and area code are chosen. Two
 * static flags are shared by every instance of the page.
 */
using System.Diagnostics;
using System.Net.Mail;
using Fenrilin.Events;
using Fenrilin.Framework.UI;
using Fenrilin.Infrastructure;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Fenrilin.Api.Contracts;
using static Fenrilin.Api.Contracts.ApiRoutes.InitializeApp;
using Fenrilin.Api.Contracts.Data;
using Fenrilin.Api.Contracts.Enums;
using Fenrilin.Commands;
using Fenrilin.Services;
using Fenrilin.Storage;
using Fenrilin.Stores;
using Fenrilin.UI.Components;
using Fenrilin.UI.Infrastructure;
using Fenrilin.UI.Services;
using Microsoft.Extensions.Logging;
using Fenrilin.Api;

namespace Fenrilin.UI.Pages;

[Route("/login")]
public class LoginPage : FenrilinPage<LoginState>
{
    [Inject]
    private IPersistentStorage _persistantStorage { get; set; }
    
    [Inject]
    private IFirebaseAnalyticsService _firebaseAnalyticsService { get; set; }
    
    [Inject]
    private ILogger<LoginPage> _logger { get; set; }
    
    [Inject]
    private IAuthService _auth { get; set; }
    
    [Inject]
    private ITokenStore _tokenStore { get; set; }
    
    [Inject]
    private IApiService _apiService { get; set; }

    [Inject]
    private DialogService _dialogService { get; set; }

    [Inject]
    private FenrilinSettings _settings { get; set; }

    [Inject]
    private NavigationManager NavigationManager { get; set; }

    [Inject]
    private IJSRuntime JS { get; set; }

    /// <summary>
    /// Bound to the email input, but also overwritten from App.State.PhoneAccountEmail on every
    /// app-state change and from state.Email whenever the step returns to Initial, so typed text
    /// can be replaced.
    /// </summary>
    private string _userEmail = "";
    private string _loginError = "";
    /// <summary>
    /// Static, so one value is shared by every instance of the page; in the shown code it is only
    /// ever set to false, in ResetLoginPage.
    /// </summary>
    private static bool _capchaValidationPassed;
    /// <summary>
    /// Static and set only when the questionnaire step is entered, so the questionnaire opens at
    /// most once per process even if the page is recreated.
    /// </summary>
    private static bool _questionnaryDisplayedInThisSession;
    private ElementReference _continueButton;
    /// <summary>
    /// Together with _lastLoginEmail this throttles link requests: another tap for the same email
    /// within 60 seconds skips sending and only shows the message again. MinValue makes the first
    /// attempt always send.
    /// </summary>
    private DateTime _lastLoginAttempt = DateTime.MinValue;
    private string _lastLoginEmail = "";


    /// <summary>
    /// An if/else chain on State.Step picks exactly one body; any step not matched, such as
    /// LoggingIn, falls through to the final wait message, and the error span is rendered after
    /// every branch.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
    __builder.OpenElement(0, "div");
    __builder.AddAttribute(1, "class", "h-full text-black bg-white");
    if (State.Step == LoginStep.RedirectedAfterAccountClosed)
    {
        __builder.OpenComponent<UserAccountClosedDialog>(2);
        __builder.AddAttribute(3, "OnVisitSupport", new Func<Task>(VisitSupportCommand));
        __builder.CloseComponent();
    }
    else
    {
        if (State.Step == LoginStep.RedirectedAfterAccessRevoked)
        {
            __builder.OpenComponent<UserAccessRevokedDialog>(4);
            __builder.AddAttribute(5, "OnCloseDialog", new Func<Task>(ResetLoginPage));
            __builder.CloseComponent();
        }
        else
        {
            if (State.Step == LoginStep.PrefferedTierQuestionnaire)
            {
                __builder.OpenComponent<PrefferedTierQuestionnaireDialog>(6);
                __builder.AddAttribute(7, "OnTierSelected", new Func<PrefferedTier, Task>(PrefferedTierQuestionareResult));
                __builder.AddAttribute(8, "OnLogInClicked", new Func<Task>(PrefferedTierQuestionareAbandoned));
                __builder.CloseComponent();
            }
            else
            {
                if (State.Step == LoginStep.Initial)
                {
                    __builder.OpenElement(9, "div");
                    // iOS gets tighter vertical spacing and no top padding; other platforms get
                    // padding on all sides.
                    __builder.AddAttribute(10, "class", $"flex flex-col w-full h-full text-[0.85rem] {((App.State.DevicePlatform == DevicePlatform.iOS) ? "space-y-2 px-6 pb-1" : "space-y-4 p-6")} items-center justify-between rounded-2xl");
                    __builder.AddMarkupContent(11, "<div class=\"w-full\"><img src=\"_content/Fenrilin/images/logo.png\" class=\"mx-auto w-1/2\"></div>\n            ");
                    __builder.AddMarkupContent(12, "<p class=\"leading-[1.1rem]\">\n                Fenrilin provides you with a forever free, separate. dedicated telephone number in your area code so you can message others without sharing your primary mobile number.\n                Using the Fenrilin app on your existing smartphone, you can anonymously send and receive SMS & MMS messages to anyone in the US and Canada.\n            </p>\n            ");
                    __builder.AddMarkupContent(13, "<ul class=\"text-[0.75rem] list-disc\"><li>YES! <a href=\"https://support.example/kb/article/602-how-do-i-keep-it-forever-free/\" class=\"font-semibold underline text-[#FF9050]\" target=\"_blank\" rel=\"noopener noreferrer\">Forever free</a></li>\n                <li>YES! <a href=\"https://support.example/kb/article/611-how-does-it-keep-me-anonymous/\" class=\"font-semibold underline text-[#FF9050]\" target=\"_blank\" rel=\"noopener noreferrer\">Anonymous</a></li>\n                <li>YES! <a href=\"https://support.example/kb/article/612-does-it-allow-you-to-choose-an-area-code/\" class=\"font-semibold underline text-[#FF9050]\" target=\"_blank\" rel=\"noopener noreferrer\">Your area code</a></li>\n                <li>YES! <a href=\"https://support.example/kb/article/613-do-texts-include-delivery-confirmation/\" class=\"font-semibold underline text-[#FF9050]\" target=\"_blank\" rel=\"noopener noreferrer\">Delivery confirmation</a></li>\n                <li>NO! <a href=\"https://support.example/kb/article/614-does-it-display-ads/\" class=\"font-semibold underline text-[#FF9050]\" target=\"_blank\" rel=\"noopener noreferrer\">Annoying ads</a></li>\n                <li>NO! <a href=\"https://support.example/kb/article/615-does-it-share-your-private-information/\" class=\"font-semibold underline text-[#FF9050]\" target=\"_blank\" rel=\"noopener noreferrer\">Sharing your private information</a></li></ul>\n\n            ");
                    __builder.OpenElement(14, "p");
                    __builder.AddAttribute(15, "class", $"font-bold text-center {((App.State.DevicePlatform == DevicePlatform.iOS) ? "tracking-tighter" : "")}");
                    __builder.AddMarkupContent(16, "\n                Enter your email address below to continue\n            ");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(17, "\n\n            ");
                    __builder.OpenElement(18, "div");
                    __builder.AddAttribute(19, "class", "w-full");
                    __builder.OpenElement(20, "input");
                    __builder.AddAttribute(21, "type", "email");
                    __builder.AddAttribute(22, "class", "h-full w-full placeholder:text-xs px-4 py-3 rounded-lg font-medium text-gray-600 border border-gray-400");
                    __builder.AddAttribute(23, "placeholder", "Enter your email address");
                    // Two-way binding: the value is formatted from _userEmail, and the oninput
                    // binder writes each keystroke back to _userEmail.
                    __builder.AddAttribute(24, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_userEmail));
                    __builder.AddAttribute(25, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _userEmail = __value, _userEmail));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(26, "\n\n            ");
                    __builder.OpenElement(27, "div");
                    // Both a click and a touchend call LoginWithEmailLinkClicked; the click
                    // handler is first passed through Utils.PreventOnMobile.
                    __builder.AddAttribute(28, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Utils.PreventOnMobile(new Func<Task>(LoginWithEmailLinkClicked))));
                    __builder.AddAttribute(29, "ontouchend", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this, new Func<Task>(LoginWithEmailLinkClicked)));
                    __builder.AddAttribute(30, "class", "w-[70%] flex items-center justify-center py-[0.7rem] bg-gradient-to-br from-orange-light to-orange-dark rounded-lg");
                    // The captured reference is what LoginWithEmailLinkClicked focuses before it
                    // validates the email.
                    __builder.AddElementReferenceCapture(31, __value => _continueButton = __value);
                    __builder.AddMarkupContent(32, "<p class=\"text-xs font-semibold text-center text-gray-900\">Continue</p>");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(33, "\n\n            ");
                    __builder.AddMarkupContent(34, "<div class=\"font-medium\">\n                By tapping above you agree to our <br><a href=\"http://terms.example\" class=\"font-semibold underline text-[#FF9050]\">Terms of Service</a> and <a href=\"http://privacy.example\" class=\"underline font-semibold text-[#FF9050]\">Privacy Policy</a></div>");
                    __builder.CloseElement();
                }
                else
                {
                    if (State.Step == LoginStep.WaitingForEmailLink)
                    {
                        __builder.OpenElement(35, "div");
                        __builder.AddAttribute(36, "class", "flex items-center justify-center p-6");
                        __builder.OpenElement(37, "div");
                        __builder.AddAttribute(38, "class", "text-center");
                        __builder.AddContent(39, "We will send you a login link to ");
                        // AddContent renders the email as text, not markup.
                        __builder.AddContent(40, _userEmail);
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    else
                    {
                        if (State.Step == LoginStep.VerifyingEmailLink)
                        {
                            __builder.AddMarkupContent(41, "<div class=\"flex items-center justify-center p-6\"><div class=\"text-center\">Logging in...</div></div>");
                        }
                        else
                        {
                            if (State.Step == LoginStep.TermsOfService)
                            {
                                __builder.OpenComponent<TermsOfServiceDialog>(42);
                                __builder.AddAttribute(43, "OnAcceptTos", new Action(TosAccepted));
                                __builder.AddAttribute(44, "OnDeclineTos", new Action(TosDeclined));
                                __builder.CloseComponent();
                            }
                            else
                            {
                                if (State.Step == LoginStep.AreaCodeSelection)
                                {
                                    __builder.OpenComponent<AreaCodeSelection>(45);
                                    __builder.AddAttribute(46, "OnContinue", new Func<string, Task>(AreaCodeSelected));
                                    __builder.CloseComponent();
                                }
                                else
                                {
                                    // Fallback for steps without their own branch, including
                                    // LoggingIn set by Login.
                                    __builder.AddMarkupContent(47, "<div class=\"flex items-center justify-center p-6\"><div class=\"text-center\">Please wait while we are logging you in</div></div>");
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    __builder.OpenElement(48, "span");
    __builder.AddAttribute(49, "class", "text-red-600");
    __builder.AddContent(50, _loginError);
    __builder.CloseElement();
    __builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);
    }

    protected override async Task OnInitializedAsync()
    {
        // The app is registered with the API only when an instance id comes back; a null or empty
        // id skips the call.
        var appId = await _firebaseAnalyticsService.GetAppInstanceIdAsync();
        if(!string.IsNullOrEmpty(appId)) 
            await _apiService.InitializeApp(appId, App.State.DevicePlatform);
        
        // Covers links delivered while the page is already open; cold-start links are caught in
        // OnAfterRender instead.
        Handle<EmailLinkReceivedEvent>(e =>
        {
            OnEmailLinkReceived(e.EmailLink);
        });

        _userEmail = App.State.PhoneAccountEmail; //First time initialize from phone cache
        // InvokeAsync runs StateHasChanged on the renderer's context, since the app-state callback
        // is not guaranteed to run there.
        SubscribeToAppState((old, state) =>
        {
            _userEmail = state.PhoneAccountEmail; //and every next on changed event
            InvokeAsync(StateHasChanged);
        });

        // The base initialization runs after the handlers are registered; only then is the step
        // checked for the questionnaire.
        await base.OnInitializedAsync();

        if (State.Step == LoginStep.Initial)
        {
            await OpenPrefferedTierQuestionnaire();
        }
    }

    /// <summary>
    /// Synchronous hook: each return to Initial reloads _userEmail from the state, so TosDeclined
    /// and failed logins keep the email they pass in.
    /// </summary>
    protected override void OnStateChanged(LoginState state)
    {
        _logger.LogDebug($"OnStateChanged invoked with state: {{state}}", state.Step.ToString());
        
        if (state.Step == LoginStep.Initial)
        {
            _userEmail = state.Email??"";
        }
    }

    /// <summary>
    /// Each return to Initial re-checks the questionnaire; the static session flag and the stored
    /// answer stop it from reappearing.
    /// </summary>
    protected override async Task OnStateChangedAsync(LoginState state)
    {
        if (state.Step == LoginStep.Initial)
        {
            await OpenPrefferedTierQuestionnaire();
        }
    }

    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            var relativePath = NavigationManager.ToBaseRelativePath(NavigationManager.Uri);
            App.Logger.LogInformation("Process login request by verification link. Method OnAfterRender.");
            
            if (relativePath.StartsWith("login?verifyLink"))
            {
                OnEmailLinkReceived(relativePath);
            }
        }
    }
    
    /// <summary>
    /// The work is queued through InvokeAsync and not awaited, so this method returns before
    /// verification finishes.
    /// </summary>
    private void OnEmailLinkReceived(string emailLink)
    {
        App.Logger.LogInformation("Process login request by verification link. Method OnEmailLinkReceived");
        
        InvokeAsync(async () =>
        {
            // VerifyEmailLink receives ProcessLoginRequest as its callback, so a verified link
            // continues into the profile check and the login.
            await _auth.VerifyEmailLink(_userEmail, emailLink, async (loginRequest) => await ProcessLoginRequest(loginRequest));
            StateHasChanged();
        });
    }

    /// <summary>
    /// Used only for review accounts: a LoginRequest flagged bypassTokenVerification goes straight
    /// to ProcessLoginRequest without any email link. A blank email does nothing.
    /// </summary>
    private async Task BypassEmailLink()
    {
        if (string.IsNullOrWhiteSpace(_userEmail))
            return;
        
        var loginRequest = new LoginRequest { email = _userEmail, bypassTokenVerification = true };
        await ProcessLoginRequest(loginRequest);
    }

    private async Task LoginWithEmailLinkClicked()
    {
        // Focus moves to the Continue button and a 500 ms pause follows before _userEmail is read
        // and validated.
        await _continueButton.FocusAsync();
        await Task.Delay(500);
        
        if (!ValidateEmail(_userEmail))
        {
            _dialogService.ShowError("Please enter a valid email address");
            return;
        }
        
        if (_lastLoginAttempt.AddSeconds(60) < DateTime.Now || _userEmail.Trim(' ') != _lastLoginEmail)
        {
            if (string.IsNullOrWhiteSpace(_userEmail))
                return;
            
            var instanceId = await _firebaseAnalyticsService.GetAppInstanceIdAsync();
            _userEmail = _userEmail.Trim(' ');
            
            // The response flags are checked in a fixed order: review account first, then app
            // version, then whether the email is allowed.
            var checkEmailResponse = await _auth.CheckEmail(_userEmail, instanceId, FenrilinApp.CurrentVersion);
            if (checkEmailResponse.IsReviewAccount)
            {
                await BypassEmailLink();
                return;
            }
            
            if (!checkEmailResponse.IsProperVersion)
            {
                _dialogService.ShowError("Please update your application. This version is no longer supported.");
                return;
            }
            
            // Sign-up is also refused when FenrilinApp.IsVirtual is set on a non-iOS device, even
            // for allowed emails.
            if (!checkEmailResponse.IsEmailAllowed || (FenrilinApp.IsVirtual && !FenrilinApp.IsIOS))
            {
                _dialogService.ShowError(
                    "We are currently in beta testing. Only users that have been invited to participate in the beta test are allowed to create new accounts at this time. Your email address has been recorded and we will let you know when the public version is available.");
                return;
            } 
            
            // The return link reuses the current scheme and authority with path
            // login?verifyLink=1, so it lands on this route and matches the prefix tested in
            // OnAfterRender.
            var uri = new Uri(NavigationManager.Uri);
            var returnUri = $"{uri.Scheme}://{uri.Authority}/login?verifyLink=1";
            await _auth.SignInWithEmailAndLink(_userEmail, returnUri);
            
            // The throttle clock starts only after a link was requested; every early return above
            // leaves it unchanged.
            _lastLoginAttempt = DateTime.Now;
            _lastLoginEmail = _userEmail;
        }

        // Shown both after a new link is sent and when a repeat tap is throttled.
        _dialogService.ShowMessage($"From your mobile device, please tap on the link in the email sent to {_userEmail}. Tap [nav=\"https://support.example/kb/article/616-how-do-i-log-in/\"]here[/nav] to visit [nav=\"https://support.example/kb/article/616-how-do-i-log-in/\"]Fenrilin Support[/nav] if you are having problems.");
    }
        
    private bool ValidateEmail(string userEmail)
    {
        return MailAddress.TryCreate(userEmail, out var address) && address.Host.Contains(".");
    }
    async Task ProcessLoginRequest(LoginRequest loginRequest)
    {
        try
        {
            App.Logger.LogInformation("Process login request");
            // The busy overlay is disposed when the using block ends, including when an exception
            // leaves it.
            using (_dialogService.ShowBusyOverlay())
            {
                await InvokeAsync(() => StateHasChanged());

                // The profile check uses loginRequest.email, but the TermsOfService state below
                // stores _userEmail; the LoginRequest travels in that state until
                // AreaCodeSelected.
                if (await _apiService.UserProfileExists(loginRequest.email))
                {
                    await Login(loginRequest);
                }
                else
                {
                    State =  new LoginState(LoginStep.TermsOfService, _userEmail, loginRequest);
                }
            }
        }
        catch (Exception e)
        {
            App.Logger.LogError(e, "Login failed");
            _dialogService.ShowError($"Login failed");
        }
    }

    private async Task Login(LoginRequest loginRequest)
    {
        try
        {
            using (_dialogService.ShowBusyOverlay())
            {
                // The LoggingIn step shows the wait message while the command runs.
                State = new LoginState(LoginStep.LoggingIn, _userEmail);
                
                // When the query yields false, the page returns to Initial with the email kept; a
                // true result leaves the step at LoggingIn.
                if (!await Mediator.SendQuery(new RequestLoginCommand(loginRequest),
                        c => c.ValueOnException(false)))
                    State = new LoginState(LoginStep.Initial, _userEmail);
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is shown, and the step stays where it was when the
            // exception was thrown.
            _dialogService.ShowError(ex.Message);
        }
    }

    private void TosAccepted()
    {
        // The with expression keeps Email and LoginRequest, which AreaCodeSelected needs.
        State = State with { Step = LoginStep.AreaCodeSelection };
    }

    private void TosDeclined()
    {
        // A new state drops the parked LoginRequest, so a later sign-up has to start again from an
        // email link.
        State = new(LoginStep.Initial, _userEmail);
    }

    private async Task AreaCodeSelected(string preferredAreaCode)
    {
        // Requires the LoginRequest stored by the TermsOfService branch of ProcessLoginRequest;
        // without it this throws before the login.
        var loginRequest = State.LoginRequest ?? throw new Exception("Login failed");
        
        loginRequest.PreferredAreaCode = preferredAreaCode;
        await Login(loginRequest);
    }
    
    /// <summary>
    /// Order: hide the overlay, reset the step, wait for the logout command to finish, then force a
    /// full page load to the support article.
    /// </summary>
    private async Task VisitSupportCommand()
    {
        _dialogService.HideOverlay();
        State = State with { Step = LoginStep.Initial };
        await Mediator.SendAndWait(new UserLoggedOutCommand(LoggedOutReason.UserAccountDisabled));
        NavigationManager.NavigateTo("https://support.example/kb/article/620-why-was-my-account-closed/", forceLoad: true);
    }

    private async Task ResetLoginPage()
    {
        _dialogService.HideOverlay();
        _capchaValidationPassed = false;
        State = State with { Step = LoginStep.Initial };
    }
    
    /// <summary>
    /// Skipped if the questionnaire was shown earlier in this process, or if storage holds any
    /// value that parses as PrefferedTier, including NotSelected. A missing or unparsable value
    /// opens it.
    /// </summary>
    private async Task OpenPrefferedTierQuestionnaire()
    {
        if (_questionnaryDisplayedInThisSession)
            return;
        
        var persistentState = await _persistantStorage.GetAsync("preffered-tier-questionnaire-completed");
        if (!Enum.TryParse<PrefferedTier>(persistentState, out var value))
        {
            // The state change is queued through InvokeAsync because this method runs from both
            // OnInitializedAsync and OnStateChangedAsync.
            await InvokeAsync(() =>
            {
                State = State with { Step = LoginStep.PrefferedTierQuestionnaire };
                _questionnaryDisplayedInThisSession = true;
            });
        }
    }
    
    private async Task PrefferedTierQuestionareResult(PrefferedTier prefferedTier)
    {
        // The enum name is stored so that the parse in OpenPrefferedTierQuestionnaire succeeds on
        // later visits.
        await _persistantStorage.SetAsync("preffered-tier-questionnaire-completed", prefferedTier.ToString());
        // The choice is also sent as a RequestFeatureCommand; the call is not awaited before the
        // step returns to Initial.
        Mediator.Send(new RequestFeatureCommand(prefferedTier.ToString()));
        State = State with { Step = LoginStep.Initial };
    }
    
    private async Task PrefferedTierQuestionareAbandoned()
    {
        // Abandoning stores NotSelected, which still parses as a PrefferedTier, so the
        // questionnaire counts as answered and is not shown again.
        var questionnareAbandoned = PrefferedTier.NotSelected.ToString();
        await _persistantStorage.SetAsync("preffered-tier-questionnaire-completed", questionnareAbandoned);
        Mediator.Send(new RequestFeatureCommand(questionnareAbandoned));
        State = State with { Step = LoginStep.Initial };
    }
}
