/*
 * Wraps the server's authentication endpoints: email login and registration, Google and Apple
 * sign-in, a desktop Google code exchange, password reset, fetching the current user, and marking
 * the welcome flow done. Each public method builds a request object and starts a coroutine. That
 * coroutine awaits one of the inherited GET, POST or PUT helpers and turns the wrapped response
 * into a UnityEvent or a caller-supplied callback with a success flag and message. Login and the
 * Google and Apple paths store the returned tokens in the inherited UserToken and RefreshToken;
 * registration does not. Registration and both sign-in providers go through
 * PostWithIntegrityRetry, which resends the same request object with a device integrity token if
 * the server answers 428.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using LorlaVo.Authentication;

namespace LorlaVo.API
{
    /// <summary>
    /// Authentication API client for login, register, and user data
    /// </summary>
    public class AuthAPIClient : BaseAPIClient
    {
        /// <summary>
        /// Carries a success flag and a message. The message is fixed text on success and the
        /// server's message on failure. The same event type serves login, register and
        /// forgot-password results.
        /// </summary>
        [Serializable]
        public class LoginEvent : UnityEvent<bool, string> { }

        [Serializable]
        public class UserDataEvent : UnityEvent<UserData> { }

        /// <summary>
        /// Listeners run inside the response callbacks. On success they run after UserToken and
        /// RefreshToken have been written, so the new tokens are already in place when a login
        /// listener fires.
        /// </summary>
        public LoginEvent OnLoginCompleted = new LoginEvent();
        public LoginEvent OnRegisterCompleted = new LoginEvent();
        public UserDataEvent OnUserDataReceived = new UserDataEvent();
        public LoginEvent OnForgotPasswordCompleted = new LoginEvent();
        /// <summary>
        /// Fires for both MarkWelcomeCompleted overloads, always ahead of any per-call callback.
        /// </summary>
        public UnityEvent<bool, string> OnWelcomeCompletedMarked = new UnityEvent<bool, string>();

        /// <summary>
        /// Construction only hands the config to the base class; the events come from their field
        /// initializers, so listeners can be attached right after construction.
        /// </summary>
        public AuthAPIClient(APIConfig config) : base(config)
        {
        }

        /// <summary>
        /// Runs a login/register call with the Play Integrity protocol: send zero-setup first, and
        /// only on HTTP 428 fetch a nonce, attach a device integrity token, and retry once.
        /// If no token can be obtained the retry is sent tokenless. Returns the last response.
        /// </summary>
        private IEnumerator PostWithIntegrityRetry<TRequest>(
            string endpoint,
            TRequest body,
            Action<string> setIntegrityToken,
            Action<APIResponse<AuthResponse>> onDone)
        {
            // Holds whichever response arrived last. The retry overwrites it, so onDone receives
            // the second answer rather than the original 428.
            APIResponse<AuthResponse> result = null;
            yield return PostRequest<TRequest, AuthResponse>(endpoint, body,
                (APIResponse<AuthResponse> r) => { result = r; }, includeAuth: false);

            // Only a 428 triggers the extra round trip. Any other status, success or error, goes
            // to onDone unchanged after a single POST.
            if (result != null && result.statusCode == 428)
            {
                string nonce = null;
                // If the nonce lookup fails, nonce stays null and no token is requested, but the
                // retry below still happens.
                yield return GetRequest<IntegrityNonceResponse>("auth/integrity-nonce",
                    (APIResponse<IntegrityNonceResponse> r) =>
                    {
                        if (r.success && r.data != null) nonce = r.data.nonce;
                    });

                string integrityToken = null;
                if (!string.IsNullOrEmpty(nonce))
                    yield return PlayIntegrityService.RequestToken(nonce, t => integrityToken = t);

                // The callers' lambdas write into the same request object that is passed again as
                // body below; that is how the retried POST carries the token. An empty string, not
                // null, is written when no token was obtained.
                setIntegrityToken(integrityToken ?? string.Empty);   // empty = tokenless retry

                yield return PostRequest<TRequest, AuthResponse>(endpoint, body,
                    (APIResponse<AuthResponse> r) => { result = r; }, includeAuth: false);

                // A second 428 means the server still refused the device. Success is forced false,
                // and a default message is filled in only when the server sent none, so the
                // callers' failure branches always have text to show.
                if (result != null && result.statusCode == 428)
                {
                    result.success = false;
                    if (string.IsNullOrEmpty(result.message))
                        result.message = "Couldn't verify this device. Please try again.";
                }
            }

            // Reached after at most two POSTs and one nonce GET, so each call ends with exactly
            // one onDone.
            onDone(result);
        }

        /// <summary>
        /// Login with email and password
        /// </summary>
        public void Login(string email, string password)
        {
            // Built here and handed to the coroutine; login sends only email and password and has
            // no integrity field.
            LoginRequest loginData = new LoginRequest
            {
                email = email,
                password = password
            };

            StartCoroutine(LoginCoroutine(loginData));
        }

        private IEnumerator LoginCoroutine(LoginRequest loginData)
        {
            // Unlike registration and the provider sign-ins, login posts once and has no integrity
            // retry; whatever the first response is goes straight to the branches below.
            yield return PostRequest<LoginRequest, AuthResponse>(
                "auth/login",
                loginData,
                (APIResponse<AuthResponse> response) =>
                {
                    // Success needs both the flag and a payload. Tokens are stored before the
                    // event so listeners see the new session.
                    if (response.success && response.data != null)
                    {
                        UserToken = response.data.token;
                        RefreshToken = response.data.refreshToken;
                        OnLoginCompleted?.Invoke(true, "Login successful");
                    }
                    else
                    {
                        LorlaVo.Utilities.Log.E($"[Auth] Login failed: {response.message}");
                        OnLoginCompleted?.Invoke(false, response.message);
                    }
                },
                includeAuth: false
            );
        }

        /// <summary>
        /// Register new user (zero-setup first, Play Integrity only on a 428 challenge)
        /// </summary>
        public void Register(string email, string password, string referralCode = null)
        {
            // A missing referral code stays null in the request rather than being dropped or
            // replaced.
            RegisterRequest registerData = new RegisterRequest
            {
                email = email,
                password = password,
                referral_code = referralCode
            };

            StartCoroutine(RegisterCoroutine(registerData));
        }

        private IEnumerator RegisterCoroutine(RegisterRequest registerData)
        {
            // The token lambda captures registerData, the same object passed as body, so the token
            // it sets is serialized into the retried POST.
            yield return PostWithIntegrityRetry(
                "auth/register",
                registerData,
                t => registerData.integrity_token = t,
                response =>
                {
                    if (response.success && response.data != null)
                    {
                        // Server no longer returns tokens for register
                        // User needs to login separately
                        OnRegisterCompleted?.Invoke(true, "Registration successful");
                    }
                    else
                    {
                        LorlaVo.Utilities.Log.E($"[Auth] Registration failed: {response.message}");
                        OnRegisterCompleted?.Invoke(false, response.message);
                    }
                });
        }

        /// <summary>
        /// Get current user data
        /// </summary>
        public void GetUserData()
        {
            StartCoroutine(GetUserDataCoroutine());
        }

        private IEnumerator GetUserDataCoroutine()
        {
            yield return GetRequest<UserData>(
                "auth/user",
                (APIResponse<UserData> response) =>
                {
                    // The client update info is recorded before OnUserDataReceived fires, so
                    // listeners already see the update gate's new state.
                    if (response.success && response.data != null)
                    {
                        ClientUpdateNotice.Record(response.data.client_update);   // feeds the launch update gate
                        OnUserDataReceived?.Invoke(response.data);
                    }
                    else
                    {
                        LorlaVo.Utilities.Log.E($"[Auth] Failed to get user data: {response.message}");
                        // On failure listeners receive null instead of a UserData, so each
                        // subscriber must check for null before reading fields.
                        OnUserDataReceived?.Invoke(null);
                    }
                }
            );
        }

        /// <summary>
        /// Authenticate with Google Sign-In (zero-setup first, Play Integrity only on a 428 challenge)
        /// </summary>
        public void AuthenticateWithGoogle(string idToken, Action<bool, string> callback, string referralCode = null)
        {
            GoogleAuthRequest authData = new GoogleAuthRequest
            {
                id_token = idToken,
                referral_code = referralCode
            };

            StartCoroutine(GoogleAuthCoroutine(authData, callback));
        }

        private IEnumerator GoogleAuthCoroutine(GoogleAuthRequest authData, Action<bool, string> callback)
        {
            // Same integrity retry as registration. Here the success branch also stores both
            // tokens before calling the per-call callback.
            yield return PostWithIntegrityRetry(
                "auth/google",
                authData,
                t => authData.integrity_token = t,
                response =>
                {
                    if (response.success && response.data != null)
                    {
                        UserToken = response.data.token;
                        RefreshToken = response.data.refreshToken;
                        callback?.Invoke(true, "Google authentication successful");
                    }
                    else
                    {
                        LorlaVo.Utilities.Log.E($"[Auth] Google SSO failed: {response.message}");
                        callback?.Invoke(false, response.message);
                    }
                });
        }

        /// <summary>
        /// Authenticate with Apple Sign-In
        /// </summary>
        public void AuthenticateWithApple(string idToken, Action<bool, string> callback, string referralCode = null)
        {
            AppleAuthRequest authData = new AppleAuthRequest
            {
                id_token = idToken,
                referral_code = referralCode
            };

            StartCoroutine(AppleAuthCoroutine(authData, callback));
        }

        private IEnumerator AppleAuthCoroutine(AppleAuthRequest authData, Action<bool, string> callback)
        {
            // Mirrors the Google path with the Apple endpoint and request type, including the
            // integrity retry and token storage.
            yield return PostWithIntegrityRetry(
                "auth/apple",
                authData,
                t => authData.integrity_token = t,
                response =>
                {
                    if (response.success && response.data != null)
                    {
                        UserToken = response.data.token;
                        RefreshToken = response.data.refreshToken;
                        callback?.Invoke(true, "Apple authentication successful");
                    }
                    else
                    {
                        LorlaVo.Utilities.Log.E($"[Auth] Apple SSO failed: {response.message}");
                        callback?.Invoke(false, response.message);
                    }
                });
        }

        /// <summary>
        /// Desktop-only Google OAuth code exchange. No general auth headers;
        /// the code itself is the credential.
        /// </summary>
        public void ExchangeDesktopGoogleCode(string code, string codeVerifier, string redirectUri,
            System.Action<bool, string, string> callback)
        {
            DesktopGoogleExchangeRequest req = new DesktopGoogleExchangeRequest
            {
                code = code,
                code_verifier = codeVerifier,
                redirect_uri = redirectUri
            };
            StartCoroutine(ExchangeDesktopGoogleCodeCoroutine(req, callback));
        }

        private IEnumerator ExchangeDesktopGoogleCodeCoroutine(DesktopGoogleExchangeRequest req,
            System.Action<bool, string, string> callback)
        {
            yield return PostRequest<DesktopGoogleExchangeRequest, DesktopGoogleExchangeResponse>(
                "auth/google/desktop-exchange",
                req,
                response =>
                {
                    // Success also requires a non-empty firebaseIdToken. The callback's second
                    // argument is that token on success, and its third is the error message on
                    // failure; the unused slot is null.
                    if (response.success && response.data != null
                        && !string.IsNullOrEmpty(response.data.firebaseIdToken))
                    {
                        callback?.Invoke(true, response.data.firebaseIdToken, null);
                    }
                    else
                    {
                        LorlaVo.Utilities.Log.E($"[Auth] Desktop Google code exchange failed: {response.message}");
                        callback?.Invoke(false, null, response.message);
                    }
                },
                includeAuth: false);
        }

        /// <summary>
        /// Request password reset email
        /// </summary>
        public void ForgotPassword(string email)
        {
            ForgotPasswordRequest request = new ForgotPasswordRequest { email = email };
            StartCoroutine(ForgotPasswordCoroutine(request));
        }

        private IEnumerator ForgotPasswordCoroutine(ForgotPasswordRequest request)
        {
            yield return PostRequest<ForgotPasswordRequest, ForgotPasswordResponse>(
                "auth/forgot-password",
                request,
                (APIResponse<ForgotPasswordResponse> response) =>
                {
                    if (response.success && response.data != null)
                    {
                        // The server's message is preferred. When the payload arrives without one,
                        // the fallback text is used, and it does not say whether the address is
                        // registered.
                        OnForgotPasswordCompleted?.Invoke(true, response.data.message ?? "If an account with that email exists, a reset link has been sent.");
                    }
                    else
                    {
                        LorlaVo.Utilities.Log.E($"[Auth] Forgot password request failed: {response.message}");
                        OnForgotPasswordCompleted?.Invoke(false, response.message);
                    }
                },
                includeAuth: false
            );
        }

        /// <summary>
        /// Mark welcome flow as completed (server-side only)
        /// </summary>
        public void MarkWelcomeCompleted()
        {
            StartCoroutine(MarkWelcomeCompletedCoroutine());
        }

        /// <summary>
        /// Mark welcome flow as completed with callback.
        /// Callback is invoked after server responds with success or failure.
        /// </summary>
        public void MarkWelcomeCompleted(System.Action<bool, string> callback)
        {
            StartCoroutine(MarkWelcomeCompletedCoroutine(callback));
        }

        /// <summary>
        /// The callback defaults to null so the parameterless overload can share this coroutine.
        /// </summary>
        private IEnumerator MarkWelcomeCompletedCoroutine(System.Action<bool, string> callback = null)
        {
            // Sent as a PUT with a null body. Success depends only on the response flag, with no
            // payload check, so a successful reply with no data still counts as done.
            yield return PutRequest<object, WelcomeCompletedResponse>(
                "auth/mark-welcome-completed",
                null,
                (APIResponse<WelcomeCompletedResponse> response) =>
                {
                    if (response.success)
                    {
                        OnWelcomeCompletedMarked?.Invoke(true, "Welcome completed");
                        callback?.Invoke(true, "Welcome completed");
                    }
                    else
                    {
                        LorlaVo.Utilities.Log.E($"[Auth] Failed to mark welcome completed: {response.message}");
                        OnWelcomeCompletedMarked?.Invoke(false, response.message);
                        callback?.Invoke(false, response.message);
                    }
                }
            );
        }
    }

    /// <summary>
    /// Response for mark-welcome-completed endpoint
    /// </summary>
    [Serializable]
    public class WelcomeCompletedResponse
    {
        public bool success;
        public bool welcome_completed;
    }

    // Request data structures

    [Serializable]
    public class LoginRequest
    {
        public string email;
        public string password;
    }

    [Serializable]
    public class RegisterRequest
    {
        public string email;
        public string password;
        /// <summary>
        /// Null when Register was called without a referral code.
        /// </summary>
        public string referral_code;

        // Play Integrity token; only set when retrying after the server's 428 challenge.
        public string integrity_token;
    }

    [Serializable]
    public class GoogleAuthRequest
    {
        public string id_token;
        public string referral_code;
        public string integrity_token;
    }

    [Serializable]
    public class AppleAuthRequest
    {
        public string id_token;
        public string referral_code;
        public string integrity_token;
    }

    [Serializable]
    public class IntegrityNonceResponse
    {
        /// <summary>
        /// Passed to PlayIntegrityService.RequestToken before the retried POST.
        /// </summary>
        public string nonce;
    }

    /// <summary>
    /// Under the standard OAuth code exchange, code_verifier and redirect_uri must match the values
    /// used when the authorization code was obtained.
    /// </summary>
    public class DesktopGoogleExchangeRequest
    {
        public string code;
        public string code_verifier;
        public string redirect_uri;
    }

    public class DesktopGoogleExchangeResponse
    {
        public string firebaseIdToken;
    }

    [Serializable]
    public class ForgotPasswordRequest
    {
        public string email;
    }

    [Serializable]
    public class ForgotPasswordResponse
    {
        public bool success;
        public string message;
    }
}
