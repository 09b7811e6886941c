/*
 * Fetches the ticker's messages, display settings and personalization values for a scene, and
 * reports when a message has been shown. Both calls build a UnityWebRequest directly and add the
 * base class's standard headers plus a bearer token read from SecureStorage at send time. They use
 * fixed timeouts of 10 seconds for the feed and 5 seconds for impressions instead of the
 * configured value. The feed reports through separate success and error callbacks, while the
 * impression POST has no callback and only logs a failure.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;
using LorlaVo.Utilities;
using LorlaVo.Storage;

namespace LorlaVo.API
{
    /// <summary>
    /// API client for ticker system operations.
    /// Handles fetching ticker feeds and tracking impressions.
    /// </summary>
    public class TickerAPIClient : BaseAPIClient
    {
        /// <summary>
        /// No token is cached; each coroutine reads it from storage when it sends.
        /// </summary>
        public TickerAPIClient(APIConfig apiConfig) : base(apiConfig) { }

        /// <summary>
        /// Fetch ticker feed for authenticated user
        /// </summary>
        public void FetchTickerFeed(string sceneName, int userId, System.Action<TickerFeedResponse> onSuccess, System.Action<string> onError)
        {
            // Values are inserted unencoded; scene "Lobby" with userId 7 gives
            // "/ticker/feed?scene=Lobby&userId=7", which config.GetEndpoint turns into a full URL.
            string endpoint = $"/ticker/feed?scene={sceneName}&userId={userId}";
            StartCoroutine(FetchTickerFeedCoroutine(endpoint, onSuccess, onError));
        }

        private IEnumerator FetchTickerFeedCoroutine(string endpoint, Action<TickerFeedResponse> onSuccess, Action<string> onError)
        {
            string url = config.GetEndpoint(endpoint);
            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                ApplyStandardHeaders(request);

                var authTokens = SecureStorage.LoadAuthTokens();
                if (!string.IsNullOrEmpty(authTokens.userToken))
                {
                    request.SetRequestHeader("Authorization", $"Bearer {authTokens.userToken}");
                }

                request.SetRequestHeader("Content-Type", "application/json");
                // A fixed 10-second timeout that ignores config.requestTimeout.
                request.timeout = 10;
                yield return request.SendWebRequest();

                // HTTP error statuses also fail this check and are routed to onError with
                // request.error.
                if (request.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        // Uses default serializer settings; a body of the literal null yields a
                        // null response passed to onSuccess, while malformed JSON throws and is
                        // caught below.
                        TickerFeedResponse response = JsonConvert.DeserializeObject<TickerFeedResponse>(request.downloadHandler.text);
                        onSuccess?.Invoke(response);
                    }
                    catch (Exception e)
                    {
                        Log.E($"[TickerAPI] JSON parse error: {e.Message}");
                        // The "Parse error:" prefix tells a parse failure apart from transport
                        // error text.
                        onError?.Invoke($"Parse error: {e.Message}");
                    }
                }
                else
                {
                    Log.E($"[TickerAPI] Request failed: {request.error}");
                    onError?.Invoke(request.error);
                }
            }
        }

        /// <summary>
        /// Track ticker impression (fire-and-forget)
        /// </summary>
        public void TrackImpression(string messageId, int userId, string sceneName)
        {
            // With no JsonProperty attributes, the JSON keys are the field names messageId, userId
            // and sceneName.
            var impressionReq = new ImpressionRequest
            {
                messageId = messageId,
                userId = userId,
                sceneName = sceneName
            };
            StartCoroutine(PostImpressionCoroutine(impressionReq));
        }

        private IEnumerator PostImpressionCoroutine(ImpressionRequest body)
        {
            string url = config.GetEndpoint("/ticker/impression");
            string json = JsonConvert.SerializeObject(body);

            using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
            {
                byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(json);
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                ApplyStandardHeaders(request);

                var authTokens = SecureStorage.LoadAuthTokens();
                if (!string.IsNullOrEmpty(authTokens.userToken))
                {
                    request.SetRequestHeader("Authorization", $"Bearer {authTokens.userToken}");
                }

                // A shorter 5-second timeout keeps a slow impression call from holding its
                // coroutine long.
                request.timeout = 5;
                yield return request.SendWebRequest();

                // A failure is only logged as a warning; the impression is not retried or reported
                // to a caller.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Log.W($"[TickerAPI] Failed to track impression: {request.error}");
                }
            }
        }
    }

    // ==================== RESPONSE/REQUEST MODELS ====================

    [System.Serializable]
    public class TickerFeedResponse
    {
        /// <summary>
        /// Field names double as the JSON keys, since no JsonProperty attributes are applied.
        /// </summary>
        public TickerMessageData[] messages;
        public TickerSettingsData settings;
        public TickerPersonalizationData personalization;
    }

    [System.Serializable]
    public class TickerMessageData
    {
        public string id;
        public string content;
        public string type;
        public int priority;
    }

    [System.Serializable]
    public class TickerSettingsData
    {
        public float scrollSpeed;
        public float pauseDuration;
        public bool loopQueue;
    }

    [System.Serializable]
    public class TickerPersonalizationData
    {
        public string playerName;
        public long chipBalance;
        public long gemBalance;
        public int streakCount;
    }

    [System.Serializable]
    public class ImpressionRequest
    {
        public string messageId;
        public int userId;
        public string sceneName;
    }
}
