/*
 * Defines WonderPush property keys, each starting with a type prefix such as int, long, float,
 * bool, date or string followed by an underscore, plus the serializer that reads that prefix.
 * WonderPushSerialization.Coerce turns a raw string value into a typed JSON token chosen by the
 * key's prefix. WrapSingleProperty and WrapProperties build compact JSON objects from those tokens
 * for the manager's property writes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Canonical WonderPush property (tag) keys with explicit type prefixes.
    ///
    /// Call these helpers from game code instead of inline string literals so renames
    /// stay atomic.
    /// </summary>
    public static class WonderPushPropertyKeys
    {
        // =============== ACCOUNT / METADATA ===============
        public const string SignupAt = "date_signup_at";
        /// <summary>
        /// Keys follow prefix_name, and the text before the first underscore is what Coerce uses to
        /// choose a JSON type, so changing a prefix changes how values are sent.
        /// </summary>
        public const string AccountAgeHours = "int_account_age_hours";
        public const string LastActiveAt = "date_last_active_at";
        public const string TzOffset = "int_tz_offset";

        // =============== ENGAGEMENT ===============
        public const string LastSessionAt = "date_last_session_at";
        public const string LastSessionGameType = "string_last_session_game_type";
        public const string LastSessionOutcome = "string_last_session_outcome";
        /// <summary>
        /// Float keys parse with the invariant culture, so 12.5 becomes a number but 12,5 stays a
        /// quoted string.
        /// </summary>
        public const string LastSessionNetPct = "float_last_session_net_pct";
        public const string SessionsPoker = "int_sessions_poker";
        public const string SessionsBlackjack = "int_sessions_blackjack";
        public const string SessionsPlinko = "int_sessions_plinko";
        public const string SessionsRoulette = "int_sessions_roulette";
        public const string SessionsSng = "int_sessions_sng";
        public const string SessionsPowerpump = "int_sessions_powerpump";
        public const string PokerHandsPlayed = "int_poker_hands_played";
        public const string DistinctGamesPlayed = "int_distinct_games_played";
        /// <summary>
        /// Bool keys accept true or false in any case, or 1 for true; any other text is sent as
        /// false.
        /// </summary>
        public const string VarietyActivated = "bool_variety_activated";

        // =============== BALANCE / ECONOMY ===============
        public const string Balance = "long_balance";
        /// <summary>
        /// The string prefix keeps this value as quoted text, whatever it contains.
        /// </summary>
        public const string BalanceThresholdsCrossed = "string_balance_thresholds_crossed";

        // =============== SEGMENTS ===============
        public const string PayerSegment = "string_payer_segment";
        public const string EngagementSegment = "string_engagement_segment";
        public const string PokerSegment = "string_poker_segment";

        // =============== MONETIZATION ===============
        public const string PurchaseCountLifetime = "int_purchase_count_lifetime";
        public const string LastPurchaseAt = "date_last_purchase_at";
        public const string LastFreeChipsClaim = "date_last_free_chips_claim";
        public const string FreeChipsClaimCount = "int_free_chips_claim_count";

        // =============== DAILY TASKS ===============
        public const string DailyTasksCompletedToday = "int_daily_tasks_completed_today";
        public const string DailyTasksTargetToday = "int_daily_tasks_target_today";
        public const string DailyTasksUnclaimedCount = "int_daily_tasks_unclaimed_count";
        public const string DailyResetAt = "date_daily_reset_at";

        // =============== WEEKLY TASKS ===============
        public const string WeeklyTasksCompleted = "int_weekly_tasks_completed";
        public const string WeeklyTasksTarget = "int_weekly_tasks_target";

        // =============== ACTION SCORE / SEASON PASS ===============
        public const string ActionPoints = "int_action_points";
        public const string PointsToNextMilestone = "int_points_to_next_milestone";
        public const string SeasonMilestonesClaimed = "int_season_milestones_claimed";
        public const string SeasonPassCompletionPct = "float_season_pass_completion_pct";
        public const string SeasonEndAt = "date_season_end_at";

        // =============== NFT / COLLECTION ===============
        public const string InsideTrackOwned = "bool_inside_track_owned";
        public const string InsideTrackViews = "int_inside_track_views";
        public const string UnopenedPacksCount = "int_unopened_packs_count";
        public const string ItemsOwnedCount = "int_items_owned_count";
        public const string AvatarCustomized = "bool_avatar_customized";

        // =============== LEADERBOARD ===============
        public const string LeaderboardRankOverall = "int_leaderboard_rank_overall";
        public const string LeaderboardRankDaily = "int_leaderboard_rank_daily";
        public const string LeaderboardRankWeekly = "int_leaderboard_rank_weekly";

        // =============== PAGER REWARDS ===============
        public const string PagerRewardsPending = "int_pager_rewards_pending";

        // =============== RETENTION HELPERS ===============
        public const string DailyLoginStreak = "int_daily_login_streak";
        public const string LosingStreakCount = "int_losing_streak_count";
        public const string PassFirstMilestoneFired = "bool_pass_first_milestone_fired";
        public const string VarietyThresholdMissFired = "bool_variety_threshold_miss_fired";

        /// <summary>
        /// Type-prefixed key for per-game session counts.
        /// </summary>
        public static string SessionKey(string gameType) => $"int_sessions_{gameType}";
    }

    public static class WonderPushSerialization
    {
        /// <summary>
        /// Package putProperties payload as a JSON object string keyed by the
        /// prefixed constant. Numeric tags (int/long) are not quoted, so they
        /// keep their numeric type.
        /// </summary>
        public static string WrapSingleProperty(string prefixedKey, string value)
        {
            // Example: ("long_balance", "1500") gives {"long_balance":1500}, compact with no
            // whitespace.
            var obj = new Newtonsoft.Json.Linq.JObject
            {
                [prefixedKey] = Coerce(prefixedKey, value),
            };
            return obj.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Package several properties into one JSON object string; null values
        /// are written as JSON null.
        /// </summary>
        public static string WrapProperties(IDictionary<string, string> props)
        {
            var obj = new Newtonsoft.Json.Linq.JObject();
            // A null dictionary yields {}; each key is coerced by its own prefix, so mixed types
            // can share one object.
            if (props != null)
            {
                foreach (var kvp in props)
                {
                    obj[kvp.Key] = Coerce(kvp.Key, kvp.Value);
                }
            }
            return obj.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Coerce raw string values to their typed JSON representation based on
        /// the prefix in the key. Unrecognized prefixes raw-quote as strings.
        /// </summary>
        public static Newtonsoft.Json.Linq.JToken Coerce(string prefixedKey, string raw)
        {
            if (raw == null)
            {
                // A null value becomes JSON null for any prefix, checked before the key is
                // inspected.
                return Newtonsoft.Json.Linq.JValue.CreateNull();
            }
            var underscoreIdx = prefixedKey?.IndexOf('_') ?? -1;
            // The prefix is the text before the first underscore; a null key, a key with no
            // underscore, or one starting with an underscore is treated as string. Example:
            // int_account_age_hours gives int.
            var prefix = underscoreIdx > 0 ? prefixedKey.Substring(0, underscoreIdx) : "string";
            var culture = System.Globalization.CultureInfo.InvariantCulture;

            switch (prefix)
            {
                case "int":
                case "short":
                case "byte":
                case "long":
                    // All four integer prefixes parse into a long, with a leading sign allowed;
                    // text such as 4.5 fails and is sent as a quoted string instead.
                    if (!long.TryParse(raw, System.Globalization.NumberStyles.Integer, culture, out var l))
                    {
                        return new Newtonsoft.Json.Linq.JValue(raw);
                    }
                    return new Newtonsoft.Json.Linq.JValue(l);

                case "float":
                case "double":
                    if (!double.TryParse(raw, System.Globalization.NumberStyles.Float, culture, out var d))
                    {
                        return new Newtonsoft.Json.Linq.JValue(raw);
                    }
                    // Example: "1e3" with a float key becomes the number 1000.
                    return new Newtonsoft.Json.Linq.JValue(d);

                case "bool":
                    if (bool.TryParse(raw, out var b))
                    {
                        return new Newtonsoft.Json.Linq.JValue(b);
                    }
                    // Fallback: "1" gives true and any other text, including "0", gives false.
                    return new Newtonsoft.Json.Linq.JValue(raw == "1");

                case "date":
                    // Integer values are treated as epoch seconds and converted to epoch ms.
                    if (long.TryParse(raw, System.Globalization.NumberStyles.Integer, culture, out var p))
                    {
                        // Example: "60" becomes 60000; non-integer text such as a formatted date
                        // is sent unchanged as a string.
                        return new Newtonsoft.Json.Linq.JValue(p * 1000L);
                    }
                    return new Newtonsoft.Json.Linq.JValue(raw);

                case "string":
                default:
                    // Unknown prefixes such as enum land here and are sent as the raw string.
                    return new Newtonsoft.Json.Linq.JValue(raw);
            }
        }
    }
}
