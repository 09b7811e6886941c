using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LorlaVo.Managers;
using LorlaVo.API;
using LorlaVo.Blackjack.Core;
using LorlaVo.Blackjack.Data;
using LorlaVo.Blackjack.Animation;
using LorlaVo.Blackjack.UI;
using LorlaVo.Blackjack.Audio;
using Newtonsoft.Json;
using LorlaVo.Utilities;

namespace LorlaVo.Blackjack
{
    public class BlackjackSceneController : MonoBehaviour
    {
        #region Inspector Fields

        [Header("Configuration")]
        [SerializeField] private BlackjackTableConfigSO tableConfig;
        private int selectedTableId;

        [Header("Controllers")]
        [SerializeField] private BlackjackMultiHandManager multiHandManager;
        [SerializeField] private BlackjackDealerController dealerController;
        [SerializeField] private BlackjackBettingController bettingController;
        [SerializeField] private BlackjackUIController uiController;
        [SerializeField] private BlackjackDealerSpeech dealerSpeech;
        [SerializeField] private BlackjackAudioController audioController;

        [Header("Animators")]
        [SerializeField] private CardAnimator cardAnimator;
        [SerializeField] private ChipAnimator chipAnimator;
        [SerializeField] private BlackjackFeedbackAnimator feedbackAnimator;

        [Header("Deck Position")]
        [SerializeField] private RectTransform deckPosition;

        private Queue<BlackjackHandResultEvent> pendingHandResults = new Queue<BlackjackHandResultEvent>();
        private Queue<BlackjackStreakUpdatedEvent> pendingStreakUpdates = new Queue<BlackjackStreakUpdatedEvent>();
        private Queue<BlackjackBalanceUpdatedEvent> pendingBalanceUpdates = new Queue<BlackjackBalanceUpdatedEvent>();
        private Dictionary<int, int> previousStreakCounts = new Dictionary<int, int>();
        private List<HandOutcome> currentRoundOutcomes = new List<HandOutcome>();

        [Header("Round Transition Timing")]
        [SerializeField] private float delayBeforeBettingPhase = 2.0f;

        #endregion

        #region Private Fields

        private BlackjackGameManager gameManager;
        private bool hasShownInitialWelcome = false;
        
        private BlackjackRoundCompleteEvent? pendingRoundComplete = null;
        private BlackjackPhaseChangedEvent? pendingBettingPhaseChange = null;

        // Last displayed balance, used to skip duplicate balance updates
        private long previousBalance;

        #endregion

        #region Room Visuals Fields
        [Header("Room Visuals")]
        [SerializeField] private UnityEngine.UI.Image carpetImage;
        [SerializeField] private UnityEngine.UI.Image tableSurfaceImage;
        [SerializeField] private UnityEngine.UI.Image tableBorderImage;

        [Header("Notification")]
        [SerializeField] private GameObject generalNotificationPrefab;
        [SerializeField] private Transform notificationParent;
        [Tooltip("Designed LowBalancePopup prefab — replaces the GeneralNotification rebuy prompt when assigned")]
        [SerializeField] private GameObject lowBalancePopupPrefab;

        private BalanceAPIClient balanceAPIClient;

        // Notification state
        private LorlaVo.UI.GeneralNotificationController activeNotification;
        private Coroutine reconnectionCoroutine;
        private const float BLACKJACK_RECONNECT_TIMEOUT = 15f;

        public GameObject GeneralNotificationPrefab => generalNotificationPrefab;

        /// <summary>
        /// Server-driven session expiry. Logs the server message and, when the
        /// interrupted hand was refunded, shows the refund to the player.
        /// </summary>
        private void HandleBlackjackSessionExpired(BlackjackSessionExpiredMessage msg)
        {
            Log.W($"[BlackjackSceneController] Session expired: {msg.message}");

            // Only a positive refund shows the toast. Zero or negative amounts are only logged.
            long refundAmount = msg.interrupted_refund.amount;
            if (refundAmount > 0)
                ShowInterruptedRefundToast(refundAmount);
        }

        /// <summary>
        /// Server confirmed a session resume.
        /// </summary>
        private void HandleBlackjackSessionResumed(BlackjackSessionResumedMessage msg)
        {
        }

        /// <summary>
        /// Notification for a refunded interrupted hand, shown through
        /// GeneralNotificationController.
        /// </summary>
        private void ShowInterruptedRefundToast(long amount)
        {
            string formattedAmount = UtilitiesManager.FormatNumber(amount);
            string message = $"Your previous hand was interrupted. {formattedAmount} chips have been refunded.";

            var parent = GetNotificationParent();
            // Missing UI wiring logs the message instead of showing it, so the refund text is
            // still recorded.
            if (generalNotificationPrefab == null || parent == null)
            {
                Log.W($"[BlackjackSceneController] Refund toast skipped (prefab/parent unwired): {message}");
                return;
            }

            LorlaVo.UI.GeneralNotificationController.ShowNotification(generalNotificationPrefab, parent, message);
        }


        // Action debounce — prevents spamming actions before server validation
        private float lastActionDispatchTime = -1f;
        private const float ACTION_TAP_DEBOUNCE_SECONDS = 0.3f;

        // Analytics tracking (shadow computation - no behavior changes)
        private float sessionStartTime;
        private long sessionStartingBalance;
        private long totalBetInSession = 0;  // Cumulative bet amount across all rounds
        private int betCountInSession = 0;
        private long lastBetAmount = 0;

        // Server-pending flag — blocks further game actions until server acknowledges one
        private bool isWaitingForServer;

        /// <summary>
        /// Returns false while a previous action awaits the server or a tap falls
        /// within the debounce window; otherwise marks an action as in flight.
        /// </summary>
        private bool TryBeginAction()
        {
            // Only HandleValidActionsUpdated and the optimistic branch in HandleCardDealt clear
            // this flag. If neither runs, every later action tap is refused.
            if (isWaitingForServer)
            {
                return false;
            }
            // The check is skipped while lastActionDispatchTime is still -1, so the first tap of
            // the session is never debounced. A second tap 0.2s after the first is refused, and
            // one after 0.3s passes.
            if (lastActionDispatchTime > 0f
                && (Time.unscaledTime - lastActionDispatchTime) < ACTION_TAP_DEBOUNCE_SECONDS)
            {
                return false;
            }
            isWaitingForServer = true;
            lastActionDispatchTime = Time.unscaledTime;
            return true;
        }

        #endregion

        #region Unity Lifecycle

        void Start()
        {
            // Prevent screen from dimming/sleeping during blackjack gameplay
            Screen.sleepTimeout = SleepTimeout.NeverSleep;

            // Register low-balance popup prefab + notification parent
            LorlaVo.Monetization.RebuyOfferPromptService.RegisterLowBalancePopupPrefab(
                lowBalancePopupPrefab, GetNotificationParent());

            // Start casino ambience
            StartCasinoAmbienceMusic();

            Initialize();
        }

