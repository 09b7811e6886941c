/*
 * Runs the roulette scene by connecting the shared RouletteGameManager, the EventBus and the
 * scene's board, wheel, view-transition, audio and haptics objects to the buttons and text on
 * screen. Button clicks become calls on the game manager. The manager's phase, bet and balance
 * events come back through the EventBus and refresh the displays. A spin runs through spin start,
 * wheel stop, the move back to the betting view, the win-marker zoom and then the spin-complete
 * signal. While that sequence runs, spinAnimationComplete holds balance changes back so the
 * balance text does not show the outcome early. Session counters are kept for analytics, and
 * notification prefabs are used for low-balance and stuck-spin recovery messages.
 */
using System.Collections;
using System.Collections.Generic;
using LorlaVo.API;
using LorlaVo.Analytics;
using LorlaVo.Haptics;
using LorlaVo.Monetization;
using LorlaVo.Managers;
using LorlaVo.Roulette.Core;
using LorlaVo.Roulette.Data;
using LorlaVo.UI;
using LorlaVo.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using EventBus = LorlaVo.Managers.EventBus;
using Object = UnityEngine.Object;

namespace LorlaVo.Roulette.UI
{
    /// <summary>
    /// Main controller for the roulette scene.
    /// Coordinates all UI components and game flow.
    /// </summary>
    public class RouletteSceneController : MonoBehaviour
    {
        #region Serialized Fields

        /// <summary>
        /// Used as is only when tableConfigs is empty or the selected entry is null; otherwise
        /// LoadSelectedTableConfig replaces both tableConfig and tableId.
        /// </summary>
        [Header("Configuration")]
        [SerializeField] private RouletteTableConfigSO tableConfig;
        [SerializeField] private string tableId = "roulette_low";

        /// <summary>
        /// Indexed directly by the integer saved under the Roulette_SelectedTableId PlayerPrefs
        /// key, so array order must match the order the table picker saves.
        /// </summary>
        [Header("Table Configs (Low, Mid, High)")]
        [SerializeField] private RouletteTableConfigSO[] tableConfigs;

        [Header("UI Controllers")]
        [SerializeField] private RouletteBoardController boardController;
        [SerializeField] private RouletteChipRackController chipRackController;
        [SerializeField] private RouletteWheelController wheelController;
        [SerializeField] private RouletteResultsPanel resultsPanel;
        [SerializeField] private RouletteAudioController audioController;
        [SerializeField] private RouletteViewTransitionController viewTransitionController;

        [Header("Action Buttons")]
        [SerializeField] private Button spinButton;
        [SerializeField] private Button clearBetsButton;
        [SerializeField] private Button repeatBetsButton;
        [SerializeField] private Button backButton;

        [Header("Info Displays")]
        [SerializeField] private TextMeshProUGUI balanceText;
        [SerializeField] private TextMeshProUGUI totalBetText;
        [SerializeField] private TextMeshProUGUI phaseText;
        [SerializeField] private TextMeshProUGUI tableNameText;

        [Header("Loading")]
        [SerializeField] private GameObject loadingPanel;
        [SerializeField] private TextMeshProUGUI loadingText;

        [SerializeField] private float resultsPanelDelay = 2f;

        [Header("Win Marker")]
        [SerializeField] private RectTransform winMarker;

        /// <summary>
        /// The zoom scales and moves gameViewContainer, not the board itself. bettingBoardTransform
        /// and bettingViewTransform are read only to turn the winning number's board position into
        /// a position inside that container.
        /// </summary>
        [Header("Win Zoom Effect")]
        [SerializeField] private RectTransform bettingBoardTransform;
        [SerializeField] private RectTransform bettingViewTransform;
        [SerializeField] private RectTransform gameViewContainer;
        [SerializeField] private float zoomScale = 2f;
        [SerializeField] private float zoomInDuration = 0.4f;
        [SerializeField] private float zoomHoldDuration = 2f;
        [SerializeField] private float zoomOutDuration = 0.3f;
        /// <summary>
        /// Added last to the summed position in DelayedShowResults, in the container's anchored
        /// units before scaling.
        /// </summary>
        [Tooltip("Manual offset to adjust zoom center position")]
        [SerializeField] private Vector2 zoomPositionOffset = Vector2.zero;
        /// <summary>
        /// Captured once in Initialize and used as the rest state by both the zoom-out and
        /// ResetBoardZoom. A zoom cut short therefore still returns to the layout the scene started
        /// with.
        /// </summary>
        private Vector3 originalContainerScale = Vector3.one;
        private Vector2 originalContainerPosition;
        /// <summary>
        /// Stays false when gameViewContainer is unassigned, which makes ZoomToPosition and
        /// ResetBoardZoom's container reset do nothing.
        /// </summary>
        private bool zoomInitialized = false;

        /// <summary>
        /// Deactivated for the length of the win zoom by SetZoomUIVisibility and reactivated after
        /// the zoom-out or when a new betting round starts.
        /// </summary>
        [Header("UI Elements to Hide During Zoom")]
        [SerializeField] private GameObject chipRackObject;
        [SerializeField] private GameObject controlPanelObject;
        [SerializeField] private GameObject infoPanelObject;

        [Header("Notification")]
        [SerializeField] private GameObject generalNotificationPrefab;
        [SerializeField] private Transform notificationParent;
        [Tooltip("Designed LowBalancePopup prefab — replaces the GeneralNotification rebuy prompt when assigned")]
        [SerializeField] private GameObject lowBalancePopupPrefab;

        /// <summary>
        /// If left empty, Awake tries to load an APIConfig asset named "APIConfig" from Resources
        /// before Initialize hands it to the game manager.
        /// </summary>
        [Header("API Config")]
        [SerializeField] private APIConfig apiConfig;

        /// <summary>
        /// A shorter hold than this on the clear button counts as a tap and undoes the last bet.
        /// Holding this long while still pressed clears every bet.
        /// </summary>
        [Header("Clear Button Settings")]
        [Tooltip("Duration in seconds to trigger long press (clear all bets)")]
        [SerializeField] private float longPressDuration = 0.5f;

        #endregion

        #region Private Fields

        // Spin sync state
        private bool spinAnimationComplete = true;
        /// <summary>
        /// Holds only the most recent balance from a payout or balance event raised while the spin
        /// sequence is running. It is applied and reset when the spin completes, and reset when a
        /// new spin starts.
        /// </summary>
        private long? pendingBalanceUpdate = null;
        /// <summary>
        /// Set from the result event and read later, after the view has returned to betting, to
        /// place the win marker and aim the zoom.
        /// </summary>
        private int pendingWinningNumber = 0;
        private string pendingWinningColor = "green";
        /// <summary>
        /// Kept so a new result display or OnDisable can stop a zoom sequence that is still running
        /// before another starts.
        /// </summary>
        private Coroutine showResultsCoroutine;

