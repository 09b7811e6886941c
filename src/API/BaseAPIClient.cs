/*
 * Sends JSON HTTP requests through UnityWebRequest and turns each reply into an APIResponse passed
 * to a caller's callback. The GET, POST, PUT and DELETE coroutines each resolve a URL through the
 * config. Each one adds the bearer token from userToken and the version and platform headers,
 * applies the config timeout, and hands the finished request to HandleResponse. HandleResponse
 * either deserializes the body into the typed data or builds an error message through
 * GetErrorMessage. Only GET retries, with a growing delay, on gateway status codes. A 403 failure
 * is also checked for an update-required code, which is forwarded to ClientUpdateNotice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using LorlaVo.Storage;
using QuavovelConstants = LorlaVo.Utilities.Constants.QuavoVelConstants;
using Constants = LorlaVo.Utilities.Constants;
using Log = LorlaVo.Utilities.Log;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;
using LorlaVo.Utilities;

namespace LorlaVo.API
{
    /// <summary>
    /// Base API client with common HTTP request functionality
    /// </summary>
    public class BaseAPIClient
    {
        /// <summary>
        /// Turns endpoint paths into URLs and supplies the timeout for every request method.
        /// </summary>
        protected APIConfig config;
        /// <summary>
        /// All four request methods send this as a Bearer Authorization header when it is
        /// non-empty. A null or empty value sends the request with no Authorization header.
        /// </summary>
        private string userToken;
        /// <summary>
        /// Only stored and exposed through the property; none of the request methods read it.
        /// </summary>
        private string refreshToken;

        /// <summary>
        /// Total attempts for GetRequest, counting the first one, not the number of extra retries
        /// after it.
        /// </summary>
        protected const int MAX_RETRIES = 3;
        /// <summary>
        /// Multiplied by the attempt number, so the waits grow linearly: 1s after the first
        /// failure, 2s after the second.
        /// </summary>
        protected const float RETRY_DELAY_SECONDS = 1f;

        public string UserToken
        {
            get => userToken;
            set => userToken = value;
        }

        public string RefreshToken
        {
            get => refreshToken;
            set => refreshToken = value;
        }

        public BaseAPIClient(APIConfig apiConfig)
        {
            config = apiConfig;
        }

        /// <summary>
        /// Routes through the shared CoroutineRunner because this class is not a MonoBehaviour and
        /// cannot run coroutines itself; subclasses use this to launch the request coroutines.
        /// </summary>
        protected Coroutine StartCoroutine(IEnumerator routine)
        {
            return CoroutineRunner.Instance.StartCoroutine(routine);
        }

        /// <summary>
        /// Must run as a coroutine, and the callback fires once, after the loop, with the last
        /// attempt's response. Example with three 503 replies: attempt 1 fails and waits 1s,
        /// attempt 2 fails and waits 2s, attempt 3 fails and its response is reported with no
        /// further wait.
        /// </summary>
        protected IEnumerator GetRequest<T>(string endpoint, Action<APIResponse<T>> callback)
        {
            string url = config.GetEndpoint(endpoint);

            // The loop body runs at least once because MAX_RETRIES is 3, so this is assigned
            // before the callback and the callback does not receive null from here.
            APIResponse<T> lastResponse = null;

            // Retry loop: retries only on transient gateway errors, up to max retries
            for (int attempt = 0; attempt < MAX_RETRIES; attempt++)
            {
                // A new request is built for each attempt because a UnityWebRequest can be sent
                // only once. The using block disposes each one, including when the loop continues.
                using (UnityWebRequest request = UnityWebRequest.Get(url))
                {
                    if (!string.IsNullOrEmpty(userToken))
                    {
                        request.SetRequestHeader("Authorization", $"Bearer {userToken}");
                    }
                    AddClientVersionHeader(request);

                    request.timeout = config.requestTimeout;

                    yield return request.SendWebRequest();

                    // The response is built inside the using block because HandleResponse reads
                    // the download handler's text, which is released when the request is disposed.
                    lastResponse = HandleResponse<T>(request);

                    // The attempt check skips the wait on the final attempt, so a third failure
                    // reaches break and its response is reported.
                    if (IsRetryableError(request) && attempt < MAX_RETRIES - 1)
                    {
                        Log.W($"[API] Retryable error (attempt {attempt + 1}/{MAX_RETRIES}), retrying in {RETRY_DELAY_SECONDS}s...");
                        yield return new WaitForSeconds(RETRY_DELAY_SECONDS * (attempt + 1));
                        continue;
                    }

                    break;
                }
            }

            callback?.Invoke(lastResponse);
        }

        protected IEnumerator PostRequest<TRequest, TResponse>(
            string endpoint,
            TRequest body,
            Action<APIResponse<TResponse>> callback,
            bool includeAuth = false)
        {
            string url = config.GetEndpoint(endpoint);
            // A null body is sent as an empty JSON object rather than the literal null.
            string jsonBody = body != null ? JsonConvert.SerializeObject(body) : "{}";
            byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonBody);

            using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
            {
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                // A buffering download handler is attached because a request made with this
                // constructor has none, and HandleResponse needs the reply text.
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");

                if (!string.IsNullOrEmpty(userToken))
                {
                    request.SetRequestHeader("Authorization", $"Bearer {userToken}");
                }
                AddClientVersionHeader(request);

                request.timeout = config.requestTimeout;

                yield return request.SendWebRequest();

                // POST is sent once with no retry loop, and its single response goes straight to
                // the callback.
                callback?.Invoke(HandleResponse<TResponse>(request));
            }
        }

        /// <summary>
        /// Attaches the standard client-identification headers to an outgoing request.
        /// </summary>
        private static void AddClientVersionHeader(UnityWebRequest request)
        {
            // Every request built in this class carries these two headers.
            request.SetRequestHeader("X-App-Version", Application.version);
            request.SetRequestHeader("X-App-Platform", PlatformHeaderValue);
        }

        /// <summary>
        /// Filled on the first read of PlatformHeaderValue and reused afterwards; null means it has
        /// not been computed yet.
        /// </summary>
        private static string cachedPlatformHeader;

        private static string PlatformHeaderValue
        {
            get
            {
                if (cachedPlatformHeader != null) return cachedPlatformHeader;

                // Maps the running platform to a short label, and anything not listed falls to the
                // default. Example: the macOS editor reports OSXEditor, which has no case here, so
                // the label becomes "editor"; an unlisted standalone platform becomes "other".
                switch (Application.platform)
                {
                    case RuntimePlatform.WindowsPlayer:
                        cachedPlatformHeader = "windows";
                        break;
                    case RuntimePlatform.OSXPlayer:
                        cachedPlatformHeader = "mac";
                        break;
                    case RuntimePlatform.LinuxPlayer:
                        cachedPlatformHeader = "linux";
                        break;
                    case RuntimePlatform.Android:
                        cachedPlatformHeader = "android";
                        break;
                    case RuntimePlatform.IPhonePlayer:
                        cachedPlatformHeader = "ios";
                        break;
                    case RuntimePlatform.WebGLPlayer:
                        cachedPlatformHeader = "webgl";
                        break;
                    default:
                        cachedPlatformHeader = Application.isEditor ? "editor" : "other";
                        break;
                }

                return cachedPlatformHeader;
            }
        }

        /// <summary>
        /// Stamps the standard client-identification headers on any outgoing
        /// UnityWebRequest. Pass the bearer token to authenticate in the same call.
        /// </summary>
        public static void ApplyStandardHeaders(UnityWebRequest request, string authToken = null)
        {
            // Lets code that builds its own UnityWebRequest send the same version and platform
            // headers. Unlike the request methods here, it sets no timeout or Content-Type, and
            // the token comes from the argument, not userToken.
            AddClientVersionHeader(request);
            if (!string.IsNullOrEmpty(authToken))
            {
                request.SetRequestHeader("Authorization", $"Bearer {authToken}");
            }
        }

        private bool IsRetryableError(UnityWebRequest request)
        {
            // 502, 503 and 504 gateway errors are typically temporary
            long responseCode = request.responseCode;
            // Only the status code is checked. A connection failure with no HTTP status is not
            // retried, and neither is a 500 or any 4xx code.
            return responseCode == 502 || responseCode == 503 || responseCode == 504;
        }

        protected IEnumerator PutRequest<TRequest, TResponse>(
            string endpoint,
            TRequest body,
            Action<APIResponse<TResponse>> callback,
            bool includeAuth = false)
        {
            string url = config.GetEndpoint(endpoint);
            // Same body handling as PostRequest: null becomes "{}", and the JSON is sent as UTF-8
            // bytes.
            string jsonBody = body != null ? JsonConvert.SerializeObject(body) : "{}";
            byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonBody);

            using (UnityWebRequest request = new UnityWebRequest(url, "PUT"))
            {
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");

                if (!string.IsNullOrEmpty(userToken))
                {
                    request.SetRequestHeader("Authorization", $"Bearer {userToken}");
                }
                AddClientVersionHeader(request);

                request.timeout = config.requestTimeout;

                yield return request.SendWebRequest();

                callback?.Invoke(HandleResponse<TResponse>(request));
            }
        }

        protected IEnumerator DeleteRequest<T>(
            string endpoint,
            Action<APIResponse<T>> callback)
        {
            string url = config.GetEndpoint(endpoint);

            using (UnityWebRequest request = UnityWebRequest.Delete(url))
            {
                // UnityWebRequest.Delete creates no download handler, so one is attached here so
                // that HandleResponse can read the reply body.
                request.downloadHandler = new DownloadHandlerBuffer();

                if (!string.IsNullOrEmpty(userToken))
                {
                    request.SetRequestHeader("Authorization", $"Bearer {userToken}");
                }
                AddClientVersionHeader(request);

                request.timeout = config.requestTimeout;

                yield return request.SendWebRequest();

                callback?.Invoke(HandleResponse<T>(request));
            }
        }

        private APIResponse<T> HandleResponse<T>(UnityWebRequest request)
        {
            // statusCode is copied whatever the outcome, so callbacks can log it or branch on it
            // even when success is false.
            APIResponse<T> response = new APIResponse<T>
            {
                statusCode = (int)request.responseCode
            };

            // Only these two results count as failures. Any other result, including success, goes
            // to the parse branch below.
            if (request.result == UnityWebRequest.Result.ConnectionError ||
                request.result == UnityWebRequest.Result.ProtocolError)
            {
                response.success = false;
                response.message = GetErrorMessage(request);

                // A 403 may carry the backend's UPDATE_REQUIRED code; flag it so the
                // UI can show the "update required" dialog.
                if (response.statusCode == 403)
                {
                    // This runs in addition to building the error message, and the response still
                    // reports failure.
                    FlagIfUpdateRequired(request);
                }

                Log.E($"[API] Request failed: {response.message}");
            }
            else
            {
                try
                {
                    // A body that does not parse throws, and the catch turns that into a failed
                    // response. A body such as "null" deserializes to null data and still counts
                    // as success, which is why callers also check data.
                    string responseText = request.downloadHandler.text;
                    response.data = JsonConvert.DeserializeObject<T>(responseText);
                    response.success = true;
                    response.message = "Success";
                }
                catch (Exception e)
                {
                    response.success = false;
                    response.message = $"Failed to parse response: {e.Message}";
                    Log.E($"[API] Parse error: {e.Message}");
                }
            }

            return response;
        }

        /// <summary>
        /// Inspects a failed response body for the backend's UPDATE_REQUIRED error
        /// code and, if matched, records it on ClientUpdateNotice so the UI knows
        /// to show the "update required" dialog. Tolerant of any parse failure.
        /// </summary>
        private static void FlagIfUpdateRequired(UnityWebRequest request)
        {
            try
            {
                // The handler may be missing, and an empty body cannot carry the code, so either
                // case ends the check early.
                string body = request.downloadHandler?.text;
                if (string.IsNullOrEmpty(body)) return;

                var err = JsonConvert.DeserializeObject<ErrorResponse>(body);
                if (err?.error_code == "UPDATE_REQUIRED")
                {
                    // ClientUpdateNotice ignores a repeat of the same pending status and version,
                    // so repeated 403s raise OnNoticeChanged only once.
                    ClientUpdateNotice.RecordRequired();
                }
            }
            catch (Exception)
            {
                // Ignore — this is best-effort detection.
            }
        }

        private string GetErrorMessage(UnityWebRequest request)
        {
            // The placeholder marks a missing handler and is excluded from parsing below. A
            // handler with empty text yields an empty string instead.
            string responseText = request.downloadHandler?.text ?? "(no response body)";

            try
            {
                if (!string.IsNullOrEmpty(responseText) && responseText != "(no response body)")
                {
                    ErrorResponse error = JsonConvert.DeserializeObject<ErrorResponse>(responseText);
                    // Prefers the body's message field, then its error field. Example:
                    // {"error":"Not found"} with no message returns "Not found".
                    if (error != null && (error.message != null || error.error != null))
                    {
                        return error.message ?? error.error;
                    }
                }
            }
            catch (Exception)
            {
                // Failed to parse, fall through to generic message
            }

            // Production-safe error message - don't expose server URLs or internal details
            if (!string.IsNullOrEmpty(request.error))
            {
                // Falls back to Unity's own error text, then to the bare status code, for example
                // "HTTP 500".
                return request.error;
            }

            return $"HTTP {request.responseCode}";
        }
    }
}
