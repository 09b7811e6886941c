using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Events;
using LorlaVo.Storage;
using LorlaVo.Utilities;

namespace LorlaVo.API
{
    // ==================== RESPONSE MODELS ====================

    /// <summary>
    /// Response of GET /leaderboard: the ranked rows of one period and type, with the player's
    /// own row among them.
    /// </summary>
    [Serializable]
    public class LeaderboardResponse
    {
        public bool success;
        public List<LeaderboardEntry> leaderboard;
    }

    /// <summary>
    /// Response of GET /leaderboard/pending-rewards: prizes not yet shown to the player.
    /// </summary>
    [Serializable]
    public class PendingLeaderboardRewardsResponse
    {
        public bool success;
        public List<LeaderboardRewardNotification> rewards;
    }

    // ==================== LEADERBOARD API CLIENT ====================

    /// <summary>
    /// API client for the leaderboards: the rows of a period and type, and the prizes won when a
    /// period closed.
    /// </summary>
    public class LeaderboardAPIClient : BaseAPIClient
    {
        /// <summary>
        /// Raised once for each GetLeaderboard call with the rows received, or with an empty list
        /// when the request failed, so callers can always drop their loading state.
        /// </summary>
        public UnityEvent<List<LeaderboardEntry>> OnLeaderboardDataReceived = new UnityEvent<List<LeaderboardEntry>>();

        public LeaderboardAPIClient(APIConfig config) : base(config)
        {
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
        /// Fetches one leaderboard; the rows arrive through OnLeaderboardDataReceived.
        /// </summary>
        /// <param name="period">"daily", "weekly" or "seasonal"</param>
        /// <param name="leaderboardType">"poker_winnings", "casino_winnings" or "action_points"</param>
        public void GetLeaderboard(string period, string leaderboardType)
        {
            RefreshAuthToken();
            StartCoroutine(GetLeaderboardCoroutine(period, leaderboardType));
        }

        private IEnumerator GetLeaderboardCoroutine(string period, string leaderboardType)
        {
            yield return GetRequest<LeaderboardResponse>($"leaderboard?period={period}&type={leaderboardType}", (response) =>
            {
                if (response != null && response.success && response.data != null && response.data.success)
                {
                    OnLeaderboardDataReceived?.Invoke(response.data.leaderboard ?? new List<LeaderboardEntry>());
                }
                else
                {
                    Log.E($"[LeaderboardAPIClient] GetLeaderboard({period}, {leaderboardType}) failed: {response?.message ?? "no response"} (HTTP {response?.statusCode})");
                    OnLeaderboardDataReceived?.Invoke(new List<LeaderboardEntry>());
                }
            });
        }

        /// <summary>
        /// Fetches the leaderboard prizes the player has not been shown yet.
        /// Callback receives null on failure.
        /// </summary>
        public void GetPendingRewards(Action<List<LeaderboardRewardNotification>> callback)
        {
            RefreshAuthToken();
            StartCoroutine(GetPendingRewardsCoroutine(callback));
        }

        private IEnumerator GetPendingRewardsCoroutine(Action<List<LeaderboardRewardNotification>> callback)
        {
            yield return GetRequest<PendingLeaderboardRewardsResponse>("leaderboard/pending-rewards", (response) =>
            {
                if (response != null && response.success && response.data != null && response.data.success)
                {
                    callback?.Invoke(response.data.rewards ?? new List<LeaderboardRewardNotification>());
                }
                else
                {
                    Log.E($"[LeaderboardAPIClient] GetPendingRewards failed: {response?.message ?? "no response"} (HTTP {response?.statusCode})");
                    callback?.Invoke(null);
                }
            });
        }

        /// <summary>
        /// Tells the server the player has seen this prize, so it is not returned as pending again.
        /// </summary>
        public void AcknowledgeReward(int rewardId)
        {
            RefreshAuthToken();
            StartCoroutine(AcknowledgeRewardCoroutine(rewardId));
        }

        private IEnumerator AcknowledgeRewardCoroutine(int rewardId)
        {
            yield return PostRequest<object, object>($"leaderboard/pending-rewards/{rewardId}/acknowledge", null, (response) =>
            {
                if (response == null || !response.success)
                {
                    Log.W($"[LeaderboardAPIClient] AcknowledgeReward({rewardId}) failed: {response?.message ?? "no response"} (HTTP {response?.statusCode})");
                }
            });
        }
    }
}