        // Clear button long-press state
        private bool isClearButtonPressed = false;
        private float clearButtonPressTime = 0f;
        /// <summary>
        /// Set once the hold has cleared all bets, so the matching pointer-up does not also undo a
        /// bet.
        /// </summary>
        private bool longPressTriggered = false;
        private Coroutine longPressCoroutine;

        // Session tracking
        private float sessionStartTime = 0f;
        /// <summary>
        /// Reset in Initialize and reported once in TrackSessionEnded. The balance values are
        /// compared to give the session profit or loss.
        /// </summary>
        private long sessionStartingBalance = 0L;
        private int spinsInSession = 0;
        private long totalBetInSession = 0L;
        private int betCountInSession = 0;
        private long lastBetAmount = 0L;

        // Notifications
        private GameObject reconcileNotificationInstance;
        /// <summary>
        /// Guards against stacking several low-balance notifications. Once the dismiss button
        /// destroys the object, Unity's null comparison treats this field as null again, so a later
        /// rejection can show a new one.
        /// </summary>
        private GameObject insufficientBalanceNotifInstance;

        #endregion

        #region Unity Lifecycle

        /// <summary>
        /// If APIConfig is still missing here, only an error is logged. Initialize still runs and
        /// passes null on to the game manager.
        /// </summary>
        private void Awake()
        {
            if (apiConfig == null)
            {
                apiConfig = Resources.Load<APIConfig>("APIConfig");
            }

            if (apiConfig == null)
            {
                Log.E("[RouletteSceneController] APIConfig not found!");
            }
        }

        /// <summary>
        /// Unity calls OnEnable before Start, so the EventBus handlers are already subscribed when
        /// Initialize starts the game and any events raised during StartGame reach this controller.
        /// </summary>
        private void Start()
        {
            StartCasinoAmbienceMusic();
            // Wire the LowBalancePopup prefab into the rebuy service.
            RebuyOfferPromptService.RegisterLowBalancePopupPrefab(lowBalancePopupPrefab, GetNotificationParent());
            Initialize();
        }

        /// <summary>
        /// Starts casino ambience music in Start() after scene finishes loading.
        /// </summary>
        private void StartCasinoAmbienceMusic()
        {
            // Returns early when casino_ambience1 is already the active ambience track, so
            // entering the scene does not restart it. Otherwise any playing music is stopped first
            // so the two do not overlap.
            if (AudioManager.Instance == null)
                return;
            
            // Check if casino_ambience1 is already playing
            if (AudioManager.Instance.IsAmbiencePlaying() && 
                AudioManager.Instance.GetCurrentAmbienceTrack() == "casino_ambience1")
            {
                return;
            }
            
            // Stop any current music before starting ambience
            if (AudioManager.Instance.IsMusicPlaying())
            {
                AudioManager.Instance.StopMusic(true);
            }
            
            AudioManager.Instance.PlayAmbience("casino_ambience1", true);
        }

        /// <summary>
        /// EventBus and button subscriptions are made here and removed in OnDisable, so each
        /// enable/disable cycle adds and removes the handlers exactly once. Wheel and
        /// view-transition events are subscribed separately in Initialize.
        /// </summary>
        private void OnEnable()
        {
            // Screen Timeout - Disable during gameplay
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            
            // Subscribe to events (game flow only - UI is self-managed)
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnRoulettePhaseChanged += HandlePhaseChanged;
                EventBus.Instance.OnRouletteBetPlaced += HandleBetPlaced;
                EventBus.Instance.OnRouletteBetRemoved += HandleBetRemoved;
                EventBus.Instance.OnRouletteBetsCleared += HandleBetsCleared;
                EventBus.Instance.OnRouletteBetRejected += HandleBetRejected;
                EventBus.Instance.OnRoulettePayout += HandlePayout;
                EventBus.Instance.OnBalanceUpdated += HandleBalanceUpdatedInt;
                EventBus.Instance.OnRouletteSpinComplete += HandleSpinAnimationComplete;
                EventBus.Instance.OnRouletteSpinStarted += HandleSpinStarted;
                EventBus.Instance.OnRouletteResult += HandleRouletteResult;
                EventBus.Instance.OnRouletteReconcileStarted += HandleReconcileStarted;
                EventBus.Instance.OnRouletteReconcileEnded += HandleReconcileEnded;
            }

            // Subscribe to button clicks
            if (spinButton != null)
                spinButton.onClick.AddListener(OnSpinClicked);

            // The clear button gets no onClick listener. Its tap-versus-hold behaviour comes only
            // from the EventTrigger entries built in SetupClearButtonLongPress.
            if (clearBetsButton != null)
                SetupClearButtonLongPress();

            if (repeatBetsButton != null)
                repeatBetsButton.onClick.AddListener(OnRepeatBetsClicked);

            if (backButton != null)
                backButton.onClick.AddListener(OnBackClicked);
        }

        /// <summary>
        /// Clearing the trigger list before adding entries keeps a disable/enable cycle from
        /// stacking duplicate handlers, since OnDisable does not remove these entries. It also
        /// discards any EventTrigger entries already set up on that button.
        /// </summary>
        private void SetupClearButtonLongPress()
        {
            // Add EventTrigger component if it doesn't exist
            var eventTrigger = clearBetsButton.GetComponent<UnityEngine.EventSystems.EventTrigger>();
            if (eventTrigger == null)
            {
                eventTrigger = clearBetsButton.gameObject.AddComponent<UnityEngine.EventSystems.EventTrigger>();
            }

            // Clear existing triggers
            eventTrigger.triggers.Clear();

            // Add PointerDown trigger
            var pointerDownEntry = new UnityEngine.EventSystems.EventTrigger.Entry();
            pointerDownEntry.eventID = UnityEngine.EventSystems.EventTriggerType.PointerDown;
            pointerDownEntry.callback.AddListener((data) => { OnClearButtonDown(); });
            eventTrigger.triggers.Add(pointerDownEntry);

            // Add PointerUp trigger
            var pointerUpEntry = new UnityEngine.EventSystems.EventTrigger.Entry();
            pointerUpEntry.eventID = UnityEngine.EventSystems.EventTriggerType.PointerUp;
            pointerUpEntry.callback.AddListener((data) => { OnClearButtonUp(); });
            eventTrigger.triggers.Add(pointerUpEntry);

            // Add PointerExit trigger to cancel if user moves away
            var pointerExitEntry = new UnityEngine.EventSystems.EventTrigger.Entry();
            pointerExitEntry.eventID = UnityEngine.EventSystems.EventTriggerType.PointerExit;
            pointerExitEntry.callback.AddListener((data) => { OnClearButtonExit(); });
            eventTrigger.triggers.Add(pointerExitEntry);
        }

