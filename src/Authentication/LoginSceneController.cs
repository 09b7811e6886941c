/*
 * Runs the login and signup screen: Awake builds one AuthAPIClient and hands it to the Google and
 * Apple auth managers, and OnEnable subscribes to their completion events. Start then either tries
 * a token-based auto-login or wires every button and shows the signup tab without animation. Email
 * login, registration, Google and Apple sign-in, and password reset each start a request and
 * finish in a callback. Email login and auto-login both end in OnUserDataReceived, which links the
 * user id to tracking services, stores the player data, opens the WebSocket and navigates away.
 * The activeTab field decides which error label gets status text, and bool flags block repeated
 * taps and separate auto-login, a fresh signup and a plain login for tracking.
 */
using System;
using System.Collections;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.Storage;
using LorlaVo.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.Authentication
{
    /// <summary>
    /// Handles login and registration UI with neon frame animation.
    /// Neon frame transitions between tabs with a flicker animation.
    /// </summary>
    public class LoginSceneController : MonoBehaviour
    {
        /// <summary>
        /// None is the starting value, so the first SwitchTab call passes the "already on this tab"
        /// guard whichever tab it asks for. During auto-login activeTab stays None, and status text
        /// then goes to the login label.
        /// </summary>
        private enum Tab { None, Login, Signup }

        [Header("API Configuration")]
        [SerializeField] private LorlaVo.API.APIConfig apiConfig;

        [Header("UI References - Login Tab")]
        [SerializeField] private GameObject loginContainer;
        [SerializeField] private TMP_InputField loginEmailInput;
        [SerializeField] private TMP_InputField loginPasswordInput;
        /// <summary>
        /// CompleteNormalInitialization adds its listener without a null check, so this button must
        /// be assigned.
        /// </summary>
        [SerializeField] private Button loginButton;
        /// <summary>
        /// Serves as the login tab's status line: it shows validation errors, "Logging in", success
        /// and failure text. The busy indicator animates it, and SetActiveErrorLabel writes to it
        /// whenever the active tab is not Signup.
        /// </summary>
        [SerializeField] private TextMeshProUGUI loginErrorLabel;

        [Header("UI References - Signup Tab")]
        [SerializeField] private GameObject signupContainer;
        [SerializeField] private TMP_InputField signupEmailInput;
        [SerializeField] private TMP_InputField signupPasswordInput;
        [SerializeField] private TMP_InputField signupConfirmPasswordInput;
        [SerializeField] private Button signupButton;
        /// <summary>
        /// Status line for the signup tab. It also shows the session-expired message after a failed
        /// auto-login, because the screen returns to the signup tab.
        /// </summary>
        [SerializeField] private TextMeshProUGUI signupErrorLabel;

        [Header("UI References - Tab Buttons")]
        [SerializeField] private Button loginTabButton;
        [SerializeField] private Button signupTabButton;

        [Header("UI References - Forgot Password")]
        [SerializeField] private Button forgotPasswordButton;
        /// <summary>
        /// Hidden during initialization and shown by the forgot-password button. Its send button
        /// stays disabled after a successful request until the overlay is shown again.
        /// </summary>
        [SerializeField] private GameObject forgotPasswordOverlay;
        [SerializeField] private TMP_InputField forgotPasswordEmailInput;
        [SerializeField] private Button forgotPasswordSendButton;
        [SerializeField] private Button forgotPasswordCloseButton;
        [SerializeField] private TextMeshProUGUI forgotPasswordStatusLabel;

        [Header("UI References - Google Sign-In")]
        [SerializeField] private Button loginGoogleButton;
        [SerializeField] private Button signupGoogleButton;

        [Header("UI References - Apple Sign-In (iOS only)")]
        [SerializeField] private Button loginAppleButton;
        [SerializeField] private Button signupAppleButton;

        [Header("UI References - Auto Login")]
        [SerializeField] private TextMeshProUGUI autoLoginLabel;
        /// <summary>
        /// Put on the neon frame during auto-login, when neither tab is focused.
        /// </summary>
        [SerializeField] private Sprite neonAllOffSprite;

        [Header("UI References - Neon Animation")]
        [SerializeField] private Image neonFrame;
        /// <summary>
        /// The focus sprites are the resting images for each tab. The transition sprites appear
        /// only during the flicker.
        /// </summary>
        [SerializeField] private Sprite loginFocusSprite;
        [SerializeField] private Sprite loginTransitionSprite;
        [SerializeField] private Sprite signupFocusSprite;
        [SerializeField] private Sprite signupTransitionSprite;

        private Tab activeTab = Tab.None;
        /// <summary>
        /// True while AnimateTabTransition runs. SwitchTab ignores every request until it is
        /// cleared.
        /// </summary>
        private bool isTransitioning = false;
        /// <summary>
        /// Set when a sign-in starts and cleared by the matching completion callback. While set,
        /// further taps on that provider's buttons are ignored.
        /// </summary>
        private bool isGoogleSigningIn = false;
        private bool isAppleSigningIn = false;
        private bool isInitialized = false;
        /// <summary>
        /// Set by AttemptAutoLogin and cleared in OnUserDataReceived. It selects "auto" login
        /// tracking and, on failure, tells that handler that the UI has not been wired yet.
        /// </summary>
        private bool isAttemptingAutoLogin = false;
        /// <summary>
        /// Set after an email registration succeeds, just before the automatic login with the same
        /// credentials. It suppresses login tracking in OnLoginCompleted and OAuth registration
        /// tracking in OnUserDataReceived, and is reset once user data arrives successfully.
        /// </summary>
        private bool justCompletedSignup = false;

        private AuthAPIClient authAPI;
        /// <summary>
        /// Reused when already on the GameObject, otherwise added in Awake. Begin animates a label,
        /// and End is called before any handler rewrites a label.
        /// </summary>
        private LorlaVo.UI.AuthBusyIndicator busyIndicator;
        /// <summary>
        /// Kept in a field so OnDisable can unsubscribe if the music coroutine is stopped before it
        /// removes the handler itself.
        /// </summary>
        private System.Action<string> musicStartedHandler;

        private void Awake()
        {
            // Unity runs Awake before OnEnable, so authAPI exists when OnEnable subscribes to it;
            // otherwise the null check there would skip every client callback.
            CreateAPIClient();
            // Reuses an existing indicator component so a second one is not stacked on the object.
            busyIndicator = GetComponent<LorlaVo.UI.AuthBusyIndicator>();
            if (busyIndicator == null)
            {
                busyIndicator = gameObject.AddComponent<LorlaVo.UI.AuthBusyIndicator>();
            }
        }

        /// <summary>
        /// Start runs after OnEnable, so the GetUserData callback triggered by auto-login already
        /// has a listener.
        /// </summary>
        private void Start()
        {
            // Try auto-login when tokens were saved, otherwise show the normal flow
            if (SecureStorage.HasSavedTokens())
            {
                // Returns without wiring the UI: AttemptAutoLogin wires it itself if the token has
                // expired, and OnUserDataReceived wires it if the check fails.
                AttemptAutoLogin();
                return;
            }

            CompleteNormalInitialization();
        }

        private void OnEnable()
        {
            // authAPI is null only if Awake did not run. In that case no client callbacks are
            // received.
            if (authAPI != null)
            {
                authAPI.OnLoginCompleted.AddListener(OnLoginCompleted);
                authAPI.OnRegisterCompleted.AddListener(OnRegisterCompleted);
                authAPI.OnUserDataReceived.AddListener(OnUserDataReceived);
                authAPI.OnForgotPasswordCompleted.AddListener(OnForgotPasswordCompleted);
            }

            // If a manager instance is missing at enable time, no subscription is made and none is
            // retried later, so its sign-in result will not reach this screen.
            if (GoogleAuthManager.Instance != null)
            {
                GoogleAuthManager.Instance.OnGoogleSignInCompleted.AddListener(OnGoogleSignInCompleted);
            }

            if (AppleAuthManager.Instance != null)
            {
                AppleAuthManager.Instance.OnAppleSignInCompleted.AddListener(OnAppleSignInCompleted);
            }

            // Surface Play Integrity attestation latency to the user.
            PlayIntegrityService.OnAttestationStarted += HandleAttestationStarted;
        }

        private void OnDisable()
        {
            // The attestation event is static, so it is removed here; otherwise the static event
            // would keep calling a disabled or destroyed component.
            PlayIntegrityService.OnAttestationStarted -= HandleAttestationStarted;
            // Page is being unloaded - cancel all coroutines and unregister events
            StopAllCoroutines();

            // Unregister music started handler
            if (AudioManager.Instance != null && musicStartedHandler != null)
            {
                // Nulled so that the music coroutine's own cleanup finds nothing left to remove.
                AudioManager.Instance.OnMusicStarted -= musicStartedHandler;
                musicStartedHandler = null;
            }

            if (authAPI != null)
            {
                // Mirrors the four subscriptions made in OnEnable.
                authAPI.OnLoginCompleted.RemoveListener(OnLoginCompleted);
                authAPI.OnRegisterCompleted.RemoveListener(OnRegisterCompleted);
                authAPI.OnUserDataReceived.RemoveListener(OnUserDataReceived);
                authAPI.OnForgotPasswordCompleted.RemoveListener(OnForgotPasswordCompleted);
            }

            // Clear all click listeners to prevent duplicate registrations
            if (loginButton != null) loginButton.onClick.RemoveAllListeners();
            // RemoveAllListeners also drops the lambda listeners on the tab buttons, which could
            // not be removed one by one.
            if (signupButton != null) signupButton.onClick.RemoveAllListeners();
            if (loginTabButton != null) loginTabButton.onClick.RemoveAllListeners();
            if (signupTabButton != null) signupTabButton.onClick.RemoveAllListeners();
            if (forgotPasswordButton != null) forgotPasswordButton.onClick.RemoveAllListeners();
            if (forgotPasswordSendButton != null) forgotPasswordSendButton.onClick.RemoveAllListeners();
            if (forgotPasswordCloseButton != null) forgotPasswordCloseButton.onClick.RemoveAllListeners();
            if (loginGoogleButton != null) loginGoogleButton.onClick.RemoveAllListeners();
            if (signupGoogleButton != null) signupGoogleButton.onClick.RemoveAllListeners();
            if (loginAppleButton != null) loginAppleButton.onClick.RemoveAllListeners();
            if (signupAppleButton != null) signupAppleButton.onClick.RemoveAllListeners();

            // Clean up Google Auth event listeners
            if (GoogleAuthManager.Instance != null)
            {
                GoogleAuthManager.Instance.OnGoogleSignInCompleted.RemoveListener(OnGoogleSignInCompleted);
            }

            // Clean up Apple Auth event listeners
            if (AppleAuthManager.Instance != null)
            {
                AppleAuthManager.Instance.OnAppleSignInCompleted.RemoveListener(OnAppleSignInCompleted);
            }
        }

        #region Initialization
        private void CreateAPIClient()
        {
            // All three steps share one client, so the Google and Apple managers hold the same
            // instance whose events this controller listens to. Both Initialize methods use the
            // manager Instance without a null check, so the managers must exist before this Awake.
            authAPI = new AuthAPIClient(apiConfig);
            InitializeGoogleAuth();
            InitializeAppleAuth();
        }

        /// <summary>
        /// Reached from Start, from an expired token in AttemptAutoLogin, or after a failed
        /// auto-login. Each path runs it at most once per enable, so AddListener does not stack
        /// duplicate handlers.
        /// </summary>
        private void CompleteNormalInitialization()
        {
            // Wire up login and signup buttons
            loginButton.onClick.AddListener(OnLoginButtonPressed);
            if (signupButton != null) signupButton.onClick.AddListener(OnSignupButtonPressed);

            // Wire up tab buttons
            if (loginTabButton != null) loginTabButton.onClick.AddListener(() => SwitchTab(Tab.Login));
            if (signupTabButton != null) signupTabButton.onClick.AddListener(() => SwitchTab(Tab.Signup));

            // Wire up forgot password
            if (forgotPasswordButton != null) forgotPasswordButton.onClick.AddListener(ShowForgotPasswordOverlay);
            if (forgotPasswordSendButton != null) forgotPasswordSendButton.onClick.AddListener(OnForgotPasswordSendPressed);
            if (forgotPasswordCloseButton != null) forgotPasswordCloseButton.onClick.AddListener(HideForgotPasswordOverlay);
            if (forgotPasswordOverlay != null) forgotPasswordOverlay.SetActive(false);

            // Wire up Google Sign-In buttons
            if (loginGoogleButton != null) loginGoogleButton.onClick.AddListener(OnGoogleSignInButtonPressed);
            if (signupGoogleButton != null) signupGoogleButton.onClick.AddListener(OnGoogleSignInButtonPressed);
            UpdateGoogleButtonState();

            // Wire up Apple Sign-In buttons
            if (loginAppleButton != null) loginAppleButton.onClick.AddListener(OnAppleSignInButtonPressed);
            if (signupAppleButton != null) signupAppleButton.onClick.AddListener(OnAppleSignInButtonPressed);
            UpdateAppleButtonVisibility();

            // The signup tab is shown first, with no flicker. Because activeTab is still None
            // here, the guard in SwitchTab lets this call through.
            SwitchTab(Tab.Signup, false);
        }
        #endregion

        #region Auto Login

        /// <summary>
        /// Only auto-login if the saved token hasn't expired.
        /// </summary>
        private void AttemptAutoLogin()
        {
            // Check token expiry first
            if (SecureStorage.IsTokenExpired(apiConfig.tokenExpiryHours))
            {
                // Expired tokens are deleted so the next launch goes straight to the normal flow
                // instead of retrying them.
                SecureStorage.ClearAuthTokens();
                // Token expired, fall back to the normal login flow
                CompleteNormalInitialization();
                return;
            }

            // Load saved tokens
            var (userToken, refreshToken, _) = SecureStorage.LoadAuthTokens();
            // The client reuses the stored access and refresh tokens; the stored email is
            // discarded here.
            authAPI.UserToken = userToken;
            authAPI.RefreshToken = refreshToken;

            // Hide main login frame container so only the auto-login label is visible
            if (loginContainer != null)
            {
                // Both forms are hidden and activeTab stays None, so any status text lands on the
                // login label until a tab is chosen.
                loginContainer.SetActive(false);
            }

            // Hide signup container too
            if (signupContainer != null)
            {
                signupContainer.SetActive(false);
            }

            // Show auto-login label
            if (autoLoginLabel != null)
            {
                autoLoginLabel.gameObject.SetActive(true);
                autoLoginLabel.text = "Signing in...";
            }

            // Set neon frame to all-off while attempting auto-login
            if (neonFrame != null && neonAllOffSprite != null)
            {
                neonFrame.sprite = neonAllOffSprite;
            }

            // Attempt login with a token
            isAttemptingAutoLogin = true;
            AmplitudeManager.Instance?.TrackLoginStarted("auto");
            // Success and failure both arrive in OnUserDataReceived through the listener added in
            // OnEnable. There, isAttemptingAutoLogin tells the two sources apart.
            authAPI.GetUserData();
        }

        /// <summary>
        /// Treats the response as a success only when userData is non-null and id &gt; 0. For
        /// example, id 0 or a null response takes the failure branch, which clears tokens and shows
        /// the signup tab.
        /// </summary>
        private void OnUserDataReceived(UserData userData)
        {
            if (userData != null && userData.id > 0)
            {
                // Update error label with success message
                if (loginErrorLabel != null)
                {
                    loginErrorLabel.text = "Welcome back!";
                }

                // Link the user id to the push and attribution services
                var externalId = userData.id.ToString();
                // Each third-party call has its own try/catch, so one service throwing does not
                // stop the others or the navigation below.
                try { WonderPushManager.Instance?.SetExternalUserId(externalId); }
                catch (Exception ex) { Log.E($"[Login] WonderPush SetExternalUserId failed: {ex.Message}"); }
                try { WonderPushManager.Instance?.ResubscribeIfPermissionGranted("login"); }
                catch (Exception ex) { Log.E($"[Login] WonderPush resubscribe failed: {ex.Message}"); }
                // Bridge to OneSignal if enabled.
                try { OneSignalManager.Instance?.SetExternalUserId(externalId); }
                catch (Exception ex) { Log.E($"[Login] OneSignal SetExternalUserId failed: {ex.Message}"); }

                // Bridge to AppsFlyer
                try { AppsFlyerManager.Instance?.SetCustomerUserId(externalId); }
                catch (Exception ex) { Log.E($"[Login] AppsFlyer SetCustomerUserId failed: {ex.Message}"); }

                // Set Amplitude user properties from server data
                var authProvider = userData.auth_provider ?? "email";
                // A null auth_provider is reported as "email" both here and to Intercom.
                var amplitudeUserData = AmplitudeUserData.FromAPIUserData(userData);
                AmplitudeManager.Instance?.IdentifyUser(userData.id, authProvider, amplitudeUserData);

                // Bridge to Intercom
                IntercomManager.Instance?.IdentifyUser(
                    userData.id,
                    userData.email,
                    userData.display_name,
                    userData.auth_provider ?? "email",
                    userData.welcome_completed
                );

                // Captured before the flag is cleared, so the registration check below still knows
                // this was an auto-login. After that check, justCompletedSignup resets, player
                // data is stored, the WebSocket connects using the saved token, and navigation
                // starts.
                var isAutoLogin = isAttemptingAutoLogin;
                if (isAttemptingAutoLogin)
                {
                    AppsFlyerManager.Instance?.TrackLogin("auto");
                    AmplitudeManager.Instance?.TrackLoginCompleted("auto", true);
                    isAttemptingAutoLogin = false;
                }

                // Track registration completion for OAuth flows (auto-login after new account creation)
                // Only if this is NOT an auto-login (isAttemptingAutoLogin = false) and welcome_completed = false
                if (!justCompletedSignup && !isAutoLogin && !userData.welcome_completed)
                {
                    // Example: a Google sign-in that creates a new account has justCompletedSignup
                    // false, is not auto-login, and has welcome_completed false, so a registration
                    // with method "google" is tracked. Email signups are left out here because
                    // OnRegisterCompleted already tracked them.
                    if (userData.auth_provider == "google" || userData.auth_provider == "apple")
                    {
                        var registrationMethod = userData.auth_provider;
                        AppsFlyerManager.Instance?.TrackRegistration(registrationMethod);
                        AmplitudeManager.Instance?.TrackSignupCompleted(registrationMethod, 0);
                    }
                }

                // Reset flag after processing
                justCompletedSignup = false;

                // Update PlayerDataManager with full user data (single source of truth)
                PlayerDataManager.Instance.UpdatePlayerData(userData);

                // Initialize WebSocket connection with authentication token
                InitializeWebSocket();

                // Navigate to appropriate scene
                StartCoroutine(NavigateAfterLogin());
            }
            else
            {
                // Auth failed after trying saved credentials — reset to normal login flow
                var wasAutoLogin = isAttemptingAutoLogin;
                // wasAutoLogin keeps the old value so the end of this branch can tell whether the
                // UI was ever wired. If it was not, CompleteNormalInitialization runs; otherwise
                // SwitchTab(Signup), which does nothing when Signup is already active.
                isAttemptingAutoLogin = false;

                // Hide auto-login label again
                if (autoLoginLabel != null)
                {
                    autoLoginLabel.gameObject.SetActive(false);
                }

                if (signupErrorLabel != null)
                {
                    // Written to the signup label because the failure branch returns the screen to
                    // the signup tab.
                    signupErrorLabel.text = "Session expired. Please sign up or log in.";
                }

                // Clear stale tokens so user is not stuck in a perpetual failed-login loop on every restart
                SecureStorage.ClearAuthTokens();

                // Restore login inputs in case they were disabled
                EnableLoginInputs();

                // Wire up the UI and show the normal login flow (already wired unless auto-login ran)
                if (wasAutoLogin) CompleteNormalInitialization();
                else SwitchTab(Tab.Signup, false);
            }
        }

        /// <summary>
        /// Initializes the WebSocket connection after successful authentication.
        /// Called after login or auto-login verification.
        /// </summary>
        private void InitializeWebSocket()
        {
            // The token is read back from SecureStorage, not from authAPI. Email login saves it in
            // OnLoginCompleted before requesting user data, and auto-login loaded it from there,
            // so both paths find it.
            if (WebSocketManager.Instance != null)
            {
                // Get the stored auth tokens
                var (userToken, _, _) = SecureStorage.LoadAuthTokens();

                // Connect to WebSocket with the auth token
                WebSocketManager.Instance.ConnectAfterAuthentication(userToken);
            }
            else
            {
                Log.W("[Login] WebSocketManager not found - multiplayer features may not work");
            }
        }
        #endregion

        #region Login Handling
        private void OnLoginButtonPressed()
        {
            // The text is not trimmed, so whitespace-only input passes the empty check and goes to
            // the server.
            string email = loginEmailInput.text;
            string password = loginPasswordInput.text;

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                loginErrorLabel.text = "Please enter both email and password.";
                return;
            }

            AmplitudeManager.Instance?.TrackLoginStarted("email");
            // BeginBusyAnimation takes the label's current text as its base message, so this text
            // must be set first.
            loginErrorLabel.text = "Logging in";
            BeginBusyAnimation();
            // The result arrives in OnLoginCompleted, which also handles the automatic login that
            // follows a registration.
            authAPI.Login(email, password);
        }

        private void OnLoginCompleted(bool success, string message)
        {
            // Stops the busy animation before either branch rewrites the label.
            busyIndicator?.End();
            if (success)
            {
                loginErrorLabel.text = "Login successful!";

                // Only track login for existing users (not new registrations)
                if (!justCompletedSignup)
                {
                    // Skipped when this login follows a fresh registration, since that user was
                    // already tracked as a signup.
                    AppsFlyerManager.Instance?.TrackLogin("email");
                    AmplitudeManager.Instance?.TrackLoginCompleted("email", true);
                }

                // Save tokens using SecureStorage
                var tokens = (
                    userToken: authAPI.UserToken,
                    refreshToken: authAPI.RefreshToken,
                    email: loginEmailInput.text
                );
                // Saved before GetUserData so InitializeWebSocket can load the token once user
                // data arrives.
                SecureStorage.SaveAuthTokens(tokens.userToken, tokens.refreshToken, tokens.email);

                // Fetch full user data
                authAPI.GetUserData();
            }
            else
            {
                // Only failure text is shown. The tokens and the user-data request are touched
                // only on success.
                loginErrorLabel.text = $"Login failed: {message}";

                // Track failed login
                if (!justCompletedSignup)
                {
                    AmplitudeManager.Instance?.TrackLoginFailed("email", message);
                }
            }
        }
        #endregion

        #region Registration Handling
        private void OnSignupButtonPressed()
        {
            string email = signupEmailInput.text;
            string password = signupPasswordInput.text;
            string confirmPassword = signupConfirmPasswordInput.text;

            // Validate inputs
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(confirmPassword))
            {
                signupErrorLabel.text = "Please fill in all fields.";
                return;
            }

            if (password != confirmPassword)
            {
                signupErrorLabel.text = "Passwords don't match.";
                return;
            }

            if (!IsValidEmail(email))
            {
                signupErrorLabel.text = "Please enter a valid email address.";
                return;
            }

            // Length counts UTF-16 code units, not user-perceived characters.
            if (password.Length < 8)
            {
                signupErrorLabel.text = "Password must be at least 8 characters.";
                return;
            }

            AmplitudeManager.Instance?.TrackSignupStarted("email");
            signupErrorLabel.text = "Registering";
            // Same ordering as login: the "Registering" text is set first and becomes the base
            // text of the busy animation.
            BeginBusyAnimation();

            // Check for pending referral code from deep link attribution
            var referralCode = ReferralManager.Instance?.PendingReferralCode;
            // The referral code is null when no ReferralManager exists or nothing is pending, and
            // is passed through as is.
            authAPI.Register(email, password, referralCode);
        }

        private void OnRegisterCompleted(bool success, string message)
        {
            busyIndicator?.End();
            if (success)
            {
                // After tracking, justCompletedSignup is set before Login is called again with the
                // signup fields, because OnLoginCompleted reads that flag when this second login
                // finishes.
                signupErrorLabel.text = "Registration successful! Logging in...";

                // Clear pending referral code after successful registration
                ReferralManager.Instance?.ClearPendingReferralCode();

                // Track signup for attribution optimization
                AppsFlyerManager.Instance?.TrackRegistration("email");
                AmplitudeManager.Instance?.TrackSignupCompleted("email", 0);

                // Flag that signup was completed before the login triggers OnLoginCompleted
                justCompletedSignup = true;

                // Log in with the credentials just registered
                authAPI.Login(signupEmailInput.text, signupPasswordInput.text);
            }
            else
            {
                // On failure the flag stays unset and the referral code is kept for another
                // attempt.
                signupErrorLabel.text = $"Registration failed: {message}";

                // Track signup failure
                AmplitudeManager.Instance?.TrackSignupFailed("email", message);
            }
        }
        #endregion

        #region Google Auth Handling
        private void InitializeGoogleAuth()
        {
            // Dereferences Instance without a null check, unlike the button handlers.
            GoogleAuthManager.Instance.SetAPIClient(authAPI);
        }

        private void OnGoogleSignInButtonPressed()
        {
            // Blocks a second tap while an earlier Google sign-in is still pending.
            if (isGoogleSigningIn)
            {
                return;
            }

            // A missing or not-ready manager only shows a message. InitGaveUp picks between "isn't
            // available" and "is loading", and a null reason is logged as "still initializing" and
            // tracked as "initializing".
            if (GoogleAuthManager.Instance == null || !GoogleAuthManager.Instance.IsReady)
            {
                var reason = GoogleAuthManager.Instance?.InitFailureReason;
                bool gaveUp = GoogleAuthManager.Instance != null && GoogleAuthManager.Instance.InitGaveUp;
                Log.W($"[Login] Google Sign-In not ready (reason: {reason ?? "still initializing"})");
                var message = gaveUp
                    ? "Google Sign-In isn't available on this device. Please use email or Apple."
                    : "Google Sign-In is loading, please wait...";
                SetActiveErrorLabel(message);

                AmplitudeManager.Instance?.TrackEvent("google_signin_unavailable_tap", new System.Collections.Generic.Dictionary<string, object>
                {
                    { "reason", reason ?? "initializing" },
                    { "gave_up", gaveUp },
                });
                return;
            }

            isGoogleSigningIn = true;
            AmplitudeManager.Instance?.TrackLoginStarted("google");
            SetActiveErrorLabel("Signing in with Google...");
            // SetActiveErrorLabel above calls End, so it must run before DisableLoginInputs, which
            // calls Begin with "Signing in with Google..." as the base text.
            DisableLoginInputs();

            GoogleAuthManager.Instance.SignIn();
        }

        private void OnGoogleSignInCompleted(bool success, string message)
        {
            // The flag is cleared on both outcomes so the button responds again. On success the
            // inputs stay disabled, since the screen is expected to leave.
            isGoogleSigningIn = false;

            if (success)
            {
                AppsFlyerManager.Instance?.TrackLogin("google");
                AmplitudeManager.Instance?.TrackLoginCompleted("google", true);
                SetActiveErrorLabel("Google sign-in successful!");
            }
            else
            {
                Log.E($"[Login] Google sign-in failed: {message}");
                AmplitudeManager.Instance?.TrackLoginFailed("google", message);
                SetActiveErrorLabel(message);
                // Re-enables the inputs and, through UpdateGoogleButtonState, the Google buttons,
                // now that the flag is false.
                EnableLoginInputs();
            }
        }
        #endregion

        #region Apple Auth Handling
        private void InitializeAppleAuth()
        {
            // Like the Google init, this uses Instance without a null check.
            AppleAuthManager.Instance.SetAPIClient(authAPI);
        }

        private void UpdateAppleButtonVisibility()
        {
            // A missing manager counts as unsupported, so both Apple buttons are hidden.
            bool isSupported = AppleAuthManager.Instance != null && AppleAuthManager.Instance.IsSupported;

            if (loginAppleButton != null)
            {
                loginAppleButton.gameObject.SetActive(isSupported);
            }

            if (signupAppleButton != null)
            {
                signupAppleButton.gameObject.SetActive(isSupported);
            }
        }

        private void OnAppleSignInButtonPressed()
        {
            if (isAppleSigningIn)
            {
                return;
            }

            // Unlike the Google handler, the not-ready branch also asks the manager to initialize,
            // so a later tap may succeed.
            if (AppleAuthManager.Instance == null || !AppleAuthManager.Instance.IsReady)
            {
                SetActiveErrorLabel("Sign in with Apple is loading, please wait...");
                AppleAuthManager.Instance?.InitializeFirebase();
                return;
            }

            isAppleSigningIn = true;
            AmplitudeManager.Instance?.TrackLoginStarted("apple");
            SetActiveErrorLabel("Signing in with Apple...");
            // DisableLoginInputs starts the busy animation on the active label. It disables the
            // email fields and the Google buttons, but not the Apple buttons.
            DisableLoginInputs();
            AppleAuthManager.Instance.SignIn();
        }

        private void OnAppleSignInCompleted(bool success, string message)
        {
            // Same pattern as Google: the flag is cleared either way, and inputs are restored only
            // on failure.
            isAppleSigningIn = false;

            if (success)
            {
                AppsFlyerManager.Instance?.TrackLogin("apple");
                AmplitudeManager.Instance?.TrackLoginCompleted("apple", true);
                SetActiveErrorLabel("Apple sign-in successful!");
            }
            else
            {
                Log.E($"[Login] Apple sign-in failed: {message}");
                AmplitudeManager.Instance?.TrackLoginFailed("apple", message);
                SetActiveErrorLabel(message);
                EnableLoginInputs();
            }
        }
        #endregion

        #region Forgot Password
        private void ShowForgotPasswordOverlay()
        {
            // The overlay is optional; without it the forgot-password button does nothing.
            if (forgotPasswordOverlay == null) return;

            forgotPasswordOverlay.SetActive(true);

            // Pre-fill email from login input
            if (forgotPasswordEmailInput != null && loginEmailInput != null && !string.IsNullOrEmpty(loginEmailInput.text))
            {
                // Copies only a non-empty login email, so whatever is already in the overlay field
                // stays otherwise.
                forgotPasswordEmailInput.text = loginEmailInput.text;
            }

            if (forgotPasswordStatusLabel != null)
            {
                // Clears the status left by any earlier request.
                forgotPasswordStatusLabel.text = "";
            }

            if (forgotPasswordSendButton != null)
            {
                // Re-enabled because a successful request leaves the send button disabled.
                forgotPasswordSendButton.interactable = true;
            }
        }

        private void HideForgotPasswordOverlay()
        {
            if (forgotPasswordOverlay != null)
            {
                forgotPasswordOverlay.SetActive(false);
            }
        }

        private void OnForgotPasswordSendPressed()
        {
            // A missing input field is treated as an empty email, which fails the check below.
            string email = forgotPasswordEmailInput != null ? forgotPasswordEmailInput.text : "";

            if (string.IsNullOrEmpty(email) || !IsValidEmail(email))
            {
                if (forgotPasswordStatusLabel != null)
                {
                    forgotPasswordStatusLabel.text = "Please enter a valid email address.";
                }
                return;
            }

            if (forgotPasswordStatusLabel != null)
            {
                forgotPasswordStatusLabel.text = "Sending...";
            }

            if (forgotPasswordSendButton != null)
            {
                // Disabled until OnForgotPasswordCompleted, so repeated taps cannot send duplicate
                // requests.
                forgotPasswordSendButton.interactable = false;
            }

            authAPI.ForgotPassword(email);
        }

        private void OnForgotPasswordCompleted(bool success, string message)
        {
            if (forgotPasswordStatusLabel != null)
            {
                // Shows the server's message whichever way the request went.
                forgotPasswordStatusLabel.text = message;
            }

            if (forgotPasswordSendButton != null)
            {
                // Example: on success the button stays disabled until the overlay is reopened; on
                // failure it is enabled again for a retry.
                forgotPasswordSendButton.interactable = !success;
            }
        }
        #endregion

        #region Tab Switching with Neon Animation
        /// <summary>
        /// Requests are ignored during an animation or for the tab already active. The non-animated
        /// path swaps containers and sprite at once, and a missing signupFocusSprite leaves the
        /// current sprite in place.
        /// </summary>
        private void SwitchTab(Tab newTab, bool animate = true)
        {
            if (isTransitioning || activeTab == newTab)
            {
                return;
            }

            // Updated before the animation starts, so SetActiveErrorLabel points at the new tab
            // during the flicker.
            activeTab = newTab;

            if (animate)
            {
                StartCoroutine(AnimateTabTransition(newTab));
            }
            else
            {
                if (newTab == Tab.Login)
                {
                    loginContainer.SetActive(true);
                    if (signupContainer != null) signupContainer.SetActive(false);
                    neonFrame.sprite = loginFocusSprite;
                }
                else
                {
                    loginContainer.SetActive(false);
                    if (signupContainer != null) signupContainer.SetActive(true);
                    if (signupFocusSprite != null)
                        neonFrame.sprite = signupFocusSprite;
                }
            }
        }

        /// <summary>
        /// Animates the neon frame transition between tabs:
        /// 1. Instant switch to transition sprite
        /// 2. Flicker animation (fade in/out over ~0.4s)
        /// 3. Instant switch to target tab sprite
        /// </summary>
        private IEnumerator AnimateTabTransition(Tab newTab)
        {
            // Set first so SwitchTab ignores every request until the coroutine finishes. When
            // switching to Signup, the login transition sprite is used, and the reverse when
            // switching to Login.
            isTransitioning = true;

            // Disable tab buttons during animation
            loginTabButton.interactable = false;
            signupTabButton.interactable = false;

            // Select the transition sprite for the target tab
            Sprite transitionSprite = newTab == Tab.Signup ? loginTransitionSprite : signupTransitionSprite;
            // Select the final focus sprite
            Sprite focusSprite = newTab == Tab.Signup ? signupFocusSprite : loginFocusSprite;

            // Instant switch to transition frame
            neonFrame.sprite = transitionSprite;

            // Flicker animation: fade in and out
            float duration = 0.4f;
            // |sin(t·π·8)| has a period of 0.125 s, so 0.4 s gives about 3.2 pulses. Alpha follows
            // Lerp(0.4, 1, flicker): at t=0 it is 0.4, and at t=0.0625 it is 1.
            float flickerFrequency = 8f; // Hz
            float elapsed = 0f;

            // Runs once per frame and exits on the first frame where elapsed ≥ 0.4. At 60 fps that
            // is about 24 frames.
            while (elapsed < duration)
            {
                // Create flicker effect using sine wave for alpha oscillation
                float flicker = Mathf.Abs(Mathf.Sin(elapsed * Mathf.PI * flickerFrequency));
                // Fade between 0.4 and 1.0 alpha during flicker
                float alpha = Mathf.Lerp(0.4f, 1f, flicker);
                var color = neonFrame.color;
                color.a = alpha;
                neonFrame.color = color;

                // Uses scaled time, so the loop never ends while Time.timeScale is 0.
                elapsed += Time.deltaTime;
                yield return null;
            }

            // Instant switch to focused frame
            neonFrame.sprite = focusSprite;
            // Alpha is forced back to 1 because the loop can end at any point of a pulse.
            var finalColor = neonFrame.color;
            finalColor.a = 1f;
            neonFrame.color = finalColor;

            // Update container visibility
            if (newTab == Tab.Login)
            {
                // Containers switch only after the flicker, so the old form stays visible during
                // the animation.
                loginContainer.SetActive(true);
                signupContainer.SetActive(false);
            }
            else
            {
                loginContainer.SetActive(false);
                signupContainer.SetActive(true);
            }

            // Cleared before the buttons are re-enabled, at the same point, so a click on either
            // button passes the SwitchTab guard again.
            isTransitioning = false;

            // Re-enable tab buttons
            loginTabButton.interactable = true;
            signupTabButton.interactable = true;
        }
        #endregion

        #region Navigation
        private IEnumerator NavigateAfterLogin()
        {
            // Waits one second of scaled time; the success text set earlier stays on screen
            // meanwhile.
            yield return new WaitForSeconds(1f);

            // Players who have not finished the welcome flow and have an AudioManager get the
            // registration music and the WelcomeChoice scene. All others go through
            // NavigatePostLogin.
            if (!PlayerDataManager.Instance.WelcomeCompleted && AudioManager.Instance != null)
            {
                yield return StartCoroutine(CrossfadeToRegistrationMusicAndNavigate());
            }
            else
            {
                SceneTransitionManager.Instance.NavigatePostLogin();
            }
        }

        private IEnumerator CrossfadeToRegistrationMusicAndNavigate()
        {
            // Captured by the lambda below, so the music event can end the wait loop.
            bool trackStarted = false;

            // Register the handler via a local field so OnDisable can remove it
            // if the component is destroyed before the timeout resolves.
            musicStartedHandler = (trackId) =>
            {
                // Other tracks starting in the meantime are ignored; only this ID ends the wait.
                if (trackId == "registration_music")
                    trackStarted = true;
            };
            // Subscribes before PlayMusic, so an event raised during PlayMusic itself is not
            // missed.
            AudioManager.Instance.OnMusicStarted += musicStartedHandler;
            AudioManager.Instance.PlayMusic("registration_music", true, false);

            // Wait for OnMusicStarted with a timeout
            float timeout = 5f;
            float elapsed = 0f;
            // Waits until the track reports it started or 5 seconds of scaled time pass. At 60 fps
            // the timeout is about 300 frames.
            while (!trackStarted && elapsed < timeout)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }

            // Unregister the handler
            if (AudioManager.Instance != null && musicStartedHandler != null)
            {
                // Unsubscribes on both outcomes and nulls the field so OnDisable does not remove
                // it again.
                AudioManager.Instance.OnMusicStarted -= musicStartedHandler;
                musicStartedHandler = null;
            }

            if (!trackStarted)
                Log.W("[Login] Timeout waiting for registration_music, navigating anyway");

            // Loads the welcome scene whether or not the music started in time.
            SceneTransitionManager.Instance.LoadScene("WelcomeChoice", false);
        }
        #endregion

        #region Helpers
        private bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets error text on whichever tab is currently active.
        /// </summary>
        private void SetActiveErrorLabel(string message)
        {
            // Stops the busy animation before writing, so the new message is not overwritten by
            // it. A None tab writes to the login label.
            busyIndicator?.End();
            if (activeTab == Tab.Signup)
            {
                if (signupErrorLabel != null) signupErrorLabel.text = message;
            }
            else
            {
                if (loginErrorLabel != null) loginErrorLabel.text = message;
            }
        }

        private TextMeshProUGUI GetActiveErrorLabel()
        {
            // Returns the login label for both Login and None.
            return activeTab == Tab.Signup ? signupErrorLabel : loginErrorLabel;
        }

        private void BeginBusyAnimation()
        {
            var label = GetActiveErrorLabel();
            // The label's current text becomes the base message of the animation; with no
            // indicator or label nothing runs.
            if (busyIndicator == null || label == null) return;

            busyIndicator.Begin(label, label.text);
        }

        /// <summary>
        /// Fires from PlayIntegrityService just before Play Integrity attestation
        /// starts. Swaps the text to something that communicates the wait.
        /// </summary>
        private void HandleAttestationStarted()
        {
            // If the indicator is already running, swap the text to attestation.
            // Otherwise kick off a fresh busy state.
            if (busyIndicator != null && busyIndicator.IsActive)
            {
                // If an animation is running, only its message changes and no second one starts.
                busyIndicator.UpdateMessage("Verifying your device");
                return;
            }

            // Otherwise a fresh animation starts on the active tab's label. The event is static,
            // so this also runs for attestations that none of this screen's actions started.
            var label = GetActiveErrorLabel();
            if (busyIndicator != null && label != null)
            {
                busyIndicator.Begin(label, "Verifying your device");
            }
        }

        private void DisableLoginInputs()
        {
            // Starts the animation on the active label first, then locks the email login controls,
            // both submit buttons and both Google buttons.
            BeginBusyAnimation();

            if (loginEmailInput != null) loginEmailInput.interactable = false;
            if (loginPasswordInput != null) loginPasswordInput.interactable = false;
            if (loginButton != null) loginButton.interactable = false;
            if (signupButton != null) signupButton.interactable = false;
            if (loginGoogleButton != null) loginGoogleButton.interactable = false;
            if (signupGoogleButton != null) signupGoogleButton.interactable = false;
        }

        private void EnableLoginInputs()
        {
            // Stops the animation, unlocks the email controls and submit buttons, and restores the
            // Google buttons through UpdateGoogleButtonState.
            busyIndicator?.End();
            if (loginEmailInput != null) loginEmailInput.interactable = true;
            if (loginPasswordInput != null) loginPasswordInput.interactable = true;
            if (loginButton != null) loginButton.interactable = true;
            if (signupButton != null) signupButton.interactable = true;

            UpdateGoogleButtonState();
        }

        private void UpdateGoogleButtonState()
        {
            // Leaves the Google buttons disabled while a Google sign-in is still pending.
            if (isGoogleSigningIn)
            {
                return;
            }

            // Keep buttons always interactable - users can see the loading message
            // if Google Sign-In is not ready yet
            if (loginGoogleButton != null) loginGoogleButton.interactable = true;
            if (signupGoogleButton != null) signupGoogleButton.interactable = true;
        }
        #endregion
    }
}
