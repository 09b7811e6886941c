using System;
using System.Collections.Generic;
using UnityEngine;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Amplitude Analytics Manager for tracking user events and behaviors.
    /// Without the SDK installed, events are only passed to the debug log helper.
    ///
    /// Requires Amplitude Unity SDK: https://amplitude.github.io/Amplitude-Unity
    ///
    /// Setup:
    /// 1. Import Amplitude Unity SDK package
    /// 2. Add AMPLITUDE_SDK to Project Settings > Player > Scripting Define Symbols
    /// 3. Attach AmplitudeManager to a GameObject in the scene
    /// 4. Configure API key in the SDK settings
    /// </summary>
    public class AmplitudeManager : MonoBehaviour
    {
        /// <summary>
        /// Lazily resolved. When no instance exists in the scene, the getter creates one on a new
        /// GameObject.
        /// </summary>
        private static AmplitudeManager _instance;
        public static AmplitudeManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<AmplitudeManager>();
                    if (_instance == null)
                    {
                        var go = new GameObject("AmplitudeManager");
                        // AddComponent runs Awake immediately while _instance is still null, so
                        // the new component registers itself and is not destroyed as a duplicate.
                        _instance = go.AddComponent<AmplitudeManager>();
                    }
                }
                return _instance;
            }
        }

        [Header("Amplitude Configuration")]
        [Tooltip("Amplitude API Key - must match backend")]
        [SerializeField] private string apiKey = "";

        [Tooltip("Use EU data residency endpoint")]
        [SerializeField] private bool useEUEndpoint = true;

        [Header("Debug")]
        [SerializeField] private bool enableDebugLogs = true;
        [SerializeField] private bool enableOfflineMode = false;

        // State
        private bool isInitialized = false;
        private int? cachedUserId;
        private string cachedAuthProvider;
        private string lastSceneName;

        // First game played - PlayerPrefs marker (set once, never increments)
        private const string PREF_FIRST_GAME_PLAYED = "lorlavo.first_game_played";

        public bool IsInitialized => isInitialized;

        /// <summary>
        /// Public access to cached platform data (platform, os_name, os_version, device_model,
        /// device_manufacturer, device_type, app_version).
        /// </summary>
        public Dictionary<string, object> PlatformData => GetPlatformData();

        private void Awake()
        {
            // Keeps the first instance; later copies, such as one in a reloaded scene, remove
            // their whole GameObject.
            if (_instance != null && _instance != this)
            {
                Log("Duplicate AmplitudeManager detected, destroying...");
                Destroy(gameObject);
                return;
            }

            _instance = this;
            // Survives scene loads, which keeps the scene-view chain and IAP listeners alive
            // across scenes.
            DontDestroyOnLoad(gameObject);
            InitializeSDK();
        }

        private void OnEnable()
        {
            // If EventBus or IAPManager is not available yet at OnEnable, nothing subscribes, and
            // nothing retries until the next enable.
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnSceneLoadCompleted += OnSceneLoadCompleted;
            }

            // Subscribe to IAP purchase events
            if (IAPManager.Instance != null)
            {
                // Paired with the RemoveListener calls in OnDisable, so toggling the component
                // does not stack listeners.
                IAPManager.Instance.OnIAPPurchaseSuccess.AddListener(OnPurchaseSuccess);
                IAPManager.Instance.OnIAPPurchaseFailed.AddListener(OnPurchaseFailed);
                IAPManager.Instance.OnIAPInitResult.AddListener(OnIAPInitResult);
                IAPManager.Instance.OnIAPPurchaseBlocked.AddListener(OnIAPPurchaseBlocked);
            }
        }

        private void OnDisable()
        {
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnSceneLoadCompleted -= OnSceneLoadCompleted;
            }

            // Unsubscribe from IAP events
            if (IAPManager.Instance != null)
            {
                IAPManager.Instance.OnIAPPurchaseSuccess.RemoveListener(OnPurchaseSuccess);
                IAPManager.Instance.OnIAPPurchaseFailed.RemoveListener(OnPurchaseFailed);
                IAPManager.Instance.OnIAPInitResult.RemoveListener(OnIAPInitResult);
                IAPManager.Instance.OnIAPPurchaseBlocked.RemoveListener(OnIAPPurchaseBlocked);
            }
        }

        private void InitializeSDK()
        {
            LogWarning("Amplitude SDK not installed. Add AMPLITUDE_SDK to Scripting Define Symbols after importing the SDK.");
        }

        // === User Identification ===

        /// <summary>
        /// Identify user after successful login.
        /// Call this after receiving user_id from auth response.
        /// </summary>
        public void IdentifyUser(int userId, string authProvider = "email", AmplitudeUserData userData = null)
        {
            // Only the id and provider are cached. userData is not used here.
            Log($"[Mock] Would identify user: user_{userId} (provider: {authProvider})");
            cachedUserId = userId;
            cachedAuthProvider = authProvider;
        }

        /// <summary>
        /// Reset identity on logout by clearing the cached user data.
        /// </summary>
        public void Logout()
        {
            // Clear cached user data
            cachedUserId = null;
            cachedAuthProvider = null;
        }

        // === Auth Events ===

        /// <summary>
        /// Track signup started event.
        /// </summary>
        public void TrackSignupStarted(string method = "email")
        {
            TrackEvent("signup_started", new Dictionary<string, object>
            {
                { "method", method }
            });
        }

        /// <summary>
        /// Track successful signup event.
        /// </summary>
        public void TrackSignupCompleted(string method = "email", float durationSeconds = 0f)
        {
            TrackEvent("signup_completed", new Dictionary<string, object>
            {
                { "method", method },
                { "duration_seconds", durationSeconds }
            });
        }

        /// <summary>
        /// Track signup failure event.
        /// </summary>
        public void TrackSignupFailed(string method, string error)
        {
            TrackEvent("signup_failed", new Dictionary<string, object>
            {
                { "method", method },
                { "error", error }
            });
        }

        /// <summary>
        /// Track login started event.
        /// </summary>
        public void TrackLoginStarted(string method = "email")
        {
            TrackEvent("login_started", new Dictionary<string, object>
            {
                { "method", method }
            });
        }

        /// <summary>
        /// Track successful login event.
        /// </summary>
        public void TrackLoginCompleted(string method = "email", bool isReturning = true)
        {
            TrackEvent("login_completed", new Dictionary<string, object>
            {
                { "method", method },
                { "is_returning", isReturning }
            });
        }

        /// <summary>
        /// Track login failure event.
        /// </summary>
        public void TrackLoginFailed(string method, string error)
        {
            TrackEvent("login_failed", new Dictionary<string, object>
            {
                { "method", method },
                { "error", error }
            });
        }

        // === Welcome/Onboarding Events ===

        /// <summary>
        /// Track welcome screen step completion.
        /// </summary>
        public void TrackWelcomeStepCompleted(int stepNumber, string stepName, float durationSeconds = 0f)
        {
            TrackEvent("welcome_step_completed", new Dictionary<string, object>
            {
                { "step", stepNumber },
                { "step_name", stepName },
                { "duration_seconds", durationSeconds }
            });
        }

        /// <summary>
        /// Track welcome flow completion.
        /// </summary>
        public void TrackWelcomeCompleted(float totalDurationSeconds = 0f)
        {
            TrackEvent("welcome_completed", new Dictionary<string, object>
            {
                { "duration_seconds", totalDurationSeconds }
            });
            // Completion is recorded both as an event and as a user property.
            SetUserProperty("welcome_completed", true);
        }

        // === Navigation Events ===

        /// <summary>
        /// Track scene view event.
        /// </summary>
        public void TrackSceneViewed(string sceneName, string previousScene = null)
        {
            var properties = new Dictionary<string, object>
            {
                { "scene_name", sceneName }
            };

            // previous_scene is omitted when empty. The first scene view after launch therefore
            // has none.
            if (!string.IsNullOrEmpty(previousScene))
            {
                properties["previous_scene"] = previousScene;
            }

            TrackEvent("scene_viewed", properties);
        }

        /// <summary>
        /// Track menu opened event.
        /// </summary>
        public void TrackMenuOpened()
        {
            TrackEvent("menu_opened");
        }

        private void OnSceneLoadCompleted(string newSceneName)
        {
            TrackSceneViewed(newSceneName, lastSceneName);
            // Updated after tracking, so each event reports the scene that was current before this
            // one.
            lastSceneName = newSceneName;
        }

        // === Game Events ===

        /// <summary>
        /// Track game selection event.
        /// </summary>
        public void TrackGameSelected(string gameType)
        {
            TrackEvent("game_selected", new Dictionary<string, object>
            {
                { "game_type", gameType }
            });
        }

        /// <summary>
        /// Track stake selection event.
        /// </summary>
        public void TrackStakeSelected(string gameType, string stakeLevel, int minBet = 0, int buyIn = 0)
        {
            var properties = new Dictionary<string, object>
            {
                { "game_type", gameType },
                { "stake_level", stakeLevel }
            };

            // Zero or negative values are left out rather than sent as 0. The same applies to
            // player_rank below.
            if (minBet > 0) properties["min_bet"] = minBet;
            if (buyIn > 0) properties["buy_in"] = buyIn;

            TrackEvent("stake_selected", properties);
        }

        /// <summary>
        /// Track game session start event.
        /// </summary>
        public void TrackGameSessionStarted(string gameType, string stakeLevel, long balanceAtStart)
        {
            TrackEvent("game_session_started", new Dictionary<string, object>
            {
                { "game_type", gameType },
                { "stake_level", stakeLevel },
                { "balance_at_start", balanceAtStart }
            });
        }

        // === IAP Events ===

        /// <summary>
        /// Track IAP purchase initiated event.
        /// </summary>
        public void TrackPurchaseInitiated(string productId, float price, string sourceScreen)
        {
            TrackEvent("purchase_initiated", new Dictionary<string, object>
            {
                { "product_id", productId },
                { "price", price },
                { "source_screen", sourceScreen }
            });
        }

        /// <summary>
        /// Track IAP purchase failed event.
        /// </summary>
        public void TrackPurchaseFailed(string productId, string error)
        {
            // failure_reason is the portion of the error before the first colon
            // (e.g. "UserCancelled: User cancelled" → "UserCancelled") so the
            // failure funnel can group by reason without parsing the raw string.
            string failureReason = error;
            // A colon at index 0 or no colon at all leaves failure_reason equal to the whole error
            // string.
            if (!string.IsNullOrEmpty(error))
            {
                int colon = error.IndexOf(':');
                if (colon > 0)
                {
                    failureReason = error.Substring(0, colon).Trim();
                }
            }

            TrackEvent("purchase_failed", new Dictionary<string, object>
            {
                { "product_id", productId },
                { "error", error },
                { "failure_reason", failureReason }
            });
        }

        /// <summary>
        /// Track store subsystem init result (success or failure with reason).
        /// </summary>
        private void OnIAPInitResult(IAPInitResult result)
        {
            TrackEvent("iap_init_result", new Dictionary<string, object>
            {
                { "success", result.Success },
                { "reason", result.Reason },
                { "duration_ms", result.DurationMs },
                { "attempt_number", result.AttemptNumber }
            });
        }

        /// <summary>
        /// Track a purchase tap blocked because the store subsystem was not healthy.
        /// </summary>
        private void OnIAPPurchaseBlocked(IAPPurchaseBlockedEvent blocked)
        {
            TrackEvent("purchase_blocked_store_not_ready", new Dictionary<string, object>
            {
                { "product_id", blocked.ProductId },
                { "surface", blocked.Surface },
                { "queued", blocked.Queued }
            });
        }

        private void OnPurchaseSuccess(string productId, long newBalance, long newGems)
        {
            // Automatically update user balance properties on successful purchase
            SetUserProperty("balance", newBalance);
            SetUserProperty("gems", newGems);
            Log($"Purchase success tracked, balance updated: {newBalance}");
        }

        private void OnPurchaseFailed(string productId, string error)
        {
            TrackPurchaseFailed(productId, error);
        }

        // === Leaderboard Events ===

        /// <summary>
        /// Track leaderboard view event.
        /// </summary>
        public void TrackLeaderboardViewed(string leaderboardType, string period, int playerRank = 0)
        {
            var properties = new Dictionary<string, object>
            {
                { "type", leaderboardType },
                { "period", period }
            };

            if (playerRank > 0) properties["player_rank"] = playerRank;

            TrackEvent("leaderboard_viewed", properties);
        }

        // === Avatar Events ===

        /// <summary>
        /// Track avatar customization event.
        /// Fires on each equip/unequip action and updates avatar user properties.
        /// </summary>
        /// <param name="partsChanged">Number of avatar parts changed in this action</param>
        /// <param name="equippedItems">Dictionary of equipped items: key=part name (Head/Hat/Face/etc), value=item sprite name</param>
        /// <param name="totalItemsOwned">Total distinct items owned across all tiers (for user properties)</param>
        /// <param name="action">Action type: "equip" or "unequip"</param>
        public void TrackAvatarCustomized(int partsChanged, Dictionary<string, string> equippedItems = null, int totalItemsOwned = -1, string action = "equip")
        {
            // total_equipped is 0 when no equipped dictionary is passed.
            var properties = new Dictionary<string, object>
            {
                { "parts_changed", partsChanged },
                { "action", action },
                { "total_equipped", equippedItems?.Count ?? 0 }
            };

            // Track the action event
            TrackEvent("avatar_customized", properties);

            // Update avatar-related user properties if provided
            if (equippedItems != null && totalItemsOwned >= 0)
            {
                UpdateAvatarProperties(equippedItems, totalItemsOwned);
            }
        }

        // === Stats Panel Events ===

        /// <summary>
        /// Track stats panel view event.
        /// </summary>
        public void TrackStatsPanelViewed(string tab)
        {
            TrackEvent("stats_panel_viewed", new Dictionary<string, object>
            {
                { "tab", tab ?? "unknown" }
            });
        }

        // === Friends Events ===

        /// <summary>
        /// Track seat popup opened (avatar tap).
        /// </summary>
        public void TrackSeatPopupOpened(string scene, string targetType)
        {
            TrackEvent("seat_popup_opened", new Dictionary<string, object>
            {
                { "scene", scene ?? "unknown" },
                { "target_type", targetType ?? "unknown" }
            });
        }

        /// <summary>
        /// Track "Add Friend" button tapped in seat popup.
        /// </summary>
        public void TrackAddFriendClicked(string targetPlayerId)
        {
            TrackEvent("add_friend_clicked", new Dictionary<string, object>
            {
                { "target_player_id", targetPlayerId ?? "unknown" }
            });
        }

        /// <summary>
        /// Track friend search performed.
        /// </summary>
        public void TrackFriendSearchPerformed(int resultCount)
        {
            TrackEvent("friend_search_performed", new Dictionary<string, object>
            {
                { "result_count", resultCount }
            });
        }

        /// <summary>
        /// Track friend request sent.
        /// </summary>
        public void TrackFriendRequestSent(int targetUserId)
        {
            TrackEvent("friend_request_sent", new Dictionary<string, object>
            {
                { "target_user_id", targetUserId }
            });
        }

        /// <summary>
        /// Track friend request accepted or rejected.
        /// </summary>
        public void TrackFriendRequestResponded(bool accepted)
        {
            TrackEvent("friend_request_responded", new Dictionary<string, object>
            {
                { "accepted", accepted }
            });
        }

        /// <summary>
        /// Track friend removed.
        /// </summary>
        public void TrackFriendRemoved(int friendUserId)
        {
            TrackEvent("friend_removed", new Dictionary<string, object>
            {
                { "friend_user_id", friendUserId }
            });
        }

        /// <summary>
        /// Track friend profile popup opened.
        /// </summary>
        public void TrackFriendProfileViewed(int viewedUserId, string source)
        {
            TrackEvent("friend_profile_viewed", new Dictionary<string, object>
            {
                { "viewed_user_id", viewedUserId },
                { "source", source ?? "unknown" }
            });
        }

        /// <summary>
        /// Track "Join Game" button tapped on friend online in popup.
        /// </summary>
        public void TrackFriendJoinGameTapped(int friendUserId)
        {
            TrackEvent("friend_join_game_tapped", new Dictionary<string, object>
            {
                { "friend_user_id", friendUserId }
            });
        }

        /// <summary>
        /// Track game invite sent to a friend.
        /// </summary>
        public void TrackFriendInviteSent(int friendUserId)
        {
            TrackEvent("friend_invite_sent", new Dictionary<string, object>
            {
                { "friend_user_id", friendUserId }
            });
        }

        /// <summary>
        /// Track game invite accepted (friend joined host's table).
        /// </summary>
        public void TrackFriendInviteAccepted(string hostUserId)
        {
            TrackEvent("friend_invite_accepted", new Dictionary<string, object>
            {
                { "host_user_id", hostUserId ?? "unknown" }
            });
        }

        /// <summary>
        /// Set friend-count user properties (called at login + on change).
        /// </summary>
        public void SetFriendCount(int count)
        {
            SetUserProperty("friend_count", count);
            // has_friends is derived from the same count, so the two properties cannot disagree.
            SetUserProperty("has_friends", count > 0);
        }

        // === Growth / Share Events ===

        /// <summary>
        /// Fire "First Game Played" exactly once per install.
        /// Uses PlayerPrefs marker - never increments on subsequent sessions.
        /// No waterfall payload — event-only.
        /// </summary>
        public void TrackFirstGamePlayedIfNeeded(string gameType)
        {
            // Already fired once on this install — never fire again
            if (PlayerPrefs.GetInt(PREF_FIRST_GAME_PLAYED, 0) == 1)
            {
                return;
            }

            // The marker is saved before tracking, so the event never repeats even if tracking
            // fails after this point.
            PlayerPrefs.SetInt(PREF_FIRST_GAME_PLAYED, 1);
            PlayerPrefs.Save();

            // This event name uses spaces and capitals, unlike the snake_case names elsewhere, so
            // dashboard queries must match it exactly.
            TrackEvent("First Game Played", new Dictionary<string, object>
            {
                { "game_type", gameType ?? "unknown" }
            });

            // Set one-time user property.
            // Named with "gp:" prefix for organization in the dashboard (GP = Game Platform).
            SetUserProperty("gp:first_game_played", gameType ?? "unknown");
        }

        /// <summary>
        /// Set a user property.
        /// </summary>
        public void SetUserProperty(string key, object value)
        {
        }

        /// <summary>
        /// Update inventory-related user properties (packs_envelope, packs_holdall, packs_briefcase, avatar_items_owned).
        /// Called after pack operations or when inventory data is loaded.
        /// </summary>
        /// <param name="packsEnvelope">Total envelope packs owned</param>
        /// <param name="packsHoldall">Total holdall packs owned</param>
        /// <param name="packsBriefcase">Total briefcase packs owned</param>
        /// <param name="avatarItemsOwned">Distinct avatar items owned across all tiers</param>
        public void UpdateInventoryProperties(int packsEnvelope, int packsHoldall, int packsBriefcase, int avatarItemsOwned = -1)
        {
        }

        /// <summary>
        /// Update avatar-related user properties (avatar_items_* per category).
        /// </summary>
        /// <param name="equippedItems">Dictionary of equipped items: key=category/part name, value=item sprite name</param>
        /// <param name="totalItemsOwned">Total avatar items owned across all tiers</param>
        public void UpdateAvatarProperties(Dictionary<string, string> equippedItems, int totalItemsOwned)
        {
        }

        /// <summary>
        /// Track pack opened event.
        /// </summary>
        /// <param name="packType">Pack type: envelope, holdall, or briefcase</param>
        /// <param name="source">Where the pack came from: signup, purchase, or gameplay</param>
        /// <param name="itemCount">Number of items in the pack</param>
        /// <param name="chipsReceived">Chips awarded from pack contents</param>
        /// <param name="gemsReceived">Gems awarded from pack contents</param>
        public void TrackPackOpened(string packType, string source, int itemCount, long chipsReceived = 0, long gemsReceived = 0)
        {
            TrackEvent("pack_opened", new Dictionary<string, object>
            {
                { "pack_type", packType },
                { "source", source },
                { "item_count", itemCount },
                { "chips_received", chipsReceived },
                { "gems_received", gemsReceived }
            });
        }

        /// <summary>
        /// Get platform-specific data for event merge.
        /// </summary>
        public Dictionary<string, object> GetPlatformData()
        {
            // A new dictionary is built on every call, including each PlatformData read, so
            // callers may modify it freely.
            return new Dictionary<string, object>
            {
                { "platform", Application.platform.ToString() },
                { "os_name", SystemInfo.operatingSystemFamily.ToString() },
                { "os_version", SystemInfo.operatingSystem },
                { "device_model", SystemInfo.deviceModel },
                { "device_manufacturer", GetDeviceManufacturer() },
                { "device_type", GetDeviceType() },
                { "app_version", Application.version }
            };
        }

        private string GetDeviceManufacturer()
        {
            return "Unknown";
        }

        private string GetDeviceType()
        {
            // Any device type not listed, including DeviceType.Unknown, maps to "Unknown".
            return SystemInfo.deviceType switch
            {
                DeviceType.Handheld => "Mobile",
                DeviceType.Console => "Console",
                DeviceType.Desktop => "Desktop",
                _ => "Unknown"
            };
        }

        // === Custom Event Tracking ===

        /// <summary>
        /// Track a custom event with optional properties.
        /// </summary>
        public void TrackEvent(string eventName, Dictionary<string, object> properties = null)
        {
            // Only the event name and property count reach Log, and Log has an empty body, so this
            // call has no effect.
            Log($"[Mock] Would track: {eventName} with {properties?.Count ?? 0} properties");
        }

        /// <summary>
        /// Flush buffered events (e.g., before app pause/quit).
        /// </summary>
        public void Flush()
        {
        }

        // === Private Helpers ===

        private void Log(string message)
        {
        }

        private void LogWarning(string message)
        {
            // Warnings and errors go to the shared Log utility even though the private Log helper
            // does nothing.
            Utilities.Log.W($"[AmplitudeManager] {message}");
        }

        private void LogError(string message)
        {
            Utilities.Log.E($"[AmplitudeManager] {message}");
        }
    }
}
