using System;
using System.Collections;
using UnityEngine;
using Newtonsoft.Json;
using LorlaVo.Storage;
using LorlaVo.Utilities;

namespace LorlaVo.API
{
    // ==================== RESPONSE MODELS ====================

    /// <summary>
    /// One row on the "My Statistics" screens.
    /// "collecting" status means the server doesn't track this stat yet.
    /// </summary>
    [Serializable]
    public class StatSlot
    {
        public string key;
        public string label;         // Server-provided display label
        /// <summary>
        /// null while the stat is still collecting, so it cannot default to 0.
        /// </summary>
        public double? value;        // Numeric value; may be null while "collecting"
        public string displayValue;  // Pre-formatted display
        public double? populationAverage;
        public string displayAverage;
        public string status;        // "collecting" = not yet tracked server-side

        [JsonIgnore]
        public bool IsCollecting => string.Equals(status, "collecting", StringComparison.OrdinalIgnoreCase);

        [JsonIgnore]
        public bool HasAverage => populationAverage.HasValue || !string.IsNullOrEmpty(displayAverage);
    }

    /// <summary>
    /// Response for GET /stats/me — the full statistics report for the current user,
    /// grouped as Overall / Poker / Blackjack / Roulette.
    /// </summary>
    [Serializable]
    public class MyStatsResponse
    {
        public bool success;
        public MyStatsData stats;
    }

    [Serializable]
    public class MyStatsData
    {
        /// <summary>
        /// Any of these lists can be null if the server leaves that group out.
        /// </summary>
        public System.Collections.Generic.List<StatSlot> overall;
        public System.Collections.Generic.List<StatSlot> poker;
        public System.Collections.Generic.List<StatSlot> blackjack;
        public System.Collections.Generic.List<StatSlot> roulette;
    }

    /// <summary>
    /// Response model for GET /stats/player/{id} (lobby player-info popup).
    /// </summary>
    [Serializable]
    public class PlayerStatsResponse
    {
        public bool success;
        public PlayerStatsData stats;
    }

    /// <summary>
    /// Player stats data for the lobby popup.
    /// </summary>
    [Serializable]
    public class PlayerStatsData
    {
        public long memberSinceDays;
        public long lifetimeHands;
        public long lifetimeWinnings;
        public long biggestPot;
    }

    /// <summary>
    /// Response model for GET /stats/player/{id}?mode=sng (lobby overlay popup,
    /// Poker SNG tab).
    /// </summary>
    [Serializable]
    public class PlayerSngStatsResponse
    {
        public bool success;
        public PlayerSngStatsData stats;
    }

    /// <summary>
    /// SNG tournament data for the popup.
    /// </summary>
    [Serializable]
    public class PlayerSngStatsData
    {
        public long memberSinceDays;
        public long sngPlayed;
        public long sngWinnings;
        /// <summary>
        /// Nullable because a player who never placed in an SNG has no multiplier.
        /// </summary>
        public double? highestMultiplier;
    }

    // ==================== STATS API CLIENT ====================

    /// <summary>
    /// API client for the shared player-statistics system (poker, blackjack and roulette).
    /// </summary>
    public class StatsAPIClient : BaseAPIClient
    {
        public StatsAPIClient(APIConfig config) : base(config)
        {
            // Loads the stored token now and again before each call, so a later login is picked
            // up.
            RefreshAuthToken();
        }

        private void RefreshAuthToken()
        {
            var authTokens = SecureStorage.LoadAuthTokens();
            if (!string.IsNullOrEmpty(authTokens.userToken))
            {
                UserToken = authTokens.userToken;
            }
        }

        /// <summary>
        /// Fetch the full "My Statistics" report for the authenticated user.
        /// Callback receives null on failure.
        /// </summary>
        public void GetMyStats(Action<MyStatsData> callback)
        {
            RefreshAuthToken();
            StartCoroutine(GetMyStatsCoroutine(callback));
        }

