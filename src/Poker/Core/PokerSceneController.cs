using System;
using System.Collections;
using System.Collections.Generic;
using LorlaVo;
using UnityEngine;
using UnityEngine.UI;
using LorlaVo.Poker.Network;
using LorlaVo.Poker.UI;
using LorlaVo.Poker.Data;
using LorlaVo.Managers;
using LorlaVo.UI;
using LorlaVo.CRM;
using LorlaVo.Utilities;

namespace LorlaVo.Poker.Core
{
    /// <summary>
    /// Main scene controller for the poker table scene
    /// Handles initialization, WebSocket connection, and game state coordination
    /// </summary>
    public class PokerSceneController : MonoBehaviour
    {
        #region Singleton

        public static PokerSceneController Instance { get; private set; }

        #endregion

        #region Inspector Fields

        [Header("Configuration")]
        [SerializeField] private int defaultStakeLevel = 100;
        [SerializeField] private int defaultBuyinMultiplier = 50;

        [Header("UI Controllers")]
        [SerializeField] private PokerTableUIController tableUIController;
        [SerializeField] private PokerActionUIController actionUIController;
        [SerializeField] private PokerPotDisplayController potDisplayController;
        [SerializeField] private PokerCommunityCardsController communityCardsController;
        [SerializeField] private PokerHandStrengthController handStrengthController;
        [SerializeField] private PokerTimerController timerController;

        [Header("Animation")]
        [SerializeField] private PokerAnimationSequencer animationSequencer;

        [Header("Audio")]
        [SerializeField] private PokerAudioController audioController;

        [Header("Navigation")]
        [SerializeField] private Button leaveTableButton;
        [SerializeField] private Button burgerMenuButton;

        [Header("Table Configs (Low, Bridge, Mid, High)")]
        [SerializeField] private PokerTableConfigSO[] tableConfigs;

        [Header("Notification")]
        [SerializeField] private GameObject generalNotificationPrefab;
        [SerializeField] private Transform notificationParent;

        #endregion

        #region Private Fields

        private PokerWebSocketClient webSocketClient;
        private ClientGameStateManager gameStateManager;
        private bool isInitialized = false;
        private int stakeLevel;
        private int buyinAmount;
        private bool isLeavingTable = false;
        private bool tableLeftConfirmed = false;
        private string currentTableId;
        private string requestedTableId;
        private string hostUserId;

        private const float LEAVE_TABLE_TIMEOUT = 2f;
        private const float JOIN_TABLE_TIMEOUT = 10f;
        private const int MAX_ALREADY_SEATED_RETRIES = 3;
        private const int MAX_ALREADY_SEATED_RETRIES_AFTER_FORCE_LEAVE = 5;
        private Coroutine joinTimeoutCoroutine;
        private Coroutine delayedNavCoroutine;
        private bool isJoining = false;
        private int alreadySeatedRetryCount = 0;

        // Hand-Shake Ack Protocol
        private int lastSignaledHandNumber = -1;

        // V2 Analytics tracking
        private float sessionStartTime;
        private long sessionStartingChips;
        private long totalBetInSession;
        private int betCountInSession;
        private long lastBetAmount;

        // Connection state tracking for foreground/background transitions
        private bool wasDisconnectedWhileBackgrounded = false;

        // Reconnection UI tracking
        private GeneralNotificationController activeNotification;
        private bool isShowingReconnectionUI = false;
        private const float RECONNECT_GRACE_SECONDS = 30f;

        // Flapping connection tracking
        private int consecutiveReconnects = 0;
        private const int UNSTABLE_THRESHOLD = 3;
        private float lastSuccessfulConnectionTime = 0f;
        private const float STABLE_CONNECTION_RESET_SECONDS = 60f;

        // V3 Bust Timer UI tracking
        private bool isShowingBustTimerUI = false;
        private GeneralNotificationController bustTimerNotification;

        // Connecting notification tracking
        private GeneralNotificationController connectingNotification;

        #endregion

        #region Unity Lifecycle

        private void Awake()
        {
            // Singleton setup
            if (Instance != null && Instance != this)
            {
                // Only the first instance stays; a duplicate is destroyed before it subscribes to
                // anything.
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnEnable()
        {
            // Subscribe to EventBus
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnAppPaused += HandleAppPaused;
                EventBus.Instance.OnAppResumed += HandleAppResumed;
                EventBus.Instance.OnTableStateUpdated += HandleTableStateForBackendSync;
                EventBus.Instance.OnPotAnimationFinished += HandlePotAnimationFinished;
                EventBus.Instance.OnHandEnded += HandleHandEndedForBackendSync;
                EventBus.Instance.OnShowdownComplete += HandleShowdownComplete;
                EventBus.Instance.OnUIAnimationCompleted += HandleUIAnimationCompleted;
                EventBus.Instance.OnLocalPlayerAutoActioned += HandleLocalPlayerAutoActioned;
                EventBus.Instance.OnPlayerActionTaken += HandlePlayerActionTakenForBetMetrics;
            }
            if (WebSocketManager.Instance != null)
            {
                WebSocketManager.Instance.reconnected.AddListener(HandleWebSocketReconnected);
                WebSocketManager.Instance.connection_closed.AddListener(HandleWebSocketConnectionClosed);
            }
        }

        private void OnDisable()
        {
            // Clearing here keeps a streak from carrying over if the object is enabled again.
            consecutiveReconnects = 0;

            // Unsubscribe from EventBus
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnAppPaused -= HandleAppPaused;
                EventBus.Instance.OnAppResumed -= HandleAppResumed;
                EventBus.Instance.OnTableStateUpdated -= HandleTableStateForBackendSync;
                EventBus.Instance.OnPotAnimationFinished -= HandlePotAnimationFinished;
                EventBus.Instance.OnHandEnded -= HandleHandEndedForBackendSync;
                EventBus.Instance.OnShowdownComplete -= HandleShowdownComplete;
                EventBus.Instance.OnUIAnimationCompleted -= HandleUIAnimationCompleted;
                EventBus.Instance.OnLocalPlayerAutoActioned -= HandleLocalPlayerAutoActioned;
                EventBus.Instance.OnPlayerActionTaken -= HandlePlayerActionTakenForBetMetrics;
            }
            if (WebSocketManager.Instance != null)
            {
                WebSocketManager.Instance.reconnected.RemoveListener(HandleWebSocketReconnected);
                WebSocketManager.Instance.connection_closed.RemoveListener(HandleWebSocketConnectionClosed);
            }
        }

        private void Start()
        {
            // Keep screen always on during gameplay
            Screen.sleepTimeout = SleepTimeout.NeverSleep;

            // Start casino ambience music when entering poker table
            StartCasinoAmbienceMusic();

            InitializeScene();
        }

        /// <summary>
        /// Start casino ambience music when entering the poker table
        /// </summary>
        private void StartCasinoAmbienceMusic()
        {
            if (AudioManager.Instance != null)
            {
                // Only start if not already playing the correct music
                if (!AudioManager.Instance.IsAmbiencePlaying() ||
                    AudioManager.Instance.GetCurrentAmbienceTrack() != "poker_ambience")
                {
                    // Stop any existing music first
                    if (AudioManager.Instance.IsMusicPlaying())
                    {
                        AudioManager.Instance.StopMusic(true);
                    }

                    // Play poker ambience and loop
                    AudioManager.Instance.PlayAmbience("poker_ambience");
                }
            }
        }