        void OnEnable()
        {
            // Subscribe to app lifecycle events
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnAppPaused += HandleAppPaused;
                EventBus.Instance.OnAppResumed += HandleAppResumed;

                // Server-driven session expiry + resume confirmation
                EventBus.Instance.OnBlackjackSessionExpired += HandleBlackjackSessionExpired;
                EventBus.Instance.OnBlackjackSessionResumed += HandleBlackjackSessionResumed;
            }
            
            SubscribeToEvents();
        }
        
        void OnDisable()
        {
            // Unsubscribe from app lifecycle events
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnAppPaused -= HandleAppPaused;
                EventBus.Instance.OnAppResumed -= HandleAppResumed;

                // Server-driven session expiry + resume confirmation
                EventBus.Instance.OnBlackjackSessionExpired -= HandleBlackjackSessionExpired;
                EventBus.Instance.OnBlackjackSessionResumed -= HandleBlackjackSessionResumed;
            }

            // The reconnect loop is stopped on disable, so it never touches a destroyed overlay or
            // requests a resume from an inactive scene.
            UnsubscribeFromEvents();

            // Clean up coroutine
            if (reconnectionCoroutine != null)
            {
                StopCoroutine(reconnectionCoroutine);
                reconnectionCoroutine = null;
            }
        }
        
        /// <summary>
        /// Start casino ambience music when the blackjack scene loads.
        /// Stops any background music first.
        /// </summary>
        private void StartCasinoAmbienceMusic()
        {
            if (AudioManager.Instance != null)
            {
                // Check if casino ambience is already playing
                if (!AudioManager.Instance.IsAmbiencePlaying() ||
                    AudioManager.Instance.GetCurrentAmbienceTrack() != "casino_ambience1")
                {
                    // Stop background music first (but don't clear the saved track reference)
                    if (AudioManager.Instance.IsMusicPlaying())
                    {
                        // StopMusic is called with true so the saved music track stays, which lets
                        // the lobby resume it later.
                        AudioManager.Instance.StopMusic(true);
                    }

                    AudioManager.Instance.PlayAmbience("casino_ambience1", true);
                }
            }
        }

        /// <summary>
        /// Initialize the blackjack scene with table config from the selected table.
        /// </summary>
        private void Initialize()
        {
            // 1. Get selected table ID
            selectedTableId = GetSelectedTableId();
            
            // 2. Load and apply table visuals from config
            ApplyTableVisuals(selectedTableId);

            // Initialize BalanceAPIClient
            InitializeBalanceAPIClient();

            // 3. Initialize game manager
            gameManager = BlackjackGameManager.Instance;
            // Without a game manager, nothing below runs. Callbacks, betting and the balance
            // display stay unset, and later handlers that call gameManager directly would fail.
            if (gameManager == null)
            {
                Log.E("[BlackjackSceneController] BlackjackGameManager not found!");
                return;
            }

            // Correct BlackjackGameManager initialization with explicit dependencies
            var cfg = Resources.Load<APIConfig>("APIConfig");
            if (cfg != null && WebSocketManager.Instance != null)
            {
                gameManager.Initialize(cfg, WebSocketManager.Instance);
            }
            else
            {
                Log.E("[BlackjackSceneController] Cannot initialize BlackjackGameManager networking (missing APIConfig or WebSocketManager)");
            }

            // 4. Initialize multi-hand manager
            if (multiHandManager != null)
            {
                multiHandManager.Initialize();
            }

            // 5. Set up UI callbacks
            SetupUICallbacks();
            
            // 6. Play Background Music
            if (audioController != null)
            {
                audioController.StartBackgroundMusic();
            }

            // 8. Get initial balance
            long initialBalance = PlayerDataManager.Instance.GetBalance();
            // Seeds the dedup guard, so an external update that repeats this balance is ignored
            // from the start.
            previousBalance = initialBalance;  // Initialize dedup guard

            // 9. Start game using table config
            if (tableConfig == null)
            {
                Log.E("[BlackjackSceneController] tableConfig not assigned! Please assign BlackjackTableConfigSO in Inspector.");
                return;
            }

            var currentTable = tableConfig.GetTable(selectedTableId);
            // An empty table name is treated as a failed lookup. The game is then not started, and
            // no analytics session is recorded.
            if (string.IsNullOrEmpty(currentTable.name))
            {
                Log.E($"[BlackjackSceneController] Failed to get table data for tableId: {selectedTableId}");
                return;
            }

            // Initialize betting controller
            if (bettingController != null)
            {
                bettingController.InitializeWithTableId(selectedTableId, initialBalance);
                bettingController.Show();
            }

            // Update balance display
            if (uiController != null)
            {
                uiController.UpdateBalance(initialBalance);
            }

            // StartGame runs after the betting controller and balance display are set up, so phase
            // events it raises find the UI ready.
            gameManager.StartGame(initialBalance, selectedTableId);

            // 10. Track session start (analytics)
            sessionStartTime = Time.time;
            sessionStartingBalance = initialBalance;
            totalBetInSession = 0;
            betCountInSession = 0;
            lastBetAmount = 0;

            TrackSessionStarted(currentTable.name, initialBalance);

            // Show initial welcome message after game is started
            if (dealerSpeech != null)
            {
                dealerSpeech.ShowWelcomeMessage();
                hasShownInitialWelcome = true;
            }
        }

        /// <summary>
        /// Subscribe to EventBus events for game state updates.
        /// </summary>
        private void SubscribeToEvents()
        {
            if (EventBus.Instance == null)
                return;

            EventBus.Instance.OnBlackjackGameStarted += HandleGameStarted;
            EventBus.Instance.OnBlackjackHandActivated += HandleHandActivatedEvent;
            EventBus.Instance.OnBlackjackMultiHandDealt += HandleMultiHandDealt;
            EventBus.Instance.OnBlackjackCardDealt += HandleCardDealt;
            EventBus.Instance.OnBlackjackHandResult += HandleHandResult;
            EventBus.Instance.OnBlackjackRoundComplete += HandleRoundComplete;
            EventBus.Instance.OnBlackjackBalanceUpdated += HandleBalanceUpdated;
            EventBus.Instance.OnBlackjackStreakUpdated += HandleStreakUpdated;
            EventBus.Instance.OnBlackjackPhaseChanged += HandlePhaseChanged;
            EventBus.Instance.OnBlackjackValidActionsUpdated += HandleValidActionsUpdated;
            EventBus.Instance.OnBlackjackDealerTurnStarted += HandleDealerTurnStarted;
            EventBus.Instance.OnBlackjackDealerHit += HandleDealerHit;
            EventBus.Instance.OnBalanceUpdated += HandleExternalBalanceUpdated;
            EventBus.Instance.OnBlackjackSplitComplete += HandleSplitComplete;
            EventBus.Instance.OnBlackjackDoubled += HandleDoubled;
            EventBus.Instance.OnBlackjackServerError += HandleServerError;
        }

        /// <summary>
        /// Unsubscribe from EventBus events.
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            if (EventBus.Instance == null)
                return;

            EventBus.Instance.OnBlackjackGameStarted -= HandleGameStarted;
            EventBus.Instance.OnBlackjackHandActivated -= HandleHandActivatedEvent;
            EventBus.Instance.OnBlackjackMultiHandDealt -= HandleMultiHandDealt;
            EventBus.Instance.OnBlackjackCardDealt -= HandleCardDealt;
            EventBus.Instance.OnBlackjackHandResult -= HandleHandResult;
            EventBus.Instance.OnBlackjackRoundComplete -= HandleRoundComplete;
            EventBus.Instance.OnBlackjackBalanceUpdated -= HandleBalanceUpdated;
            EventBus.Instance.OnBlackjackStreakUpdated -= HandleStreakUpdated;
            EventBus.Instance.OnBlackjackPhaseChanged -= HandlePhaseChanged;
            EventBus.Instance.OnBlackjackValidActionsUpdated -= HandleValidActionsUpdated;
            EventBus.Instance.OnBlackjackDealerTurnStarted -= HandleDealerTurnStarted;
            EventBus.Instance.OnBlackjackDealerHit -= HandleDealerHit;
            EventBus.Instance.OnBalanceUpdated -= HandleExternalBalanceUpdated;
            EventBus.Instance.OnBlackjackSplitComplete -= HandleSplitComplete;
            EventBus.Instance.OnBlackjackDoubled -= HandleDoubled;
            EventBus.Instance.OnBlackjackServerError -= HandleServerError;

            // Unsubscribe from dealer animation complete event
            if (dealerController != null)
            {
                // This handler is added in SetupUICallbacks, which runs once from Start, but it is
                // removed on every disable. After re-enabling, queued events would no longer
                // drain.
                dealerController.OnAllAnimationsComplete -= HandleDealerAnimationsComplete;
            }
        }

        #endregion

        #region UI Callbacks

        /// <summary>
        /// Set up UI callback connections.
        /// </summary>
        private void SetupUICallbacks()
        {
            // Betting UI callbacks - now handles multiple bets
            if (bettingController != null)
            {
                bettingController.OnBetsConfirmed += HandleBetsConfirmed;
                bettingController.OnHandActivated += HandleHandActivated;
                bettingController.OnHandDeactivated += HandleHandDeactivated;
            }

            // Action button callbacks
            if (uiController != null)
            {
                uiController.OnHit += HandleHit;
                uiController.OnStand += HandleStand;
                uiController.OnDouble += HandleDouble;
                uiController.OnSplit += HandleSplit;
                uiController.OnExit += HandleExit;
            }

            // Dealer controller callback for animation synchronization
            if (dealerController != null)
            {
                dealerController.OnAllAnimationsComplete += HandleDealerAnimationsComplete;
            }
        }

        /// <summary>
        /// Handle Bets Confirmed button click.
        /// </summary>
        private void HandleBetsConfirmed(List<HandBet> bets)
        {
            // Track bet analytics (shadow - no behavior changes)
            if (bets != null)
            {
                // Hands with no stake are left out. Bets of 100, 0 and 250 give a round total of
                // 350 over 2 hands.
                long roundTotalBet = 0;
                int handsWithBets = 0;
                foreach (var bet in bets)
                {
                    if (bet.amount > 0)
                    {
                        roundTotalBet += bet.amount;
                        handsWithBets++;
                    }
                }
                // A round with no positive bets leaves lastBetAmount unchanged from the previous
                // round.
                if (roundTotalBet > 0)
                {
                    totalBetInSession += roundTotalBet;
                    betCountInSession += handsWithBets;
                    lastBetAmount = roundTotalBet;
                }
            }

            gameManager.PlaceBets(bets);

            // Update dealer message to "dealing" - cards will be dealt after server responds
            if (dealerSpeech != null)
            {
                dealerSpeech.ShowDealingMessage();
            }
        }

        /// <summary>
        /// Handle hand activation from betting controller.
        /// </summary>
        private void HandleHandActivated(int handIndex)
        {
            gameManager.ActivateHand(handIndex);
        }

        /// <summary>
        /// Handle hand deactivation from betting controller.
        /// </summary>
        private void HandleHandDeactivated(int handIndex)
        {
            gameManager.DeactivateHand(handIndex);
        }

        /// <summary>
        /// Handle Hit button click - delegates to game manager.
        /// </summary>
        private void HandleHit()
        {
            if (!TryBeginAction()) return;
            LorlaVo.Managers.HapticsManager.Instance?.TriggerSelectionFeedback();
            gameManager.Hit();
        }

        /// <summary>
        /// Handle Stand button click - delegates to game manager.
        /// </summary>
        private void HandleStand()
        {
            if (!TryBeginAction()) return;
            LorlaVo.Managers.HapticsManager.Instance?.TriggerSelectionFeedback();
            gameManager.Stand();
        }

        /// <summary>
        /// Handle Double button click - delegates to game manager.
        /// </summary>
        private void HandleDouble()
        {
            if (!TryBeginAction()) return;
            LorlaVo.Managers.HapticsManager.Instance?.TriggerHaptic(LorlaVo.Haptics.HapticIntensity.Medium);
            gameManager.Double();
        }

        /// <summary>
        /// Handle Split button click - delegates to game manager.
        /// </summary>
        private void HandleSplit()
        {
            if (!TryBeginAction()) return;
            LorlaVo.Managers.HapticsManager.Instance?.TriggerHaptic(LorlaVo.Haptics.HapticIntensity.Medium);
            gameManager.Split();
        }

        /// <summary>
        /// Reset hands, dealer and betting panel for a new round.
        /// </summary>
        private void HandleNewRound()
        {
            // Reset for next round
            if (multiHandManager != null)
            {
                multiHandManager.ResetAll();
            }

            // Clear dealer's hand
            if (dealerController != null)
            {
                dealerController.ClearHand();
            }

            // Show betting panel for next round
            if (bettingController != null)
            {
                bettingController.ResetForNewRound();
                bettingController.Show();
                bettingController.UpdateBalance(gameManager.PlayerBalance);

                // Sync bets if any persisted
                if (multiHandManager != null)
                {
                    multiHandManager.SyncBetsFromController(bettingController);
                }
            }

            // Show new round welcome
            if (dealerSpeech != null)
            {
                dealerSpeech.ShowWelcomeMessage();
            }
        }

        /// <summary>
        /// Handle exit button click.
        /// </summary>
        private void HandleExit()
        {
            // Track session ended - normal exit (analytics)
            TrackSessionEnded("normal_exit");

            // End the server-side session
            gameManager.EndGame();

            // Navigate back to main hub
            if (SceneTransitionManager.Instance != null)
            {
                SceneTransitionManager.Instance.LoadScene("MainHub", false);
            }
        }

        #endregion

        #region Event Handlers

        private void HandleGameStarted(BlackjackGameStartedEvent evt)
        {
        }

        private void HandleHandActivatedEvent(BlackjackHandActivatedEvent evt)
        {
        }

        /// <summary>
        /// Handle multi-hand dealing - sets all hands and dealer cards.
        /// </summary>
        private void HandleMultiHandDealt(BlackjackMultiHandDealtEvent evt)
        {
            // Convert server hand data to local hands
            if (multiHandManager != null)
            {
                // Each server hand sets both cards and bet at its own index. Slots not listed in
                // evt.hands keep their previous state.
                foreach (var handData in evt.hands)
                {
                    multiHandManager.SetHand(handData.index, new List<Card>(handData.cards));
                    multiHandManager.SetHandBet(handData.index, handData.bet);
                }
            }

            // Handle dealer cards
            if (dealerController != null)
            {
                // Dealer cards are placed without animation. The card-deal sound below is the only
                // cue for this deal.
                dealerController.SetHand(new List<Card>(evt.dealerCards));
            }

            // Set active hand
            if (multiHandManager != null && evt.activeHandIndex >= 0)
            {
                multiHandManager.SetActiveHand(evt.activeHandIndex);
            }

            // Note: Action buttons are shown by HandleValidActionsUpdated when server sends valid_actions

            // Play card deal sound
            if (audioController != null)
            {
                audioController.PlayCardDeal();
            }
        }

        private void HandleCardDealt(BlackjackCardDealtEvent evt)
        {
            if (evt.isDealer)
            {
                // Dealer card
                if (dealerController != null)
                {
                    dealerController.AddCard(evt.card);
                }
            }
            else
            {
                // Player hand card (used in multi-bet system)
                if (multiHandManager != null)
                {
                    multiHandManager.AddCardToHand(evt.handIndex, evt.card);
                }
                
                // Local hand check: while the hand is still under 21, show hit/stand right away
                if (gameManager != null && gameManager.CurrentPhase == GamePhase.Playing)
                {
                    var localHand = multiHandManager?.GetHand(evt.handIndex);
                    if (localHand != null && localHand.Count > 0)
                    {
                        int value = BlackjackHandEvaluator.CalculateHandValue(localHand);
                        // At 21 or above, no buttons are primed and the screen waits for the
                        // server. A bust or a 21 therefore never offers an extra hit.
                        if (value < 21)
                        {
                            // Prime optimistic buttons until the server sends valid_actions
                            isWaitingForServer = false;
                            var optimisticActions = new List<string> { "hit", "stand" };
                            if (uiController != null)
                            {
                                uiController.SetValidActions(optimisticActions);
                                uiController.ShowActionButtons();
                            }
                        }
                    }
                }
            }

            // Play card deal sound
            if (audioController != null)
            {
                audioController.PlayCardDeal();
            }
        }

        private void HandleHandResult(BlackjackHandResultEvent evt)
        {
            // Queue if dealer is still revealing/hitting - dealer panel overlaps hand area
            if (dealerController != null && dealerController.IsAnimating())
            {
                // Results that arrive while the dealer animates wait in this FIFO queue and play
                // in server order once HandleDealerAnimationsComplete runs.
                pendingHandResults.Enqueue(evt);
                return;
            }
            ShowHandResult(evt);
        }

        private void ShowHandResult(BlackjackHandResultEvent evt)
        {
            // Track outcome for sweep effect
            currentRoundOutcomes.Add(evt.outcome);
            
            // Show outcome on the hand indicator
            if (multiHandManager != null)
            {
                multiHandManager.ShowHandOutcome(evt.handIndex, evt.outcome, evt.payout);
            }
            
            // Play outcome animation
            if (feedbackAnimator != null)
            {
                feedbackAnimator.PlayOutcomeFeedback(evt.outcome, evt.payout);
            }
            
            // Play sound
            if (audioController != null)
            {
                audioController.PlayOutcomeSound(evt.outcome);
            }
            
            // Play chip sound based on outcome
            if (audioController != null)
            {
                switch (evt.outcome)
                {
                    case HandOutcome.Win:
                    case HandOutcome.Blackjack:
                        audioController.PlayChipPayout();
                        break;
                    case HandOutcome.Lose:
                    case HandOutcome.Bust:
                        audioController.PlayChipCollect();
                        break;
                }
            }
            
            // Trigger haptic feedback based on result
            if (LorlaVo.Managers.HapticsManager.Instance != null)
            {
                switch (evt.outcome)
                {
                    case HandOutcome.Blackjack:
                        LorlaVo.Managers.HapticsManager.Instance.TriggerNotification(LorlaVo.Haptics.HapticNotificationType.Success);
                        break;
                    case HandOutcome.Win:
                        LorlaVo.Managers.HapticsManager.Instance.TriggerHaptic(LorlaVo.Haptics.HapticIntensity.Medium);
                        break;
                    case HandOutcome.Push:
                        // No haptic for push — neutral outcome
                        break;
                    case HandOutcome.Lose:
                    case HandOutcome.Bust:
                        LorlaVo.Managers.HapticsManager.Instance.TriggerHaptic(LorlaVo.Haptics.HapticIntensity.Light);
                        break;
                }
            }
        }

        private void HandleRoundComplete(BlackjackRoundCompleteEvent evt)
        {
            // Trigger dealer win/loss animation
            if (dealerController != null)
            {
                // EndDealerTurn is called first, and it can start an animation. That is why
                // IsAnimating is checked after it and not before.
                dealerController.EndDealerTurn();
            }
            
            // Check if still animating - if so, queue the event
            if (dealerController != null && dealerController.IsAnimating())
            {
                // Only one pending round-complete is kept. A second event arriving before the
                // dealer finishes replaces the first.
                pendingRoundComplete = evt;
                return;
            }
            
            // Dealer is idle, execute immediately
            ShowRoundComplete(evt);
        }
        
        private void ShowRoundComplete(BlackjackRoundCompleteEvent evt)
        {
            // Play full-screen tint feedback
            if (feedbackAnimator != null)
            {
                // This reads the outcomes before CheckAndPlaySweepEffect clears the list further
                // down. Moving the sweep check above this line would always pass false for
                // hasBlackjack.
                bool hasBlackjack = currentRoundOutcomes.Contains(HandOutcome.Blackjack);
                feedbackAnimator.PlayRoundEndTint(evt.netChange, hasBlackjack);
            }
            
            // Dealer reacts to round result (Glory/Defeat messages, sweep commentary)
            if (dealerSpeech != null)
            {
                // Reference win size: twice the table's max bet
                var tableSettings = BlackjackTables.GetTableSettings(selectedTableId);
                // The speech scales round results against this reference. For example, a maxBet of
                // 500 gives 1,000.
                int maxEffectiveBet = tableSettings.maxBet * 2;
                dealerSpeech.ShowRoundSummary(currentRoundOutcomes, evt.netChange, maxEffectiveBet);
            }
            
            // Check for sweep effect (all hands won or all hands lost)
            CheckAndPlaySweepEffect();
            
            // Update balance display with final calculated balance
            if (uiController != null)
            {
                uiController.UpdateBalance(evt.finalBalance);
                uiController.UpdatePreviousRoundOutcome(evt.netChange);
            }

            // Update PlayerData so it's in sync with server
            if (PlayerDataManager.Instance != null)
            {
                // The local player record takes the server's final balance, so screens outside the
                // table show the same figure.
                PlayerDataManager.Instance.UpdateBalance(evt.finalBalance);
            }

            // Report the completed game to CRM
            var crm = LorlaVo.CRM.CRMManager.Instance;
            if (crm != null)
            {
                crm.TriggerEvent("game_completed",
                    new Dictionary<string, object> { { "game_type", "blackjack" } });
            }
            // Request an in-app review after a round that ended with a net gain
            if (evt.netChange > 0)
            {
                LorlaVo.Managers.InAppReviewManager.Instance?.TryRequestReview("blackjack_win");
            }
        }
        
        /// <summary>
        /// Check if sweep win/loss effect should play (all hands won or lost).
        /// </summary>
        private void CheckAndPlaySweepEffect()
        {
            // An empty outcome list plays neither effect and leaves the list untouched.
            if (feedbackAnimator == null || currentRoundOutcomes.Count == 0)
                return;
            
            // Check if all outcomes are wins or all are losses
            bool allWon = true;
            bool allLost = true;
            
            foreach (var outcome in currentRoundOutcomes)
            {
                bool isWin = outcome == HandOutcome.Win || outcome == HandOutcome.Blackjack;
                bool isLoss = outcome == HandOutcome.Lose || outcome == HandOutcome.Bust;
                
                // A Push makes both flags false, so any round with a push never sweeps. Two wins
                // and a push play no effect.
                if (!isWin) allWon = false;
                if (!isLoss) allLost = false;
            }
            
            if (allWon && currentRoundOutcomes.Count > 0)
            {
                feedbackAnimator.PlaySweepWinEffect();
            }
            else if (allLost && currentRoundOutcomes.Count > 0)
            {
                feedbackAnimator.PlaySweepLossEffect();
            }
            
            // Clear outcomes for next round
            currentRoundOutcomes.Clear();
        }

        /// <summary>
        /// Called when dealer reveal/hit animations complete.
        /// Process any queued events (balance, streak, round complete).
        /// </summary>
        private void HandleDealerAnimationsComplete()
        {
            // Process all queued balance/streak/hand-result updates BEFORE round complete
            while (pendingBalanceUpdates.Count > 0)
            {
                // Queues are drained in arrival order. An event queued while the dealer animates
                // is shown only here, so the dealer's OnAllAnimationsComplete must fire for these
                // updates ever to reach the screen.
                var evt = pendingBalanceUpdates.Dequeue();
                ShowBalanceUpdate(evt);
            }

            while (pendingStreakUpdates.Count > 0)
            {
                var evt = pendingStreakUpdates.Dequeue();
                ShowStreakUpdate(evt);
            }
            

            while (pendingHandResults.Count > 0)
            {
                var evt = pendingHandResults.Dequeue();
                ShowHandResult(evt);
            }

            // Process pending round complete if any
            if (pendingRoundComplete.HasValue)
            {
                // The slot is cleared after the call. Anything ShowRoundComplete does that
                // triggers this handler again will see the event once more.
                ShowRoundComplete(pendingRoundComplete.Value);
                pendingRoundComplete = null;
            }
            
            // Process pending betting phase with delay
            if (pendingBettingPhaseChange.HasValue)
            {
                // pendingBettingPhaseChange is cleared only when the coroutine finishes. If this
                // handler fires again during the delay, a second transition coroutine starts.
                StartCoroutine(DelayedBettingPhaseTransition());
            }
        }
        
        /// <summary>
        /// Wait before transitioning to betting phase.
        /// </summary>
        private System.Collections.IEnumerator DelayedBettingPhaseTransition()
        {
            yield return new WaitForSeconds(delayBeforeBettingPhase);
            // The pending slot is cleared before processing so that a new Betting phase arriving
            // during processing can queue again.
            pendingBettingPhaseChange = null;
            ProcessBettingPhaseChange();
        }
        
        /// <summary>
        /// Actually process the betting phase change after delay.
        /// </summary>
        private void ProcessBettingPhaseChange()
        {
            // Clear tracked outcomes from previous round
            currentRoundOutcomes.Clear();
            
            // Reset all multi-hand UI
            if (multiHandManager != null)
            {
                multiHandManager.ResetAll();
            }
            else
            {
                Log.E("[BlackjackSceneController] multiHandManager is NULL!");
            }

            if (dealerController != null)
            {
                dealerController.ClearHand();
            }

            // Clear bet outcomes and show betting panel for new round
            if (bettingController != null)
            {
                // Show betting UI if we have bets OR if we're keeping existing bets
                if (bettingController.GetTotalBet() > 0)
                {
                    // Has bets - reset for next round
                    bettingController.ResetForNewRound();
                    bettingController.Show();
                }
                else if (bettingController.HasActiveHand())
                {
                    // Has active hand but no bet placed yet this round
                    bettingController.ShowBettingArea();
                }
                else
                {
                    // No active hand at all - show full betting panel for hand activation
                    bettingController.ResetForNewRound();
                    bettingController.Show();
                }

                // Sync bets from controller to manager
                if (multiHandManager != null)
                {
                    multiHandManager.SyncBetsFromController(bettingController);
                }
            }
            else
            {
                Log.E("[BlackjackSceneController] bettingController is NULL!");
            }

            if (uiController != null)
            {
                uiController.HideActionButtons();
            }

            // Show betting-phase dealer message (combined welcome + invitation)
            if (dealerSpeech != null && !hasShownInitialWelcome)
            {
                dealerSpeech.ShowWelcomeMessage();
            }
            else if (hasShownInitialWelcome)
            {
                // Don't repeat welcome message for next round
                hasShownInitialWelcome = false;
            }
        }

        /// <summary>
        /// Handle balance update event from game manager.
        /// Queues if dealer animation is in progress.
        /// </summary>
        private void HandleBalanceUpdated(BlackjackBalanceUpdatedEvent evt)
        {
            // Queue event if dealer is still revealing/hitting
            if (dealerController != null && dealerController.IsAnimating())
            {
                pendingBalanceUpdates.Enqueue(evt);
                return;
            }
            
            // Dealer is idle, show immediately
            ShowBalanceUpdate(evt);
        }

        /// <summary>
        /// Server-echoed bet rejection. Re-enables the betting UI so the user is not
        /// stranded, then offers a rebuy on insufficient balance or shows the error.
        /// </summary>
        private void HandleServerError(EventBus.BlackjackServerErrorEvent evt)
        {
            // This runs first, so the betting UI comes back whatever notification follows.
            if (bettingController != null)
                bettingController.RestoreBettingAfterRejectedDeal();

            // Insufficient balance is detected by a case-insensitive substring match on the server
            // text. Any message containing "insufficient" takes the rebuy path.
            bool insufficientBalance = !string.IsNullOrEmpty(evt.Message)
                && evt.Message.IndexOf("insufficient", StringComparison.OrdinalIgnoreCase) >= 0;

            // Rebuy prompt on insufficient balance; falls through to the generic
            // notification when no prompt was shown.
            if (insufficientBalance
                && LorlaVo.Monetization.RebuyOfferPromptService.TryShowRebuyPrompt(
                    "blackjack", generalNotificationPrefab, "Not enough chips to cover that bet."))
                return;

            var parent = GetNotificationParent();
            if (generalNotificationPrefab != null && parent != null)
            {
                // Pass the server message through verbatim on non-insufficient errors
                var message = insufficientBalance
                    ? "Not enough chips to cover that bet."
                    : evt.Message;
                LorlaVo.UI.GeneralNotificationController.ShowNotification(generalNotificationPrefab, parent, message);
            }
        }

        /// <summary>
        /// External balance update (e.g. daily spin). Ignored when it matches the
        /// displayed balance; otherwise shown with the change from it.
        /// </summary>
        private void HandleExternalBalanceUpdated(long newBalance)
        {
            // Matching values return early, so a balance this screen already showed never animates
            // twice. Only this path and ShowBalanceUpdate write previousBalance, so it tracks the
            // last shown value and not the server's.
            if (newBalance == previousBalance)
                return;

            // The change is taken from the last displayed balance and not from the sender. With
            // 5,000 shown and 5,750 received, the animated change is +750.
            var adapted = new BlackjackBalanceUpdatedEvent
            {
                newBalance = newBalance,
                change = newBalance - previousBalance
            };
            ShowBalanceUpdate(adapted);
        }

        /// <summary>
        /// Actually show the balance update.
        /// </summary>
        private void ShowBalanceUpdate(BlackjackBalanceUpdatedEvent evt)
        {
            // Animate balance change (handles all increase/decrease cases)
            if (feedbackAnimator != null && previousBalance != evt.newBalance)
            {
                feedbackAnimator.AnimateBalanceChange(previousBalance, evt.newBalance);
            }

            // Update displayed balance
            if (uiController != null)
            {
                uiController.UpdateBalance(evt.newBalance);
            }

            // Update betting controller
            if (bettingController != null)
            {
                bettingController.UpdateBalance(evt.newBalance);
            }

            // This must stay the last step. The animation above needs the old value, and the dedup
            // check in HandleExternalBalanceUpdated compares against what this line writes.
            previousBalance = evt.newBalance;
        }

        /// <summary>
        /// Handle streak update event.
        /// Queues if dealer animation is in progress.
        /// </summary>
        private void HandleStreakUpdated(BlackjackStreakUpdatedEvent evt)
        {
            // Queue event if dealer is still revealing/hitting
            if (dealerController != null && dealerController.IsAnimating())
            {
                pendingStreakUpdates.Enqueue(evt);
                return;
            }
            
            // Dealer is idle, show immediately
            ShowStreakUpdate(evt);
        }
        
        /// <summary>
        /// Actually show the streak update.
        /// </summary>
        private void ShowStreakUpdate(BlackjackStreakUpdatedEvent evt)
        {
            // Update the hand's streak indicator with multiplier info
            if (multiHandManager != null)
            {
                multiHandManager.SetHandStreak(evt.handIndex, evt.streakCount, evt.multiplierActive);
            }
            
            // Play streak/multiplier audio
            if (audioController != null)
            {
                // Track previous streak for this hand to detect increases and streak end
                int prevStreak = 0;
                // Hands never seen before count as a previous streak of 0. Their first non-zero
                // streak plays the increase sound.
                if (previousStreakCounts.ContainsKey(evt.handIndex))
                {
                    prevStreak = previousStreakCounts[evt.handIndex];
                }
                
                // Streak increased
                if (evt.streakCount > prevStreak && evt.streakCount > 0)
                {
                    audioController.PlayStreakIncrease();
                    
                    // Multiplier active and previous streak below 3: play multiplier sound
                    if (evt.multiplierActive && prevStreak < 3)
                    {
                        audioController.PlayMultiplierActive();
                    }
                }
                // Streak was reset
                else if (evt.streakCount == 0 && prevStreak > 0)
                {
                    audioController.PlayStreakLost();
                }
                
                // Streak history is stored only when audioController is set. Without it, no
                // history is kept, and sound transitions would be judged from 0 if audio were
                // wired in later.
                previousStreakCounts[evt.handIndex] = evt.streakCount;
            }
        }

        /// <summary>
        /// Handle game phase change.
        /// </summary>
        private void HandlePhaseChanged(BlackjackPhaseChangedEvent evt)
        {
            switch (evt.newPhase)
            {
                case GamePhase.Betting:
                    // Queue if dealer is still revealing/hitting
                    if (dealerController != null && dealerController.IsAnimating())
                    {
                        // Only the latest Betting change is kept, and it is always run with the
                        // delay once the dealer finishes, even when the old phase was Waiting.
                        pendingBettingPhaseChange = evt;
                        return;
                    }
                    
                    // Dealer is idle, process immediately
                    if (evt.oldPhase == GamePhase.Waiting)
                    {
                        ProcessBettingPhaseChange();
                    }
                    else
                    {
                        StartCoroutine(DelayedBettingPhaseTransition());
                    }
                    break;

                case GamePhase.Dealer:
                    if (uiController != null)
                    {
                        uiController.HideActionButtons();
                    }
                    if (multiHandManager != null)
                    {
                        multiHandManager.DeactivateAllHands();
                    }
                    break;

                case GamePhase.Finished:
                    if (uiController != null)
                    {
                        uiController.HideActionButtons();
                    }
                    break;
            }
        }

        /// <summary>
        /// Handle valid actions update - filter to only show valid action buttons for active hand.
        /// </summary>
        private void HandleValidActionsUpdated(BlackjackValidActionsUpdatedEvent evt)
        {
            // A valid_actions message counts as the server's acknowledgment and unblocks the next
            // tap, even if it concerns a different hand.
            isWaitingForServer = false;

            if (uiController != null)
            {
                uiController.SetValidActions(evt.validActions);
                uiController.ShowActionButtons();
            }
            else
            {
                Log.E("[BlackjackSceneController] uiController is NULL!");
            }

            // Set this as the active hand in multi-hand manager for visual indication
            if (multiHandManager != null)
            {
                multiHandManager.SetActiveHand(evt.handIndex);
            }
        }

        /// <summary>
        /// Handle dealer turn start (start dealer animations).
        /// </summary>
        private void HandleDealerTurnStarted(List<Card> dealerHand)
        {
            if (dealerController != null)
            {
                dealerController.StartDealerTurn();
                // Hand data is updated before the hole card is revealed, so the reveal shows the
                // server's dealer cards.
                dealerController.UpdateHandDataForDealerTurn(dealerHand);
                dealerController.RevealHoleCard();
            }
        }

        /// <summary>
        /// Handle dealer hitting (add card to dealer hand).
        /// </summary>
        private void HandleDealerHit(Card newCard)
        {
            if (dealerController != null)
            {
                dealerController.AddCard(newCard);
            }

            // Play card deal sound for dealer hit
            if (audioController != null)
            {
                audioController.PlayCardDeal();
            }
        }
        
        /// <summary>
        /// Restore sleep behaviour, stop background music and clean up clients
        /// when the blackjack scene is destroyed.
        /// </summary>
        void OnDestroy()
        {
            // Restore default sleep behaviour when leaving the blackjack scene
            Screen.sleepTimeout = SleepTimeout.SystemSetting;

            if (audioController != null)
            {
                audioController.StopBackgroundMusic();
            }

            // Final cleanup
            if (gameManager != null)
            {
                // Clients are cleaned up on destroy however the scene was left, including exits
                // that did not go through HandleExit.
                gameManager.CleanupClients();
            }
        }

        private void HandleDoubled(BlackjackDoubledMessage msg)
        {
            if (multiHandManager != null)
            {
               multiHandManager.SetHandBet(msg.handIndex, msg.totalBet);
            }
        }

        private void HandleSplitComplete(BlackjackSplitCompleteMessage msg)
        {
            // A message that does not reach both hand indices leaves both slots unchanged.
            if (multiHandManager != null && msg.hands != null
                && msg.hands.Length > Math.Max(msg.originalHandIndex, msg.newHandIndex))
            {
                // Clear existing cards in both slots
                multiHandManager.ClearHand(msg.originalHandIndex);
                multiHandManager.ClearHand(msg.newHandIndex);

                // Set original hand cards in original position
                var originalCards = new List<Card>(msg.hands[msg.originalHandIndex]);
                multiHandManager.SetHand(msg.originalHandIndex, originalCards);

                // Set new hand cards in new position
                var newCards = new List<Card>(msg.hands[msg.newHandIndex]);
                multiHandManager.SetHand(msg.newHandIndex, newCards);

                // Update bets (both hands have same bet as original)
                long originalBet = gameManager.GetBet(msg.originalHandIndex);
                multiHandManager.SetHandBet(msg.newHandIndex, originalBet);
                
                // Ensure both hand visual containers are active
                var newHandCtrl = multiHandManager.GetHandController(msg.originalHandIndex);
                newHandCtrl?.gameObject.SetActive(true);
                var splitHandCtrl = multiHandManager.GetHandController(msg.newHandIndex);
                splitHandCtrl?.gameObject.SetActive(true);
                
                // Refresh tap-to-play for the newly split hand
                if (bettingController != null)
                    bettingController.RefreshTapToPlayVisibility();
                
                // Set original hand as active (player plays it first)
                multiHandManager.SetActiveHand(msg.originalHandIndex);

                // Action buttons are shown by HandleValidActionsUpdated when server sends valid_actions
            }
        }

        #endregion

        #region Table Visual Helper Methods

        /// <summary>
        /// Apply table visual sprites from config to UI Image components.
        /// </summary>
        private void ApplyTableVisuals(int tableId)
        {
            if (tableConfig == null)
            {
                Log.W("[BlackjackSceneController] Table config not assigned in Inspector");
                return;
            }

            var table = tableConfig.GetTable(tableId);

            // Each sprite is replaced only when both the Image and the config sprite exist, so any
            // part the config leaves empty keeps the scene's default art.
            if (carpetImage != null && table.carpetSprite != null)
            {
                carpetImage.sprite = table.carpetSprite;
            }
            if (tableSurfaceImage != null && table.tableSurfaceSprite != null)
            {
                tableSurfaceImage.sprite = table.tableSurfaceSprite;
            }
            if (tableBorderImage != null && table.tableBorderSprite != null)
            {
                tableBorderImage.sprite = table.tableBorderSprite;
            }
        }

        /// <summary>
        /// Resolve selected table ID from scene persistence/notification payload; defaults to low stake.
        /// </summary>
        private int GetSelectedTableId()
        {
            // Try GameDataManager first (persisted notification data)
            if (GameDataManager.Instance != null)
            {
                // A table id from GameDataManager takes priority over the value saved in
                // PlayerPrefs.
                string stringTableId = GameDataManager.Instance.GetData<string>("selected_table_id", null);
                if (!string.IsNullOrEmpty(stringTableId))
                {
                    int numericId = ConvertTableIdToNumeric(stringTableId);
                    return numericId;
                }
            }

            // Fall back to the saved selection, or the low-stake table (id 0).
            return PlayerPrefs.GetInt("Blackjack_SelectedTableId", 0);
        }

        /// <summary>
        /// Converts string table IDs from server/notifications to numeric index.
        /// </summary>
        private int ConvertTableIdToNumeric(string tableId)
        {
            // Named tiers map to 0–2. Any other string is parsed as a number, and text that does
            // not parse falls back to table 0.
            switch (tableId.ToLower())
            {
                case "low_stakes":
                    return 0;
                case "mid_stakes":
                    return 1;
                case "high_stakes":
                    return 2;
                default:
                    if (int.TryParse(tableId, out int numericId))
                        return numericId;
                    else
                        return 0;
            }
        }

        #endregion

        #region Balance API Client

        /// <summary>
        /// Initialize the BalanceAPIClient with auth token.
        /// </summary>
        private void InitializeBalanceAPIClient()
        {
            // Load APIConfig
            var apiConfig = Resources.Load<APIConfig>("APIConfig");
            if (apiConfig == null)
            {
                Log.E("[BlackjackSceneController] APIConfig not found in Resources folder!");
                return;
            }

            balanceAPIClient = new BalanceAPIClient(apiConfig);

            // Get auth token from secure storage
            var tokens = Storage.SecureStorage.LoadAuthTokens();
            string authToken = tokens.userToken;

            if (!string.IsNullOrEmpty(authToken))
            {
                balanceAPIClient.UserToken = authToken;
            }
            else
            {
                Log.W("[BlackjackSceneController] No auth token found for BalanceAPIClient");
            }
        }

        #endregion

        #region Analytics Tracking (Shadow Mode)

        /// <summary>
        /// Track blackjack session started event.
        /// Shadow computation - does not affect gameplay.
        /// </summary>
        private void TrackSessionStarted(string tableName, long startingBalance)
        {
            var eventProps = new Dictionary<string, object>
            {
                { "table_id", selectedTableId },
                { "table_name", tableName },
                { "starting_balance", startingBalance }
            };
            LorlaVo.Managers.AmplitudeManager.Instance?.TrackEvent("blackjack_session_started", eventProps);
            // First-game-played activation beacon
            LorlaVo.Managers.AmplitudeManager.Instance?.TrackFirstGamePlayedIfNeeded("blackjack");
        }

        /// <summary>
        /// Track blackjack session ended event with duration, balances, profit/loss,
        /// bet totals and the table's minimum bet.
        /// Shadow computation - does not affect gameplay.
        /// </summary>
        private void TrackSessionEnded(string reason)
        {
            // Zero is treated as "never started", so the duration is reported as 0.
            float sessionSeconds = sessionStartTime > 0 ? Time.time - sessionStartTime : 0;
            // The ending balance comes first from the game manager, then from the player record,
            // then 0. The profit/loss figure then depends on whichever source answered.
            long endingBalance = gameManager?.PlayerBalance ?? PlayerDataManager.Instance?.Balance ?? 0;
            long profitLoss = endingBalance - sessionStartingBalance;

            // Resolve min_bet from table config; fall back to 0 if config unavailable.
            long minBet = 0;
            if (tableConfig != null)
            {
                var table = tableConfig.GetTable(selectedTableId);
                minBet = table.minBet;
            }

            var eventProps = new Dictionary<string, object>
            {
                { "table_id", selectedTableId },
                { "reason", reason },
                { "session_duration_seconds", Mathf.RoundToInt(sessionSeconds) },
                { "starting_balance", sessionStartingBalance },
                { "ending_balance", endingBalance },
                { "profit_loss", profitLoss },
                { "total_bet", totalBetInSession },
                { "bet_amount", lastBetAmount },
                { "min_bet", minBet },
                { "bet_count", betCountInSession }
            };
            LorlaVo.Managers.AmplitudeManager.Instance?.TrackEvent("blackjack_session_ended", eventProps);

            // Per-game session count
            LorlaVo.Analytics.SessionCounters.RecordSessionEnd("blackjack");
        }

        #endregion

        #region App Lifecycle

        /// <summary>
        /// Called when app is paused (e.g., user presses Home button).
        /// </summary>
        private void HandleAppPaused()
        {
            // No client-side action needed; reconnection is handled when the app resumes
        }

        /// <summary>
        /// Called when app resumes from background.
        /// Starts the reconnection flow if the WebSocket dropped during a short absence,
        /// otherwise shows the session expired notification.
        /// </summary>
        /// <param name="backgroundDuration">How long the app was in the background</param>
        private void HandleAppResumed(TimeSpan backgroundDuration)
        {
            // Check if WebSocket is still connected (OS killed it while backgrounded)
            bool isConnected = WebSocketManager.Instance != null && WebSocketManager.Instance.IsConnected;

            // A socket that is still connected needs no action, whatever the time away.
            if (!isConnected)
            {
                // Only attempt resume after a short absence
                if (backgroundDuration.TotalMinutes < 5)
                {
                    StartReconnectionFlow();
                }
                else
                {
                    ShowSessionExpiredNotification();
                }
            }
        }

        /// <summary>
        /// Start the reconnection flow when app resumes and WebSocket is disconnected.
        /// </summary>
        private void StartReconnectionFlow()
        {
            // Dismiss any existing notification first
            if (activeNotification != null)
            {
                Destroy(activeNotification.gameObject);
                activeNotification = null;
            }

            // The handle is kept so OnDisable can stop the loop. A second resume while this loop
            // is still running starts another coroutine and overwrites the handle.
            reconnectionCoroutine = StartCoroutine(ReconnectionCoroutine());
        }

        /// <summary>
        /// Coroutine that shows "Reconnecting..." overlay and waits for WebSocket.
        /// Once connected, requests a session resume.
        /// On timeout, dismisses overlay and shows session expired notification.
        /// </summary>
        private IEnumerator ReconnectionCoroutine()
        {
            // Show reconnecting overlay immediately
            ShowReconnectionOverlay();

            float elapsed = 0f;
            bool reconnected = false;

            // The connection is polled once per second for up to 15 polls. elapsed counts loop
            // passes rather than real time, so frame hitches stretch the wait.
            while (elapsed < BLACKJACK_RECONNECT_TIMEOUT && !reconnected)
            {
                // Check if WebSocket reconnected
                if (WebSocketManager.Instance != null && WebSocketManager.Instance.IsConnected)
                {
                    reconnected = true;
                    break;
                }

                elapsed += 1f;
                yield return new WaitForSeconds(1f);

                // Update countdown on the overlay
                float remaining = BLACKJACK_RECONNECT_TIMEOUT - elapsed;
                // The countdown is refreshed only while time remains. The last pass leaves "1s" on
                // screen until the overlay is dismissed.
                if (activeNotification != null && remaining > 0)
                {
                    activeNotification.UpdateMessage($"Reconnecting...\n{Mathf.CeilToInt(remaining)}s");
                }
            }

            // The handle is cleared before any later work, so OnDisable does not stop a coroutine
            // that has already finished.
            reconnectionCoroutine = null;

            // Dismiss reconnecting overlay
            if (activeNotification != null)
            {
                activeNotification.Hide();
                Destroy(activeNotification.gameObject);
                activeNotification = null;
            }

            if (reconnected)
            {
                // Stay at the table and ask the server to resume the session
                gameManager?.RequestSessionResume();
            }
            else
            {
                // Timeout — server-side session likely expired
                Log.W("[BlackjackSceneController] Reconnection timeout");
                ShowSessionExpiredNotification();
            }
        }

        /// <summary>
        /// Show a full-screen "Reconnecting..." overlay.
        /// </summary>
        private void ShowReconnectionOverlay()
        {
            var parent = GetNotificationParent();
            if (generalNotificationPrefab != null && parent != null)
            {
                var notificationInstance = Instantiate(generalNotificationPrefab, parent);
                activeNotification = notificationInstance.GetComponent<LorlaVo.UI.GeneralNotificationController>();
                if (activeNotification == null)
                {
                    activeNotification = notificationInstance.AddComponent<LorlaVo.UI.GeneralNotificationController>();
                    activeNotification.AutoWireReferences();
                }

                activeNotification.ShowMessage(
                    $"Reconnecting...\n{Mathf.CeilToInt(BLACKJACK_RECONNECT_TIMEOUT)}s",
                    0); // 0 = no auto-hide, we control dismissal
            }
        }

        /// <summary>
        /// Show session expired notification with "Return to Lobby" button.
        /// </summary>
        private void ShowSessionExpiredNotification()
        {
            // Track session ended - session expired (analytics)
            TrackSessionEnded("session_expired");

            var parent = GetNotificationParent();

            if (generalNotificationPrefab != null && parent != null)
            {
                // Dismiss existing notification if any
                if (activeNotification != null)
                {
                    Destroy(activeNotification.gameObject);
                }

                var notificationInstance = Instantiate(generalNotificationPrefab, parent);
                activeNotification = notificationInstance.GetComponent<LorlaVo.UI.GeneralNotificationController>();

                if (activeNotification == null)
                {
                    activeNotification = notificationInstance.AddComponent<LorlaVo.UI.GeneralNotificationController>();
                    activeNotification.AutoWireReferences();
                }

                activeNotification.ShowWithButton(
                    "Session expired.\nPlease return to the lobby.",
                    "Return to Lobby",
                    () => NavigateToMainHub());
            }
            else
            {
                // Fallback: navigate straight to the lobby
                NavigateToMainHub();
            }
        }

        /// <summary>
        /// Get the notification parent - uses inspector reference or falls back to finding one.
        /// </summary>
        private Transform GetNotificationParent()
        {
            if (notificationParent != null)
                return notificationParent;

            // Fallback: find first Canvas in scene
            var canvas = FindObjectOfType<Canvas>();
            return canvas != null ? canvas.transform : null;
        }

        /// <summary>
        /// Navigate to MainHub via SceneTransitionManager.
        /// </summary>
        private void NavigateToMainHub()
        {
            // Restore default sleep behaviour on navigation back to lobby
            Screen.sleepTimeout = SleepTimeout.SystemSetting;

            if (SceneTransitionManager.Instance != null)
            {
                SceneTransitionManager.Instance.LoadScene("MainHub", false);
            }
            else
            {
                // Last resort fallback
                UnityEngine.SceneManagement.SceneManager.LoadScene("MainHub");
            }
        }

        #endregion
    }
}
