// Stand-in for the Google browser sign-in (not rebuilt): no browser page is opened; the Google account is taken from a
// setting (LORLAVO_GOOGLE_ACCOUNT, default "player@gmail.test") and handed as the authorization code to the game
// server's desktop code exchange, as the real flow hands the code it receives on its redirect.
using System;
using System.Security.Cryptography;
using LorlaVo.API;
using LorlaVo.Utilities;

namespace LorlaVo.Authentication
{
    /// <summary>
    /// One Google sign-in with PKCE: takes the Google account as the authorization code and exchanges
    /// it with the backend for a Firebase ID token. A new instance is made for each sign-in.
    /// </summary>
    public class DesktopGoogleOAuth
    {
        private const string AccountVariable = "LORLAVO_GOOGLE_ACCOUNT";
        private const string DefaultAccount = "player@gmail.test";
        private const string RedirectUri = "http://127.0.0.1/oauth2callback";

        private readonly AuthAPIClient authAPI;

        public DesktopGoogleOAuth(AuthAPIClient authAPI)
        {
            this.authAPI = authAPI;
        }

        /// <summary>
        /// onSuccess receives the Firebase ID token; onCancelled receives the message to show when
        /// the flow ends without one.
        /// </summary>
        public void Authenticate(Action<string> onSuccess, Action<string> onCancelled)
        {
            string codeVerifier = CreateCodeVerifier();

            // In place of the browser page: the chosen Google account is the authorization code.
            string account = Environment.GetEnvironmentVariable(AccountVariable);
            string code = string.IsNullOrWhiteSpace(account) ? DefaultAccount : account.Trim();
            Log.D($"[DesktopGoogleOAuth] Signing in as {code}");

            authAPI.ExchangeDesktopGoogleCode(code, codeVerifier, RedirectUri, (success, firebaseIdToken, error) =>
            {
                if (success)
                {
                    onSuccess?.Invoke(firebaseIdToken);
                }
                else
                {
                    onCancelled?.Invoke(string.IsNullOrEmpty(error) ? "Google sign-in failed" : error);
                }
            });
        }

        /// <summary>
        /// PKCE code verifier: 32 random bytes, base64url without padding (43 characters).
        /// </summary>
        private static string CreateCodeVerifier()
        {
            byte[] bytes = RandomNumberGenerator.GetBytes(32);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