        /// <summary>
        /// Presses are ignored outside a betting-capable phase. isClearButtonPressed then stays
        /// false, and the following pointer-up returns without undoing anything.
        /// </summary>
        private void OnClearButtonDown()
        {
            if (RouletteGameManager.Instance == null || !RouletteGameManager.Instance.CanPlaceBets)
                return;

            isClearButtonPressed = true;
            clearButtonPressTime = Time.time;
            longPressTriggered = false;

            // Start long-press coroutine
            if (longPressCoroutine != null)
                StopCoroutine(longPressCoroutine);
            longPressCoroutine = StartCoroutine(CheckLongPress());
        }

        /// <summary>
        /// Stopping the coroutine before checking longPressTriggered means a release shortly before
        /// longPressDuration is a plain tap and undoes exactly one bet.
        /// </summary>
        private void OnClearButtonUp()
        {
            if (!isClearButtonPressed)
                return;

            isClearButtonPressed = false;

            // Cancel long-press coroutine
            if (longPressCoroutine != null)
            {
                StopCoroutine(longPressCoroutine);
                longPressCoroutine = null;
            }

            // Trigger undo only if long press wasn't triggered
            if (!longPressTriggered)
            {
                OnUndoLastBetClicked();
            }
        }

        /// <summary>
        /// Dragging off the button cancels the whole gesture. isClearButtonPressed becomes false,
        /// so the later pointer-up returns early and neither undo nor clear happens.
        /// </summary>
        private void OnClearButtonExit()
        {
            // Cancel if user moves away from button
            isClearButtonPressed = false;
            longPressTriggered = false;

            if (longPressCoroutine != null)
            {
                StopCoroutine(longPressCoroutine);
                longPressCoroutine = null;
            }
        }

        /// <summary>
        /// Waits the hold duration, then acts only if the press is still live. With the default 0.5
        /// s, a finger held for 0.6 s clears all bets and the release does nothing more.
        /// </summary>
        private IEnumerator CheckLongPress()
        {
            yield return new WaitForSeconds(longPressDuration);

            // Check if still pressing
            if (isClearButtonPressed)
            {
                longPressTriggered = true;
                OnClearAllBetsClicked();
            }
        }

        /// <summary>
        /// Stops both coroutines so neither resumes or touches the UI while the object is inactive.
        /// A zoom stopped here is not rolled back; the container is reset the next time
        /// ResetBoardZoom runs.
        /// </summary>
        private void OnDisable()
        {
            // Restore normal screen timeout
            Screen.sleepTimeout = SleepTimeout.SystemSetting;

            // Unsubscribe from events
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnRoulettePhaseChanged -= HandlePhaseChanged;
                EventBus.Instance.OnRouletteBetPlaced -= HandleBetPlaced;
                EventBus.Instance.OnRouletteBetRemoved -= HandleBetRemoved;
                EventBus.Instance.OnRouletteBetsCleared -= HandleBetsCleared;
                EventBus.Instance.OnRouletteBetRejected -= HandleBetRejected;
                EventBus.Instance.OnRoulettePayout -= HandlePayout;
                EventBus.Instance.OnBalanceUpdated -= HandleBalanceUpdatedInt;
                EventBus.Instance.OnRouletteSpinComplete -= HandleSpinAnimationComplete;
                EventBus.Instance.OnRouletteSpinStarted -= HandleSpinStarted;
                EventBus.Instance.OnRouletteResult -= HandleRouletteResult;
                EventBus.Instance.OnRouletteReconcileStarted -= HandleReconcileStarted;
                EventBus.Instance.OnRouletteReconcileEnded -= HandleReconcileEnded;
            }

            if (spinButton != null)
                spinButton.onClick.RemoveListener(OnSpinClicked);

            if (repeatBetsButton != null)
                repeatBetsButton.onClick.RemoveListener(OnRepeatBetsClicked);

            if (backButton != null)
                backButton.onClick.RemoveListener(OnBackClicked);

            // Cleanup long-press coroutine
            if (longPressCoroutine != null)
            {
                StopCoroutine(longPressCoroutine);
                longPressCoroutine = null;
            }