        private void OnDestroy()
        {
            // Stopped first so timeout and navigation coroutines cannot fire during or after
            // cleanup.
            StopAllCoroutines();
            // Restore default screen sleep when leaving the scene
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
            CleanupScene();

            // Clears the static only when it points to this object, so destroying a duplicate
            // leaves the live instance set.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Leaves the seat on quit only if one is held; same seat check as LeaveTableAndNavigate.
        /// </summary>
        private void OnApplicationQuit()
        {
            // Intentionally leave table on app exit so seat is freed server-side.
            if (webSocketClient != null && gameStateManager != null && gameStateManager.MySeatIndex >= 0)
            {
                webSocketClient.SendLeaveTable();
            }
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Check if we came from Join Table screen with server-provided table ID
        /// </summary>
        private bool HasJoinTableRequest()
        {
            return currentTableId != null;
        }

        private void InitializeScene()
        {
            // Steps run in order: stake and buy-in, visuals, socket, state manager, UI wiring,
            // then join. Each step uses what the earlier ones set. An exception leaves
            // isInitialized false and shows an error but does not navigate away.
            try
            {
                // Check if we came from a join/host flow.
                // If not present, fall back to legacy numeric stake_level param.
                if (PokerJoinRequest.TryConsume(out var pendingTableId, out var pendingHostUserId, out var pendingStakeLevel))
                {
                    requestedTableId = pendingTableId;
                    hostUserId = pendingHostUserId;
                    stakeLevel = pendingStakeLevel > 0 ? pendingStakeLevel : 1;
                    buyinAmount = GetBuyinForStakeLevel(stakeLevel);
                }
                else
                {
                    // Get table parameters from DataCarrierService (session-based)
                    // Fall back to PlayerPrefs or defaults
                    stakeLevel = GetStakeLevelFromParams();
                    buyinAmount = GetBuyinForStakeLevel(stakeLevel);
                }

                // Load and apply table config (visuals, UI count, assets)
                LoadAndApplyTableConfig();

                // Initialize WebSocket client
                InitializeWebSocket();

                // Initialize game state manager
                InitializeGameStateManager();

                // Wire up UI controllers
                WireUIControllers();

                // Ensure audio controller exists
                EnsureAudioController();

                // Setup navigation buttons
                SetupNavigation();

                // Join the poker table
                JoinTable();

                isInitialized = true;
            }
            catch (Exception e)
            {
                Log.E($"[PokerSceneController] Scene initialization failed: {e.Message}\n{e.StackTrace}");
                ShowNotification("Failed to initialize poker table. Please try again.", 3f);
            }
        }

        /// <summary>
        /// Get stake level from selected table ID using DataCarrierService (session-based)
        /// </summary>
        /// <returns>Stake level (1, 2, 3, or 5) or default (1)</returns>
        private int GetStakeLevelFromParams()
        {
            // Get numeric table ID (0-3) from DataCarrierService
            int tableId = GetSelectedTableId();

            // Map table ID to backend stake level
            // 0 (low_stakes) -> 1
            // 1 (bridge_stakes) -> 2
            // 2 (mid_stakes) -> 3
            // 3 (high_stakes) -> 5
            int stakeLevel;
            switch (tableId)
            {
                case 0: // low_stakes
                    stakeLevel = 1;
                    break;
                case 1: // bridge_stakes
                    stakeLevel = 2;
                    break;
                case 2: // mid_stakes
                    stakeLevel = 3;
                    break;
                case 3: // high_stakes
                    stakeLevel = 5;
                    break;
                default:
                    stakeLevel = 1; // Default to low stakes
                    break;
            }

            return stakeLevel;
        }

        /// <summary>
        /// Get selected table ID from DataCarrierService with PlayerPrefs fallback
        /// </summary>
        /// <returns>Numeric table ID (0-3) or default (0)</returns>
        private int GetSelectedTableId()
        {
            // Try to get from DataCarrierService (preferred)
            if (GameDataManager.Instance != null)
            {
                string tableIdString = GameDataManager.Instance.GetData<string>("selected_table_id", null);
                if (!string.IsNullOrEmpty(tableIdString))
                {
                    // Convert string table ID to numeric
                    return ConvertTableIdToNumeric(tableIdString);
                }
            }

            // Fallback to PlayerPrefs (backward compatibility)
            int playerPrefsTableId = PlayerPrefs.GetInt("Poker_SelectedTableId", 0);
            return playerPrefsTableId;
        }

        /// <summary>
        /// Convert string table ID to numeric for stake level mapping
        /// </summary>
        private int ConvertTableIdToNumeric(string tableId)
        {
            // Matching ignores case because of ToLower.
            switch (tableId.ToLower())
            {
                case "low_stakes":
                case "poker_low":
                    return 0;

                case "bridge_stakes":
                case "poker_bridge":
                    return 1;

                case "mid_stakes":
                case "poker_mid":
                    return 2;

                case "high_stakes":
                case "poker_high":
                    return 3;

                default:
                    // Try parsing as number (for legacy support)
                    if (int.TryParse(tableId, out int numericId))
                        return numericId;
                    return 0; // Default to low stakes
            }
        }

        /// <summary>
        /// Get buy-in amount for backend stake level
        /// </summary>
        /// <remarks>
        /// Buy-in amounts for poker tables are fixed based on stake level:
        /// - Stake 1 (Low): 1,000 chips
        /// - Stake 2 (Bridge): 5,000 chips
        /// - Stake 3 (Mid): 10,000 chips
        /// - Stake 4: 50,000 chips
        /// - Stake 5 (High): 100,000 chips
        ///
        /// To adjust buy-ins, change the values in the switch statement below.
        /// </remarks>
        private int GetBuyinForStakeLevel(int backendStakeLevel)
        {
            switch (backendStakeLevel)
            {
                case 1: // Low stakes
                    return 1000; // 1,000 chips
                case 2: // Bridge stakes
                    return 5000; // 5,000 chips
                case 3: // Mid stakes
                    return 10000; // 10,000 chips
                case 4:
                    return 50000; // 50,000 chips
                case 5: // High stakes
                    return 100000; // 100,000 chips
                default:
                    return 1000; // Default to low stakes buy-in
            }
        }

        private int StakeLevelToConfigIndex(int backendStakeLevel)
        {
            switch (backendStakeLevel)
            {
                case 1: return 0; // Low
                case 2: return 1; // Bridge
                case 3: return 2; // Mid
                // Stake 4 shares the high-stakes config.
                case 4: return 3;
                case 5: return 3; // High
                default: return 0;
            }
        }

        /// <summary>
        /// Apply the selected table's config (assigned in the Inspector).
        /// Must run BEFORE WireUIControllers().
        /// </summary>
        private void LoadAndApplyTableConfig()
        {
            if (tableConfigs == null || tableConfigs.Length == 0)
            {
                return;
            }

            // Use join-flow stake level when available; fallback to session table id.
            int configIndex = requestedTableId != null
                ? StakeLevelToConfigIndex(stakeLevel)
                : GetSelectedTableId();
            // Clamped because a legacy numeric id or a short config array could be out of range.
            // Example: id 7 with 4 configs gives index 3.
            configIndex = Mathf.Clamp(configIndex, 0, tableConfigs.Length - 1);

            PokerTableConfigSO config = tableConfigs[configIndex];
            if (config != null && tableUIController != null)
            {
                tableUIController.ApplyTableVisuals(config);
            }
        }

        /// <summary>
        /// Initialize WebSocket client
        /// </summary>
        private void InitializeWebSocket()
        {
            if (WebSocketManager.Instance == null)
            {
                Log.E("[PokerSceneController] WebSocketManager not found!");
                return;
            }

            webSocketClient = new PokerWebSocketClient(WebSocketManager.Instance);

            // Subscribe to WebSocket events
            webSocketClient.OnConnected.AddListener(HandleWebSocketConnected);
            webSocketClient.OnError.AddListener(HandleWebSocketError);
            webSocketClient.OnTableJoined.AddListener(HandleTableJoined);
            webSocketClient.OnTableLeft.AddListener(HandleTableLeft);
            webSocketClient.OnShowdownCardsRevealed.AddListener(HandleShowdownCardsRevealedForAnimation);
            webSocketClient.OnPotAwarded.AddListener(HandlePotAwardedForAnimation);
            webSocketClient.OnShowdownPlayerRevealed.AddListener(HandleShowdownPlayerRevealedForAnimation);
            webSocketClient.OnShowdownPlayerMucked.AddListener(HandleShowdownPlayerMuckedForAnimation);
            webSocketClient.OnBustTimerStarted.AddListener(HandleBustTimerStarted);
            webSocketClient.OnBustTimerCleared.AddListener(HandleBustTimerCleared);
            webSocketClient.OnPlayerUnseated.AddListener(HandlePlayerUnseated);
        }

        /// <summary>
        /// Initialize game state manager
        /// </summary>
        private void InitializeGameStateManager()
        {
            // Use singleton instance if available (allows settings panel access from Lobby)
            gameStateManager = ClientGameStateManager.Instance;

            // Fallback: Create new instance if singleton doesn't exist
            if (gameStateManager == null)
            {
                var managerObj = new GameObject("ClientGameStateManager");
                gameStateManager = managerObj.AddComponent<ClientGameStateManager>();
            }

            // Get player ID from StorageService or use default
            string playerId = GetPlayerId();

            // Initialize with WebSocket client
            if (webSocketClient != null)
            {
                gameStateManager.Initialize(
                    webSocketClient,
                    playerId);
            }
            else
            {
                Log.W("[PokerSceneController] WebSocket client is null, game state manager not fully initialized");
            }
        }

        /// <summary>
        /// Get current player ID from PlayerDataManager
        /// </summary>
        private string GetPlayerId()
        {
            if (PlayerDataManager.Instance != null && PlayerDataManager.Instance.CurrentPlayerData != null)
            {
                return PlayerDataManager.Instance.CurrentPlayerData.id.ToString();
            }
            return "unknown_player";
        }

        /// <summary>
        /// Wire up all UI controllers with dependencies
        /// </summary>
        private void WireUIControllers()
        {
            // Table UI Controller
            if (tableUIController != null)
            {
                tableUIController.Initialize(webSocketClient, gameStateManager);
            }

            // Action UI Controller
            if (actionUIController != null)
            {
                actionUIController.Initialize(webSocketClient, gameStateManager);
            }

            // Pot Display Controller
            if (potDisplayController != null)
            {
                potDisplayController.Initialize(gameStateManager);
            }

            // Community Cards Controller
            if (communityCardsController != null)
            {
                communityCardsController.Initialize(gameStateManager);
            }

            // Hand Strength Controller
            if (handStrengthController != null)
            {
                handStrengthController.Initialize(gameStateManager);
            }

            // Timer Controller
            if (timerController != null)
            {
                timerController.Initialize(gameStateManager);
            }

            // Initialize animation sequencer
            InitializeAnimationSequencer();
        }

        /// <summary>
        /// Initialize the poker animation sequencer
        /// </summary>
        private void InitializeAnimationSequencer()
        {
            if (animationSequencer == null)
            {
                // Create animation sequencer if not assigned
                var sequencerObj = new GameObject("PokerAnimationSequencer");
                sequencerObj.transform.SetParent(transform);
                animationSequencer = sequencerObj.AddComponent<PokerAnimationSequencer>();
            }

            // Get seat controllers from table UI controller
            PokerSeatController[] seatControllers = null;
            if (tableUIController != null)
            {
                seatControllers = tableUIController.GetSeatControllers();
            }

            // Initialize animation sequencer with dependencies
            animationSequencer.Initialize(gameStateManager, seatControllers);

            // Set animation sequencer on UI controllers that need it for sequencing
            animationSequencer.SetPotDisplayController(potDisplayController);
            animationSequencer.SetTableUIController(tableUIController);

            // Subscribe to animation events
            animationSequencer.OnHandVisualsComplete += HandleHandVisualsComplete;
        }

        /// <summary>
        /// Ensure audio controller exists
        /// </summary>
        private void EnsureAudioController()
        {
            if (audioController == null)
            {
                audioController = GetComponent<PokerAudioController>();
                if (audioController == null)
                {
                    audioController = gameObject.AddComponent<PokerAudioController>();
                }
            }
        }

        /// <summary>
        /// Setup navigation buttons
        /// </summary>
        private void SetupNavigation()
        {
            if (leaveTableButton != null)
            {
                leaveTableButton.onClick.AddListener(OnLeaveTableClicked);
            }

            if (burgerMenuButton != null)
            {
                burgerMenuButton.onClick.AddListener(OnBurgerMenuClicked);
            }
        }

        /// <summary>
        /// Join the poker table via WebSocket (fresh join only — no reconnection)
        /// </summary>
        private void JoinTable()
        {
            if (webSocketClient == null)
            {
                Log.E("[PokerSceneController] Cannot join table - WebSocket client is null");
                return;
            }

            if (isJoining)
            {
                return;
            }

            // Request fresh table assignment by sending all available user data
            string playerName = GetPlayerName();
            Dictionary<string, string> avatarData = GetAvatarData();
            Dictionary<string, object> platformData = GetPlatformData();

            isJoining = true;

            // Show connecting notification (ShowConnectingNotification handles dismissing any previous)
            ShowConnectingNotification();

            webSocketClient.SendJoinTable(
                stakeLevel,
                buyinAmount,
                playerName,
                avatarData,
                platformData,
                requestedTableId,
                hostUserId);

            // Join timeout: show error if table_joined doesn't arrive within JOIN_TABLE_TIMEOUT
            if (joinTimeoutCoroutine != null) StopCoroutine(joinTimeoutCoroutine);
            joinTimeoutCoroutine = StartCoroutine(JoinTableTimeoutCoroutine());
        }

        /// <summary>
        /// Coroutine that fires if table_joined fails to arrive within timeout.
        /// Shows error notification and navigates to main hub.
        /// </summary>
        private System.Collections.IEnumerator JoinTableTimeoutCoroutine()
        {
            yield return new WaitForSeconds(JOIN_TABLE_TIMEOUT);

            // currentTableId is set by HandleTableJoined, so a join that arrives during the wait
            // cancels the failure path.
            if (isJoining && currentTableId == null)
            {
                Log.E($"[PokerSceneController] Join table timeout after {JOIN_TABLE_TIMEOUT}s");
                isJoining = false;
                ShowJoinFailedError();
            }
        }

        /// <summary>
        /// Show error notification when server doesn't respond, then navigate to main hub
        /// </summary>
        private void ShowJoinFailedError()
        {
            Log.E("[PokerSceneController] Failed to join table - connection timeout");
            DismissConnectingNotification();
            ShowNotification("Failed to connect to table. Please try again.", 3f);
            // Navigate to main hub after brief delay
            delayedNavCoroutine = StartCoroutine(DelayedNavigateToMainHub(2f, abortIfJoined: true));
        }

        /// <summary>
        /// Coroutine for delayed navigation to main hub after error notification.
        /// If abortIfJoined is true, skips navigation when current table has been established
        /// (prevents stale navigation from killing a just-successful join on low-spec devices).
        /// </summary>
        private System.Collections.IEnumerator DelayedNavigateToMainHub(float delay, bool abortIfJoined = false)
        {
            yield return new WaitForSeconds(delay);
            // Other callers leave abortIfJoined false and always navigate, even if a table was
            // joined during the delay.
            if (abortIfJoined && currentTableId != null)
            {
                delayedNavCoroutine = null;
                yield break;
            }
            NavigateToMainHub();
        }

        /// <summary>
        /// Leave the table and navigate back to lobby
        /// </summary>
        public void LeaveTable()
        {
            if (isLeavingTable)
            {
                return;
            }
            StartCoroutine(LeaveTableAndNavigate());
        }

        private IEnumerator LeaveTableAndNavigate()
        {
            isLeavingTable = true;
            tableLeftConfirmed = false;

            // A leave is sent only while seated (seat index 0 or more); otherwise this goes
            // straight to navigation.
            if (webSocketClient != null && gameStateManager != null && gameStateManager.MySeatIndex >= 0)
            {
                webSocketClient.SendLeaveTable();

                // Wait for confirmation with timeout
                float waitTime = 0f;
                // Waits up to 2s in frame time for the server to confirm; after that it navigates
                // anyway.
                while (!tableLeftConfirmed && waitTime < LEAVE_TABLE_TIMEOUT)
                {
                    waitTime += Time.deltaTime;
                    yield return null;
                }

                if (!tableLeftConfirmed)
                {
                    Log.W($"[PokerSceneController] Leave table timeout after {LEAVE_TABLE_TIMEOUT}s, navigating anyway");
                }
            }

            // Track game completion
            CRMManager.Instance?.TriggerEvent("game_completed", new System.Collections.Generic.Dictionary<string, object>
            {
                { "game_type", "poker" }
            });

            NavigateToMainHub();
        }

        /// <summary>
        /// Get player name from PlayerDataManager
        /// </summary>
        private string GetPlayerName()
        {
            if (PlayerDataManager.Instance != null && PlayerDataManager.Instance.CurrentPlayerData != null)
            {
                return PlayerDataManager.Instance.CurrentPlayerData.display_name ?? "Player";
            }
            return "Player";
        }

        /// <summary>
        /// Get player avatar data from PlayerDataManager
        /// </summary>
        private Dictionary<string, string> GetAvatarData()
        {
            if (PlayerDataManager.Instance != null)
            {
                return PlayerDataManager.Instance.GetAvatarData();
            }

            // Fallback defaults
            return new Dictionary<string, string>
            {
                { "face", "S1face1" },
                { "body", "S1body1" }
            };
        }

        /// <summary>
        /// Get platform device info for analytics
        /// </summary>
        private Dictionary<string, object> GetPlatformData()
        {
            // Get platform data from AmplitudeManager (already collected)
            var platformData = AmplitudeManager.Instance?.GetPlatformData();

            // Return collected data if available, otherwise fallback to basic data
            if (platformData != null)
            {
                return platformData;
            }

            // Fallback: basic platform data
            return new Dictionary<string, object>
            {
                { "platform", Application.platform.ToString() },
                { "os_name", SystemInfo.operatingSystemFamily.ToString() },
                { "device_model", SystemInfo.deviceModel },
                { "app_version", Application.version }
            };
        }

        #endregion

        #region WebSocket Event Handlers

        private void HandleWebSocketConnected()
        {
            // Only retry JoinTable if we're NOT already seated at a table.
            if (currentTableId == null && gameStateManager != null && gameStateManager.MySeatIndex < 0)
            {
                JoinTable();
            }
        }

        /// <summary>
        /// Handle WebSocket reconnection after connection issues
        /// </summary>
        private void HandleWebSocketReconnected()
        {
            // Hide reconnection notification with success toast
            HideReconnectionUI(showToast: true);

            // Reconnects less than 60s apart count as one streak; the third in a row shows the
            // warning. A gap of 60s or more restarts the count at 1. Example: reconnects at t=10s,
            // 40s and 90s give counts 1, 2 and 3, so the third shows the warning.
            float timeSinceLastConnection = Time.time - lastSuccessfulConnectionTime;
            if (timeSinceLastConnection < STABLE_CONNECTION_RESET_SECONDS)
            {
                consecutiveReconnects++;
                if (consecutiveReconnects >= UNSTABLE_THRESHOLD)
                {
                    ShowUnstableConnectionWarning();
                }
            }
            else
            {
                consecutiveReconnects = 1;
            }
            lastSuccessfulConnectionTime = Time.time;

            // Re-sync table state after reconnection
            if (webSocketClient != null && currentTableId != null)
            {
                webSocketClient.SendGetTableState();
            }
        }

        /// <summary>
        /// Handle WebSocket connection closed unexpectedly.
        /// Shows reconnecting UI with grace timer → NavigateToMainHub on timeout.
        /// </summary>
        private void HandleWebSocketConnectionClosed()
        {
            Log.W($"[PokerSceneController] WebSocket connection closed");

            // Show reconnecting UI with countdown
            ShowReconnectionUI();
        }

        /// <summary>
        /// Show reconnecting notification with countdown timer and button.
        /// Auto-dismisses when reconnection succeeds.
        /// </summary>
        private void ShowReconnectionUI()
        {
            // Keeps repeated close events from stacking notifications and countdowns; cleared on
            // reconnect, timeout, button press or HideReconnectionUI.
            if (isShowingReconnectionUI)
            {
                return;
            }

            isShowingReconnectionUI = true;

            // Instant dismiss existing notification
            if (activeNotification != null)
            {
                Destroy(activeNotification.gameObject);
                activeNotification = null;
            }

            // Get notification parent
            Transform parent = notificationParent;
            if (parent == null)
            {
                Canvas canvas = FindObjectOfType<Canvas>();
                if (canvas != null)
                {
                    parent = canvas.transform;
                }
            }

            if (generalNotificationPrefab == null || parent == null)
            {
                Log.W("[PokerSceneController] Cannot show reconnection UI - prefab or parent missing");
                return;
            }

            // Instantiate notification
            GameObject notifObj = Instantiate(generalNotificationPrefab, parent);
            activeNotification = notifObj.GetComponent<GeneralNotificationController>();
            if (activeNotification == null)
            {
                activeNotification = notifObj.AddComponent<GeneralNotificationController>();
                activeNotification.AutoWireReferences();
            }

            // Show with countdown and button
            activeNotification.ShowWithCountdownAndButton(
                "Connection lost. Reconnecting...",
                RECONNECT_GRACE_SECONDS,
                onCountdownComplete: () =>
                {
                    // Timer expired - navigate back
                    isShowingReconnectionUI = false;
                    NavigateToMainHub();
                },
                buttonLabel: "Return to Lobby",
                onButtonClick: () =>
                {
                    // User chose to leave immediately
                    isShowingReconnectionUI = false;
                    NavigateToMainHub();
                });
        }

        /// <summary>
        /// Hide reconnection UI (called on successful reconnection)
        /// </summary>
        private void HideReconnectionUI(bool showToast = true)
        {
            isShowingReconnectionUI = false;

            // Instant dismiss reconnecting notification
            if (activeNotification != null)
            {
                Destroy(activeNotification.gameObject);
                activeNotification = null;
            }

            // Show "Reconnected" toast only if requested
            if (showToast)
            {
                ShowReconnectedToast();
            }
        }

        /// <summary>
        /// Show a brief "Reconnected" notification that auto-dismisses
        /// </summary>
        private void ShowReconnectedToast()
        {
            Transform parent = notificationParent;
            if (parent == null)
            {
                Canvas canvas = FindObjectOfType<Canvas>();
                if (canvas != null) parent = canvas.transform;
            }

            if (generalNotificationPrefab == null || parent == null) return;

            GameObject notifObj = Instantiate(generalNotificationPrefab, parent);
            GeneralNotificationController notif = notifObj.GetComponent<GeneralNotificationController>();
            if (notif == null)
            {
                notif = notifObj.AddComponent<GeneralNotificationController>();
                notif.AutoWireReferences();
            }
            notif.ShowMessage("Reconnected", 2f);
        }

        /// <summary>
        /// Show a warning toast when connection appears unstable (multiple reconnects in quick succession)
        /// </summary>
        private void ShowUnstableConnectionWarning()
        {
            Log.W($"[PokerSceneController] Unstable connection detected ({consecutiveReconnects} reconnects)");

            Transform parent = notificationParent;
            if (parent == null)
            {
                Canvas canvas = FindObjectOfType<Canvas>();
                if (canvas != null) parent = canvas.transform;
            }

            if (generalNotificationPrefab == null || parent == null) return;

            GameObject notifObj = Instantiate(generalNotificationPrefab, parent);
            GeneralNotificationController notif = notifObj.GetComponent<GeneralNotificationController>();
            if (notif == null)
            {
                notif = notifObj.AddComponent<GeneralNotificationController>();
                notif.AutoWireReferences();
            }
            notif.ShowMessage("Connection unstable. Check your network.", 3f);
        }

        /// <summary>
        /// Show a notification that the local player was auto-actioned due to timeout.
        /// </summary>
        /// <param name="actionType">The action taken: "fold" or "check"</param>
        private void HandleLocalPlayerAutoActioned(string actionType)
        {
            // Map action type to user-friendly message
            string message = actionType?.ToLower() switch
            {
                "fold" => "Auto-folded due to timeout",
                "check" => "Auto-checked due to timeout",
                _ => $"Auto-{actionType} due to timeout"
            };

            // Get notification parent
            Transform parent = notificationParent;
            if (parent == null)
            {
                Canvas canvas = FindObjectOfType<Canvas>();
                if (canvas != null)
                {
                    parent = canvas.transform;
                }
            }

            if (generalNotificationPrefab == null || parent == null)
            {
                return;
            }

            // Instantiate notification
            GameObject notifObj = Instantiate(generalNotificationPrefab, parent);
            GeneralNotificationController notification = notifObj.GetComponent<GeneralNotificationController>();
            if (notification == null)
            {
                notification = notifObj.AddComponent<GeneralNotificationController>();
                notification.AutoWireReferences();
            }

            // Show the message (auto-dismisses)
            notification.ShowMessage(message, 2f);
        }

        private void HandleWebSocketError(ErrorMessage error)
        {
            Log.E($"[PokerSceneController] WebSocket error: {error.errorType} - {error.message}");

            // Check for "not seated" error - table was closed by backend deployment
            if (error.errorType == "not_seated" ||
                (string.IsNullOrEmpty(error.errorType) && !string.IsNullOrEmpty(error.message) &&
                 error.message.Contains("not seated")))
            {
                DismissConnectingNotification();
                ShowNotification("Your table was closed by a server update. Your chips have been returned to your balance.", 3f);
                // Navigate back to lobby after showing notification
                StartCoroutine(DelayedNavigateToMainHub(2.5f));
                return;
            }

            switch (error.errorType)
            {
                case "table_full":
                    DismissConnectingNotification();
                    ShowNotification("Table is full. Please try another table.", 3f);
                    StartCoroutine(DelayedNavigateToMainHub(2f));
                    break;

                case "table_unavailable":
                    DismissConnectingNotification();
                    ShowNotification("This game is no longer available.", 3f);
                    StartCoroutine(DelayedNavigateToMainHub(2f));
                    break;

                case "insufficient_chips":
                    DismissConnectingNotification();
                    ShowNotification("Not enough chips to join this table.", 3f);
                    StartCoroutine(DelayedNavigateToMainHub(2f));
                    break;

                case "authentication_error":
                    DismissConnectingNotification();
                    ShowNotification("Authentication failed. Please log in again.", 3f);
                    // Navigate back to login screen immediately for auth errors
                    NavigateToLogin();
                    break;

                case "already_seated":
                    alreadySeatedRetryCount++;
                    Log.W($"[PokerSceneController] Already seated error (attempt {alreadySeatedRetryCount})");

                    // Give up after max retries + force_leave retries
                    if (alreadySeatedRetryCount > MAX_ALREADY_SEATED_RETRIES_AFTER_FORCE_LEAVE)
                    {
                        Log.E("[PokerSceneController] Max ALREADY_SEATED retries exceeded, navigating to lobby");
                        DismissConnectingNotification();
                        ShowNotification("Unable to join table. Please try again.", 3f);
                        StartCoroutine(DelayedNavigateToMainHub(2f));
                        break;
                    }

                    // After max retries, send force_leave to clear server state
                    if (alreadySeatedRetryCount == MAX_ALREADY_SEATED_RETRIES)
                    {
                        Log.W("[PokerSceneController] Sending force_leave to clear stale table state");
                        webSocketClient?.SendLeaveTable(reason: "force_leave");
                        // Retry join after delay
                        StartCoroutine(RetryJoinAfterDelay(2f));
                        break;
                    }

                    // Normal retry with short delay (up to MAX_ALREADY_SEATED_RETRIES)
                    StartCoroutine(RetryJoinAfterDelay(1.5f));
                    break;

                default:
                    DismissConnectingNotification();
                    // Before a table is joined any other error aborts to the hub; once seated it
                    // only shows a message.
                    if (currentTableId == null)
                    {
                        ShowNotification(error.message ?? "Failed to join table.", 3f);
                        StartCoroutine(DelayedNavigateToMainHub(2f));
                    }
                    else
                    {
                        ShowNotification(error.message ?? "An error occurred.", 3f);
                    }
                    break;
            }
        }

        /// <summary>
        /// Retry join table after a delay. Clears joining flag so JoinTable can proceed.
        /// </summary>
        private System.Collections.IEnumerator RetryJoinAfterDelay(float delay)
        {
            yield return new WaitForSeconds(delay);

            // Only retry if not already establishing/established a table
            if (currentTableId == null && !isLeavingTable)
            {
                // Clear joining flag to allow retry
                isJoining = false;
                JoinTable();
            }
        }

        private void HandleTableJoined(TableJoinedMessage msg)
        {
            currentTableId = msg.tableId;

            // Track server table ID in WebSocket client for reconnection
            if (webSocketClient != null)
            {
                webSocketClient.CurrentTableId = msg.tableId;
            }
            isJoining = false;
            alreadySeatedRetryCount = 0;

            // Dismiss connecting notification
            DismissConnectingNotification();

            // Stop join timeout and delayed nav coroutines — table is established
            if (joinTimeoutCoroutine != null)
            {
                StopCoroutine(joinTimeoutCoroutine);
                joinTimeoutCoroutine = null;
            }
            if (delayedNavCoroutine != null)
            {
                StopCoroutine(delayedNavCoroutine);
                delayedNavCoroutine = null;
            }

            // CHIP SYNC: Apply chip conversion from server
            if (msg.balanceAfter.HasValue && PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.UpdateBalance(msg.balanceAfter.Value);
            }

            // V2 Analytics: Track session started
            sessionStartTime = Time.time;
            // Read after UpdateBalance, so the starting value is the balance after the buy-in.
            sessionStartingChips = PlayerDataManager.Instance?.Balance ?? 0;
            totalBetInSession = 0;
            betCountInSession = 0;
            lastBetAmount = 0;
            TrackSessionStarted(msg.tableId);
        }

        /// <summary>
        /// Track session started event
        /// </summary>
        private void TrackSessionStarted(string tableId)
        {
            var properties = new Dictionary<string, object>
            {
                { "table_id", tableId },
                { "stake_level", stakeLevel },
                { "buyin_amount", buyinAmount },
                { "starting_balance", sessionStartingChips }
            };

            AmplitudeManager.Instance?.TrackEvent("poker_session_started", properties);
            AmplitudeManager.Instance?.TrackFirstGamePlayedIfNeeded("poker");
        }

        private void HandleTableLeft(TableLeftMessage msg)
        {
            // Track session ended — normal leave succeeded for current session.
            TrackSessionEnded("normal_leave");
            // Lets the LeaveTableAndNavigate wait loop exit early and stops CleanupScene from
            // sending a second leave.
            tableLeftConfirmed = true;
            currentTableId = null;
        }

        /// <summary>
        /// Handle player_action_taken events to compute bet analytics metrics
        /// for the local player.
        /// </summary>
        private void HandlePlayerActionTakenForBetMetrics(string playerId, string action, long amount, int seatIndex)
        {
            if (amount <= 0)
            {
                return;
            }

            string mySessionPlayerId = GetPlayerId();
            if (string.IsNullOrEmpty(mySessionPlayerId))
            {
                return;
            }

            // Keep handling strict: only my actions.
            if (playerId == null)
            {
                return;
            }

            // Both sides of the second comparison are the same string, so this check only passes
            // when playerId equals the local id exactly.
            if (playerId != mySessionPlayerId && playerId != $"{mySessionPlayerId}")
            {
                return;
            }

            totalBetInSession += amount;
            betCountInSession++;
            lastBetAmount = amount;
        }

        /// <summary>
        /// Track session ended event.
        /// </summary>
        /// <param name="reason">Reason session ended: normal_leave, bust_timeout, disconnected</param>
        private void TrackSessionEnded(string reason)
        {
            // Calculate session metrics
            float sessionDurationSeconds = sessionStartTime > 0 ? Time.time - sessionStartTime : 0f;
            long endingChips = PlayerDataManager.Instance?.Balance ?? 0;
            long profitLoss = endingChips - sessionStartingChips;

            // Get hands played from game state
            int handsPlayed = gameStateManager?.CurrentTableState.handNumber ?? 0;

            var properties = new Dictionary<string, object>
            {
                { "table_id", currentTableId ?? "unknown" },
                { "stake_level", stakeLevel },
                { "session_duration_seconds", Mathf.RoundToInt(sessionDurationSeconds) },
                { "hands_played", handsPlayed },
                { "starting_chips", sessionStartingChips },
                { "ending_chips", endingChips },
                { "profit_loss", profitLoss },
                { "reason", reason },
                { "total_bet", totalBetInSession },
                { "bet_amount", lastBetAmount > 0 ? lastBetAmount : buyinAmount },
                { "min_bet", (long)stakeLevel },
                { "bet_count", betCountInSession }
            };

            AmplitudeManager.Instance?.TrackEvent("poker_session_ended", properties);

            // Record the session end
            LorlaVo.Analytics.SessionCounters.RecordSessionEnd("poker");
        }

        #region V3 Bust Timer Handlers

        /// <summary>
        /// Handle bust timer started - show notification with countdown and options
        /// </summary>
        private void HandleBustTimerStarted(BustTimerStartedMessage msg)
        {
            // Don't show multiple timers
            if (isShowingBustTimerUI)
            {
                return;
            }

            isShowingBustTimerUI = true;

            // Dismiss existing bust timer notification
            if (bustTimerNotification != null)
            {
                Destroy(bustTimerNotification.gameObject);
                bustTimerNotification = null;
            }

            // Get notification parent
            Transform parent = notificationParent;
            if (parent == null)
            {
                Canvas canvas = FindObjectOfType<Canvas>();
                if (canvas != null)
                {
                    parent = canvas.transform;
                }
            }

            if (generalNotificationPrefab == null || parent == null)
            {
                Log.W("[PokerSceneController] Cannot show bust timer UI - missing prefab or parent");
                return;
            }

            // Instantiate notification
            GameObject notifObj = Instantiate(generalNotificationPrefab, parent);
            bustTimerNotification = notifObj.GetComponent<GeneralNotificationController>();
            if (bustTimerNotification == null)
            {
                bustTimerNotification = notifObj.AddComponent<GeneralNotificationController>();
                bustTimerNotification.AutoWireReferences();
            }

            // Show with countdown and two buttons
            float durationSeconds = msg.durationMs / 1000f;
            bustTimerNotification.ShowWithCountdownAndTwoButtons(
                "You're out of chips!\nAdd more to stay at the table.",
                durationSeconds,
                onCountdownComplete: () =>
                {
                    // Timer expired, server will unseat player
                    isShowingBustTimerUI = false;
                    bustTimerNotification = null;
                },
                buttonLabel: "Add Chips",
                onButtonClick: () =>
                {
                    // Open the add chips overlay
                    isShowingBustTimerUI = false;
                    bustTimerNotification = null;
                    OpenAddChipsUI();
                },
                secondaryLabel: "Leave Table",
                onSecondaryClick: () =>
                {
                    // Dismiss countdown UI, then explicitly leave on user action.
                    isShowingBustTimerUI = false;
                    bustTimerNotification = null;
                    LeaveTable();
                }
            );
        }

        /// <summary>
        /// Handle bust timer cleared - dismiss notification
        /// </summary>
        private void HandleBustTimerCleared(BustTimerClearedMessage msg)
        {
            isShowingBustTimerUI = false;

            // Dismiss notification
            if (bustTimerNotification != null)
            {
                Destroy(bustTimerNotification.gameObject);
                bustTimerNotification = null;
            }

            // Show player feedback based on reason
            if (msg.reason == "chips_added" || msg.reason == "chips_queued")
            {
                // Track chips added event
                TrackChipsAdded();

                ShowChipsAddedToast();
            }
        }

        /// <summary>
        /// Open the add chips UI via PokerActionUIController overlay
        /// </summary>
        private void OpenAddChipsUI()
        {
            // Delegate to PokerActionUIController which handles the overlay internally
            if (actionUIController != null)
            {
                actionUIController.ShowAddChipsOverlay();
            }
            else
            {
                Log.W("[PokerSceneController] Cannot open add chips overlay - actionUIController is null");
            }
        }

        private void ShowChipsAddedToast()
        {
            Transform parent = notificationParent;
            if (parent == null)
            {
                Canvas canvas = FindObjectOfType<Canvas>();
                if (canvas != null) parent = canvas.transform;
            }

            if (generalNotificationPrefab == null || parent == null) return;

            GameObject notifObj = Instantiate(generalNotificationPrefab, parent);
            GeneralNotificationController notification = notifObj.GetComponent<GeneralNotificationController>();
            if (notification == null)
            {
                notification = notifObj.AddComponent<GeneralNotificationController>();
                notification.AutoWireReferences();
            }

            notification.ShowMessage("Chips added!", 2f);
        }

        /// <summary>
        /// Track chips added event for analytics
        /// </summary>
        private void TrackChipsAdded()
        {
            // Get current chips at table
            long chipsAtTable = 0;
            if (gameStateManager != null && gameStateManager.MySeatIndex >= 0)
            {
                var mySeat = gameStateManager.GetSeatState(gameStateManager.MySeatIndex);
                chipsAtTable = mySeat?.chips ?? 0;
            }

            var properties = new Dictionary<string, object>
            {
                { "table_id", currentTableId ?? "unknown" },
                { "stake_level", stakeLevel },
                { "chips_at_table", chipsAtTable }
            };

            AmplitudeManager.Instance?.TrackEvent("poker_chips_added", properties);
        }

        #endregion

        #region V3 Player Unseated Handler

        /// <summary>
        /// Handle player unseated - return to lobby with reason
        /// </summary>
        private void HandlePlayerUnseated(PlayerUnseatedMessage msg)
        {
            string myPlayerId = GetPlayerId();
            if (string.IsNullOrEmpty(myPlayerId)) return;

            // Check if this unseated event is for THIS player
            string unseatedPlayerId = $"{msg.playerId}";

            bool isMe = (unseatedPlayerId == myPlayerId || unseatedPlayerId == $"{myPlayerId}");

            if (!isMe) return;

            // If we intentionally left, don't show "unseated" message
            if (isLeavingTable)
            {
                return;
            }

            // Track session ended — server-driven unseating (bust timeout, kick, disconnect).
            TrackSessionEnded(msg.reason ?? "unseated");

            // Dismiss bust timer if showing
            if (bustTimerNotification != null)
            {
                Destroy(bustTimerNotification.gameObject);
                bustTimerNotification = null;
                isShowingBustTimerUI = false;
            }

            // Build reason message for toast
            string reasonMessage = msg.reason switch
            {
                "bust_timeout" => "You were removed from the table.\n\nYou ran out of chips and didn't top up in time.",
                "kicked" => "You were removed from the table by the host.",
                "disconnected" => "You were removed from the table due to disconnection.",
                "left" or "player_left" => "You have left the table.",
                "sit_out_timeout" => "You were removed from the table.\n\nYou were sitting out for too long.",
                "force_leave" => "You were removed from the table.\n\nA connection issue required you to rejoin.",
                _ => "You were removed from the table."
            };

            // Show notification then navigate
            ShowUnseatedNotificationAndNavigate(reasonMessage);
        }

        /// <summary>
        /// Show unseated notification and navigate to lobby after user acknowledges
        /// </summary>
        private void ShowUnseatedNotificationAndNavigate(string message)
        {
            Transform parent = notificationParent;
            if (parent == null)
            {
                Canvas canvas = FindObjectOfType<Canvas>();
                if (canvas != null) parent = canvas.transform;
            }

            if (generalNotificationPrefab == null || parent == null)
            {
                NavigateToMainHub();
                return;
            }

            GameObject notifInstance = Instantiate(generalNotificationPrefab, parent);
            GeneralNotificationController notif = notifInstance.GetComponent<GeneralNotificationController>();
            if (notif == null)
            {
                notif = notifInstance.AddComponent<GeneralNotificationController>();
                notif.AutoWireReferences();
            }

            // Show with OK button, navigate on dismiss
            notif.ShowWithButton(message, "Return to Lobby", () =>
            {
                Destroy(notifInstance);
                NavigateToMainHub();
            });
        }

        #endregion

        /// <summary>
        /// App went to background - connection may be lost
        /// </summary>
        private void HandleAppPaused()
        {
            // Reset flag - we don't know if disconnected yet
            wasDisconnectedWhileBackgrounded = false;
        }

        /// <summary>
        /// App came back to foreground
        /// </summary>
        /// <param name="backgroundDuration">How long the app was in background</param>
        private void HandleAppResumed(System.TimeSpan backgroundDuration)
        {
            // Check if WebSocket is still connected
            if (WebSocketManager.Instance == null || !WebSocketManager.Instance.IsConnected)
            {
                wasDisconnectedWhileBackgrounded = true;
                ShowDisconnectedNotification();
                return;
            }

            // Skip any running animations to catch up instantly, then re-sync state
            PokerAnimationSequencer.Instance?.SkipToEnd();

            // Reset action controller to clear stale state after animation skip
            if (actionUIController != null)
            {
                actionUIController.ResetActionState();
            }

            // Defer GetTableState until after WebSocket read loop has processed
            // any already-arrived incremental broadcasts through ClientGameStateManager.
            StartCoroutine(DelayedGetTableState());
        }

        private System.Collections.IEnumerator DelayedGetTableState()
        {
            yield return new WaitForEndOfFrame();
            yield return null; // One extra frame for safety on low-end devices
            if (webSocketClient != null && currentTableId != null)
            {
                webSocketClient.SendGetTableState();
            }
        }

        /// <summary>
        /// Show notification that user was disconnected while app was in background
        /// </summary>
        private void ShowDisconnectedNotification()
        {
            // Track as disconnected
            TrackSessionEnded("disconnect_background");

            // Cancel existing active notification (e.g. reconnection UI) — we have a better message now
            if (activeNotification != null)
            {
                Destroy(activeNotification.gameObject);
                activeNotification = null;
            }

            // Create notification
            Transform parent = notificationParent;
            if (parent == null)
            {
                Canvas canvas = FindObjectOfType<Canvas>();
                if (canvas != null)
                {
                    parent = canvas.transform;
                }
            }

            if (generalNotificationPrefab != null && parent != null)
            {
                GameObject notifObj = Instantiate(generalNotificationPrefab, parent);
                activeNotification = notifObj.GetComponent<GeneralNotificationController>();

                if (activeNotification == null)
                {
                    activeNotification = notifObj.AddComponent<GeneralNotificationController>();
                    activeNotification.AutoWireReferences();
                }

                // Show with OK button, navigate on dismiss
                activeNotification.ShowWithButton("You were disconnected from the table.\nYour chips have been cashed out.", "Return to Lobby", () =>
                {
                    NavigateToMainHub();
                });
            }
            else
            {
                // Fallback: navigate directly if notification prefab not set
                Log.W("[PokerSceneController] Notification prefab not set - navigating directly");
                NavigateToMainHub();
            }
        }

        #endregion

        #region Navigation

        private void OnLeaveTableClicked()
        {
            LeaveTable();
        }

        private void OnBurgerMenuClicked()
        {
            NavigationHelper.OpenSceneBurgerMenu();
        }

        private void NavigateToMainHub()
        {
            if (SceneTransitionManager.Instance != null)
            {
                SceneTransitionManager.Instance.LoadScene("MainHub", false);
            }
        }

        private void NavigateToLogin()
        {
            if (SceneTransitionManager.Instance != null)
            {
                SceneTransitionManager.Instance.LoadScene("LoginScene", false);
            }
        }

        #endregion

        #region Notifications

        private void ShowNotification(string message, float autoDismissSeconds = 0f)
        {
            // Use assigned parent, or fall back to this controller's transform
            Transform parent = notificationParent != null ? notificationParent : transform;

            // Validate prerequisites
            if (generalNotificationPrefab == null || parent == null)
            {
                return;
            }

            // Dismiss connecting notification before showing error/info notification
            DismissConnectingNotification();

            // Instantiate notification UI from prefab
            GameObject notifInstance = Instantiate(generalNotificationPrefab, parent);
            GeneralNotificationController controller = notifInstance.GetComponent<GeneralNotificationController>();

            if (controller == null)
            {
                // Prefab doesn't have component - add it
                controller = notifInstance.AddComponent<GeneralNotificationController>();
                controller.AutoWireReferences();
            }

            // Show notification with callback to destroy instance when dismissed
            controller.ShowMessage(message, autoDismissSeconds, () =>
            {
                // Guarded because the instance may already be destroyed, for example by a scene
                // change.
                if (notifInstance != null)
                {
                    Destroy(notifInstance);
                }
            });
        }

        private void ShowConnectingNotification()
        {
            Transform parent = notificationParent != null ? notificationParent : transform;
            if (generalNotificationPrefab == null || parent == null)
            {
                return;
            }

            // Dismiss any existing connecting notification
            DismissConnectingNotification();

            GameObject notifObj = Instantiate(generalNotificationPrefab, parent);
            connectingNotification = notifObj.GetComponent<GeneralNotificationController>();

            if (connectingNotification == null)
            {
                connectingNotification = notifObj.AddComponent<GeneralNotificationController>();
                connectingNotification.AutoWireReferences();
            }

            connectingNotification.ShowMessage("Connecting to table...", 0f);
        }

        private void DismissConnectingNotification()
        {
            if (connectingNotification != null)
            {
                GameObject obj = connectingNotification.gameObject;
                // Hidden first, then destroyed; the reference is cleared so a second call does
                // nothing.
                connectingNotification.Hide();
                Destroy(obj);
                connectingNotification = null;
            }
        }

        #endregion

        #region Cleanup

        private void CleanupScene()
        {
            // Send leave signal on scene exit unless we already closed the session.
            if (!tableLeftConfirmed && webSocketClient != null && gameStateManager != null && gameStateManager.MySeatIndex >= 0)
            {
                webSocketClient.SendLeaveTable();
            }

            // Unsubscribe from WebSocket events
            if (webSocketClient != null)
            {
                webSocketClient.OnConnected.RemoveListener(HandleWebSocketConnected);
                webSocketClient.OnError.RemoveListener(HandleWebSocketError);
                webSocketClient.OnTableJoined.RemoveListener(HandleTableJoined);
                webSocketClient.OnTableLeft.RemoveListener(HandleTableLeft);
                webSocketClient.OnShowdownCardsRevealed.RemoveListener(HandleShowdownCardsRevealedForAnimation);
                webSocketClient.OnPotAwarded.RemoveListener(HandlePotAwardedForAnimation);
                webSocketClient.OnShowdownPlayerRevealed.RemoveListener(HandleShowdownPlayerRevealedForAnimation);
                webSocketClient.OnShowdownPlayerMucked.RemoveListener(HandleShowdownPlayerMuckedForAnimation);
                webSocketClient.OnBustTimerStarted.RemoveListener(HandleBustTimerStarted);
                webSocketClient.OnBustTimerCleared.RemoveListener(HandleBustTimerCleared);
                webSocketClient.OnPlayerUnseated.RemoveListener(HandlePlayerUnseated);
                // Listeners are removed before Dispose so no handler runs on a disposed client.
                webSocketClient.Dispose();
                webSocketClient = null;
            }

            // Unsubscribe from animation sequencer
            if (animationSequencer != null)
            {
                animationSequencer.OnHandVisualsComplete -= HandleHandVisualsComplete;
            }

            if (gameStateManager != null)
            {
                // Cleanup is called but the singleton is kept, so it can be initialized again in
                // the next table scene.
                gameStateManager.Cleanup();
                // Don't destroy singleton instance - it is preserved across scenes
            }

            // Unsubscribe from UI events
            if (leaveTableButton != null)
            {
                leaveTableButton.onClick.RemoveListener(OnLeaveTableClicked);
            }

            if (burgerMenuButton != null)
            {
                burgerMenuButton.onClick.RemoveListener(OnBurgerMenuClicked);
            }

            // Dismiss connecting notification
            DismissConnectingNotification();

            isInitialized = false;
        }

        #endregion

        #region Event Handlers (Backend Communication)

        /// <summary>
        /// Handle table state for backend lifecycle telemetry.
        /// </summary>
        private void HandleTableStateForBackendSync(Dictionary<string, object> tableData)
        {
            if (tableData == null) return;
        }

        private void HandleShowdownComplete(List<Dictionary<string, object>> results)
        {
        }

        /// <summary>
        /// Handle pot animation finished
        /// </summary>
        private void HandlePotAnimationFinished()
        {
        }

        /// <summary>
        /// Handle showdown cards revealed event - queue for animation sequence
        /// </summary>
        private void HandleShowdownCardsRevealedForAnimation(ShowdownCardsRevealedMessage msg)
        {
            if (animationSequencer == null)
            {
                Log.W("[PokerSceneController] Animation sequencer not available for showdown animation");
                return;
            }

            // Convert message to animation data format
            List<PlayerHandReveal> playerHands = new List<PlayerHandReveal>();
            List<int> winnerSeatIndices = new List<int>();

            // Convert server seat indices to display seat indices for correct UI placement
            if (msg.playerHands != null)
            {
                foreach (var serverHand in msg.playerHands)
                {
                    // Server seat numbers are mapped to on-screen seats; with no state manager the
                    // server index is used as is.
                    int displaySeat = gameStateManager != null
                        ? gameStateManager.ServerSeatToDisplaySeat(serverHand.seatIndex)
                        : serverHand.seatIndex;

                    // A missing hole card gives an empty string for that card.
                    string card1 = serverHand.holeCards != null && serverHand.holeCards.Count > 0
                        ? $"{serverHand.holeCards[0].rank}{serverHand.holeCards[0].suit}" : "";
                    string card2 = serverHand.holeCards != null && serverHand.holeCards.Count > 1
                        ? $"{serverHand.holeCards[1].rank}{serverHand.holeCards[1].suit}" : "";

                    playerHands.Add(new PlayerHandReveal
                    {
                        SeatIndex = displaySeat,
                        Card1 = card1,
                        Card2 = card2,
                        HandRank = serverHand.description ?? "",
                        HandDescription = serverHand.description ?? "",
                        IsWinner = serverHand.isWinner
                    });

                    if (serverHand.isWinner)
                    {
                        winnerSeatIndices.Add(displaySeat);
                    }
                }
            }

            ShowdownCardsData showdownData = new ShowdownCardsData
            {
                PlayerHands = playerHands,
                WinnerSeatIndices = winnerSeatIndices
            };

            // Queue for animation (will queue in correct order with pot awards)
            animationSequencer.QueueShowdownCards(showdownData);
        }

        /// <summary>
        /// Handle pot award event - queue for animation sequence
        /// </summary>
        private void HandlePotAwardedForAnimation(PotAwardedMessage msg)
        {
            if (animationSequencer == null)
            {
                Log.W("[PokerSceneController] Animation sequencer not available for pot award animation");
                return;
            }

            // Convert message to animation data format
            int displaySeat = gameStateManager != null
                ? gameStateManager.ServerSeatToDisplaySeat(msg.seatIndex)
                : msg.seatIndex;

            AnimationPotAwardData potAwardData = new AnimationPotAwardData
            {
                Winners = new List<PotWinnerShare>
                {
                    new PotWinnerShare
                    {
                        SeatIndex = displaySeat,
                        Amount = msg.amount,
                        NewChipCount = msg.winnerNewChips,
                        HandDescription = msg.description ?? msg.handRank ?? ""
                    }
                },
                PotIndex = msg.sidePotIndex,
                TotalPots = msg.totalSidePots
            };

            // Queue for animation (will queue in correct order with other animations)
            animationSequencer.QueuePotAward(potAwardData);
        }

        /// <summary>
        /// Handle individual player reveal after pot is awarded.
        /// </summary>
        private void HandleShowdownPlayerRevealedForAnimation(ShowdownPlayerRevealedMessage msg)
        {
            if (tableUIController == null)
            {
                return;
            }

            int displaySeat = gameStateManager != null
                ? gameStateManager.ServerSeatToDisplaySeat(msg.seatIndex)
                : msg.seatIndex;

            var seatControllers = tableUIController.GetSeatControllers();
            // Mapped seats outside the controller array, or with no controller, are dropped with a
            // warning.
            if (displaySeat < 0 || displaySeat >= seatControllers.Length || seatControllers[displaySeat] == null)
            {
                Log.W($"[PokerSceneController] ShowdownPlayerRevealed: invalid display seat {displaySeat}");
                return;
            }

            // Update hole cards with face-up data
            seatControllers[displaySeat].UpdateHoleCardsDirectly(msg.holeCards, showFaceUp: true);

            // Raise hole cards for showdown reveal
            seatControllers[displaySeat].RaiseHoleCardsForShowdown();
        }

        /// <summary>
        /// Handle individual player mucked animation after pot is awarded.
        /// </summary>
        private void HandleShowdownPlayerMuckedForAnimation(ShowdownPlayerMuckedMessage msg)
        {
            if (tableUIController == null) return;

            int displaySeat = gameStateManager != null
                ? gameStateManager.ServerSeatToDisplaySeat(msg.seatIndex)
                : msg.seatIndex;

            var seatControllers = tableUIController.GetSeatControllers();
            if (displaySeat < 0 || displaySeat >= seatControllers.Length || seatControllers[displaySeat] == null)
            {
                Log.W($"[PokerSceneController] ShowdownPlayerMucked: invalid display seat {displaySeat}");
                return;
            }

            // Play fold animation
            seatControllers[displaySeat].PlayFoldCardAnimation();
        }

        private void HandleHandEndedForBackendSync(int handNumber, List<Dictionary<string, object>> winners)
        {
            // Queue hand boundary - animation sequencer will send backend ready signal
            // after completing all visual animations
            if (animationSequencer != null)
            {
                animationSequencer.QueueHandBoundary(handNumber);
            }
            else
            {
                // No animation sequencer - send ready immediately
                Log.W($"[PokerSceneController] No animation sequencer - sending ready signal immediately");
                // This path skips the duplicate guard in HandleHandVisualsComplete and does not
                // update lastSignaledHandNumber.
                SendBackendReadySignal(handNumber);
            }
        }

        /// <summary>
        /// Handle hand visuals complete - send ready signal to backend
        /// </summary>
        private void HandleHandVisualsComplete(int handNumber)
        {
            // Skip if this hand was already signaled
            if (handNumber <= lastSignaledHandNumber)
            {
                Log.W($"[PokerSceneController] Hand-Shake: SKIPPING duplicate signal for hand {handNumber} (last signaled: {lastSignaledHandNumber})");
                return;
            }
            lastSignaledHandNumber = handNumber;

            // Signal backend that frontend is ready for next hand
            SendBackendReadySignal(handNumber);
        }

        /// <summary>
        /// Send ready signal to backend once the hand's visuals are complete
        /// </summary>
        private void SendBackendReadySignal(int handNumber)
        {
            if (webSocketClient != null)
            {
                webSocketClient.SendFrontendEvent("frontend_ready_for_next_hand", new Dictionary<string, object>
                {
                    { "handNumber", handNumber }
                });
            }
            else
            {
                Log.W($"[PokerSceneController] Hand-Shake: WebSocket client is null - cannot send ready signal");
            }
        }

        /// <summary>
        /// Handle UI animation completed event.
        /// When community cards finish animating during an all-in showdown,
        /// notify the backend with card_animation_complete.
        /// </summary>
        private void HandleUIAnimationCompleted(string animationType, int targetSeat)
        {
            if (animationType != "community_cards")
                return;

            if (gameStateManager == null) return;

            // Only during an all-in runout; other community card animations send nothing.
            if (!gameStateManager.CurrentTableState.isAllInShowdown)
                return;

            // Send card animation complete signal during all-in runout
            if (webSocketClient != null)
            {
                webSocketClient.SendFrontendEvent("card_animation_complete", new Dictionary<string, object>
                {
                    { "handNumber", gameStateManager.CurrentTableState.handNumber },
                    { "phase", gameStateManager.CurrentTableState.gamePhase }
                });
            }
        }

        #endregion

        #region Public API

        /// <summary>
        /// Get the stake level for this session.
        /// Used by game systems that need to know the current stake level.
        /// </summary>
        /// <returns>Stake level (1, 2, 3, or 5) or default (1)</returns>
        public int GetStakeLevel()
        {
            return stakeLevel;
        }

        /// <summary>
        /// Get the buy-in amount for this session.
        /// Used by game systems that need to know the current buy-in amount.
        /// </summary>
        /// <returns>Buy-in amount in chips (1000, 5000, 10000, 50000, 100000) or default (1000)</returns>
        public int GetBuyinAmount()
        {
            return buyinAmount;
        }

        /// <summary>
        /// Get current server-assigned table ID.
        /// Used by systems that need to report to backend.
        /// </summary>
        /// <returns>Server table ID or null if not joined a table yet</returns>
        public string GetCurrentServerTableId()
        {
            return currentTableId;
        }

        /// <summary>
        /// Check if scene is fully initialized and ready for gameplay
        /// </summary>
        public bool IsInitialized => isInitialized;

        /// <summary>
        /// Get WebSocket client (for external access)
        /// </summary>
        public PokerWebSocketClient GetWebSocketClient()
        {
            return webSocketClient;
        }

        /// <summary>
        /// Get game state manager (for external access)
        /// </summary>
        public ClientGameStateManager GetGameStateManager()
        {
            return gameStateManager;
        }

        #endregion
    }
}