        private System.Collections.IEnumerator GetMyStatsCoroutine(Action<MyStatsData> callback)
        {
            yield return GetRequest<MyStatsResponse>("stats/me", (response) =>
            {
                // Reads response.data.success and response.data.stats, so the envelope's data
                // wraps the model with its own success flag; every failure reaches the callback as
                // null.
                if (response != null && response.success && response.data != null && response.data.success)
                {
                    callback?.Invoke(response.data.stats);
                }
                else
                {
                    Log.E($"[StatsAPIClient] GetMyStats failed: {response?.message ?? "no response"} (HTTP {response?.statusCode})");
                    callback?.Invoke(null);
                }
            });
        }

        /// <summary>
        /// Get statistics for a specific player (for clickable player cards)
        /// </summary>
        /// <param name="userId">The user ID to fetch stats for</param>
        /// <param name="callback">Callback with player stats data</param>
        public void GetPlayerStats(string userId, Action<PlayerStatsData> callback)
        {
            // A null or empty id fails synchronously without starting a request.
            if (string.IsNullOrEmpty(userId))
            {
                Log.W("[StatsAPIClient] GetPlayerStats called with empty userId");
                callback?.Invoke(null);
                return;
            }

            RefreshAuthToken();
            StartCoroutine(GetPlayerStatsCoroutine(userId, callback));
        }

        private System.Collections.IEnumerator GetPlayerStatsCoroutine(string userId, Action<PlayerStatsData> callback)
        {
            // userId is put into the path as given.
            yield return GetRequest<PlayerStatsResponse>($"stats/player/{userId}", (response) =>
            {
                if (response != null && response.success && response.data != null && response.data.success)
                {
                    callback?.Invoke(response.data.stats);
                }
                else
                {
                    Log.E($"[StatsAPIClient] GetPlayerStats({userId}) failed: {response?.message ?? "no response"} (HTTP {response?.statusCode})");
                    callback?.Invoke(null);
                }
            });
        }

        /// <summary>
        /// SNG tournament stats for the lobby overlay popup (Poker SNG tab).
        /// Same endpoint as GetPlayerStats with ?mode=sng.
        /// </summary>
        public void GetPlayerSngStats(string userId, Action<PlayerSngStatsData> callback)
        {
            if (string.IsNullOrEmpty(userId))
            {
                Log.W("[StatsAPIClient] GetPlayerSngStats called with empty userId");
                callback?.Invoke(null);
                return;
            }

            RefreshAuthToken();
            StartCoroutine(GetPlayerSngStatsCoroutine(userId, callback));
        }

        private System.Collections.IEnumerator GetPlayerSngStatsCoroutine(string userId, Action<PlayerSngStatsData> callback)
        {
            // Same route as GetPlayerStats; only the mode query selects the SNG fields.
            yield return GetRequest<PlayerSngStatsResponse>($"stats/player/{userId}?mode=sng", (response) =>
            {
                if (response != null && response.success && response.data != null && response.data.success)
                {
                    callback?.Invoke(response.data.stats);
                }
                else
                {
                    Log.E($"[StatsAPIClient] GetPlayerSngStats({userId}) failed: {response?.message ?? "no response"} (HTTP {response?.statusCode})");
                    callback?.Invoke(null);
                }
            });
        }

        /// <summary>
        /// Full statistics for any player.
        /// Callback receives null on failure.
        /// </summary>
        public void GetPlayerFullStats(string userId, Action<MyStatsData> callback)
        {
            if (string.IsNullOrEmpty(userId))
            {
                Log.W("[StatsAPIClient] GetPlayerFullStats called with empty userId");
                callback?.Invoke(null);
                return;
            }

            RefreshAuthToken();
            StartCoroutine(GetPlayerFullStatsCoroutine(userId, callback));
        }

        private System.Collections.IEnumerator GetPlayerFullStatsCoroutine(string userId, Action<MyStatsData> callback)
        {
            // Uses the same MyStatsData shape as stats/me, so one screen can show either player.
            yield return GetRequest<MyStatsResponse>($"stats/player/{userId}/full", (response) =>
            {
                if (response != null && response.success && response.data != null && response.data.success)
                {
                    callback?.Invoke(response.data.stats);
                }
                else
                {
                    Log.E($"[StatsAPIClient] GetPlayerFullStats({userId}) failed: {response?.message ?? "no response"} (HTTP {response?.statusCode})");
                    callback?.Invoke(null);
                }
            });
        }
    }
}
