/*
 * Talks to the sports-betting endpoints to list upcoming events, place a single straight bet and
 * page through the player's bet history. It builds each UnityWebRequest itself, adding the base
 * class's standard headers, a bearer token reloaded from SecureStorage on every call, and the
 * configured timeout. The GET calls share one generic coroutine that gives the caller either the
 * parsed model or null. The bet POST wraps its outcome in a PlaceBetResult, so a failure carries
 * the server's error text. Responses are parsed with Newtonsoft.Json through the JsonProperty
 * names on the models below.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;
using LorlaVo.Utilities;
using LorlaVo.Storage;

namespace LorlaVo.API
{
    /// <summary>
    /// Sports betting API client
    /// - GET  /sports-betting/events            → upcoming events w/ money-line odds (chip stakes)
    /// - POST /sports-betting/bets              → place a single straight bet
    /// - GET  /sports-betting/bets?status&amp;page  → current player's bet history
    /// Server is source of truth for odds and chip balance.
    /// </summary>
    public class SportsBettingAPIClient : BaseAPIClient
    {
        /// <summary>
        /// Nothing is stored at construction; AttachAuthHeader reads the token for each request.
        /// </summary>
        public SportsBettingAPIClient(APIConfig config) : base(config) {}

        // ─── GET events ──────────────────────────────────────────────

        public void GetEvents(Action<SportsEventsResponse> callback)
        {
            // The path starts with "/" and is appended as is to config.baseURL.
            StartCoroutine(GetCoroutine<SportsEventsResponse>("/sports-betting/events", callback));
        }

        // ─── POST bet ────────────────────────────────────────────────

        public void PlaceBet(long eventId, string selectionCode, long stake, Action<PlaceBetResult> callback)
        {
            // Serializes to {"event_id":…,"selection_code":…,"stake":…}; for example, eventId 42
            // with stake 500 sends "event_id":42 and "stake":500.
            var body = new Dictionary<string, object>
            {
                ["event_id"] = eventId,
                ["selection_code"] = selectionCode,
                ["stake"] = stake
            };
            StartCoroutine(PlaceBetCoroutine(body, callback));
        }

        // ─── GET bet history ─────────────────────────────────────────

        public void GetMyBets(string status, int page, Action<MyBetsResponse> callback)
        {
            // Values are interpolated without URL encoding; a null status gives "status=&page=1"
            // for page 1.
            StartCoroutine(GetCoroutine<MyBetsResponse>(
                $"/sports-betting/bets?status={status}&page={page}", callback));
        }

        // ─── COROUTINES ──────────────────────────────────────────────

        private IEnumerator GetCoroutine<T>(string path, Action<T> callback) where T : class
        {
            string url = config.baseURL + path;
            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                ApplyStandardHeaders(request);
                AttachAuthHeader(request);
                request.timeout = config.requestTimeout;
                // Suspends the coroutine until the request completes, fails or reaches
                // config.requestTimeout.
                yield return request.SendWebRequest();

                // Any non-Success result, whether a connection error or an HTTP error status, ends
                // with a null callback.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Log.W($"[SportsBettingAPI] GET {path} failed: {request.responseCode} {request.error}");
                    callback?.Invoke(null);
                    yield break;
                }

                // A malformed body also yields null, so the caller cannot tell a transport failure
                // from a parse failure, and it must check the model's own success flag.
                callback?.Invoke(SafeDeserialize<T>(request.downloadHandler.text, path));
            }
        }

        private IEnumerator PlaceBetCoroutine(Dictionary<string, object> body, Action<PlaceBetResult> callback)
        {
            string url = config.baseURL + "/sports-betting/bets";
            byte[] jsonBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));

            // A UnityWebRequest built this way has no handlers, so the upload and download
            // handlers are attached explicitly; without the buffer, the response text could not be
            // read.
            using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
            {
                request.uploadHandler = new UploadHandlerRaw(jsonBytes);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                ApplyStandardHeaders(request);
                AttachAuthHeader(request);
                request.timeout = config.requestTimeout;
                yield return request.SendWebRequest();

                // Starts as a failure; only the fully successful branch below sets success to
                // true.
                PlaceBetResult result = new PlaceBetResult { success = false };
                // Read for both branches, because error responses carry the server's rejection
                // reason in the body.
                string text = request.downloadHandler?.text;

                // Transport success alone is not enough: a 2xx whose body is unparsable or has
                // success false becomes "Unexpected server response".
                if (request.result == UnityWebRequest.Result.Success)
                {
                    var parsed = SafeDeserialize<PlaceBetResponse>(text, "POST /bets");
                    if (parsed != null && parsed.success)
                    {
                        result.success = true;
                        result.bet = parsed.bet;
                        result.newBalance = parsed.newBalance;
                    }
                    else
                    {
                        result.errorMessage = "Unexpected server response";
                    }
                }
                else
                {
                    // Surface the server's reason for rejection (insufficient chips, event started, etc.)
                    result.errorMessage = ExtractErrorMessage(text) ?? request.error ?? $"HTTP {request.responseCode}";
                    // For example, a 400 with body {"error":"Event started"} reports "Event
                    // started"; without an "error" key it falls back to request.error, and only if
                    // that is null to "HTTP 400".
                    Log.W($"[SportsBettingAPI] Place bet rejected: {result.errorMessage}");
                }

                // Called exactly once per bet attempt, inside the using block, before the request
                // is disposed.
                callback?.Invoke(result);
            }
        }

        // ─── HELPERS ─────────────────────────────────────────────────

        private void AttachAuthHeader(UnityWebRequest request)
        {
            // Reloading on every request means a token stored after this client was created is
            // still sent.
            var authTokens = SecureStorage.LoadAuthTokens();
            // With no stored token, the request goes out with no Authorization header.
            if (!string.IsNullOrEmpty(authTokens.userToken))
            {
                request.SetRequestHeader("Authorization", $"Bearer {authTokens.userToken}");
            }
        }

        private T SafeDeserialize<T>(string json, string context) where T : class
        {
            try
            {
                // NullValueHandling.Ignore means a JSON null leaves the field at its default
                // instead of assigning it.
                var settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    // Tolerate server fields we haven't modeled yet (forward-compat)
                    MissingMemberHandling = MissingMemberHandling.Ignore
                };
                // Any deserialization exception is logged with the context label and turned into
                // null, matching the failed-request path.
                return JsonConvert.DeserializeObject<T>(json, settings);
            }
            catch (Exception ex)
            {
                Log.E($"[SportsBettingAPI] Parse error ({context}): {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Reads only a top-level "error" key; a non-object body such as an array throws, is
        /// swallowed, and gives null so the caller's fallbacks apply.
        /// </summary>
        private string ExtractErrorMessage(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                if (dict != null && dict.TryGetValue("error", out var err))
                    return err?.ToString();
            }
            catch { }
            return null;
        }
    }

    // ==================== RESPONSE/REQUEST MODELS ====================

    [Serializable]
    public class SportsEventsResponse
    {
        /// <summary>
        /// Models for the GET events payload; limits holds the stake bounds the server enforces.
        /// </summary>
        [JsonProperty("success")] public bool success;
        [JsonProperty("limits")] public SportsStakeLimits limits;
        [JsonProperty("events")] public List<SportsEventData> events;
    }

    [Serializable]
    public class SportsStakeLimits
    {
        /// <summary>
        /// Amounts are whole chips held as long.
        /// </summary>
        [JsonProperty("min_stake")] public long minStake;
        [JsonProperty("max_stake")] public long maxStake;
        [JsonProperty("max_payout")] public long maxPayout;
    }

    [Serializable]
    public class SportsEventData
    {
        [JsonProperty("event_id")] public long eventId;
        [JsonProperty("sport_key")] public string sportKey;
        [JsonProperty("sport_title")] public string sportTitle;
        [JsonProperty("home_team")] public string homeTeam;
        [JsonProperty("away_team")] public string awayTeam;
        [JsonProperty("commence_time")] public DateTime commenceTime;
        [JsonProperty("selections")] public List<SportsSelectionData> selections;
    }

    [Serializable]
    public class SportsSelectionData
    {
        [JsonProperty("code")] public string code;
        [JsonProperty("label")] public string label;
        /// <summary>
        /// A decimal keeps odds like 1.85 exact, avoiding binary floating-point rounding.
        /// </summary>
        [JsonProperty("odds_decimal")] public decimal oddsDecimal;
    }

    [Serializable]
    public class PlaceBetResponse
    {
        [JsonProperty("success")] public bool success;
        [JsonProperty("bet")] public SportsBetData bet;
        [JsonProperty("new_balance")] public long newBalance;
    }

    /// <summary>
    /// Built client-side and never deserialized; bet and newBalance are set only on success, and
    /// errorMessage only on failure.
    /// </summary>
    public class PlaceBetResult
    {
        public bool success;
        public string errorMessage;
        public SportsBetData bet;
        public long newBalance;
    }

    [Serializable]
    public class MyBetsResponse
    {
        [JsonProperty("success")] public bool success;
        [JsonProperty("total")] public int total;
        [JsonProperty("page")] public int page;
        [JsonProperty("bets")] public List<SportsBetData> bets;
    }

    [Serializable]
    public class SportsBetData
    {
        [JsonProperty("bet_id")] public long betId;
        [JsonProperty("home_team")] public string homeTeam;
        [JsonProperty("away_team")] public string awayTeam;
        [JsonProperty("commence_time")] public DateTime commenceTime;
        /// <summary>
        /// Nullable fields stay null when the server omits them or sends null.
        /// </summary>
        [JsonProperty("home_score")] public int? homeScore;
        [JsonProperty("away_score")] public int? awayScore;
        [JsonProperty("selection_code")] public string selectionCode;
        [JsonProperty("odds_decimal")] public decimal oddsDecimal;
        [JsonProperty("stake")] public long stake;
        [JsonProperty("potential_payout")] public long potentialPayout;
        [JsonProperty("payout")] public long? payout;
        [JsonProperty("status")] public string status;
        [JsonProperty("placed_at")] public DateTime? placedAt;
        [JsonProperty("settled_at")] public DateTime? settledAt;
    }
}
