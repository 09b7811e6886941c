using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.Analytics
{
    /// <summary>
    /// Tracks per-game completed-session counters across app restarts.
    ///
    /// Each completed session increments a per-game count persisted in PlayerPrefs,
    /// and the counts are pushed to OneSignal as user tags so dashboard segments
    /// can match on them.
    /// </summary>
    public static class SessionCounters
    {
        // Stable game-type identifiers (lowercase), used in the sessions_{game} tag keys.
        public const string GAME_POKER = "poker";
        /// <summary>
        /// These values form PlayerPrefs keys and OneSignal tag names, so changing one restarts
        /// that game's count.
        /// </summary>
        public const string GAME_SNG = "sng";
        public const string GAME_BLACKJACK = "blackjack";
        public const string GAME_ROULETTE = "roulette";
        public const string GAME_PLINKO = "plinko";
        public const string GAME_POWERPUMP = "powerpump";
        public const string GAME_SLOTS = "slots";

        /// <summary>
        /// Stored as Unix seconds in a string, because PlayerPrefs has no long type.
        /// </summary>
        private const string FIRST_LAUNCH_KEY = "session_counters_first_launch_unix";
        private const string DISTINCT_GAMES_KEY = "session_counters_distinct_games_json";
        private const string VARIETY_ACTIVATED_KEY = "session_counters_variety_activated";

        // Window for "plays 2+ games within first 2 hours of app use".
        private const float VARIETY_WINDOW_HOURS = 2f;

        /// <summary>
        /// Record a completed session for a game. Increments per-game counter,
        /// adds the game to the distinct-games-played set, and pushes tags to OneSignal.
        /// Every call counts, so call only once per game-end event.
        /// </summary>
        public static void RecordSessionEnd(string gameType)
        {
            if (string.IsNullOrEmpty(gameType))
            {
                Log.W("[SessionCounters] RecordSessionEnd called with empty gameType");
                return;
            }

            try
            {
                // The first recorded session marks the start of the variety window, not the
                // install.
                EnsureFirstLaunchRecorded();

                string sessionsKey = $"sessions_{gameType}";
                int current = PlayerPrefs.GetInt(sessionsKey, 0);
                // Read-add-write is not atomic; two calls at once could lose an increment.
                int newCount = current + 1;
                PlayerPrefs.SetInt(sessionsKey, newCount);

                List<string> distinctGames = LoadDistinctGames();
                if (!distinctGames.Contains(gameType))
                {
                    distinctGames.Add(gameType);
                }
                // Saved on every call even when nothing changed.
                SaveDistinctGames(distinctGames);

                bool varietyActivated = PlayerPrefs.GetInt(VARIETY_ACTIVATED_KEY, 0) == 1;
                // Latched: once set it stays set, even after the window has closed.
                if (!varietyActivated && distinctGames.Count >= 2 && IsWithinVarietyWindow())
                {
                    varietyActivated = true;
                    PlayerPrefs.SetInt(VARIETY_ACTIVATED_KEY, 1);
                }

                // Flushes before tagging, so counts survive even if OneSignal fails or its manager
                // is missing.
                PlayerPrefs.Save();

                var tags = new Dictionary<string, string>
                {
                    { sessionsKey, newCount.ToString() },
                    { "distinct_games_played", distinctGames.Count.ToString() },
                    { "variety_activated", varietyActivated ? "true" : "false" }
                };

                // Skipped with no error when no OneSignalManager instance exists.
                OneSignalManager.Instance?.SetTags(tags);
            }
            catch (Exception e)
            {
                Log.E($"[SessionCounters] RecordSessionEnd failed for {gameType}: {e.Message}");
            }
        }

        /// <summary>
        /// Returns the current completed-session count for a game. For diagnostics / UI display.
        /// </summary>
        public static int GetSessionCount(string gameType)
        {
            // Unknown or null game types return 0.
            return PlayerPrefs.GetInt($"sessions_{gameType}", 0);
        }

        /// <summary>
        /// Returns the number of distinct game types the player has completed at least
        /// one session of.
        /// </summary>
        public static int GetDistinctGameCount()
        {
            return LoadDistinctGames().Count;
        }

        /// <summary>
        /// True iff the player has activated game variety (2+ distinct games in first
        /// 2 hours of app use). Stays set even if window expires.
        /// </summary>
        public static bool IsVarietyActivated()
        {
            return PlayerPrefs.GetInt(VARIETY_ACTIVATED_KEY, 0) == 1;
        }

        private static bool IsWithinVarietyWindow()
        {
            string firstLaunchStr = PlayerPrefs.GetString(FIRST_LAUNCH_KEY, "");
            // A missing, unreadable or non-positive timestamp counts as outside the window.
            if (string.IsNullOrEmpty(firstLaunchStr)) return false;

            if (!long.TryParse(firstLaunchStr, out long firstLaunchUnix)) return false;
            if (firstLaunchUnix <= 0) return false;

            long nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long elapsedSeconds = nowUnix - firstLaunchUnix;
            // 2 hours gives 7200 seconds; a launch 7199 seconds ago is inside, 7200 is not.
            return elapsedSeconds < (VARIETY_WINDOW_HOURS * 3600f);
        }

        private static void EnsureFirstLaunchRecorded()
        {
            // Writes only when the key is empty, so the first timestamp is never overwritten.
            if (!string.IsNullOrEmpty(PlayerPrefs.GetString(FIRST_LAUNCH_KEY, "")))
            {
                return;
            }
            long nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            PlayerPrefs.SetString(FIRST_LAUNCH_KEY, nowUnix.ToString());
        }

        private static List<string> LoadDistinctGames()
        {
            string json = PlayerPrefs.GetString(DISTINCT_GAMES_KEY, "");
            if (string.IsNullOrEmpty(json))
            {
                return new List<string>();
            }
            try
            {
                // Corrupt or null JSON gives an empty list, which resets the distinct-game count.
                return JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
            }
            catch
            {
                return new List<string>();
            }
        }

        private static void SaveDistinctGames(List<string> games)
        {
            string json = JsonConvert.SerializeObject(games);
            PlayerPrefs.SetString(DISTINCT_GAMES_KEY, json);
        }
    }
}
