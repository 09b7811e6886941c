/*
 * Coordinates the PowerPump scene. On enable it keeps the screen awake and connects handlers to
 * the game manager's events and to the global EventBus balance event; on disable it undoes both.
 * Start sets up the ambience track, then InitializeScene hands the game manager to the UI, loads
 * the stored auth token, seeds the bet controller and balance, asks the manager about an active
 * game, shows the betting phase and begins session analytics. Most handlers forward game events to
 * the UI controller. Round failures and cashouts also count a played game and send a CRM event,
 * and those counters feed the one-shot TrackSessionEnded summary.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using LorlaVo.Managers;
using LorlaVo.CRM;
using LorlaVo.UI;
using LorlaVo.Utilities;

namespace LorlaVo.PowerPump
{
    /// <summary>
    /// Scene controller for PowerPump game.
    /// Minimal coordinator - receives events from GameManager, directs to UIController,
    /// handles lifecycle and scene-specific setup.
    /// </summary>
    public class PowerPumpSceneController : MonoBehaviour
    {
        /// <summary>
        /// Both are optional: every use is null-guarded, so a missing reference turns the related
        /// feature off instead of throwing.
        /// </summary>
        [Header("Components")]
        [SerializeField] private PowerPumpGameManager gameManager;
        [SerializeField] private PowerPumpUIController uiController;

        [Header("Notifications")]
        [Tooltip("GeneralNotification prefab — used for interrupted-session refund toast")]
        [SerializeField] private GameObject generalNotificationPrefab;
        [Tooltip("Parent canvas/transform for the GeneralNotification toast")]
        [SerializeField] private Transform notificationParent;

        // Session tracking
        private float sessionStartTime;
        private long sessionStartingBalance;
        private int gamesPlayedInSession;
        private bool hasTrackedSessionEnd;

        #region Unity Lifecycle

        /// <summary>
        /// OnEnable runs before Start, so the handlers are already connected when InitializeScene
        /// calls CheckForActiveGame, and any event raised during that call reaches the UI.
        /// </summary>
        private void OnEnable()
        {
            // Disable screen dimming/sleep during gameplay
            Screen.sleepTimeout = SleepTimeout.NeverSleep;

            SubscribeToGameEvents();
            SubscribeToGlobalEvents();
        }

        private void OnDisable()
        {
            // Re-enable screen dimming/sleep when leaving gameplay
            Screen.sleepTimeout = SleepTimeout.SystemSetting;

            UnsubscribeFromGameEvents();
            UnsubscribeFromGlobalEvents();
        }

        private void Start()
        {
            // Audio is handled before scene initialisation, and both run only once per Start.
            StartCasinoAmbienceMusic();
            InitializeScene();
        }

        /// <summary>
        /// Start casino ambience music for PowerPump.
        /// </summary>
        private void StartCasinoAmbienceMusic()
        {
            if (AudioManager.Instance != null)
            {
                // The ambience restarts only if this track is not already playing, so re-entering
                // the scene does not interrupt it; other music is stopped before the ambience
                // begins.
                bool isCurrentTrackPowerPump = AudioManager.Instance.IsAmbiencePlaying() &&
                    AudioManager.Instance.GetCurrentAmbienceTrack() == "powerpump_ambience";

                if (!isCurrentTrackPowerPump)
                {
                    if (AudioManager.Instance.IsMusicPlaying())
                    {
                        AudioManager.Instance.StopMusic(true);
                    }

                    AudioManager.Instance.PlayAmbience("powerpump_ambience", true);
                }
            }
        }

        #endregion

        #region Initialization

        private void InitializeScene()
        {
            // Initialize UI with game manager reference
            if (uiController != null && gameManager != null)
            {
                uiController.Initialize(gameManager);
            }

            // Load auth token and initialize
            if (gameManager != null)
            {
                // Only the first element of the stored token tuple is used. An empty or missing
                // token leaves the game manager without one.
                var (token, _, _) = Storage.SecureStorage.LoadAuthTokens();
                if (!string.IsNullOrEmpty(token))
                {
                    gameManager.SetAuthToken(token);
                }

                // Initialize pump display with config
                if (uiController?.PumpDisplay != null)
                {
                    gameManager.SetPumpDisplayController(uiController.PumpDisplay);
                }
            }

            // Setup bet controller with config and balance
            if (uiController?.BetController != null && gameManager != null)
            {
                // If there is no player data manager, the bet controller gets 10000 as its
                // starting balance, while the session start below records 0 in the same case.
                var balance = PlayerDataManager.Instance?.Balance ?? 10000L;
                uiController.BetController.Initialize(gameManager.Config, balance);
            }

            // Update balance display
            if (uiController != null && PlayerDataManager.Instance != null)
            {
                uiController.UpdateBalance(PlayerDataManager.Instance.Balance);
            }

            // Initialize default UI values
            InitializeUIDefaults();

            // Check for active game first
            gameManager?.CheckForActiveGame();

            // Set phase to betting (if no active game)
            uiController?.SetPhase(PowerPumpPhase.Betting);

            // Initialize session tracking
            sessionStartTime = Time.time;
            // Starting balance kept so that TrackSessionEnded can report profit_loss as ending
            // minus starting balance.
            sessionStartingBalance = PlayerDataManager.Instance?.Balance ?? 0;
            gamesPlayedInSession = 0;
            // Clearing the flag allows one end-of-session event per initialisation.
            hasTrackedSessionEnd = false;

            // Track session started
            TrackSessionStarted();
        }

        private void InitializeUIDefaults()
        {
            // Initialize cumulative winnings to 0
            uiController?.UpdateCumulativeWinnings(0);

            // Initialize round params with defaults (will be updated when game manager loads config)
            var defaultParams = new RoundParams { Round = 1, Target = 0f, MarginPercent = 0f, MarginValue = 0f };
            uiController?.UpdateRoundParams(defaultParams);

            // Initialize pump display
            if (uiController?.PumpDisplay != null)
            {
                uiController.PumpDisplay.Reset();
            }
        }

        #endregion

        #region Event Subscriptions

        /// <summary>
        /// With no game manager nothing is connected, and the matching unsubscribe also returns
        /// early.
        /// </summary>
        private void SubscribeToGameEvents()
        {
            if (gameManager == null) return;

            gameManager.OnPhaseChanged.AddListener(HandlePhaseChanged);
            gameManager.OnRoundParamsReceived.AddListener(HandleRoundParams);
            gameManager.OnRoundWon.AddListener(HandleRoundWon);
            gameManager.OnRoundFailed.AddListener(HandleRoundFailed);
            gameManager.OnCashedOut.AddListener(HandleCashedOut);
            gameManager.OnCumulativeWinningsChanged.AddListener(HandleWinningsChanged);
            gameManager.OnBalanceUpdated.AddListener(HandleBalanceUpdated);
            gameManager.OnPumpingStarted.AddListener(HandlePumpingStarted);
            gameManager.OnPumpingStopped.AddListener(HandlePumpingStopped);
            gameManager.OnError.AddListener(HandleError);
            gameManager.OnInterruptedRefund.AddListener(HandleInterruptedRefund);
        }

        /// <summary>
        /// Must mirror SubscribeToGameEvents listener for listener; RemoveListener only detaches a
        /// handler that matches the same method on this instance.
        /// </summary>
        private void UnsubscribeFromGameEvents()
        {
            if (gameManager == null) return;

            gameManager.OnPhaseChanged.RemoveListener(HandlePhaseChanged);
            gameManager.OnRoundParamsReceived.RemoveListener(HandleRoundParams);
            gameManager.OnRoundWon.RemoveListener(HandleRoundWon);
            gameManager.OnRoundFailed.RemoveListener(HandleRoundFailed);
            gameManager.OnCashedOut.RemoveListener(HandleCashedOut);
            gameManager.OnCumulativeWinningsChanged.RemoveListener(HandleWinningsChanged);
            gameManager.OnBalanceUpdated.RemoveListener(HandleBalanceUpdated);
            gameManager.OnPumpingStarted.RemoveListener(HandlePumpingStarted);
            gameManager.OnPumpingStopped.RemoveListener(HandlePumpingStopped);
            gameManager.OnError.RemoveListener(HandleError);
            gameManager.OnInterruptedRefund.RemoveListener(HandleInterruptedRefund);
        }

        /// <summary>
        /// If EventBus has no instance at enable time, this scene never receives global balance
        /// updates.
        /// </summary>
        private void SubscribeToGlobalEvents()
        {
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnBalanceUpdated += HandleGlobalBalanceUpdated;
            }
        }

        private void UnsubscribeFromGlobalEvents()
        {
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnBalanceUpdated -= HandleGlobalBalanceUpdated;
            }
        }

        #endregion

        #region Event Handlers

        private void HandlePhaseChanged(PowerPumpPhase phase)
        {
            uiController?.SetPhase(phase);
        }

        private void HandleRoundParams(RoundParams roundParams)
        {
            uiController?.UpdateRoundParams(roundParams);
        }

        private void HandleRoundWon(RoundWinResult result)
        {
            uiController?.ShowRoundWin(result);
        }

        private void HandleRoundFailed(RoundFailResult result)
        {
            // Only failures and cashouts count as played games; a round win does not change the
            // counter.
            gamesPlayedInSession++;
            uiController?.ShowRoundFail(result);

            // Track game completed for quest progression (game-specific event only, no "total" event)
            CRMManager.Instance?.TriggerEvent("game_completed", new Dictionary<string, object>
            {
                { "game_type", "powerpump" }
            });
        }

        private void HandleCashedOut(CashoutResult result)
        {
            gamesPlayedInSession++;
            uiController?.ShowCashoutResult(result);

            // Track game completed for quest progression (game-specific event only, no "total" event)
            CRMManager.Instance?.TriggerEvent("game_completed", new Dictionary<string, object>
            {
                { "game_type", "powerpump" }
            });

            // Request in-app review on cashout (high-emotion moment)
            Managers.InAppReviewManager.Instance?.TryRequestReview("powerpump_cashout");
        }

        private void HandleWinningsChanged(long winnings)
        {
            uiController?.UpdateCumulativeWinnings(winnings);
        }

        /// <summary>
        /// Game-manager balance changes update both the header display and the bet controller's
        /// limit; HandleGlobalBalanceUpdated does the same for EventBus updates.
        /// </summary>
        private void HandleBalanceUpdated(long balance)
        {
            uiController?.UpdateBalance(balance);
            uiController?.BetController?.UpdateBalance(balance);
        }

        private void HandlePumpingStarted(float pumpRate)
        {
            if (uiController?.PumpDisplay != null)
            {
                uiController.PumpDisplay.SetSimulatedRate(pumpRate);
            }
        }

        private void HandlePumpingStopped()
        {
            if (uiController?.PumpDisplay != null)
            {
                uiController.PumpDisplay.PausePumping();
            }
        }

        // Toast the refund so users aren't silently confused
        // when they re-open PowerPump to an active session.
        private void HandleInterruptedRefund(InterruptedRefund refund)
        {
            // Null refunds and amounts of zero or less show nothing.
            if (refund == null || refund.amount <= 0) return;

            var amountText = LorlaVo.Managers.UtilitiesManager.FormatNumber(refund.amount, 4);
            var message = $"Your previous session was interrupted. {amountText} chips have been refunded.";

            if (generalNotificationPrefab != null && notificationParent != null)
            {
                GeneralNotificationController.ShowNotification(
                    generalNotificationPrefab,
                    notificationParent,
                    message,
                    4f
                );
            }
            else
            {
                // Logged as a warning with the full message when the toast cannot be shown, so the
                // refund text is still recorded.
                Log.W($"[PowerPump] generalNotificationPrefab or notificationParent not wired — refund toast skipped: {message}");
            }
        }

        private void HandleError(string error)
        {
            // Errors are logged first and then passed to the UI as the same text.
            Log.E($"[PowerPump] Error: {error}");
            uiController?.ShowError(error);
        }

        /// <summary>
        /// Same two UI updates as HandleBalanceUpdated, in the opposite order, for balance changes
        /// from outside this game.
        /// </summary>
        private void HandleGlobalBalanceUpdated(long balance)
        {
            uiController?.BetController?.UpdateBalance(balance);
            uiController?.UpdateBalance(balance);
        }

        #endregion

        #region Session Tracking

        /// <summary>
        /// Track session started event.
        /// </summary>
        private void TrackSessionStarted()
        {
            var eventParams = new Dictionary<string, object>
            {
                { "starting_balance", sessionStartingBalance }
            };
            // Also reports a first game played for "powerpump" through
            // TrackFirstGamePlayedIfNeeded.
            AmplitudeManager.Instance?.TrackEvent("powerpump_session_started", eventParams);
            AmplitudeManager.Instance?.TrackFirstGamePlayedIfNeeded("powerpump");
        }

        /// <summary>
        /// Track session ended event with summary.
        /// Called when leaving the scene.
        /// </summary>
        public void TrackSessionEnded(string reason = "normal_exit")
        {
            // Later calls return here, so the summary is sent at most once per InitializeScene.
            if (hasTrackedSessionEnd) return;
            hasTrackedSessionEnd = true;

            // A start time of 0, also the field's value before InitializeScene runs, reports a
            // duration of 0.
            float sessionDurationSeconds = sessionStartTime > 0 ? Time.time - sessionStartTime : 0f;
            long endingBalance = PlayerDataManager.Instance?.Balance ?? 0;
            // Example: start 10000 and end 12500 give profit_loss 2500; a loss gives a negative
            // value.
            long balanceChange = endingBalance - sessionStartingBalance;

            var eventParams = new Dictionary<string, object>
            {
                { "reason", reason },
                { "session_duration_seconds", Mathf.RoundToInt(sessionDurationSeconds) },
                { "games_played", gamesPlayedInSession },
                { "starting_balance", sessionStartingBalance },
                { "ending_balance", endingBalance },
                { "profit_loss", balanceChange }
            };
            AmplitudeManager.Instance?.TrackEvent("powerpump_session_ended", eventParams);
            // Recorded after the Amplitude event, for the same "powerpump" session.
            LorlaVo.Analytics.SessionCounters.RecordSessionEnd("powerpump");
        }

        #endregion

        #region Public Accessors

        /// <summary>
        /// Read-only access to the serialized references; either may be null if it was not assigned
        /// in the scene.
        /// </summary>
        public PowerPumpGameManager GameManager => gameManager;
        public PowerPumpUIController UIController => uiController;

        #endregion
    }
}
