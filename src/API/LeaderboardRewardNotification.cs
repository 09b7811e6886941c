using System;
using Newtonsoft.Json;

namespace LorlaVo.API
{
    /// <summary>
    /// A prize the player won when a leaderboard period closed, waiting to be shown to them
    /// (GET /leaderboard/pending-rewards) until acknowledged.
    /// </summary>
    [Serializable]
    public class LeaderboardRewardNotification
    {
        public int id;

        /// <summary>"poker_winnings", "casino_winnings" or "action_points".</summary>
        [JsonProperty("leaderboard_type")]
        public string leaderboardType;

        /// <summary>"daily", "weekly" or "seasonal".</summary>
        public string period;

        [JsonProperty("final_rank")]
        public int finalRank;

        /// <summary>"chips", "gems", "envelope_pack", "holdall_pack" or "briefcase_pack".</summary>
        [JsonProperty("reward_type")]
        public string rewardType;

        [JsonProperty("reward_amount")]
        public int rewardAmount;

        /// <summary>
        /// Title of the popup, e.g. "Daily Poker Leaderboard" for a daily poker_winnings prize.
        /// </summary>
        public string GetDisplayTitle()
        {
            string periodName;
            switch (period)
            {
                case "daily": periodName = "Daily"; break;
                case "weekly": periodName = "Weekly"; break;
                case "seasonal": periodName = "Seasonal"; break;
                default: periodName = ""; break;
            }

            string typeName;
            switch (leaderboardType)
            {
                case "poker_winnings": typeName = "Poker"; break;
                case "casino_winnings": typeName = "Casino"; break;
                case "action_points": typeName = "Action Points"; break;
                default: typeName = ""; break;
            }

            return $"{periodName} {typeName} Leaderboard".Trim().Replace("  ", " ");
        }
    }
}
