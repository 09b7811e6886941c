/*
 * Runs Google sign-in as a single persistent component and passes the resulting ID token to the
 * backend. SignIn checks readiness and the API client, then starts a browser flow through
 * DesktopGoogleOAuth; OnNativeSignInResult takes a JSON result from native code instead. Both
 * paths meet in SendTokenToBackend, which on success stores tokens, requests user data and raises
 * OnGoogleSignInCompleted(true). The isSigningIn flag is shared state: SignIn sets it, and each
 * failure or backend reply clears it, so attempts cannot overlap. SetAPIClient must be called
 * before SignIn.
 */
using UnityEngine;
using UnityEngine.Events;
using System;
using Newtonsoft.Json;
using LorlaVo.Utilities;
using LorlaVo.Storage;
using LorlaVo.API;
using LorlaVo.Managers;

namespace LorlaVo.Authentication
{
    /// <summary>
    /// Handles Google Sign-in. Interactive sign-in runs through DesktopGoogleOAuth
    /// (system browser); native results arrive via OnNativeSignInResult.
    /// Successful sign-ins are authenticated with the backend.
    /// </summary>
    public class GoogleAuthManager : MonoBehaviour
    {
        private static GoogleAuthManager _instance;
        /// <summary>
        /// Lazily finds an existing component in the scene, or creates a new GameObject that
        /// survives scene loads; Awake then keeps the first instance and removes later ones.
        /// </summary>
        public static GoogleAuthManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindFirstObjectByType<GoogleAuthManager>();
                    if (_instance == null)
                    {
                        GameObject go = new GameObject("GoogleAuthManager");
                        _instance = go.AddComponent<GoogleAuthManager>();
                        DontDestroyOnLoad(go);
                    }
                }
                return _instance;
            }
        }

        // Google Cloud OAuth Client IDs
        private const string IOS_CLIENT_ID = "YOUR_IOS_CLIENT_ID.apps.googleusercontent.com";
        private const string WEB_CLIENT_ID = "YOUR_WEB_CLIENT_ID.apps.googleusercontent.com";

        private bool isInitialized = false;
        private bool isSigningIn = false;
        private bool nativeConfigured = false;
        private string initFailureReason = null;
        private int initAttempts = 0;
        private const int MAX_INIT_ATTEMPTS = 3;
        private const float INIT_RETRY_DELAY = 3f;

        public UnityEvent<bool, string> OnGoogleSignInCompleted = new UnityEvent<bool, string>();
        public UnityEvent<UserData> OnGoogleUserDataReceived = new UnityEvent<UserData>();

        private AuthAPIClient authAPI;
        private DesktopGoogleOAuth desktopOAuth;

        public bool IsReady => isInitialized;
        public string InitFailureReason => initFailureReason;
        /// <summary>
        /// True only while not initialized and the attempt count has reached MAX_INIT_ATTEMPTS (3).
        /// </summary>
        public bool InitGaveUp => !isInitialized && initAttempts >= MAX_INIT_ATTEMPTS;
        public bool IsSigningIn => isSigningIn;

        private void Awake()
        {
            // Another instance is already registered, so this whole GameObject is destroyed and
            // only one manager persists across scenes.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void Start()
        {
            InitializeFirebase();
        }

        private void OnDestroy()
        {
            OnGoogleSignInCompleted?.RemoveAllListeners();
            OnGoogleUserDataReceived?.RemoveAllListeners();
            authAPI = null;
            // Clearing the static only when it points here keeps the surviving instance registered
            // when Awake destroys a duplicate.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        public void InitializeFirebase()
        {
            // A second call returns early; SignIn refuses to start until this flag is set.
            if (isInitialized) return;
            isInitialized = true;
        }

        private void ConfigureNativeGoogleSignIn()
        {
            if (nativeConfigured) return;
            GoogleSignInBridge.Configure(IOS_CLIENT_ID, WEB_CLIENT_ID);
            nativeConfigured = true;
        }

        public void SetAPIClient(AuthAPIClient client)
        {
            authAPI = client;
        }

        /// <summary>
        /// Opens the system browser OAuth flow via DesktopGoogleOAuth.
        /// </summary>
        public void SignIn()
        {
            // A running attempt is only logged and raises no event, while a missing initialization
            // or API client raises OnGoogleSignInCompleted(false, ...) so listeners can react.
            if (isSigningIn)
            {
                Log.W("[GoogleAuth] Sign-in already in progress");
                return;
            }

            if (!isInitialized)
            {
                Log.E("[GoogleAuth] Firebase not initialized - call InitializeFirebase() first");
                OnGoogleSignInCompleted?.Invoke(false, "Google Sign-In not available");
                return;
            }

            if (authAPI == null)
            {
                Log.E("[GoogleAuth] API client not set - call SetAPIClient() first");
                OnGoogleSignInCompleted?.Invoke(false, "Configuration error");
                return;
            }

            // Set before the flow starts; on success it is cleared only when the backend replies
            // in SendTokenToBackend, not when the browser returns.
            isSigningIn = true;

            // Each attempt creates a new DesktopGoogleOAuth and replaces the previous reference.
            desktopOAuth = new DesktopGoogleOAuth(authAPI);
            desktopOAuth.Authenticate(
                onSuccess: (firebaseIdToken) =>
                {
                    // The browser flow yields no email, so an empty string is saved alongside the
                    // tokens.
                    SendTokenToBackend(firebaseIdToken, "");
                },
                onCancelled: (message) =>
                {
                    isSigningIn = false;
                    OnGoogleSignInCompleted?.Invoke(false, message);
                }
            );
        }

        /// <summary>
        /// Signs out of native Google Sign-In and clears stored credentials.
        /// </summary>
        public void SignOut()
        {
            // Leaves isSigningIn and authAPI untouched; it affects only the native session and the
            // stored tokens.
            GoogleSignInBridge.SignOut();
            SecureStorage.ClearAuthTokens();
        }

        /// <summary>
        /// Receives the native sign-in result via GoogleSignInBridge.
        /// </summary>
        public void OnNativeSignInResult(string resultJson)
        {
            NativeSignInResult result;
            try
            {
                result = JsonConvert.DeserializeObject<NativeSignInResult>(resultJson);
            }
            catch (Exception e)
            {
                Log.E("[GoogleAuth] Failed to parse native result: " + e.Message);
                isSigningIn = false;
                OnGoogleSignInCompleted?.Invoke(false, "Sign-in failed");
                return;
            }

            // On failure, the cancelled flag selects a fixed message; otherwise the native error
            // text is passed on. For example, {"success":false,"cancelled":true} produces "Sign-in
            // was cancelled".
            if (!result.success)
            {
                Log.W("[GoogleAuth] Native sign-in failed: " + result.error);
                isSigningIn = false;
                string msg = result.cancelled ? "Sign-in was cancelled" : result.error;
                OnGoogleSignInCompleted?.Invoke(false, msg);
                return;
            }

            // Native sign-in succeeded — send ID token to backend
            if (string.IsNullOrEmpty(result.idToken))
            {
                Log.E("[GoogleAuth] Native sign-in returned no ID token");
                isSigningIn = false;
                OnGoogleSignInCompleted?.Invoke(false, "Sign-in failed");
                return;
            }

            // Reached only when success is true and idToken is non-empty.
            SendTokenToBackend(result.idToken, result.email);
        }

        private void SendTokenToBackend(string idToken, string email)
        {
            // The referral code is read once, before the request, so the code sent is the one
            // cleared on success. When ReferralManager is absent, null is sent.
            string pendingCode = ReferralManager.Instance?.PendingReferralCode;

            authAPI.AuthenticateWithGoogle(idToken, (success, message) =>
            {
                isSigningIn = false;

                if (success && !string.IsNullOrEmpty(pendingCode))
                {
                    ReferralManager.Instance?.ClearPendingReferralCode();
                }

                if (success)
                {
                    // Tokens are read from authAPI inside the callback, so the values saved are
                    // those the client holds after AuthenticateWithGoogle succeeds. User data is
                    // then requested and completion is raised.
                    SecureStorage.SaveAuthTokens(authAPI.UserToken, authAPI.RefreshToken, email);
                    authAPI.GetUserData();
                    OnGoogleSignInCompleted?.Invoke(true, "Sign-in successful!");
                }
                else
                {
                    Log.E("[GoogleAuth] Backend authentication failed: " + message);
                    OnGoogleSignInCompleted?.Invoke(false, message);
                }
            }, pendingCode);
        }

        /// <summary>
        /// Newtonsoft fills these fields from matching JSON keys; a missing key leaves false or
        /// null, so absent success counts as failure.
        /// </summary>
        private class NativeSignInResult
        {
            public bool success;
            public string idToken;
            public string email;
            public string error;
            public bool cancelled;
        }
    }
}