            // If a zoom is stopped here, the spin-complete signal at the end of DelayedShowResults
            // is never sent for that spin.
            if (showResultsCoroutine != null)
            {
                StopCoroutine(showResultsCoroutine);
                showResultsCoroutine = null;
            }
        }

        /// <summary>
        /// Removes the wheel and view-transition handlers that Initialize added, since OnDisable
        /// leaves them in place, and ends the game on the manager.
        /// </summary>
        private void OnDestroy()
        {
            // Unsubscribe from controller events
            if (wheelController != null)
            {
                wheelController.OnSpinComplete -= HandleWheelSpinComplete;
                wheelController.OnBallLanding -= HandleBallLanding;
            }

            if (viewTransitionController != null)
            {
                viewTransitionController.OnTransitionToSpinComplete -= HandleTransitionToSpinComplete;
                viewTransitionController.OnTransitionToBettingComplete -= HandleTransitionToBettingComplete;
            }

            if (RouletteGameManager.Instance != null)
            {
                RouletteGameManager.Instance.EndGame();
            }
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Loads the selected table config from PlayerPrefs if table configs are available.
        /// </summary>
        private void LoadSelectedTableConfig()
        {
            // The saved value is an array index despite the key's name. A stored 5 with three
            // configs clamps to 2, and a negative value clamps to 0.
            int selectedIndex = PlayerPrefs.GetInt("Roulette_SelectedTableId", 0);
            if (tableConfigs != null && tableConfigs.Length > 0)
            {
                // After clamping, tableId is taken from the chosen config, so the id sent to
                // StartGame always matches the config handed to SetTableConfig.
                selectedIndex = Mathf.Clamp(selectedIndex, 0, tableConfigs.Length - 1);
                if (tableConfigs[selectedIndex] != null)
                {
                    tableConfig = tableConfigs[selectedIndex];
                    tableId = tableConfig.tableId;
                }
                else
                {
                    Log.W($"[RouletteSceneController] Table config at index {selectedIndex} is null, using default");
                }
            }
            else
            {
                Log.W("[RouletteSceneController] No table configs assigned, using Inspector default");
            }
        }

        /// <summary>
        /// LoadSelectedTableConfig has to run before the manager calls so SetTableConfig, StartGame
        /// and the chip rack all receive the selected table rather than the Inspector default. The
        /// game starts with the PlayerDataManager balance, or 0 when there is no instance.
        /// </summary>
        private void Initialize()
        {
            ShowLoading("Initializing...");

            // Load selected table config from PlayerPrefs if available
            LoadSelectedTableConfig();

            // Initialize game manager
            if (RouletteGameManager.Instance != null)
            {
                // Manager calls happen in the order config, API setup, then StartGame, and the
                // whole block is skipped when no RouletteGameManager exists.
                RouletteGameManager.Instance.SetTableConfig(tableConfig);
                RouletteGameManager.Instance.Initialize(apiConfig);
                
                // Start the game with player balance
                long playerBalance = PlayerDataManager.Instance?.Balance ?? 0;
                RouletteGameManager.Instance.StartGame(tableId, playerBalance);
            }

            // Initialize chip rack
            if (chipRackController != null && tableConfig != null)
            {
                chipRackController.Initialize(tableConfig.chipDenominations);
            }

            // Subscribe to wheel events
            if (wheelController != null)
            {
                // These subscriptions run once because Start runs once, and they last until
                // OnDestroy, across any disable/enable cycles.
                wheelController.OnSpinComplete += HandleWheelSpinComplete;
                wheelController.OnBallLanding += HandleBallLanding;
            }

            // Subscribe to view transition events
            if (viewTransitionController != null)
            {
                viewTransitionController.OnTransitionToSpinComplete += HandleTransitionToSpinComplete;
                viewTransitionController.OnTransitionToBettingComplete += HandleTransitionToBettingComplete;
            }

            // Hide win marker initially
            if (winMarker != null)
                winMarker.gameObject.SetActive(false);

            // Store original gameViewContainer scale and position
            if (gameViewContainer != null)
            {
                // Read before any zoom can happen, since zooms start only after a spin, so these
                // describe the untouched layout.
                originalContainerScale = gameViewContainer.localScale;
                originalContainerPosition = gameViewContainer.anchoredPosition;
                zoomInitialized = true;
            }

            // Update initial displays
            UpdateTableInfo();
            UpdateBalanceDisplay();
            UpdateTotalBetDisplay();
            UpdateButtonStates();

            HideLoading();

            // Counters are reset after the displays are built, and the session start is reported
            // immediately with the starting balance.
            sessionStartTime = Time.time;
            sessionStartingBalance = PlayerDataManager.Instance?.Balance ?? 0L;
            spinsInSession = 0;
            totalBetInSession = 0L;
            betCountInSession = 0;
            lastBetAmount = 0L;
            TrackSessionStarted();
        }

        #endregion

        #region Button Handlers

        /// <summary>
        /// Runs the manager's CanSpin check first. It then compares the staked total with the
        /// player's stored balance, moves to the spin view if needed, plays a medium haptic and
        /// asks the manager to spin.
        /// </summary>
        private void OnSpinClicked()
        {
            if (RouletteGameManager.Instance == null) return;
            if (!RouletteGameManager.Instance.CanSpin)
            {
                Log.W("[RouletteSceneController] Cannot spin - no bets placed or wrong phase");
                return;
            }
            
            var gameState = RouletteGameManager.Instance.GameState;
            long totalBet = gameState?.totalBetAmount ?? 0;
            long currentBalance = PlayerDataManager.Instance?.Balance ?? 0;
            
            // Compares against the full stored balance, not the displayed one that already has the
            // stake subtracted. For example, a balance of 1,000 with 1,200 staked shows the
            // low-balance prompt and no spin happens.
            if (totalBet > currentBalance)
            {
                ShowInsufficientBalanceNotification();
                return;
            }
            
            // Transition to spin view
            if (viewTransitionController != null && !viewTransitionController.IsInSpinView)
            {
                // The view change starts before Spin is called, so the wheel view is already
                // opening when the spin begins.
                viewTransitionController.TransitionToSpinView();
            }
            
            // Trigger spin button haptic (Medium)
            HapticsManager.Instance?.TriggerHaptic(HapticIntensity.Medium);
            RouletteGameManager.Instance.Spin();
        }

        /// <summary>
        /// Reached only from a short tap on the clear button; see OnClearButtonUp.
        /// </summary>
        private void OnUndoLastBetClicked()
        {
            if (RouletteGameManager.Instance == null) return;
            RouletteGameManager.Instance.UndoLastBet();
        }

        /// <summary>
        /// Reached only from a completed long press via CheckLongPress.
        /// </summary>
        private void OnClearAllBetsClicked()
        {
            if (RouletteGameManager.Instance == null) return;
            RouletteGameManager.Instance.ClearBets();
            HapticsManager.Instance?.TriggerHaptic(HapticIntensity.Medium);
        }

        /// <summary>
        /// The repeat button is enabled only while bets can be placed and the last spin had bets;
        /// see UpdateButtonStates.
        /// </summary>
        private void OnRepeatBetsClicked()
        {
            if (RouletteGameManager.Instance == null) return;
            RouletteGameManager.Instance.RepeatLastBets();
        }

        /// <summary>
        /// Session analytics is sent before EndGame, using the current PlayerDataManager balance.
        /// If there is no SceneTransitionManager, the game is ended but the scene stays loaded.
        /// </summary>
        private void OnBackClicked()
        {
            TrackSessionEnded("normal_exit");
            if (RouletteGameManager.Instance != null)
            {
                RouletteGameManager.Instance.EndGame();
            }

            // Return to lobby
            if (SceneTransitionManager.Instance != null)
            {
                SceneTransitionManager.Instance.LoadScene("MainHub", false);
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Counts every spin, but adds to the bet totals only when the staked amount is positive.
        /// For example, spinning with 300 staked adds 300 to totalBetInSession, adds 1 to
        /// betCountInSession and sets lastBetAmount to 300.
        /// </summary>
        private void HandleSpinStarted(LorlaVo.Managers.EventBus.RouletteSpinStartedEvent evt)
        {
            // Track session stats BEFORE bets are cleared
            spinsInSession++;
            long totalBetAmount = RouletteGameManager.Instance?.GameState?.totalBetAmount ?? 0;
            if (totalBetAmount > 0)
            {
                totalBetInSession += totalBetAmount;
                betCountInSession++;
                lastBetAmount = totalBetAmount;
            }

            // Starts the window in which payout and balance events are buffered rather than shown.
            // Dropping any leftover pending value keeps an earlier round's balance from being
            // applied after this spin.
            spinAnimationComplete = false;
            pendingBalanceUpdate = null;

            // Start continuous wheel haptic during spin
            if (HapticsManager.Instance != null)
            {
                HapticsManager.Instance.StartContinuousHaptic(HapticPattern.RouletteWheel);
            }
        }

        /// <summary>
        /// Handles the end of the whole spin sequence. It releases the buffered balance, stops the
        /// wheel haptic, plays win or lose feedback from the manager's last result, refreshes
        /// buttons and sends the CRM game_completed event.
        /// </summary>
        private void HandleSpinAnimationComplete()
        {
            spinAnimationComplete = true;

            // Stop continuous wheel haptic
            if (HapticsManager.Instance != null)
            {
                HapticsManager.Instance.StopContinuousHaptic();
            }

            // The balance shown here is the latest one buffered during the spin, so the displayed
            // number changes only after the zoom on the winning number has finished.
            if (pendingBalanceUpdate.HasValue)
            {
                UpdateBalanceDisplay(pendingBalanceUpdate.Value);
                pendingBalanceUpdate = null;
            }

            // Play win or lose SFX
            if (audioController != null && RouletteGameManager.Instance != null)
            {
                var finalResult = RouletteGameManager.Instance.GameState?.lastResult;
                if (finalResult != null)
                {
                    // The win branch needs a strictly positive net result. A net of exactly 0,
                    // where payout equals the stake, plays the lose sound and the light haptic.
                    if (finalResult.netResult > 0)
                    {
                        audioController.PlayWin(finalResult.totalPayout);
                        if (HapticsManager.Instance != null)
                        {
                            HapticsManager.Instance.TriggerNotification(HapticNotificationType.Success);
                        }
                    }
                    else
                    {
                        audioController.PlayLose();
                        if (HapticsManager.Instance != null)
                        {
                            HapticsManager.Instance.TriggerHaptic(HapticIntensity.Light);
                        }
                    }
                }
            }

            // Show play again controls
            UpdateButtonStates();

            // CRM Event: Game completed
            var crmForGame = CRM.CRMManager.Instance;
            if (crmForGame != null)
            {
                crmForGame.TriggerEvent("game_completed", new Dictionary<string, object>
                {
                    { "game_type", "roulette" }
                });
            }

            // In-app review: big roulette win (payout of 10x the bet or more)
            var lastResult = RouletteGameManager.Instance?.GameState?.lastResult;
            // Requires a positive stake and a payout of at least ten times it. For example, 100
            // staked and 1,000 paid qualifies, while 100 staked and 990 paid does not.
            if (lastResult != null && lastResult.totalBet > 0 && lastResult.totalPayout >= lastResult.totalBet * 10)
            {
                InAppReviewManager.Instance?.TryRequestReview("roulette_big_win");
            }
        }

        /// <summary>
        /// Entering Betting always hides the marker, resets the zoom and returns to the betting
        /// view if the wheel view is still up, whatever the animation state.
        /// </summary>
        private void HandlePhaseChanged(LorlaVo.Managers.EventBus.RoulettePhaseChangedEvent evt)
        {
            // During a running spin, only Spinning and BallLanding change the phase text. Later
            // phases such as ShowingResult or PayingOut that arrive before the animation finishes
            // leave the text unchanged.
            if (spinAnimationComplete ||
                evt.newPhase == RoulettePhase.Spinning ||
                evt.newPhase == RoulettePhase.BallLanding)
            {
                UpdatePhaseDisplay(evt.newPhase);
            }

            // Trigger view transitions based on phase changes
            if (evt.newPhase == RoulettePhase.Betting)
            {
                // Hide win marker when starting a new betting round
                HideWinMarker();

                // Reset board zoom when staring a new betting round
                ResetBoardZoom();

                // Only transition if we're in spin view
                if (viewTransitionController != null && viewTransitionController.IsInSpinView)
                {
                    viewTransitionController.TransitionToBettingView();
                }
            }

            UpdateButtonStates();
        }

        /// <summary>
        /// The balance is refreshed too because, during Betting, the shown balance subtracts the
        /// current stake; the same holds for removals and clears below.
        /// </summary>
        private void HandleBetPlaced(LorlaVo.Managers.EventBus.RouletteBetPlacedEvent evt)
        {
            UpdateTotalBetDisplay();
            UpdateBalanceDisplay();
            UpdateButtonStates();

            // Play chip place sound
            if (audioController != null)
                audioController.PlayChipPlace();
        }

        private void HandleBetRemoved(LorlaVo.Managers.EventBus.RouletteBetRemovedEvent evt)
        {
            UpdateTotalBetDisplay();
            UpdateBalanceDisplay();
            UpdateButtonStates();

            // Play chip remove sound
            if (audioController != null)
                audioController.PlayChipRemove();
        }

        private void HandleBetsCleared(LorlaVo.Managers.EventBus.RouletteBetsClearedEvent evt)
        {
            UpdateTotalBetDisplay();
            UpdateBalanceDisplay();
            UpdateButtonStates();
        }

        private void HandleBetRejected(LorlaVo.Managers.EventBus.RouletteBetRejectedEvent evt)
        {
            ShowInsufficientBalanceNotification();
        }

        /// <summary>
        /// While the spin sequence runs, the new balance is stored instead of shown and replaces
        /// any earlier pending value. HandleSpinAnimationComplete then displays it.
        /// </summary>
        private void HandlePayout(LorlaVo.Managers.EventBus.RoulettePayoutEvent evt)
        {
            if (!spinAnimationComplete)
            {
                pendingBalanceUpdate = evt.newBalance;
                return;
            }
            UpdateBalanceDisplay(evt.newBalance);
        }

        /// <summary>
        /// Follows the same buffering rule as HandlePayout. Whichever of the two events arrives
        /// last during a spin decides the balance that is finally shown.
        /// </summary>
        private void HandleBalanceUpdatedInt(long newBalance)
        {
            if (!spinAnimationComplete)
            {
                pendingBalanceUpdate = newBalance;
                return;
            }
            UpdateBalanceDisplay(newBalance);
        }

        /// <summary>
        /// Raised by the wheel controller when its animation stops. It tells the manager the
        /// landing is done, then moves back to the betting view, whose completion starts the result
        /// display in HandleTransitionToBettingComplete.
        /// </summary>
        private void HandleWheelSpinComplete()
        {
            // Stop continuous wheel haptic
            if (HapticsManager.Instance != null)
            {
                HapticsManager.Instance.StopContinuousHaptic();
            }

            // Notify game manager that landing is complete
            if (RouletteGameManager.Instance != null)
            {
                // The manager is told before the view transition begins, so its phase is expected
                // to be BallLanding or ShowingResult when the transition finishes and
                // HandleTransitionToBettingComplete checks it.
                RouletteGameManager.Instance.OnBallLandingComplete();
            }
            
            // Transition back to betting view after ball lands
            if (viewTransitionController != null && viewTransitionController.IsInSpinView)
            {
                viewTransitionController.TransitionToBettingView();
            }
        }

        private void HandleBallLanding()
        {
            if (audioController != null)
                audioController.PlayBallLand();

            // Heavy haptic as the ball lands
            HapticsManager.Instance?.TriggerHaptic(HapticIntensity.Heavy);
        }

        /// <summary>
        /// Only stores the result. Nothing is drawn until the view has returned to betting, because
        /// the marker sits on the betting board.
        /// </summary>
        private void HandleRouletteResult(LorlaVo.Managers.EventBus.RouletteResultEvent evt)
        {
            // Store winning number for delayed marker placement
            pendingWinningNumber = evt.winningNumber;
            pendingWinningColor = evt.winningColor;
        }

        private void HandleTransitionToSpinComplete()
        {
        }

        /// <summary>
        /// The betting-view transition is started both after a spin and when a new Betting phase
        /// begins. The phase check separates the two, so only the post-spin return shows the marker
        /// and starts the zoom.
        /// </summary>
        private void HandleTransitionToBettingComplete()
        {
            // Show win marker and results when transition back to betting completes
            if (RouletteGameManager.Instance != null && 
                (RouletteGameManager.Instance.CurrentPhase == RoulettePhase.BallLanding || 
                 RouletteGameManager.Instance.CurrentPhase == RoulettePhase.ShowingResult))
            {
                // Show win marker at winning position
                ShowWinMarkerAtNumber(pendingWinningNumber);
                
                // Start delayed results panel
                if (showResultsCoroutine != null)
                    StopCoroutine(showResultsCoroutine);
                // Any earlier zoom sequence is stopped first, so only one sequence can move the
                // container and send the spin-complete signal.
                showResultsCoroutine = StartCoroutine(DelayedShowResults());
            }
            else
            {
                // Just update buttons for normal transition back to betting
                UpdateButtonStates();
            }
        }

        #endregion

        #region UI Updates

        private void UpdateTableInfo()
        {
            if (tableNameText != null && tableConfig != null)
            {
                tableNameText.text = tableConfig.tableName;
            }
        }

        /// <summary>
        /// An explicit balance overrides the stored one. In Betting the current stake is then
        /// subtracted: a balance of 10,000 with 2,500 staked shows 7.5K.
        /// </summary>
        private void UpdateBalanceDisplay(long? balance = null)
        {
            if (balanceText == null) return;

            long playerBalance = balance ?? (PlayerDataManager.Instance?.Balance ?? 0);
            // Outside Betting nothing is subtracted, so a balance passed in after a spin is shown
            // as it is.
            if (RouletteGameManager.Instance != null && 
                RouletteGameManager.Instance.CurrentPhase == RoulettePhase.Betting)
            {
                long betAmount = RouletteGameManager.Instance.GameState?.totalBetAmount ?? 0;
                playerBalance -= betAmount;
            }
            balanceText.text = $"Balance: <font=\"Lorlavo-icons SDF\">c</font> {FormatChipAmount(playerBalance)}";
        }

        private void UpdateTotalBetDisplay()
        {
            if (totalBetText == null) return;

            long totalBet = RouletteGameManager.Instance?.GameState?.totalBetAmount ?? 0;
            totalBetText.text = $"Bet: <font=\"Lorlavo-icons SDF\">c</font> {FormatChipAmount(totalBet)}";
        }

        private void UpdatePhaseDisplay(RoulettePhase phase)
        {
            if (phaseText == null) return;

            // Any phase not listed here blanks the phase text.
            string message = phase switch
            {
                RoulettePhase.Idle => "Waiting...",
                RoulettePhase.Betting => "Place Your Bets",
                RoulettePhase.Spinning => "No More Bets",
                RoulettePhase.BallLanding => "Ball Landing...",
                RoulettePhase.ShowingResult => "Result",
                RoulettePhase.PayingOut => "Paying Out",
                RoulettePhase.Finished => "Spin Again?",
                _ => ""
            };

            phaseText.text = message;
        }

        /// <summary>
        /// All three flags fall back to false or zero when the manager or its game state is
        /// missing, which disables every action button.
        /// </summary>
        private void UpdateButtonStates()
        {
            bool canPlaceBets = RouletteGameManager.Instance?.CanPlaceBets ?? false;
            bool canSpin = RouletteGameManager.Instance?.CanSpin ?? false;
            int betCount = RouletteGameManager.Instance?.GameState?.currentBets?.Count ?? 0;
            bool hasLastBets = (RouletteGameManager.Instance?.GameState?.lastSpinBets?.Count ?? 0) > 0;

            // The spin button needs both the manager's CanSpin and at least one current bet.
            if (spinButton != null)
                spinButton.interactable = canSpin && betCount > 0;

            if (clearBetsButton != null)
                clearBetsButton.interactable = canPlaceBets && betCount > 0;

            if (repeatBetsButton != null)
                repeatBetsButton.interactable = canPlaceBets && hasLastBets;
        }

        private void ShowLoading(string message)
        {
            if (loadingPanel != null)
                loadingPanel.SetActive(true);

            if (loadingText != null)
                loadingText.text = message;
        }

        private void HideLoading()
        {
            if (loadingPanel != null)
                loadingPanel.SetActive(false);
        }

        /// <summary>
        /// Scales by powers of a thousand with one decimal place, for example 2,500,000 becomes
        /// 2.5M and 2,500 becomes 2.5K. Values under 1,000, including negatives, go to
        /// UtilitiesManager.FormatNumber.
        /// </summary>
        private string FormatChipAmount(long amount)
        {
            // The check for millions comes first so that amounts of a million or more are never
            // shown in K.
            if (amount >= 1000000)
                return $"{amount / 1000000f:F1}M";
            if (amount >= 1000)
                return $"{amount / 1000f:F1}K";
            return UtilitiesManager.FormatNumber(amount, 4);
        }

        #endregion

        #region Win Marker Methods


        /// <summary>
        /// Places the marker at the anchored position the board controller reports for the number.
        /// It assumes winMarker is laid out in the same parent space as the board's number cells.
        /// </summary>
        private void ShowWinMarkerAtNumber(int winningNumber)
        {
            if (winMarker == null || boardController == null)
            {
                Log.W("[RouletteSceneController] WinMarker or BoardController not assigned");
                return;
            }

            // Get the anchored position for this number from the board controller
            Vector2 anchoredPosition = boardController.GetAnchoredPositionForNumber(winningNumber);

            // Set the marker position
            winMarker.anchoredPosition = anchoredPosition;

            // Show the marker
            winMarker.gameObject.SetActive(true);
        }

        private void HideWinMarker()
        {
            if (winMarker != null)
            {
                winMarker.gameObject.SetActive(false);
            }
        }

        #endregion

        #region Zoom Effects

        /// <summary>
        /// Runs the post-spin result display: hide the side UI, zoom in on the winning number,
        /// hold, zoom out, show the UI again, then signal spin completion on the EventBus.
        /// HandleSpinAnimationComplete, subscribed to OnRouletteSpinComplete, runs the end-of-spin
        /// work.
        /// </summary>
        private IEnumerator DelayedShowResults()
        {
            Vector2 winningNumberPosition = boardController.GetAnchoredPositionForNumber(pendingWinningNumber);
            Vector2 bettingBoardPosition = bettingBoardTransform != null ? bettingBoardTransform.anchoredPosition : Vector2.zero;
            Vector2 bettingViewPosition = bettingViewTransform != null ? bettingViewTransform.anchoredPosition : Vector2.zero;
            // Adds up the anchored positions of the number, the board and the betting view,
            // treating each as an offset inside its parent. The result approximates where the
            // number sits within gameViewContainer, and zoomPositionOffset corrects what that sum
            // leaves out.
            Vector2 totalBoardPosition = winningNumberPosition + bettingBoardPosition + bettingViewPosition + zoomPositionOffset;

            // Hide UI elements before zoom
            SetZoomUIVisibility(false);

            // Each zoom runs as a nested coroutine and must finish before the next step. The
            // zoom-out passes Vector2.zero, but ZoomToPosition ignores the position for scales of
            // 1 or less and returns to the original position.
            yield return StartCoroutine(ZoomToPosition(totalBoardPosition, zoomScale, zoomInDuration));

            // Hold zoom
            yield return new WaitForSeconds(zoomHoldDuration);

            // Zoom back out
            yield return StartCoroutine(ZoomToPosition(Vector2.zero, 1f, zoomOutDuration));

            // Show UI elements after zoom
            SetZoomUIVisibility(true);

            // Signal that spin is complete
            if (EventBus.Instance != null)
                EventBus.Instance.TriggerRouletteSpinComplete();

            // Cleared only when the sequence runs to its end. A sequence stopped early is cleared
            // by whoever stopped it.
            showResultsCoroutine = null;
        }

        private void SetZoomUIVisibility(bool visible)
        {
            if (chipRackObject != null)
                chipRackObject.SetActive(visible);

            if (controlPanelObject != null)
                controlPanelObject.SetActive(visible);

            if (infoPanelObject != null)
                infoPanelObject.SetActive(visible);
        }

        /// <summary>
        /// Moves gameViewContainer from its current scale and position to the target over the
        /// duration, using ease-out cubic. It ends exactly on the target values, and it does
        /// nothing at all without a container or captured originals.
        /// </summary>
        private IEnumerator ZoomToPosition(Vector2 targetPosition, float targetScale, float duration)
        {
            if (gameViewContainer == null || !zoomInitialized)
                yield break;

            Vector3 startScale = gameViewContainer.localScale;
            Vector2 startPosition = gameViewContainer.anchoredPosition;

            // Calculate offset to keep targetPosition within container bounds when scaled
            Vector2 targetOffset;
            // Only a scale above 1 aims at a point. Any scale of 1 or less goes back to the
            // original anchored position.
            if (targetScale > 1f)
            {
                Vector2 containerSize = gameViewContainer.rect.size;
                Vector2 pivot = gameViewContainer.pivot;
                Vector2 centerOffset = new Vector2(containerSize.x * (0.5f - pivot.x), containerSize.y * (0.5f - pivot.y));
                // Shifts the container so the target point ends up where the container's centre
                // was, with the pivot accounted for. With a centred pivot at origin, scale 2 and
                // target (100, 50), the offset is (-200, -100). With pivot (0, 0) on a 1000×800
                // container, the centre correction is (500, 400) × (1 − 2), which gives (-700,
                // -500).
                targetOffset = (originalContainerPosition + centerOffset * (1f - targetScale)) - (targetPosition * targetScale);
            }
            else
            {
                targetOffset = originalContainerPosition;
            }

            // Scale is always relative to the original scale, so several zooms in a row do not
            // compound.
            Vector3 finalScale = originalContainerScale * targetScale;

            float elapsed = 0f;
            // Halfway through, t = 0.5 eases to 0.875, so most of the movement happens early. A
            // duration of 0 skips the loop and jumps straight to the final values below.
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / duration;

                // Ease out cubic
                float easedT = 1f - Mathf.Pow(1f - t, 3f);

                gameViewContainer.localScale = Vector3.Lerp(startScale, finalScale, easedT);
                gameViewContainer.anchoredPosition = Vector2.Lerp(startPosition, targetOffset, easedT);

                yield return null;
            }

            // On the last frame t can pass 1. Lerp clamps it, and these assignments remove any
            // leftover difference.
            gameViewContainer.localScale = finalScale;
            gameViewContainer.anchoredPosition = targetOffset;
        }

        /// <summary>
        /// Snaps back without animating and always reshows the hidden panels, so a zoom interrupted
        /// by the object being disabled still ends with a normal layout once betting resumes.
        /// </summary>
        private void ResetBoardZoom()
        {
            // Immediately reset gameViewContainer to original state
            if (gameViewContainer != null && zoomInitialized)
            {
                gameViewContainer.localScale = originalContainerScale;
                gameViewContainer.anchoredPosition = originalContainerPosition;
            }

            // Show UI elements (they were hidden during zoom)
            SetZoomUIVisibility(true);
        }

        #endregion

        #region Session Tracking

        /// <summary>
        /// Uses the Inspector tableId and the selected config's name and stake level, with
        /// "unknown" when no config is set. Sends the starting balance captured just before.
        /// </summary>
        private void TrackSessionStarted()
        {
            AmplitudeManager.Instance?.TrackEvent("roulette_session_started", new Dictionary<string, object>
            {
                { "table_id", tableId },
                { "table_name", tableConfig?.tableName ?? "unknown" },
                { "stake_level", tableConfig?.stakeLevel ?? "unknown" },
                { "starting_balance", sessionStartingBalance }
            });

            AmplitudeManager.Instance?.TrackFirstGamePlayedIfNeeded("roulette");
        }

        private void TrackSessionEnded(string reason)
        {
            // Duration is reported as 0 if the start time was never set above 0. Profit or loss is
            // the current stored balance minus the balance captured in Initialize, for example
            // 8,000 − 10,000 = −2,000.
            float sessionDurationSeconds = sessionStartTime > 0 ? Time.time - sessionStartTime : 0f;
            long currentBalance = PlayerDataManager.Instance?.Balance ?? 0;
            long profitLoss = currentBalance - sessionStartingBalance;
            long minBetValue = tableConfig != null ? tableConfig.minBet : 0;

            AmplitudeManager.Instance?.TrackEvent("roulette_session_ended", new Dictionary<string, object>
            {
                { "table_id", tableId },
                { "stake_level", tableConfig?.stakeLevel ?? "unknown" },
                { "reason", reason },
                { "session_duration_seconds", Mathf.RoundToInt(sessionDurationSeconds) },
                { "spins_played", spinsInSession },
                { "starting_balance", sessionStartingBalance },
                { "ending_balance", currentBalance },
                { "profit_loss", profitLoss },
                { "total_bet", totalBetInSession },
                { "bet_amount", lastBetAmount },
                { "min_bet", minBetValue },
                { "bet_count", betCountInSession }
            });
            // Called only from OnBackClicked in this file, after the analytics event has been
            // queued.
            SessionCounters.RecordSessionEnd("roulette");
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Called after results animation completes to trigger spin again controls.
        /// </summary>
        public void OnResultDisplayComplete()
        {
            // This method and the two below only forward to the game manager and do nothing when
            // there is no RouletteGameManager instance.
            if (RouletteGameManager.Instance != null)
            {
                RouletteGameManager.Instance.OnResultDisplayComplete();
            }
        }

        /// <summary>
        /// Called after payout animation completes.
        /// </summary>
        public void OnPayoutComplete()
        {
            if (RouletteGameManager.Instance != null)
            {
                RouletteGameManager.Instance.OnPayoutComplete();
            }
        }

        /// <summary>
        /// Called when ready for next round.
        /// </summary>
        public void OnReadyForNextRound()
        {
            if (RouletteGameManager.Instance != null)
            {
                RouletteGameManager.Instance.OnReadyForNextRound();
            }
        }

        #endregion

        #region Notifications

        /// <summary>
        /// RebuyOfferPromptService gets the first chance to handle the shortfall. The plain
        /// notification with a dismiss button is built only when that service declines.
        /// </summary>
        private void ShowInsufficientBalanceNotification()
        {
            if (RebuyOfferPromptService.TryShowRebuyPrompt("roulette", generalNotificationPrefab,
                    "Not enough chips to cover that bet."))
            {
                return;
            }

            // Skips a second notification while one from this method is still on screen or while
            // the rebuy service's prompt is showing.
            if (insufficientBalanceNotifInstance != null || RebuyOfferPromptService.IsPromptShowing) return;

            Transform parent = GetNotificationParent();
            if (generalNotificationPrefab == null || parent == null)
            {
                Log.W("[RouletteSceneController] Cannot show notification - prefab or parent is null");
                return;
            }

            // The instance is saved before setup so that another rejection arriving during setup
            // is caught by the guard above.
            var notifInstance = Instantiate(generalNotificationPrefab, parent);
            insufficientBalanceNotifInstance = notifInstance;

            var controller = notifInstance.GetComponent<GeneralNotificationController>();
            if (controller == null)
            {
                controller = notifInstance.AddComponent<GeneralNotificationController>();
                controller.AutoWireReferences();
            }

            controller.ShowWithButton(
                "Not enough chips to cover that bet. Undo your bets or get more chips to continue.",
                "DISMISS",
                () =>
                {
                    Destroy(notifInstance);
                }
            );
        }

        #endregion

        #region Reconcile (Stuck Spin Recovery) Handlers

        /// <summary>
        /// Any earlier reconcile notice is destroyed first, so at most one stays on screen and the
        /// field always points at the live one.
        /// </summary>
        private void HandleReconcileStarted(LorlaVo.Managers.EventBus.RouletteReconcileStartedEvent evt)
        {
            Transform parent = GetNotificationParent();
            if (generalNotificationPrefab == null || parent == null)
            {
                Log.W("[RouletteSceneController] Cannot show reconcile notification - prefab or parent is null");
                return;
            }

            // Runs only after the prefab and parent checks pass. If they fail, an earlier notice
            // is left as it was.
            if (reconcileNotificationInstance != null)
            {
                Destroy(reconcileNotificationInstance);
                reconcileNotificationInstance = null;
            }

            reconcileNotificationInstance = Instantiate(generalNotificationPrefab, parent);
            var controller = reconcileNotificationInstance.GetComponent<GeneralNotificationController>();
            if (controller == null)
            {
                controller = reconcileNotificationInstance.AddComponent<GeneralNotificationController>();
                controller.AutoWireReferences();
            }

            // No auto-dismiss — destroyed when the reconcile ends
            controller.ShowMessage("Connection slow - checking result...", 0f);
        }

        /// <summary>
        /// The waiting notice is removed for every outcome before the outcome-specific message is
        /// chosen.
        /// </summary>
        private void HandleReconcileEnded(LorlaVo.Managers.EventBus.RouletteReconcileEndedEvent evt)
        {
            if (reconcileNotificationInstance != null)
            {
                Destroy(reconcileNotificationInstance);
                reconcileNotificationInstance = null;
            }

            // Found shows nothing more. NotFound shows a dismiss-only message. Failed shows a
            // message whose button loads the MainHub scene, and only when that button is pressed.
            switch (evt.result)
            {
                case EventBus.RouletteReconcileResult.Found:
                    break;

                case EventBus.RouletteReconcileResult.NotFound:
                    ShowReconcileOutcomeNotification("Connection issue - your bet has been refunded. Please try again.", "OK", null);
                    break;

                case EventBus.RouletteReconcileResult.Failed:
                    ShowReconcileOutcomeNotification(
                        "Connection issue - returning to lobby. Your balance is up to date.",
                        "RETURN TO LOBBY",
                        () =>
                        {
                            if (SceneTransitionManager.Instance != null)
                            {
                                SceneTransitionManager.Instance.LoadScene("MainHub", false);
                            }
                        });
                    break;
            }
        }

        /// <summary>
        /// The button first destroys its own notification and then runs the optional extra action.
        /// A null action only dismisses the notification.
        /// </summary>
        private void ShowReconcileOutcomeNotification(string message, string buttonLabel, System.Action onClick)
        {
            Transform parent = GetNotificationParent();
            if (generalNotificationPrefab == null || parent == null)
            {
                Log.W("[RouletteSceneController] Cannot show reconcile outcome notification - prefab or parent is null");
                return;
            }

            var notifInstance = Instantiate(generalNotificationPrefab, parent);
            var controller = notifInstance.GetComponent<GeneralNotificationController>();
            if (controller == null)
            {
                controller = notifInstance.AddComponent<GeneralNotificationController>();
                controller.AutoWireReferences();
            }

            controller.ShowWithButton(message, buttonLabel, () =>
            {
                Destroy(notifInstance);
                onClick?.Invoke();
            });
        }

        /// <summary>
        /// Falls back to whichever Canvas FindObjectOfType returns first. It returns null when the
        /// scene has none, and every caller then logs a warning and shows nothing.
        /// </summary>
        private Transform GetNotificationParent()
        {
            if (notificationParent != null) return notificationParent;
            var canvas = FindObjectOfType<Canvas>();
            return canvas != null ? canvas.transform : null;
        }

        #endregion
    }
}
