using LorlaVo.Managers;

namespace LorlaVo.Poker
{
    /// <summary>
    /// Handoff slot for joining a specific table from a deep-linked invite.
    /// Set before loading the poker scene; the lobby consumes it on mount.
    /// Persisted through <see cref="GameDataManager"/>, so a
    /// cold-start deep-link invite survives the lobby mount window.
    /// </summary>
    public static class PokerJoinRequest
    {
        /// <summary>
        /// These keys live in GameDataManager storage rather than in static fields, so the pending
        /// request outlives scene loads.
        /// </summary>
        private const string TableIdKey = "pending_poker_join_tableId";
        private const string HostKey = "pending_poker_join_host";
        private const string StakeKey = "pending_poker_join_stake";

        public static void Set(string tableId, string hostUserId, int stakeLevel)
        {
            GameDataManager gd = GameDataManager.Instance;
            if (gd == null) return;
            // Null is stored as an empty string. An empty table id reads as not pending.
            gd.SetData(TableIdKey, tableId ?? "");
            gd.SetData(HostKey, hostUserId ?? "");
            gd.SetData(StakeKey, stakeLevel);
        }

        public static bool IsPending
        {
            get
            {
                GameDataManager gd = GameDataManager.Instance;
                if (gd == null) return false;
                // Only the table id decides whether a request is pending; the host and stake
                // values are ignored here.
                return !string.IsNullOrEmpty(gd.GetData<string>(TableIdKey, null));
            }
        }

        /// <summary>If a join request is pending, fills out params and clears the slot.</summary>
        public static bool TryConsume(out string tableId, out string hostUserId, out int stakeLevel)
        {
            tableId = null;
            hostUserId = null;
            stakeLevel = 0;

            GameDataManager gd = GameDataManager.Instance;
            if (gd == null) return false;

            string t = gd.GetData<string>(TableIdKey, null);
            if (string.IsNullOrEmpty(t)) return false;

            tableId = t;
            string h = gd.GetData<string>(HostKey, null);
            // An empty stored host is returned as null, which mirrors how Set stored null.
            hostUserId = string.IsNullOrEmpty(h) ? null : h;
            stakeLevel = gd.GetData<int>(StakeKey, 0);

            // Clearing after reading makes a request single-use, so a second TryConsume returns
            // false.
            Clear();
            return true;
        }

        public static void Clear()
        {
            GameDataManager gd = GameDataManager.Instance;
            if (gd == null) return;
            gd.ClearData(TableIdKey);
            gd.ClearData(HostKey);
            gd.ClearData(StakeKey);
        }
    }
}
