using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LorlaVo.API
{
    /// <summary>
    /// One row of a leaderboard as GET /leaderboard returns it. The player's own row is flagged
    /// with isCurrentUser and may carry no rank when the player has not placed.
    /// </summary>
    [Serializable]
    public class LeaderboardEntry
    {
        /// <summary>Null for a player who is not ranked in this leaderboard.</summary>
        public int? rank;
        public string username;
        public long score;

        /// <summary>
        /// Prize for this rank as "key:amount" tokens joined by "|" (e.g. "briefcase_pack:1|chips:250"),
        /// or a bare key; null or empty when the rank wins nothing.
        /// </summary>
        public string prize;

        [JsonProperty("is_current_user")]
        public bool isCurrentUser;

        /// <summary>The player's avatar parts (slot to part id), as the avatar display loads them.</summary>
        [JsonProperty("avatar_data")]
        public Dictionary<string, string> avatarData;
    }
}
