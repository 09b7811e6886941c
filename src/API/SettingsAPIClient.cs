/*
 * Sends account password changes and account deletions to the server and reports each outcome
 * through a UnityEvent that carries a success flag and a message. The constructor copies a stored
 * user token into UserToken when one exists. Each public method builds a request model and starts
 * a coroutine that waits on the base class's PostRequest. That callback turns the wrapper's
 * success flag, the inner data's success flag and the HTTP status code into a message for the
 * user. Input checks in ChangePassword fire the event at once, before any request is started.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Events;
using Newtonsoft.Json;
using LorlaVo.Utilities;
using LorlaVo.Storage;

namespace LorlaVo.API
{
    /// <summary>
    /// API client for account security / settings endpoints.
    /// </summary>
    public class SettingsAPIClient : BaseAPIClient
    {
        /// <summary>
        /// Listeners get (true, fixed success text) or (false, reason), fired either by local
        /// validation or from the request callback.
        /// </summary>
        public UnityEvent<bool, string> OnPasswordChanged = new UnityEvent<bool, string>();
        public UnityEvent<bool, string> OnAccountDeleted = new UnityEvent<bool, string>();

        /// <summary>
        /// This class reads the stored token only here; later calls reuse whatever UserToken holds.
        /// </summary>
        public SettingsAPIClient(APIConfig config) : base(config)
        {
            // Load auth token from storage
            var authTokens = SecureStorage.LoadAuthTokens();
            // An empty or missing stored token leaves UserToken as the base class set it.
            if (!string.IsNullOrEmpty(authTokens.userToken))
            {
                UserToken = authTokens.userToken;
            }
        }

        // ==================== CHANGE PASSWORD ====================

        /// <summary>
        /// Change the account password.
        /// The current password must be supplied for verification.
        /// Response: OnPasswordChanged(success, messageOrError)
        ///   - success: password was updated
        ///   - failure: e.g. wrong current password, new password too short, endpoint missing
        /// </summary>
        public void ChangePassword(string currentPassword, string newPassword)
        {
            if (string.IsNullOrEmpty(currentPassword))
            {
                OnPasswordChanged?.Invoke(false, "Current password is required");
                return;
            }
            if (string.IsNullOrEmpty(newPassword))
            {
                OnPasswordChanged?.Invoke(false, "New password is required");
                return;
            }
            // Length counts UTF-16 characters, so "abc12" (5) is rejected here and "abc123" (6)
            // goes to the server.
            if (newPassword.Length < 6)
            {
                OnPasswordChanged?.Invoke(false, "New password must be at least 6 characters");
                return;
            }

            var request = new ChangePasswordRequest
            {
                current_password = currentPassword,
                new_password = newPassword
            };
            // No value is returned; the outcome arrives later and only through OnPasswordChanged.
            StartCoroutine(ChangePasswordCoroutine(request));
        }

        private IEnumerator ChangePasswordCoroutine(ChangePasswordRequest request)
        {
            yield return PostRequest<ChangePasswordRequest, ChangePasswordResponse>(
                "auth/change-password",
                request,
                (response) =>
                {
                    // There are two levels of success: response.success for the call and its
                    // wrapper, and response.data.success for the server's verdict on the password.
                    if (response.success && response.data != null)
                    {
                        if (response.data.success)
                        {
                            OnPasswordChanged?.Invoke(true, "Password changed successfully");
                        }
                        else
                        {
                            // Uses the server's own reason when it sent one.
                            string message = response.data.message ?? "Failed to change password";
                            Log.W($"[SettingsAPI] Password change failed: {message}");
                            OnPasswordChanged?.Invoke(false, message);
                        }
                    }
                    else
                    {
                        string errorMessage = response.message ?? "Failed to change password";
                        // Only 404 and 401 swap in fixed text; any other failure keeps
                        // response.message, so a 500 with no message reports "Failed to change
                        // password".
                        if (response.statusCode == 404)
                        {
                            errorMessage = "Password change not available yet";
                            Log.W("[SettingsAPI] Password change endpoint not found (404). Backend needs POST /auth/change-password");
                        }
                        else if (response.statusCode == 401)
                        {
                            errorMessage = "Current password is incorrect";
                        }
                        Log.E($"[SettingsAPI] Password change error: {errorMessage}");
                        OnPasswordChanged?.Invoke(false, errorMessage);
                    }
                }
            );
        }

        // ==================== DELETE ACCOUNT ====================

        /// <summary>
        /// Permanently delete the account.
        /// Response: OnAccountDeleted(success, messageOrError)
        /// </summary>
        public void DeleteAccount(string reason = null)
        {
            // A null reason is passed through unchanged.
            var request = new DeleteAccountRequest
            {
                reason = reason
            };
            StartCoroutine(DeleteAccountCoroutine(request));
        }

        private IEnumerator DeleteAccountCoroutine(DeleteAccountRequest request)
        {
            yield return PostRequest<DeleteAccountRequest, DeleteAccountResponse>(
                "auth/delete-account",
                request,
                (response) =>
                {
                    // All three checks must pass; a null data object or data.success false both
                    // count as failure.
                    if (response.success && response.data != null && response.data.success)
                    {
                        OnAccountDeleted?.Invoke(true, "Your account has been deleted.");
                    }
                    else
                    {
                        // Message priority is the inner data message, then the wrapper message,
                        // then fixed text.
                        string message = response.data?.message ?? response.message ?? "Account deletion failed";
                        Log.E($"[SettingsAPI] Account deletion error: {message}");
                        OnAccountDeleted?.Invoke(false, message);
                    }
                }
            );
        }
    }

    // ==================== REQUEST/RESPONSE MODELS ====================

    [Serializable]
    public class ChangePasswordRequest
    {
        public string current_password;
        public string new_password;
    }

    [Serializable]
    public class ChangePasswordResponse
    {
        /// <summary>
        /// This is the inner payload that the callback reads as response.data.
        /// </summary>
        public bool success;
        public string message;
    }

    [Serializable]
    public class DeleteAccountRequest
    {
        public string reason;
    }

    [Serializable]
    public class DeleteAccountResponse
    {
        public bool success;
        public string message;
    }
}
