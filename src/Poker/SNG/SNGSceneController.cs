/*
 * Runs one sit-and-go poker scene from start to finish. On Start it reads the selected stake,
 * applies the matching table visuals, builds an SNG WebSocket client, a game-state manager and the
 * UI controllers, then sends a join request that a 10-second timer guards. Server messages arrive
 * through the client's events. They move tournamentStatus from "waiting" to "starting" to
 * "finished" and toggle canLeave, and those two fields decide whether the leave button works,
 * whether the waiting panel shows, and whether a leave message is sent on quit or destroy. Lost
 * connections are handled on two paths: the socket manager's closed and reconnected events, and
 * app pause and resume. Each path shows an overlay and asks for fresh state after recovery.
 * Showdown and pot messages are turned into display-seat data and queued on the animation
 * sequencer, whose hand-visuals-complete callback sends a ready signal for the next hand.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Managers;
using LorlaVo.UI;
using LorlaVo.Haptics;
using LorlaVo.Poker.Core;
using LorlaVo.Poker.Data;
using LorlaVo.Poker.UI;
using LorlaVo.Poker.SNG;
using LorlaVo.API;


namespace LorlaVo.Poker.SNG
{
    public class SNGSceneController : MonoBehaviour
    {
        /// <summary>
        /// Scene-wide singleton. Awake keeps the first instance and destroys the GameObject of any
        /// later duplicate, and OnDestroy clears the reference only when it still points at this
        /// object.
        /// </summary>
        public static SNGSceneController Instance { get; private set; }

        [Header("SNG UI Controllers")]
        [SerializeField] private JackpotOverlayController jackpotOverlayController;
        [SerializeField] private BlindLevelDisplayController blindLevelDisplayController;
        [SerializeField] private SNGResultsController resultsController;
        [SerializeField] private SNGPrizepoolDisplayController prizepoolDisplayController;
        [SerializeField] private EliminationNotificationController eliminationNotificationController;

        [Header("Poker UI Controllers")]
        [SerializeField] private SNGTableUIController tableUIController;
        [SerializeField] private SNGActionUIController actionUIController;
        [SerializeField] private PokerPotDisplayController potDisplayController;
        [SerializeField] private PokerCommunityCardsController communityCardsController;
        [SerializeField] private PokerHandStrengthController handStrengthController;

        [Header("Animation")]
        [SerializeField] private PokerAnimationSequencer animationSequencer;

        [Header("Audio")]
        [SerializeField] private PokerAudioController audioController;

        [Header("Table Configs (1K, 10K, 100K)")]
        [SerializeField] private PokerTableConfigSO[] tableConfigs;

        [Header("Navigation")]
        [SerializeField] private Button leaveButton;
        [SerializeField] private Button burgerMenuButton;

        [Header("Waiting UI")]
        [SerializeField] private GameObject waitingPanel;
        [SerializeField] private TMP_Text waitingStatusText;
        [SerializeField] private Button cancelButton;

        [Header("Notification")]
        [SerializeField] private GameObject generalNotificationPrefab;
        [SerializeField] private Transform notificationParent;

        /// <summary>
        /// Built in InitializeWebSocket and set back to null in CleanupScene. It stays null when no
        /// WebSocketManager exists, and then joining, state requests, leave messages and ready
        /// signals are all skipped.
        /// </summary>
        private SNGWebSocketClient webSocketClient;
        private SNGGameStateManager gameStateManager;
        /// <summary>
        /// Created only when an APIConfig asset loads from Resources. Without it,
        /// RecordSNGAndTriggerCRM skips the result record but still fires the CRM event.
        /// </summary>
        private SNGRecordingAPIClient sngRecordingClient;

        /// <summary>
        /// Becomes true only after every InitializeScene step runs without throwing; CleanupScene
        /// resets it.
        /// </summary>
        private bool isInitialized = false;
        /// <summary>
        /// One of 1000, 10000 or 100000, fixed at scene start. It goes into the join request, the
        /// result record's buy_in and the analytics net_result.
        /// </summary>
        private int entryFee;
        /// <summary>
        /// Null until the server confirms a join or reconnect, and null again after an SNGLeft
        /// message. Many checks treat null as "not at a table yet": the join timeout, the
        /// delayed-navigation abort, error handling and the reconnect state refresh.
        /// </summary>
        private string currentTableId;
        /// <summary>
        /// Set before any leave message is sent, so LeaveSNG, OnApplicationQuit and CleanupScene
        /// don't send a second one when they run one after another.
        /// </summary>
        private bool leaveSNGSent = false;

        private const float JOIN_SNG_TIMEOUT = 10f;
        /// <summary>
        /// Both handles are stopped by HandleSNGJoined and HandleSNGReconnected, so a confirmation
        /// that arrives late cancels a pending timeout or a navigation that was already scheduled.
        /// </summary>
        private Coroutine joinTimeoutCoroutine;
        private Coroutine delayedNavCoroutine;
        /// <summary>
        /// True from sending the join until confirmation, timeout or an ALREADY_IN error. JoinSNG
        /// returns early while it is set, which blocks duplicate join requests.
        /// </summary>
        private bool isJoining = false;

        /// <summary>
        /// Length in seconds of both reconnection countdowns: the connection-lost notification and
        /// the polling loop in ReconnectionCoroutine.
        /// </summary>
        private const float SNG_RECONNECT_TIMEOUT = 45f;
        private bool wasDisconnectedWhileBackgrounded = false;
        /// <summary>
        /// Guards the resume-path reconnection coroutine, while isShowingReconnectionUI below
        /// guards the socket-closed path. The two flags are independent.
        /// </summary>
        private bool isAttemptingReconnection = false;
        /// <summary>
        /// Holds the connection-related notification currently on screen. The reconnection paths
        /// destroy the previous one before replacing it, because this field is the only reference
        /// to it.
        /// </summary>
        private GeneralNotificationController activeNotification;
        /// <summary>
        /// The "Connecting to tournament..." message, shown with a zero dismiss time.
        /// DismissConnectingNotification removes it on join, on error, and before any
        /// ShowNotification call.
        /// </summary>
        private GeneralNotificationController connectingNotification;
        private Coroutine reconnectionCoroutine;
        private bool isShowingReconnectionUI = false;

        /// <summary>
        /// Counts reconnects that each come within STABLE_CONNECTION_RESET_SECONDS of the previous
        /// one. Example: reconnects at t=10, 40 and 70 give 1, 2, 3, and the third triggers the
        /// unstable warning. A reconnect at t=200 then resets the count to 1.
        /// </summary>
        private int consecutiveReconnects = 0;
        private const int UNSTABLE_THRESHOLD = 3;
        private float lastSuccessfulConnectionTime = 0f;
        private const float STABLE_CONNECTION_RESET_SECONDS = 60f;

        /// <summary>
        /// Time.time when the join or reconnect was confirmed. A value of 0 means no confirmation
        /// came, so TrackSessionEnded reports a duration of 0.
        /// </summary>
        private float sessionStartTime = 0f;
        /// <summary>
        /// Makes the sng_session_ended event fire at most once per confirmed join or reconnect;
        /// both handlers reset it.
        /// </summary>
        private bool hasTrackedSessionEnd = false;

        /// <summary>
        /// Compared as a plain string throughout. It starts as "waiting", takes the server's status
        /// on join or reconnect, and becomes "starting" or "finished" from the matching messages.
        /// </summary>
        private string tournamentStatus = "waiting";
        /// <summary>
        /// True while waiting. It turns false when the waiting countdown enters its second phase or
        /// when the start message arrives, and true again on this player's elimination or when the
        /// tournament finishes.
        /// </summary>
        private bool canLeave = true;
        private Coroutine waitingCountdownCoroutine;
        private const float LOCKOUT_SECONDS = 3f;

        private void Awake()
        {
            // A second controller loaded while one exists destroys its own GameObject and stops,
            // so later scene setup never runs for it.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnEnable()
        {
            // Every subscription here must have a matching removal in OnDisable, or handlers would
            // keep firing on a disabled or destroyed controller.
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
            }

            // These are global socket-manager events. The closed event drives ShowReconnectionUI
            // and the reconnected event hides it, separately from the app-resume path.
            if (WebSocketManager.Instance != null)
            {
                WebSocketManager.Instance.reconnected.AddListener(HandleWebSocketReconnected);
                WebSocketManager.Instance.connection_closed.AddListener(HandleWebSocketConnectionClosed);
            }
        }

        private void OnDisable()
        {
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
            }

            if (WebSocketManager.Instance != null)
            {
                WebSocketManager.Instance.reconnected.RemoveListener(HandleWebSocketReconnected);
                WebSocketManager.Instance.connection_closed.RemoveListener(HandleWebSocketConnectionClosed);
            }

            // Stops the resume-path polling loop and clears its handle.
            if (reconnectionCoroutine != null)
            {
                StopCoroutine(reconnectionCoroutine);
                reconnectionCoroutine = null;
            }
        }

        private void Start()
        {
            // Keeps the device awake for the whole scene; OnDestroy restores the system setting.
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            StartCasinoAmbienceMusic();
            InitializeScene();
        }

        private void StartCasinoAmbienceMusic()
        {
            if (AudioManager.Instance != null)
            {
                // Restarts ambience only when nothing is playing or a different track is playing,
                // so poker_ambience that is already running continues without a restart. Any music
                // is stopped first.
                if (!AudioManager.Instance.IsAmbiencePlaying() || AudioManager.Instance.GetCurrentAmbienceTrack() != "poker_ambience")
                {
                    if (AudioManager.Instance.IsMusicPlaying())
                    {
                        AudioManager.Instance.StopMusic(true);
                    }
                    AudioManager.Instance.PlayAmbience("poker_ambience", true);
                }
            }
        }

        private void OnDestroy()
        {
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
            CleanupScene();
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void OnApplicationQuit()
        {
            // On quit, a leave is sent only while still waiting and allowed to leave. Unlike
            // CleanupScene, this check doesn't require a table id.
            if (webSocketClient != null && !leaveSNGSent && canLeave && tournamentStatus == "waiting")
            {
                leaveSNGSent = true;
                webSocketClient.SendLeaveSNG();
            }
        }

        private void InitializeScene()
        {
            try
            {
                // Must come before JoinSNG, which sends this fee with the join request.
                entryFee = GetEntryFeeFromParams();
                LoadAndApplyTableConfig();
                // The client has to exist before the state manager and the UI controllers, since
                // each of them is initialized with it.
                InitializeWebSocket();

                APIConfig apiConfig = Resources.Load<APIConfig>("APIConfig");
                if (apiConfig != null)
                {
                    sngRecordingClient = new SNGRecordingAPIClient(apiConfig);
                    (string userToken, string refreshToken, _) = Storage.SecureStorage.LoadAuthTokens();
                    sngRecordingClient.UserToken = userToken;
                    sngRecordingClient.RefreshToken = refreshToken;
                }

                // The remaining order matters: the state manager must be initialized before
                // WirePokerUIControllers hands it to the table and action controllers, and the
                // join is sent last, once handlers and UI are in place.
                InitializeGameStateManager();
                WireSNGUIControllers();
                EnsureAudioController();
                SetupNavigation();
                JoinSNG();

                isInitialized = true;
            }
            catch (Exception ex)
            {
                Utilities.Log.E($"[SNGSceneController] Scene initialization failed: {ex.Message}\n{ex.StackTrace}");
                ShowNotification("Failed to initialize tournament. Please try again.", 3f);
            }
        }

        /// <summary>
        /// Maps the stake index to a fee, and any index outside 0–2 falls back to 1000. Example: a
        /// numeric table id "5" becomes index 5 and yields a fee of 1000, while the config index
        /// for the same value is clamped to the last config.
        /// </summary>
        private int GetEntryFeeFromParams()
        {
            int selectedIndex = GetSelectedEntryFeeIndex();
            switch (selectedIndex)
            {
                case 0: return 1000;
                case 1: return 10000;
                case 2: return 100000;
                default: return 1000;
            }
        }

        /// <summary>
        /// A non-empty selected_table_id in GameDataManager wins; otherwise the PlayerPrefs value
        /// is used, defaulting to 0. Both the fee and the config call this, so they read the same
        /// source.
        /// </summary>
        private int GetSelectedEntryFeeIndex()
        {
            if (GameDataManager.Instance != null)
            {
                string tableId = GameDataManager.Instance.GetData<string>("selected_table_id");
                if (!string.IsNullOrEmpty(tableId))
                {
                    return ConvertEntryFeeIdToIndex(tableId);
                }
            }
            return PlayerPrefs.GetInt("SNG_SelectedEntryFee", 0);
        }

        /// <summary>
        /// Matching ignores case, with three aliases per stake. Any other string that parses as an
        /// integer is returned unchanged (for example "2" gives 2, "-1" gives -1), and everything
        /// else gives 0.
        /// </summary>
        private int ConvertEntryFeeIdToIndex(string tableId)
        {
            switch (tableId.ToLower())
            {
                case "sng_1k":
                case "sng_low":
                case "low_stakes":
                    return 0;
                case "sng_10k":
                case "sng_mid":
                case "mid_stakes":
                    return 1;
                case "sng_100k":
                case "sng_high":
                case "high_stakes":
                    return 2;
                default:
                    if (int.TryParse(tableId, out int numIndex))
                    {
                        return numIndex;
                    }
                    return 0;
            }
        }

        private void LoadAndApplyTableConfig()
        {
            // With no configs assigned, the table keeps its default visuals.
            if (tableConfigs == null || tableConfigs.Length == 0)
            {
                return;
            }

            int configIndex = GetSelectedEntryFeeIndex();
            // Example: index 7 with three configs is clamped to 2, and -1 is clamped to 0.
            configIndex = Mathf.Clamp(configIndex, 0, tableConfigs.Length - 1);

            PokerTableConfigSO selectedConfig = tableConfigs[configIndex];

            if (selectedConfig != null && tableUIController != null)
            {
                tableUIController.ApplyTableVisuals(selectedConfig);
            }
        }

        private void InitializeWebSocket()
        {
            if (WebSocketManager.Instance == null)
            {
                Utilities.Log.E("[SNGSceneController] WebSocketManager not found!");
                return;
            }

            // One client per scene. CleanupScene removes exactly this set of listeners before
            // calling Cleanup on the client, so any listener added here needs a matching removal
            // there.
            webSocketClient = new SNGWebSocketClient(WebSocketManager.Instance);

            webSocketClient.OnConnected.AddListener(HandleWebSocketConnected);
            webSocketClient.OnError.AddListener(HandleWebSocketError);

            webSocketClient.OnSNGJoined.AddListener(HandleSNGJoined);
            webSocketClient.OnSNGReconnected.AddListener(HandleSNGReconnected);
            webSocketClient.OnSNGLeft.AddListener(HandleSNGLeft);
            webSocketClient.OnSNGPlayerJoined.AddListener(HandleSNGPlayerJoined);
            webSocketClient.OnSNGStarting.AddListener(HandleSNGStarting);
            webSocketClient.OnPlayerEliminated.AddListener(HandlePlayerEliminated);
            webSocketClient.OnSNGFinished.AddListener(HandleSNGFinished);

            webSocketClient.OnBalanceUpdated.AddListener(HandleBalanceUpdated);
            webSocketClient.OnChipsReturned.AddListener(HandleChipsReturned);

            webSocketClient.OnShowdownCardsRevealed.AddListener(HandleShowdownCardsRevealedForAnimation);
            webSocketClient.OnPotAwarded.AddListener(HandlePotAwardedForAnimation);
            webSocketClient.OnShowdownPlayerRevealed.AddListener(HandleShowdownPlayerRevealedForAnimation);
            webSocketClient.OnShowdownPlayerMucked.AddListener(HandleShowdownPlayerMuckedForAnimation);
        }

        private void InitializeGameStateManager()
        {
            // Reuses an existing singleton if there is one; otherwise it creates a bare GameObject
            // holding the component.
            gameStateManager = SNGGameStateManager.Instance;
            if (gameStateManager == null)
            {
                GameObject gmObj = new GameObject("SNGGameStateManager");
                gameStateManager = gmObj.AddComponent<SNGGameStateManager>();
            }

            string playerId = GetPlayerId();
            // Without a client, Initialize is skipped and the manager is left uninitialized.
            if (webSocketClient != null)
            {
                gameStateManager.Initialize(webSocketClient, playerId);
            }
        }

        private string GetPlayerId()
        {
            if (PlayerDataManager.Instance != null && PlayerDataManager.Instance.CurrentPlayerData != null)
            {
                // The numeric id is turned into a string so it can be compared with playerId and
                // winnerId in server messages. The "unknown_player" fallback matches no real id,
                // so the elimination and win branches never run for it.
                return PlayerDataManager.Instance.CurrentPlayerData.id.ToString();
            }
            return "unknown_player";
        }

        private void WireSNGUIControllers()
        {
            if (jackpotOverlayController != null)
            {
                jackpotOverlayController.Initialize(webSocketClient);
            }

            if (blindLevelDisplayController != null)
            {
                blindLevelDisplayController.Initialize(webSocketClient);
            }

            if (resultsController != null)
            {
                resultsController.Initialize(webSocketClient);
                // Closing the results panel always returns to MainHub.
                resultsController.SetCloseCallback(() => NavigateToMainHub());
            }
            else
            {
                Utilities.Log.E("[SNGSceneController] resultsController is NULL - wire it in Inspector!");
            }

            if (prizepoolDisplayController != null)
            {
                prizepoolDisplayController.Initialize(webSocketClient);
            }
            else
            {
                Utilities.Log.W("[SNGSceneController] prizepoolDisplayController is NULL - prizepool display will not work!");
            }

            if (eliminationNotificationController != null)
            {
                eliminationNotificationController.Initialize(webSocketClient);
            }

            WirePokerUIControllers();
        }

        private void WirePokerUIControllers()
        {
            if (tableUIController != null)
            {
                tableUIController.Initialize(gameStateManager);
            }
            else
            {
                Utilities.Log.W("[SNGSceneController] tableUIController is NULL - wire it in Inspector! Seats will not update!");
            }

            if (actionUIController != null)
            {
                actionUIController.Initialize(webSocketClient, gameStateManager);
            }
            else
            {
                Utilities.Log.W("[SNGSceneController] actionUIController is NULL - wire it in Inspector! Betting UI will not work!");
            }

            if (potDisplayController != null)
            {
                potDisplayController.Initialize(null);
            }
            else
            {
                Utilities.Log.W("[SNGSceneController] potDisplayController is NULL - pot display will not work!");
            }

            if (communityCardsController != null)
            {
                communityCardsController.Initialize(null);
            }
            else
            {
                Utilities.Log.W("[SNGSceneController] communityCardsController is NULL - community cards will not work!");
            }

            if (handStrengthController != null)
            {
                handStrengthController.Initialize(null);
            }
            else
            {
                Utilities.Log.W("[SNGSceneController] handStrengthController is NULL - hand strength display will not work!");
            }

            InitializeAnimationSequencer();
        }

        private void InitializeAnimationSequencer()
        {
            // Creates a child sequencer when none is assigned, so later queue calls and the
            // hand-end handshake always have a target.
            if (animationSequencer == null)
            {
                GameObject animObj = new GameObject("PokerAnimationSequencer");
                animObj.transform.SetParent(transform);
                animationSequencer = animObj.AddComponent<PokerAnimationSequencer>();
            }

            // Stays null when no table controller is wired; the sequencer then gets no seat
            // controllers.
            PokerSeatController[] seatControllers = null;
            if (tableUIController != null)
            {
                seatControllers = tableUIController.GetSeatControllers();
            }
            animationSequencer.Initialize(null, seatControllers);
            animationSequencer.SetPotDisplayController(potDisplayController);

            // This callback is how the next-hand ready signal reaches the server; CleanupScene
            // unsubscribes it.
            animationSequencer.OnHandVisualsComplete += HandleHandVisualsComplete;
        }

        private void EnsureAudioController()
        {
            // Looks first for a component on this GameObject and adds one only if none exists.
            if (audioController == null)
            {
                audioController = GetComponent<PokerAudioController>();
                if (audioController == null)
                {
                    audioController = gameObject.AddComponent<PokerAudioController>();
                }
            }
        }

        private void SetupNavigation()
        {
            if (leaveButton != null)
            {
                leaveButton.onClick.AddListener(OnLeaveClicked);
            }

            if (burgerMenuButton != null)
            {
                burgerMenuButton.onClick.AddListener(OnBurgerMenuClicked);
            }

            if (cancelButton != null)
            {
                cancelButton.onClick.AddListener(OnCancelWaitingClicked);
            }
        }

        /// <summary>
        /// Called from InitializeScene and again from HandleWebSocketConnected. It exits without a
        /// client or while a join is already pending, shows the connecting notice, sends the
        /// request, and then starts a fresh timeout.
        /// </summary>
        private void JoinSNG()
        {
            if (webSocketClient == null)
            {
                Utilities.Log.E("[SNGSceneController] Cannot join SNG - WebSocket client is null");
                return;
            }

            if (isJoining)
            {
                return;
            }

            string playerName = GetPlayerName();
            Dictionary<string, string> avatarData = GetAvatarData();
            Dictionary<string, object> platformData = GetPlatformData();

            isJoining = true;
            ShowConnectingNotification();

            webSocketClient.SendJoinSNG(entryFee, playerName, avatarData, platformData);

            // Stops any earlier timer so only one timeout is ever running.
            if (joinTimeoutCoroutine != null)
            {
                StopCoroutine(joinTimeoutCoroutine);
            }
            joinTimeoutCoroutine = StartCoroutine(JoinSNGTimeoutCoroutine());
        }

        /// <summary>
        /// After 10 seconds it fails only if a join is still pending and no table id has arrived. A
        /// confirmation within that time stops this coroutine anyway.
        /// </summary>
        private System.Collections.IEnumerator JoinSNGTimeoutCoroutine()
        {
            yield return new WaitForSeconds(JOIN_SNG_TIMEOUT);

            if (isJoining && currentTableId == null)
            {
                Utilities.Log.E($"[SNGSceneController] Join SNG timeout after {JOIN_SNG_TIMEOUT}s");
                isJoining = false;
                ShowJoinFailedError();
            }
        }

        private void ShowJoinFailedError()
        {
            Utilities.Log.E("[SNGSceneController] Failed to join SNG - connection timeout");
            DismissConnectingNotification();
            ShowNotification("Failed to connect to tournament. Please try again.", 3f);
            // abortIfJoined makes a confirmation that arrives during the 2-second delay cancel the
            // navigation. The join handlers also stop this coroutine directly through
            // delayedNavCoroutine.
            delayedNavCoroutine = StartCoroutine(DelayedNavigateToMainHub(2f, abortIfJoined: true));
        }

        private System.Collections.IEnumerator DelayedNavigateToMainHub(float delay, bool abortIfJoined = false)
        {
            yield return new WaitForSeconds(delay);

            // Clears the handle before exiting, so the join handlers don't try to stop a coroutine
            // that has finished.
            if (abortIfJoined && currentTableId != null)
            {
                delayedNavCoroutine = null;
                yield break;
            }

            NavigateToMainHub();
        }

        /// <summary>
        /// Public entry point, also reached from the leave and cancel buttons. It navigates right
        /// away without waiting for the server's reply.
        /// </summary>
        public void LeaveSNG()
        {
            if (!canLeave)
            {
                Utilities.Log.W("[SNGSceneController] Cannot leave - tournament already started");
                ShowNotification("Cannot leave after tournament has started.", 3f);
                return;
            }

            if (webSocketClient != null)
            {
                leaveSNGSent = true;
                webSocketClient.SendLeaveSNG();
            }

            NavigateToMainHub();
        }

        private string GetPlayerName()
        {
            if (PlayerDataManager.Instance != null && PlayerDataManager.Instance.CurrentPlayerData != null)
            {
                return PlayerDataManager.Instance.CurrentPlayerData.display_name ?? "Player";
            }
            return "Player";
        }

        private Dictionary<string, string> GetAvatarData()
        {
            if (PlayerDataManager.Instance != null)
            {
                return PlayerDataManager.Instance.GetAvatarData();
            }

            // Fallback avatar used only when no PlayerDataManager exists.
            var defaultAvatarData = new Dictionary<string, string>();
            defaultAvatarData.Add("face", "S1face1");
            defaultAvatarData.Add("body", "S1body1");
            return defaultAvatarData;
        }

        private Dictionary<string, object> GetPlatformData()
        {
            // Prefers the analytics manager's platform data. If that manager is missing or returns
            // null, a dictionary is built from Unity's application and system info.
            var data = AmplitudeManager.Instance?.GetPlatformData();
            if (data != null) return data;
            data = new Dictionary<string, object>();
            data.Add("platform", Application.platform.ToString());
            data.Add("os_name", SystemInfo.operatingSystemFamily.ToString());
            data.Add("device_model", SystemInfo.deviceModel);
            data.Add("app_version", Application.version);
            return data;
        }

        private void HandleWebSocketConnected()
        {
            // Retries the join on connect only when no table is confirmed and the state manager
            // reports no seat (MySeatIndex below 0). JoinSNG's isJoining check still prevents a
            // duplicate request.
            if (currentTableId == null && gameStateManager != null && gameStateManager.MySeatIndex < 0)
            {
                JoinSNG();
            }
        }

        private void HandleWebSocketReconnected()
        {
            // Hides the connection-lost countdown and shows the "Reconnected" toast before the
            // stability bookkeeping below.
            HideReconnectionUI(showToast: true);

            // lastSuccessfulConnectionTime starts at 0, so the first reconnect within the first 60
            // seconds of play counts as 1 through the increment branch.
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

            // Requests a full state refresh only when already at a table; before a join there is
            // nothing to resync.
            if (webSocketClient != null && currentTableId != null)
            {
                webSocketClient.SendGetState();
            }
        }

        private void HandleWebSocketConnectionClosed()
        {
            Utilities.Log.W("[SNGSceneController] WebSocket connection closed");
            ShowReconnectionUI();
        }

        private void ShowReconnectionUI()
        {
            // Repeated closed events while the countdown is showing don't stack new notifications.
            if (isShowingReconnectionUI)
            {
                return;
            }

            isShowingReconnectionUI = true;

            if (activeNotification != null)
            {
                Destroy(activeNotification.gameObject);
                activeNotification = null;
            }

            // Falls back to the first Canvas found in the scene when no parent is assigned.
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
                Utilities.Log.W("[SNGSceneController] Cannot show reconnection UI - prefab or parent missing");
                return;
            }

            GameObject notifObj = Instantiate(generalNotificationPrefab, parent);
            activeNotification = notifObj.GetComponent<GeneralNotificationController>();

            if (activeNotification == null)
            {
                activeNotification = notifObj.AddComponent<GeneralNotificationController>();
                activeNotification.AutoWireReferences();
            }

            // Both callbacks passed here clear the flag and return to MainHub, so either one ends
            // the wait the same way.
            activeNotification.ShowWithCountdownAndButton(
                "Connection lost. Reconnecting...",
                SNG_RECONNECT_TIMEOUT,
                () =>
                {
                    isShowingReconnectionUI = false;
                    NavigateToMainHub();
                },
                "Return to Lobby",
                () =>
                {
                    isShowingReconnectionUI = false;
                    NavigateToMainHub();
                },
                "({0}s)"
            );
        }

        /// <summary>
        /// Clears the flag and destroys the countdown notification; with showToast, a separate
        /// short "Reconnected" toast is created.
        /// </summary>
        private void HideReconnectionUI(bool showToast = true)
        {
            isShowingReconnectionUI = false;
            if (activeNotification != null)
            {
                Destroy(activeNotification.gameObject);
                activeNotification = null;
            }

            if (showToast)
            {
                ShowReconnectedToast();
            }
        }

        private void ShowReconnectedToast()
        {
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

            // The toast isn't tracked in any field; it relies on its own 2-second dismiss time.
            GameObject notifObj = Instantiate(generalNotificationPrefab, parent);
            GeneralNotificationController toast = notifObj.GetComponent<GeneralNotificationController>();

            if (toast == null)
            {
                toast = notifObj.AddComponent<GeneralNotificationController>();
                toast.AutoWireReferences();
            }

            toast.ShowMessage("Reconnected", 2f);
        }

        private void ShowUnstableConnectionWarning()
        {
            Utilities.Log.W($"[SNGSceneController] Unstable connection detected ({consecutiveReconnects} reconnects)");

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

            GameObject notifObj = Instantiate(generalNotificationPrefab, parent);
            GeneralNotificationController notification = notifObj.GetComponent<GeneralNotificationController>();

            if (notification == null)
            {
                notification = notifObj.AddComponent<GeneralNotificationController>();
                notification.AutoWireReferences();
            }

            notification.ShowMessage("Connection unstable. Check your network.", 3f);
        }

        private void HandleLocalPlayerAutoActioned(string actionType)
        {
            string message;
            // A null actionType switches to the default branch and produces "Auto- due to
            // timeout". Example: "call" gives "Auto-call due to timeout", and "FOLD" matches the
            // fold case because of ToLower.
            switch (actionType?.ToLower())
            {
                case "fold":
                    message = "Auto-folded due to timeout";
                    break;
                case "check":
                    message = "Auto-checked due to timeout";
                    break;
                default:
                    message = $"Auto-{actionType} due to timeout";
                    break;
            }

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

            GameObject notifObj = Instantiate(generalNotificationPrefab, parent);
            GeneralNotificationController notification = notifObj.GetComponent<GeneralNotificationController>();

            if (notification == null)
            {
                notification = notifObj.AddComponent<GeneralNotificationController>();
                notification.AutoWireReferences();
            }

            notification.ShowMessage(message, 2f);
        }

        /// <summary>
        /// Every branch removes the connecting notice. What happens next depends on the error type
        /// and on whether a table id is set.
        /// </summary>
        private void HandleWebSocketError(ErrorMessage error)
        {
            Utilities.Log.E($"[SNGSceneController] WebSocket error: {error.errorType} - {error.message}");

            switch (error.errorType)
            {
                case "INSUFFICIENT_CHIPS":
                    DismissConnectingNotification();
                    ShowNotification("Not enough chips for this tournament.", 3f);
                    // This coroutine isn't stored in delayedNavCoroutine, so a later join
                    // confirmation doesn't stop this navigation.
                    StartCoroutine(DelayedNavigateToMainHub(2f, abortIfJoined: false));
                    break;
                case "ALREADY_IN_TOURNAMENT":
                case "ALREADY_IN_SNG":
                    DismissConnectingNotification();
                    // Clears the pending join and its timer without navigating, so the scene stays
                    // open.
                    isJoining = false;
                    if (joinTimeoutCoroutine != null)
                    {
                        StopCoroutine(joinTimeoutCoroutine);
                        joinTimeoutCoroutine = null;
                    }
                    break;
                default:
                    DismissConnectingNotification();
                    // Before a table is confirmed, any other error counts as a failed join and
                    // returns to MainHub after 2 seconds. Once seated, the message is only shown.
                    if (currentTableId == null)
                    {
                        ShowNotification(error.message ?? "Failed to join tournament.", 3f);
                        StartCoroutine(DelayedNavigateToMainHub(2f, abortIfJoined: false));
                    }
                    else
                    {
                        ShowNotification(error.message ?? "An error occurred.", 3f);
                    }
                    break;
            }
        }

        /// <summary>
        /// Does the same bookkeeping as HandleSNGJoined but sends no session-start analytics and
        /// doesn't touch the waiting UI or the countdown.
        /// </summary>
        private void HandleSNGReconnected(SNGReconnectedMessage msg)
        {
            currentTableId = msg.tableId;

            if (webSocketClient != null)
            {
                // Copies the table id into the client as well, so the client's own calls use the
                // confirmed table.
                webSocketClient.CurrentTableId = msg.tableId;
            }

            tournamentStatus = msg.status;
            isJoining = false;
            DismissConnectingNotification();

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

            // Restarts the session clock and allows another session-end event for this session.
            sessionStartTime = Time.time;
            hasTrackedSessionEnd = false;
        }

        private void HandleSNGJoined(SNGJoinedMessage msg)
        {
            currentTableId = msg.tableId;

            if (webSocketClient != null)
            {
                webSocketClient.CurrentTableId = msg.tableId;
            }

            tournamentStatus = msg.status;
            isJoining = false;
            DismissConnectingNotification();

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

            sessionStartTime = Time.time;
            hasTrackedSessionEnd = false;
            TrackSessionStarted(msg);

            // Shows the waiting panel and the cancel button with the current seat count.
            UpdateWaitingUI(msg.playersSeated, msg.playersRequired);

            if (msg.waitTimeRemainingMs > 0)
            {
                // Converts milliseconds to seconds, e.g. 12000 becomes 12. A value of 0 or below
                // starts no countdown.
                StartWaitingCountdown(msg.waitTimeRemainingMs / 1000f);
            }
        }

        private void HandleSNGLeft(SNGLeftMessage msg)
        {
            // Any positive refund is reported as refunded, which sets the analytics net_result to
            // 0.
            TrackSessionEnded("left_waiting", msg.refunded > 0);
            currentTableId = null;
        }

        private void HandleSNGPlayerJoined(SNGPlayerJoinedMessage msg)
        {
            UpdateWaitingUI(msg.playersSeated, msg.playersRequired);
        }

        private void HandleSNGStarting(SNGStartingMessage msg)
        {
            tournamentStatus = "starting";
            // From here on, LeaveSNG refuses, the leave button is disabled, and quit and destroy
            // no longer send a leave message.
            canLeave = false;

            StopWaitingCountdown();

            if (waitingPanel != null)
            {
                waitingPanel.SetActive(false);
            }

            if (leaveButton != null)
            {
                leaveButton.interactable = false;
            }
        }

        private void HandlePlayerEliminated(SNGPlayerEliminatedMessage msg)
        {
            string myPlayerId = GetPlayerId();
            // Only this player's elimination is acted on; other players' eliminations are ignored
            // here.
            if (msg.playerId == myPlayerId)
            {
                canLeave = true;
                if (HapticsManager.Instance != null)
                {
                    HapticsManager.Instance.TriggerHaptic(HapticIntensity.Heavy);
                }

                TrackSessionEnded("eliminated", false, finishPosition: msg.finishPosition);
                // Passes remainingPlayers + 1 as the player count, e.g. 3 remaining gives 4.
                RecordSNGAndTriggerCRM(msg.finishPosition, msg.prizeWon, msg.remainingPlayers + 1);

                if (leaveButton != null)
                {
                    leaveButton.interactable = true;
                }

                if (resultsController != null)
                {
                    resultsController.ShowEliminationResult(msg.playerName, msg.finishPosition);
                }
            }
        }

        private void HandleSNGFinished(SNGFinishedMessage msg)
        {
            // Every client unlocks leaving on finish. Only the winner gets the haptic, the
            // analytics event and the result record.
            tournamentStatus = "finished";
            canLeave = true;

            if (leaveButton != null)
            {
                leaveButton.interactable = true;
            }

            string myPlayerId = GetPlayerId();
            if (msg.winnerId == myPlayerId)
            {
                if (HapticsManager.Instance != null)
                {
                    HapticsManager.Instance.TriggerNotification(HapticNotificationType.Success);
                }

                TrackSessionEnded("won", false, finishPosition: 1, prizeWon: msg.prizeWon);

                // The player count is the number of result entries, or 0 when the list is null.
                int totalPlayers = msg.results != null ? msg.results.Count : 0;
                RecordSNGAndTriggerCRM(1, msg.prizeWon, totalPlayers);
            }
        }

        private void RecordSNGAndTriggerCRM(int placement, int prizeWon, int playersCount)
        {
            if (sngRecordingClient != null)
            {
                // Hands played is the current table state's hand number, or 0 without a state
                // manager. A null table id becomes an empty tournament_id.
                int handsPlayed = gameStateManager?.CurrentTableState.handNumber ?? 0;
                var request = new SNGRecordRequest
                {
                    tournament_id = currentTableId ?? "",
                    placement = placement,
                    prize_won = prizeWon,
                    buy_in = entryFee,
                    players_count = playersCount,
                    hands_played = handsPlayed
                };
                sngRecordingClient.RecordSNGResult(request);
            }

            // The CRM event fires even when no recording client exists.
            var crmManager = CRM.CRMManager.Instance;
            crmManager?.TriggerEvent("game_completed", new Dictionary<string, object>
            {
                { "game_type", "sng" }
            });
        }

        private void HandleBalanceUpdated(BalanceUpdatedMessage msg)
        {
            if (PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.UpdateBalance(msg.newBalance);
            }
        }

        private void HandleChipsReturned(ChipsReturnedMessage msg)
        {
            if (gameStateManager != null)
            {
                // Updates the seat and pot through the state manager, then forwards the event on
                // EventBus for UI listeners; without a state manager nothing happens.
                gameStateManager.UpdateSeatChips(msg.seatIndex, msg.newChipTotal);
                gameStateManager.UpdatePotSize(msg.newPotTotal);

                if (EventBus.Instance != null)
                {
                    EventBus.Instance.TriggerChipsReturned(msg.playerId, msg.amount, msg.newChipTotal, msg.seatIndex, msg.reason);
                }
            }
        }

        private void HandleAppPaused()
        {
            wasDisconnectedWhileBackgrounded = false;
        }

        /// <summary>
        /// Does nothing while waiting or finished. If the socket is down, it starts the polling
        /// reconnection. If it is still up, it clears queued animations and pending action UI, then
        /// asks for fresh state.
        /// </summary>
        private void HandleAppResumed(TimeSpan backgroundDuration)
        {
            if (tournamentStatus == "waiting" || tournamentStatus == "finished")
            {
                return;
            }

            if (WebSocketManager.Instance == null || !WebSocketManager.Instance.IsConnected)
            {
                wasDisconnectedWhileBackgrounded = true;
                StartReconnectionFlow();
            }
            else
            {
                PokerAnimationSequencer.Instance?.ClearQueue();
                if (actionUIController != null)
                {
                    actionUIController.ResetActionState();
                }
                StartCoroutine(DelayedGetState());
            }
        }

        private System.Collections.IEnumerator DelayedGetState()
        {
            // Waits for the end of this frame and one more frame, so the state request goes out
            // after the cleared queue and the reset action UI have taken effect.
            yield return new WaitForEndOfFrame();
            yield return null;

            if (webSocketClient != null)
            {
                webSocketClient.SendGetState();
            }
        }

        private void StartReconnectionFlow()
        {
            // Ignores a second resume while the polling loop is already running.
            if (isAttemptingReconnection)
            {
                return;
            }

            isAttemptingReconnection = true;

            // Removes any earlier overlay first, because ShowReconnectionOverlay overwrites
            // activeNotification.
            if (activeNotification != null)
            {
                Destroy(activeNotification.gameObject);
                activeNotification = null;
            }

            reconnectionCoroutine = StartCoroutine(ReconnectionCoroutine());
        }

        /// <summary>
        /// Checks the connection once per second, at elapsed 0 through 44, for 45 checks in total.
        /// After each wait the overlay text is updated: after the first second it reads "44s
        /// remaining".
        /// </summary>
        private System.Collections.IEnumerator ReconnectionCoroutine()
        {
            ShowReconnectionOverlay();

            float elapsed = 0f;
            bool reconnected = false;

            while (elapsed < SNG_RECONNECT_TIMEOUT && !reconnected)
            {
                if (WebSocketManager.Instance != null && WebSocketManager.Instance.IsConnected)
                {
                    reconnected = true;
                    break;
                }

                elapsed += 1f;
                yield return new WaitForSeconds(1f);

                float remaining = SNG_RECONNECT_TIMEOUT - elapsed;
                // The text isn't updated once remaining reaches 0; the loop ends on the same pass.
                if (activeNotification != null && remaining > 0)
                {
                    activeNotification.UpdateMessage(
                        $"Reconnecting to tournament...\n{Mathf.CeilToInt(remaining)}s remaining"
                    );
                }
            }

            // Flags and the handle are cleared before either outcome runs, so another resume can
            // start a new attempt.
            isAttemptingReconnection = false;
            reconnectionCoroutine = null;

            if (activeNotification != null)
            {
                activeNotification.Hide();
                Destroy(activeNotification.gameObject);
                activeNotification = null;
            }

            // Success only requests fresh state. A timeout records a "disconnect" session end and
            // shows a notice that has a return button.
            if (reconnected)
            {
                if (webSocketClient != null)
                {
                    webSocketClient.SendGetState();
                }
            }
            else
            {
                Utilities.Log.W("[SNGSceneController] Reconnection timeout - may have been eliminated");
                ShowDisconnectedNotification();
            }
        }

        private void ShowReconnectionOverlay()
        {
            Transform parentTransform = GetNotificationParent();

            if (generalNotificationPrefab != null && parentTransform != null)
            {
                GameObject notifObj = Instantiate(generalNotificationPrefab, parentTransform);
                activeNotification = notifObj.GetComponent<GeneralNotificationController>();

                if (activeNotification == null)
                {
                    activeNotification = notifObj.AddComponent<GeneralNotificationController>();
                    activeNotification.AutoWireReferences();
                }

                // Passes 0 as the dismiss time, the same value the connecting notification uses.
                // ReconnectionCoroutine hides and destroys this overlay explicitly when it ends.
                activeNotification.ShowMessage(
                    $"Reconnecting to tournament...\n{Mathf.CeilToInt(SNG_RECONNECT_TIMEOUT)}s remaining",
                    0f
                );
            }
            else
            {
                Utilities.Log.W("[SNGSceneController] Notification prefab not set");
            }
        }

        private void ShowDisconnectedNotification()
        {
            // Called only from the reconnection timeout, so the analytics reason is always
            // "disconnect".
            TrackSessionEnded("disconnect", false);

            Transform parentTransform = GetNotificationParent();

            if (generalNotificationPrefab != null && parentTransform != null)
            {
                GameObject notifObj = Instantiate(generalNotificationPrefab, parentTransform);
                activeNotification = notifObj.GetComponent<GeneralNotificationController>();

                if (activeNotification == null)
                {
                    activeNotification = notifObj.AddComponent<GeneralNotificationController>();
                    activeNotification.AutoWireReferences();
                }

                activeNotification.ShowWithButton(
                    "Connection lost.\nYou may have been eliminated from the tournament.",
                    "Return to Lobby",
                    () => NavigateToMainHub()
                );
            }
            else
            {
                // Without a prefab or parent, there is no way to show the choice, so the scene
                // goes straight to MainHub.
                Utilities.Log.W("[SNGSceneController] Notification prefab not set - navigating directly");
                NavigateToMainHub();
            }
        }

        /// <summary>
        /// Falls back to the first Canvas found in the scene. ShowNotification and
        /// ShowConnectingNotification use this object's transform as their fallback instead.
        /// </summary>
        private Transform GetNotificationParent()
        {
            if (notificationParent != null)
            {
                return notificationParent;
            }

            Canvas canvas = FindObjectOfType<Canvas>();
            return canvas != null ? canvas.transform : null;
        }

        private void UpdateWaitingUI(int playersSeated, int playersRequired)
        {
            if (waitingStatusText != null)
            {
                // Example: 3 of 6 seated shows "3/6 players" above the waiting line.
                waitingStatusText.text = $"{playersSeated}/{playersRequired} players\nWaiting for others to join...";
            }

            if (waitingPanel != null)
            {
                waitingPanel.SetActive(true);
            }

            if (cancelButton != null)
            {
                cancelButton.gameObject.SetActive(true);
            }
        }

        private void StartWaitingCountdown(float totalSeconds)
        {
            // Any running countdown is stopped first, so a repeated join message restarts it
            // rather than running two.
            StopWaitingCountdown();
            waitingCountdownCoroutine = StartCoroutine(WaitingCountdownCoroutine(totalSeconds));
        }

        private void StopWaitingCountdown()
        {
            if (waitingCountdownCoroutine != null)
            {
                StopCoroutine(waitingCountdownCoroutine);
                waitingCountdownCoroutine = null;
            }
        }

        /// <summary>
        /// Runs up to three phases from the server's remaining wait. Example with 12 seconds: it
        /// waits 5, hides cancel, shows "Seating players...", locks leaving, waits 5 more, then
        /// shows "Getting jackpot ready...". With 4 seconds it only waits, and leaving stays
        /// allowed.
        /// </summary>
        private System.Collections.IEnumerator WaitingCountdownCoroutine(float totalSeconds)
        {
            float elapsed = 0f;

            float phase1Wait = Mathf.Min(5f, totalSeconds);
            if (phase1Wait > 0)
            {
                yield return new WaitForSeconds(phase1Wait);
                elapsed += phase1Wait;
            }

            // Phase two runs only if time remains after the first 5 seconds. Example: with 8
            // seconds total it waits 3 more, and the jackpot text is never shown.
            if (elapsed < totalSeconds)
            {
                if (cancelButton != null)
                {
                    cancelButton.gameObject.SetActive(false);
                }
                if (waitingStatusText != null)
                {
                    waitingStatusText.text = "Seating players...";
                }

                // Leaving is locked from the second phase onward, before any start message
                // arrives.
                canLeave = false;

                float phase2Wait = Mathf.Min(5f, totalSeconds - elapsed);
                if (phase2Wait > 0)
                {
                    yield return new WaitForSeconds(phase2Wait);
                    elapsed += phase2Wait;
                }
            }

            if (elapsed < totalSeconds)
            {
                if (waitingStatusText != null)
                {
                    waitingStatusText.text = "Getting jackpot ready...";
                }
            }

            // Clears the handle when the coroutine ends on its own, so StopWaitingCountdown
            // doesn't stop a finished coroutine.
            waitingCountdownCoroutine = null;
        }

        private void OnCancelWaitingClicked()
        {
            // Once the countdown has locked leaving, the cancel click is ignored silently.
            if (!canLeave)
            {
                return;
            }

            StopWaitingCountdown();
            LeaveSNG();
        }

        private void OnLeaveClicked()
        {
            // After the finish, the button only navigates; there is no leave message to send.
            if (tournamentStatus == "finished")
            {
                NavigateToMainHub();
                return;
            }

            if (canLeave)
            {
                LeaveSNG();
            }
            else
            {
                ShowNotification("Cannot leave during an active tournament.", 3f);
            }
        }

        private void OnBurgerMenuClicked()
        {
            NavigationHelper.OpenSceneBurgerMenu();
        }

        private void NavigateToMainHub()
        {
            // Does nothing when no SceneTransitionManager exists.
            if (SceneTransitionManager.Instance != null)
            {
                SceneTransitionManager.Instance.LoadScene("MainHub", false);
            }
        }

        private void ShowNotification(string message, float autoDismissSeconds = 0f)
        {
            Transform parent = notificationParent != null ? notificationParent : transform;
            if (generalNotificationPrefab == null || parent == null)
            {
                return;
            }

            // Any generic notice first removes the "Connecting" message, so the two never show
            // together.
            DismissConnectingNotification();

            GameObject notifInstance = Instantiate(generalNotificationPrefab, parent);
            GeneralNotificationController notifController = notifInstance.GetComponent<GeneralNotificationController>();

            if (notifController == null)
            {
                notifController = notifInstance.AddComponent<GeneralNotificationController>();
                notifController.AutoWireReferences();
            }

            // The completion callback destroys the instance, but only if it still exists.
            notifController.ShowMessage(message, autoDismissSeconds, () =>
            {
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

            // Replaces any earlier connecting notice, so a retried join doesn't stack them.
            DismissConnectingNotification();

            GameObject notifInstance = Instantiate(generalNotificationPrefab, parent);
            connectingNotification = notifInstance.GetComponent<GeneralNotificationController>();

            if (connectingNotification == null)
            {
                connectingNotification = notifInstance.AddComponent<GeneralNotificationController>();
                connectingNotification.AutoWireReferences();
            }

            connectingNotification.ShowMessage("Connecting to tournament...", 0f);
        }

        private void DismissConnectingNotification()
        {
            if (connectingNotification != null)
            {
                // Keeps the GameObject reference before calling Hide, then destroys it and clears
                // the field, so a later call does nothing.
                GameObject notifGO = connectingNotification.gameObject;
                connectingNotification.Hide();
                Destroy(notifGO);
                connectingNotification = null;
            }
        }

        private void TrackSessionStarted(SNGJoinedMessage msg)
        {
            var properties = new Dictionary<string, object>
            {
                { "table_id", msg.tableId },
                { "entry_fee", entryFee },
                { "seat_index", msg.seatIndex },
                { "players_seated", msg.playersSeated },
                { "players_required", msg.playersRequired }
            };
            // Sent only on a fresh join, not on a reconnect.
            AmplitudeManager.Instance?.TrackEvent("sng_session_started", properties);
            AmplitudeManager.Instance?.TrackFirstGamePlayedIfNeeded("sng");
        }

        private void TrackSessionEnded(string reason, bool wasRefunded, int finishPosition = 0, int prizeWon = 0)
        {
            // Only the first end reason per session is recorded. For example, elimination followed
            // by a disconnect timeout logs just "eliminated".
            if (hasTrackedSessionEnd)
            {
                return;
            }
            hasTrackedSessionEnd = true;

            float sessionDuration = sessionStartTime > 0 ? Time.time - sessionStartTime : 0f;
            int handsPlayed = gameStateManager?.CurrentTableState.handNumber ?? 0;

            var properties = new Dictionary<string, object>
            {
                { "table_id", currentTableId ?? "unknown" },
                { "entry_fee", entryFee },
                { "reason", reason },
                { "was_refunded", wasRefunded },
                { "session_duration_seconds", Mathf.RoundToInt(sessionDuration) },
                { "hands_played", handsPlayed },
                { "finish_position", finishPosition },
                { "prize_won", prizeWon },
                { "net_result", prizeWon - (wasRefunded ? 0 : entryFee) }
            };
            AmplitudeManager.Instance?.TrackEvent("sng_session_ended", properties);

            Analytics.SessionCounters.RecordSessionEnd("sng");
        }

        private void CleanupScene()
        {
            // A leave is sent on destroy only while still waiting, allowed to leave, seated at a
            // confirmed table, and not already sent.
            if (webSocketClient != null && !leaveSNGSent && currentTableId != null && canLeave && tournamentStatus == "waiting")
            {
                leaveSNGSent = true;
                webSocketClient.SendLeaveSNG();
            }

            if (webSocketClient != null)
            {
                webSocketClient.OnConnected.RemoveListener(HandleWebSocketConnected);
                webSocketClient.OnError.RemoveListener(HandleWebSocketError);
                webSocketClient.OnSNGJoined.RemoveListener(HandleSNGJoined);
                webSocketClient.OnSNGReconnected.RemoveListener(HandleSNGReconnected);
                webSocketClient.OnSNGLeft.RemoveListener(HandleSNGLeft);
                webSocketClient.OnSNGPlayerJoined.RemoveListener(HandleSNGPlayerJoined);
                webSocketClient.OnSNGStarting.RemoveListener(HandleSNGStarting);
                webSocketClient.OnPlayerEliminated.RemoveListener(HandlePlayerEliminated);
                webSocketClient.OnSNGFinished.RemoveListener(HandleSNGFinished);
                webSocketClient.OnBalanceUpdated.RemoveListener(HandleBalanceUpdated);
                webSocketClient.OnChipsReturned.RemoveListener(HandleChipsReturned);
                webSocketClient.OnShowdownCardsRevealed.RemoveListener(HandleShowdownCardsRevealedForAnimation);
                webSocketClient.OnPotAwarded.RemoveListener(HandlePotAwardedForAnimation);
                webSocketClient.OnShowdownPlayerRevealed.RemoveListener(HandleShowdownPlayerRevealedForAnimation);
                webSocketClient.OnShowdownPlayerMucked.RemoveListener(HandleShowdownPlayerMuckedForAnimation);
                // The listeners are removed before Cleanup and the client is set to null, so no
                // handler runs on this destroyed controller afterwards.
                webSocketClient.Cleanup();
                webSocketClient = null;
            }

            if (animationSequencer != null)
            {
                animationSequencer.OnHandVisualsComplete -= HandleHandVisualsComplete;
            }

            if (gameStateManager != null)
            {
                gameStateManager.Cleanup();
            }

            if (leaveButton != null)
            {
                leaveButton.onClick.RemoveListener(OnLeaveClicked);
            }

            if (burgerMenuButton != null)
            {
                burgerMenuButton.onClick.RemoveListener(OnBurgerMenuClicked);
            }

            if (cancelButton != null)
            {
                cancelButton.onClick.RemoveListener(OnCancelWaitingClicked);
            }

            // Stops the countdown coroutine and removes the connecting notice, the two pieces of
            // UI this controller still tracks.
            StopWaitingCountdown();
            DismissConnectingNotification();

            isInitialized = false;
        }

        /// <summary>
        /// Returns false once the tournament is finished, once the state manager reports
        /// elimination, or when no table id is set. This gates the next-hand handshake.
        /// </summary>
        private bool IsPlayerStillSeated()
        {
            if (tournamentStatus == "finished")
            {
                return false;
            }

            if (gameStateManager != null && gameStateManager.IsEliminated)
            {
                return false;
            }

            if (string.IsNullOrEmpty(currentTableId))
            {
                return false;
            }

            return true;
        }

        private void HandleTableStateForBackendSync(Dictionary<string, object> tableData)
        {
        }

        private void HandleShowdownComplete(List<Dictionary<string, object>> results)
        {
        }

        private void HandlePotAnimationFinished()
        {
        }

        private void HandleShowdownCardsRevealedForAnimation(ShowdownCardsRevealedMessage msg)
        {
            if (animationSequencer == null)
            {
                Utilities.Log.W("[SNGSceneController] Animation sequencer not available for showdown animation");
                return;
            }

            List<PlayerHandReveal> playerHands = new List<PlayerHandReveal>();
            List<int> winnerDisplaySeats = new List<int>();

            if (msg.playerHands != null)
            {
                foreach (ShowdownPlayerHand hand in msg.playerHands)
                {
                    // Server seat indices are mapped to display seats. Without a state manager,
                    // the server index is used unchanged.
                    int displaySeat = gameStateManager != null
                        ? gameStateManager.ServerSeatToDisplaySeat(hand.seatIndex)
                        : hand.seatIndex;

                    // Each card string joins rank and suit. A missing card becomes an empty
                    // string.
                    string card1 = hand.holeCards != null && hand.holeCards.Count > 0
                        ? hand.holeCards[0].rank + hand.holeCards[0].suit
                        : "";
                    string card2 = hand.holeCards != null && hand.holeCards.Count > 1
                        ? hand.holeCards[1].rank + hand.holeCards[1].suit
                        : "";

                    playerHands.Add(new PlayerHandReveal
                    {
                        SeatIndex = displaySeat,
                        Card1 = card1,
                        Card2 = card2,
                        HandRank = hand.description ?? "",
                        HandDescription = hand.description ?? "",
                        IsWinner = hand.isWinner
                    });

                    if (hand.isWinner)
                    {
                        winnerDisplaySeats.Add(displaySeat);
                    }
                }
            }

            ShowdownCardsData showdownData = new ShowdownCardsData
            {
                PlayerHands = playerHands,
                WinnerSeatIndices = winnerDisplaySeats
            };

            animationSequencer.QueueShowdownCards(showdownData);
        }

        private void HandlePotAwardedForAnimation(PotAwardedMessage msg)
        {
            if (animationSequencer == null)
            {
                Utilities.Log.W("[SNGSceneController] Animation sequencer not available for pot award animation");
                return;
            }

            int displaySeat = gameStateManager != null
                ? gameStateManager.ServerSeatToDisplaySeat(msg.seatIndex)
                : msg.seatIndex;

            AnimationPotAwardData potAward = new AnimationPotAwardData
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

            animationSequencer.QueuePotAward(potAward);
        }

        /// <summary>
        /// Updates the seat directly instead of queuing on the animation sequencer.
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

            PokerSeatController[] seats = tableUIController.GetSeatControllers();
            // Guards against a mapped seat that falls outside the table's seat array or has no
            // controller.
            if (displaySeat < 0 || displaySeat >= seats.Length || seats[displaySeat] == null)
            {
                Utilities.Log.W($"[SNGSceneController] ShowdownPlayerRevealed: invalid display seat {displaySeat}");
                return;
            }

            seats[displaySeat].UpdateHoleCardsDirectly(msg.holeCards, true);
            seats[displaySeat].RaiseHoleCardsForShowdown();
        }

        private void HandleShowdownPlayerMuckedForAnimation(ShowdownPlayerMuckedMessage msg)
        {
            if (tableUIController == null)
            {
                return;
            }

            int displaySeat = gameStateManager != null
                ? gameStateManager.ServerSeatToDisplaySeat(msg.seatIndex)
                : msg.seatIndex;

            PokerSeatController[] seats = tableUIController.GetSeatControllers();
            if (displaySeat < 0 || displaySeat >= seats.Length || seats[displaySeat] == null)
            {
                Utilities.Log.W($"[SNGSceneController] ShowdownPlayerMucked: invalid display seat {displaySeat}");
                return;
            }

            seats[displaySeat].PlayFoldCardAnimation();
        }

        /// <summary>
        /// Queues a hand boundary so the ready signal waits until the queued animations finish
        /// through HandleHandVisualsComplete. Without a sequencer, the signal is sent at once.
        /// </summary>
        private void HandleHandEndedForBackendSync(int handNumber, List<Dictionary<string, object>> winners)
        {
            if (!IsPlayerStillSeated())
            {
                return;
            }

            if (animationSequencer != null)
            {
                animationSequencer.QueueHandBoundary(handNumber);
            }
            else
            {
                Utilities.Log.W("[SNGSceneController] No animation sequencer - sending ready signal immediately");
                SendBackendReadySignal(handNumber);
            }
        }

        private void HandleHandVisualsComplete(int handNumber)
        {
            // Checked again at the end of the visuals, because the player may have been eliminated
            // or the tournament may have finished while animations played.
            if (!IsPlayerStillSeated())
            {
                return;
            }

            SendBackendReadySignal(handNumber);
        }

        private void SendBackendReadySignal(int handNumber)
        {
            if (webSocketClient != null)
            {
                // Tells the server this client is ready for the hand after handNumber.
                webSocketClient.SendFrontendEvent("frontend_ready_for_next_hand", new Dictionary<string, object>
                {
                    { "handNumber", handNumber }
                });
            }
            else
            {
                Utilities.Log.W("[SNGSceneController] Hand-Shake: WebSocket client is null - cannot send ready signal");
            }
        }

        private void HandleUIAnimationCompleted(string animationType, int targetSeat)
        {
            // Acts only after the community-card animation completes during an all-in showdown,
            // and reports the current hand number and phase.
            if (animationType != "community_cards")
            {
                return;
            }

            if (gameStateManager == null)
            {
                return;
            }

            if (!gameStateManager.CurrentTableState.isAllInShowdown)
            {
                return;
            }

            if (webSocketClient != null)
            {
                webSocketClient.SendFrontendEvent("card_animation_complete", new Dictionary<string, object>
                {
                    { "handNumber", gameStateManager.CurrentTableState.handNumber },
                    { "phase", gameStateManager.CurrentTableState.gamePhase }
                });
            }
        }

        /// <summary>
        /// Read-only accessors for other scene components.
        /// </summary>
        public int GetEntryFee() => entryFee;
        public bool IsInitialized => isInitialized;
        public string TournamentStatus => tournamentStatus;
        public bool CanLeave => canLeave;

        public SNGWebSocketClient GetWebSocketClient() => webSocketClient;
        public SNGGameStateManager GetGameStateManager() => gameStateManager;
    }
}
