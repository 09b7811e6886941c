using System.Collections.Generic;
using LorlaVo.API;
using LorlaVo.Utilities;
using UnityEngine;
using UnityEngine.Events;
using Log = LorlaVo.Utilities.Log;


namespace LorlaVo.Managers
{
    /// <summary>
    /// Mock Intercom integration for in-app messaging and customer support.
    /// Logs user attributes and game events instead of calling a native SDK,
    /// and polls the unread message count.
    /// </summary>
    public class IntercomManager : MonoBehaviour
    {
        private static IntercomManager _instance;

        /// <summary>
        /// Singleton instance of IntercomManager
        /// </summary>
        public static IntercomManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<IntercomManager>();
                    if (_instance == null)
                    {
                        GameObject go = new GameObject("IntercomManager");
                        _instance = go.AddComponent<IntercomManager>();
                    }
                }
                return _instance;
            }
        }

        [Header("Intercom Configuration")]
        [Tooltip("iOS API Key (Intercom Dashboard > Settings > Integrations > Mobile > iOS app)")]
        [SerializeField] private string iosApiKey = "";

        [Tooltip("Android API Key (Intercom Dashboard > Settings > Integrations > Mobile > Android app)")]
        [SerializeField] private string androidApiKey = "";

        [Tooltip("App ID — shared between iOS and Android (Intercom Dashboard > Settings > General)")]
        [SerializeField] private string appId = "";

        [Header("Debug")]
        [SerializeField] private bool enableDebugLogs = true;

        // Events
        public UnityEvent<int> OnUnreadCountChanged = new UnityEvent<int>();

        // State
        private bool isInitialized = false;
        private int lastUnreadCount = -1;
        private Coroutine unreadPollingCoroutine;
        public bool IsInitialized => isInitialized;
        public int UnreadCount => lastUnreadCount >= 0 ? lastUnreadCount : 0;

        private void Awake()
        {
            // Singleton pattern
            if (_instance != null && _instance != this)
            {
                Log("Duplicate IntercomManager detected, destroying...");
                Destroy(gameObject);
                return;
            }

            _instance = this;
            DontDestroyOnLoad(gameObject);

            InitializeSDK();
        }

        private void OnEnable()
        {
            // Subscribe to EventBus properties
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnBalanceUpdated += HandleBalanceUpdated;
                EventBus.Instance.OnGemBalanceUpdated += HandleGemBalanceUpdated;
                EventBus.Instance.OnActionPointsUpdated += HandleActionPointsUpdated;
                EventBus.Instance.OnGameStarted += HandleGameStarted;
                EventBus.Instance.OnSeasonPassMilestoneClaimed += HandleMilestoneClaimed;
            }

            // Sync balance, gems, level on login/sync
            if (PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.OnUserDataLoaded.AddListener(HandleUserDataLoaded);
            }

            // Track purchases
            if (IAPManager.Instance != null)
            {
                IAPManager.Instance.OnIAPPurchaseSuccess.AddListener(HandlePurchaseSuccess);
            }
        }

        private void OnDisable()
        {
            // Unsubscribe from EventBus
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnBalanceUpdated -= HandleBalanceUpdated;
                EventBus.Instance.OnGemBalanceUpdated -= HandleGemBalanceUpdated;
                EventBus.Instance.OnActionPointsUpdated -= HandleActionPointsUpdated;
                EventBus.Instance.OnGameStarted -= HandleGameStarted;
                EventBus.Instance.OnSeasonPassMilestoneClaimed -= HandleMilestoneClaimed;
            }

            if (PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.OnUserDataLoaded.RemoveListener(HandleUserDataLoaded);
            }

            if (IAPManager.Instance != null)
            {
                IAPManager.Instance.OnIAPPurchaseSuccess.RemoveListener(HandlePurchaseSuccess);
            }
        }

        /// <summary>
        /// Initializes the Intercom SDK with API key from configuration.
        /// </summary>
        private void InitializeSDK()
        {
            if (string.IsNullOrEmpty(GetPlatformApiKey()) || string.IsNullOrEmpty(appId))
            {
                LogWarning("iOS/Android API Key or App ID not configured. Set them in the Inspector.");
                return;
            }

            Log($"[Mock] Would initialize Intercom (App ID: {appId})");
            isInitialized = true;

            // Start polling for unread count
            StartUnreadPolling();
        }

        /// <summary>
        /// Returns the platform-specific API key for Intercom initialization.
        /// </summary>
        private string GetPlatformApiKey()
        {
#if UNITY_IOS
            return iosApiKey;
#else
            return androidApiKey;
#endif
        }

        /// <summary>
        /// Identifies the user with Intercom by setting their user ID and profile information.
        /// Call after successful login. Links the current session to a known user.
        /// </summary>
        /// <param name="userId">User ID (from backend/PlayFab)</param>
        /// <param name="email">User email address</param>
        /// <param name="displayName">User display name</param>
        /// <param name="authProvider">Auth provider ("facebook", "google", "device")</param>
        /// <param name="welcomeCompleted">Whether user completed welcome flow</param>
        public void IdentifyUser(int userId, string email, string displayName, string authProvider, bool welcomeCompleted)
        {
            string intercomUserId = $"user_{userId}";
            Log($"[Mock] Would identify user: {intercomUserId} (email: {email}, provider: {authProvider})");
        }

        /// <summary>
        /// Logs out the current Intercom user by clearing session data.
        /// Call on user logout to prevent session leakage.
        /// </summary>
        public void Logout()
        {
            Log("[Mock] Would logout Intercom user");
            Log("User logged out from Intercom");
        }

        /// <summary>
        /// Logs the balance and gems synced from loaded user data. Triggers in PlayerDataManager.
        /// </summary>
        private void HandleUserDataLoaded(UserData userData)
        {
            if (userData == null)
                return;

            Log("[Attribute] Synced balance=" + userData.balance + ", gems=" + userData.gems + " from UserData");
        }
        /// <summary>
        /// Updates Intercom attributes when balance changes. Triggers in PlayerDataManager.
        /// </summary>
        private void HandleBalanceUpdated(long newBalance)
        {
            Log($"[Attribute] balance → {newBalance}");
        }

        /// <summary>
        /// Updates Intercom attributes when gem balance changes. Triggers in PlayerDataManager.
        /// </summary>
        private void HandleGemBalanceUpdated(long newGems)
        {
            Log($"[Attribute] gems → {newGems}");
        }

        /// <summary>
        /// Handles action points changes. Triggers in PlayerDataManager.
        /// </summary>
        private void HandleActionPointsUpdated(int newAP)
        {
        }

        /// <summary>
        /// Tracks game start event. Triggers in GameManager.
        /// </summary>
        private void HandleGameStarted(string gameType, Dictionary<string, object> gameData)
        {
            string eventName = "game_started";
            var meta = new Dictionary<string, object> { { "game_type", gameType } };

            TrackEvent(eventName, meta);
        }

        /// <summary>
        /// Tracks season pass milestone claim. Triggers in PlayerDataManager.
        /// </summary>
        private void HandleMilestoneClaimed(int milestoneIndex)
        {
            string eventName = "milestone_claimed";
            var meta = new Dictionary<string, object> { { "milestone_index", milestoneIndex } };

            TrackEvent(eventName, meta);
        }

        /// <summary>
        /// Tracks purchase success event. Triggers in IAPManager.
        /// </summary>
        private void HandlePurchaseSuccess(string productId, long newBalance, long newGems)
        {
            string eventName = "purchase_completed";
            var meta = new Dictionary<string, object>
            {
                { "product_id", productId },
                { "new_balance", newBalance },
                { "new_gems", newGems }
            };

            TrackEvent(eventName, meta);
        }

        /// <summary>
        /// Tracks a custom event with optional metadata/properties.
        /// </summary>
        /// <param name="eventName">Event name (e.g., "game_started", "purchase_completed")</param>
        /// <param name="meta">Optional dictionary of event properties</param>
        public void TrackEvent(string eventName, Dictionary<string, object> meta = null)
        {
            Log($"[Mock] Would track: {eventName} with {meta?.Count ?? 0} properties");
        }

        /// <summary>
        /// Presents the Intercom messenger (mocked).
        /// Call when user taps help/support button.
        /// </summary>
        public void ShowMessenger()
        {
            Log("[Mock] Would present Intercom messenger");
        }

        /// <summary>
        /// Refreshes the unread message count from Intercom.
        /// Called every 30s via polling.
        /// </summary>
        public void RefreshUnreadCount()
        {
        }

        #region Unread Polling

        private void StartUnreadPolling()
        {
            StopUnreadPolling();
            unreadPollingCoroutine = StartCoroutine(PollUnreadCount());
        }

        private void StopUnreadPolling()
        {
            if (unreadPollingCoroutine != null)
            {
                StopCoroutine(unreadPollingCoroutine);
                unreadPollingCoroutine = null;
            }
        }

        private System.Collections.IEnumerator PollUnreadCount()
        {
            var wait = new WaitForSeconds(30f);
            while (true)
            {
                yield return wait;
                RefreshUnreadCount();
            }
        }

        private void UpdateUnreadCount(int count)
        {
            if (count != lastUnreadCount)
            {
                lastUnreadCount = count;
                OnUnreadCountChanged?.Invoke(count);
                Log($"Unread count changed: {count}");
            }
        }

        #endregion

        /// <summary>
        /// Logs message to console if debug logs are enabled.
        /// </summary>
        private void Log(string message)
        {
            if (!enableDebugLogs) return;
        }

        /// <summary>
        /// Logs warning message.
        /// </summary>
        private void LogWarning(string message)
        {
            LorlaVo.Utilities.Log.W($"[IntercomManager] {message}");
        }
    }
}
