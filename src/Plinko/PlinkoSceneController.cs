/*
 * Runs a Plinko scene. A Play press reads the bet and ball count from the bet controller, checks
 * them against the board's per-ball cap and the player's balance, and asks the game manager to
 * start a round. Once the server confirms, balls are requested one at a time, and each
 * server-validated landing is added to the round's results. Handlers wired in OnEnable share the
 * flags isGameInProgress, awaitingGameStart and suppressBalanceUpdates, so any balance that
 * arrives during a round is held until the results panel finishes animating. A bonus round uses
 * the same flow, then resets the bonus cart progress after a delay, and analytics session events
 * are sent on load and on the back button.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using LorlaVo.Managers;
using LorlaVo.Plinko.API;
using LorlaVo.Haptics;
using LorlaVo.CRM;
using LorlaVo.UI;
using TMPro;
using LorlaVo.Analytics;
using LorlaVo.Monetization;

namespace LorlaVo.Plinko
{
    /// <summary>
    /// Several handlers and UpdatePlayButtonState dereference gameManager without a null check, so
    /// it must be assigned in the Inspector before the scene runs.
    /// </summary>
    public class PlinkoSceneController : MonoBehaviour
    {
        [Header("Managers")]
        [SerializeField] private PlinkoGameManager gameManager;
        [SerializeField] private PlinkoBoardController boardController;
        
        [Header("UI Controllers")]
        [SerializeField] private PlinkoBetController betController;
        [SerializeField] private PlinkoResultsPanel resultsPanel;
        [SerializeField] private PlinkoBonusController bonusController;
        
        [Header("UI Elements")]
        [SerializeField] private Button playButton;
        [SerializeField] private Button backButton;
        /// <summary>
        /// UpdatePlayButtonState swaps this image between the on and off sprites whenever the Play
        /// button's interactable state is recomputed.
        /// </summary>
        [SerializeField] private Image playButtonImage;
        [SerializeField] private Sprite playButtonOnSprite;
        [SerializeField] private Sprite playButtonOffSprite;
        
        [Header("Audio")]
        [SerializeField] private AudioSource uiAudioSource;
        [SerializeField] private AudioClip playButtonClip;
        [SerializeField] private AudioClip roundEndClip;
        
        [Header("Notification")]
        [SerializeField] private GameObject generalNotificationPrefab;
        [SerializeField] private Transform notificationParent;
        [Tooltip("Designed LowBalancePopup prefab — replaces the GeneralNotification rebuy prompt when assigned")]
        [SerializeField] private GameObject lowBalancePopupPrefab;

        [Header("Settings")]
        [SerializeField] private float ballDropDelay = 0.5f;

        /// <summary>
        /// Set on a Play press before the server answers and cleared on game end, on a failed
        /// start, or when the disconnect notification releases the round; while true, Play, Back
        /// and the bonus start are all ignored.
        /// </summary>
        private bool isGameInProgress = false;
        /// <summary>
        /// True from a Play press until the server confirms the start.
        /// </summary>
        private bool awaitingGameStart = false;
        /// <summary>
        /// Holds only the disconnect notification, so that a second one destroys the first instead
        /// of stacking.
        /// </summary>
        private GeneralNotificationController activeNotification;
        private readonly AudioChannelBinder audioBinder = new AudioChannelBinder();
        /// <summary>
        /// Set when the bonus start is accepted and consumed once in HandleGameEnded to schedule
        /// the delayed cart reset.
        /// </summary>
        private bool wasBonusRound = false;
        /// <summary>
        /// Non-null only while DelayedBonusCartReset is waiting, which OnPlayButtonPressed checks
        /// to decide whether the cart must be reset before the next start.
        /// </summary>
        private Coroutine pendingBonusCartReset = null; // Track pending delayed reset
        /// <summary>
        /// Filled with one entry per server-validated ball, cleared when a game starts, and passed
        /// to the results panel when the game ends.
        /// </summary>
        private List<BallResult> currentGameResults = new List<BallResult>();
        private int currentBallCount = 0;
        private int ballsDropped = 0;
        private long currentTotalWin = 0;
        private long currentTotalBet = 0;
        /// <summary>
        /// Balance captured at game start, already net of the bet, and used as the starting value
        /// of the post-results balance animation.
        /// </summary>
        private long balanceAfterBet = 0;
        /// <summary>
        /// Latest balance received while updates are suppressed; each new value overwrites the
        /// previous one, so only the final balance is shown.
        /// </summary>
        private long pendingFinalBalance = 0;
        /// <summary>
        /// True from game start until results finish (or a disconnect releases the round), during
        /// which HandleBalanceUpdated stores balances instead of showing them.
        /// </summary>
        private bool suppressBalanceUpdates = false;
        
        // Session tracking for analytics
        private float sessionStartTime = 0f;
        /// <summary>
        /// Session analytics counters, reset in Initialize and reported by TrackSessionEnded.
        /// </summary>
        private long sessionStartingBalance = 0;
        private int gamesPlayedInSession = 0;
        private long totalBetInSession = 0;
        private int betCountInSession = 0;
        /// <summary>
        /// Stores the total cost of the last play (bet times ball count), not the per-ball bet.
        /// </summary>
        private long lastBetAmount = 0;

        private void OnEnable()
        {
            // Keeps the screen awake while the scene is enabled; OnDisable restores the system
            // setting.
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            // Subscribing here, before Start runs Initialize, means game manager events raised
            // during Initialize already reach their handlers.
            SubscribeToEvents();
            
            // Subscribe to app pause/resume events for security
            if (LorlaVo.Managers.EventBus.Instance != null)
            {
                // Pause and resume come from the shared EventBus; resume is used to detect a
                // connection lost while a round was running.
                LorlaVo.Managers.EventBus.Instance.OnAppPaused += HandleAppPaused;
                LorlaVo.Managers.EventBus.Instance.OnAppResumed += HandleAppResumed;
            }
            
            // Bind UI SFX to SFX channel
            audioBinder.AddSource(uiAudioSource, AudioChannelBinder.Channel.SFX);
            // The UI source is registered first and then bound, so UI clips follow the SFX channel
            // settings until OnDisable unbinds them.
            audioBinder.Bind();
        }

        private void OnDisable()
        {
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
            UnsubscribeFromEvents();
            
            // Unsubscribe from app events
            if (LorlaVo.Managers.EventBus.Instance != null)
            {
                LorlaVo.Managers.EventBus.Instance.OnAppPaused -= HandleAppPaused;
                LorlaVo.Managers.EventBus.Instance.OnAppResumed -= HandleAppResumed;
            }
            
            // Unbind audio
            audioBinder.Unbind();
        }

        /// <summary>
        /// Registers the low-balance popup before Initialize, so the rebuy prompt service has it
        /// before any insufficient-balance error can be raised.
        /// </summary>
        private void Start()
        {
            StartCasinoAmbienceMusic();
            RebuyOfferPromptService.RegisterLowBalancePopupPrefab(lowBalancePopupPrefab, GetNotificationParent());
            Initialize();
        }

        /// <summary>
        /// Start casino ambience music for Plinko scene.
        /// </summary>
        private void StartCasinoAmbienceMusic()
        {
            if (AudioManager.Instance != null)
            {
                // Check if casino ambience is already playing or should be started
                var currentAmbience = AudioManager.Instance.IsAmbiencePlaying();
                // Starts the ambience only when none is playing or a different track is active, so
                // re-entering with this track already playing does not restart it.
                if (!currentAmbience || AudioManager.Instance.GetCurrentAmbienceTrack() != "plinko_mining2")
                {
                    // Stop any music currently playing (like lobby music) before starting casino ambience
                    if (AudioManager.Instance.IsMusicPlaying())
                    {
                        // Music such as the lobby track is stopped first so it does not play over
                        // the ambience.
                        AudioManager.Instance.StopMusic();
                    }
                    
                    AudioManager.Instance.PlayAmbience("plinko_mining2", true);
                }
            }
        }

        private void SubscribeToEvents()
        {
            if (gameManager != null)
            {
                gameManager.OnBalanceUpdated.AddListener(HandleBalanceUpdated);
                gameManager.OnBonusProgressUpdated.AddListener(HandleBonusProgressUpdated);
                gameManager.OnBonusReady.AddListener(HandleBonusReady);
                gameManager.OnError.AddListener(HandleError);
                gameManager.OnGameStarted.AddListener(HandleGameStarted);
                gameManager.OnGameEnded.AddListener(HandleGameEnded);
                gameManager.OnBallValidated.AddListener(HandleBallValidated);
            }

            // Also listen to EventBus for balance updates (e.g., rebate claims)
            if (LorlaVo.Managers.EventBus.Instance != null)
            {
                // Balance changes from elsewhere go through the same handler, so they are held
                // back during a round just like game manager updates.
                LorlaVo.Managers.EventBus.Instance.OnBalanceUpdated += HandleBalanceUpdated;
            }

            if (boardController != null)
            {
                // Ball landings and board completion come from the board controller, separate from
                // the server-validated events of the game manager.
                boardController.OnBallLanded += HandleBallLanded;
                boardController.OnAllBallsFinished += HandleAllBallsFinished;
            }

            if (betController != null)
            {
                betController.OnBetChanged += HandleBetChanged;
                betController.OnBallCountChanged += HandleBallCountChanged;
            }

            if (bonusController != null)
            {
                bonusController.OnStartBonusPressed += HandleStartBonusPressed;
            }
        }

        /// <summary>
        /// Mirrors SubscribeToEvents and also removes the results panel listener, which
        /// HandleGameEnded adds and which is only otherwise removed when the panel animation
        /// completes.
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            if (gameManager != null)
            {
                gameManager.OnBalanceUpdated.RemoveListener(HandleBalanceUpdated);
                gameManager.OnBonusProgressUpdated.RemoveListener(HandleBonusProgressUpdated);
                gameManager.OnBonusReady.RemoveListener(HandleBonusReady);
                gameManager.OnError.RemoveListener(HandleError);
                gameManager.OnGameStarted.RemoveListener(HandleGameStarted);
                gameManager.OnGameEnded.RemoveListener(HandleGameEnded);
                gameManager.OnBallValidated.RemoveListener(HandleBallValidated);
            }

            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnBalanceUpdated -= HandleBalanceUpdated;
            }

            if (boardController != null)
            {
                boardController.OnBallLanded -= HandleBallLanded;
                boardController.OnAllBallsFinished -= HandleAllBallsFinished;
            }

            if (betController != null)
            {
                betController.OnBetChanged -= HandleBetChanged;
                betController.OnBallCountChanged -= HandleBallCountChanged;
            }

            if (bonusController != null)
            {
                bonusController.OnStartBonusPressed -= HandleStartBonusPressed;
            }
            
            if (resultsPanel != null)
            {
                resultsPanel.OnAnimationComplete -= HandleResultsAnimationComplete;
            }
        }

        private void Initialize()
        {
            // Initialize board
            if (boardController != null)
            {
                // The board must be initialized first, because its Config is read by the bet and
                // bonus controllers below.
                boardController.Initialize();
            }

            // Initialize bet controller with board config for stepping
            if (betController != null && boardController != null)
            {
                long balance = GetPlayerBalance();
                // The bet controller receives the board config for bet stepping and the current
                // balance as its starting display value.
                betController.Initialize(boardController.Config, balance);
            }

            // Initialize bonus controller with max progress
            if (bonusController != null && boardController != null)
            {
                bonusController.Initialize(boardController.Config.maxBonusProgress);
            }
            else
            {
                Utilities.Log.E($"[PlinkoSceneController] BonusController NOT initialized! bonusController={bonusController}, boardController={boardController}. " +
                    "Make sure PlinkoBonusController is assigned in the Inspector!");
            }

            // Hide results panel initially
            if (resultsPanel != null)
            {
                resultsPanel.Hide();
            }

            // Bind play button
            if (playButton != null)
            {
                // Button listeners are added here, and Start runs once per component, so disabling
                // and re-enabling the object does not add them twice.
                playButton.onClick.AddListener(OnPlayButtonPressed);
            }

            // Bind back button
            if (backButton != null)
            {
                backButton.onClick.AddListener(OnBackButtonPressed);
            }

            // Check bonus progress on load
            if (gameManager != null)
            {
                gameManager.CheckBonusProgress();
            }

            // Initialize play button state
            UpdatePlayButtonState();
            
            // Track session started
            sessionStartTime = Time.time;
            // Session start balance and counters are reset here so that TrackSessionEnded reports
            // only this visit to the scene.
            sessionStartingBalance = GetPlayerBalance();
            gamesPlayedInSession = 0;
            totalBetInSession = 0;
            betCountInSession = 0;
            lastBetAmount = 0;
            TrackSessionStarted();
        }

        private void OnPlayButtonPressed()
        {
            // A ready bonus must be played through the bonus button before any regular play is
            // allowed.
            if (isGameInProgress || gameManager.IsBonusReady)
            {
                return;
            }

            PlayUISound(playButtonClip);

            long betAmount = betController.CurrentBet;
            int ballCount = betController.CurrentBallCount;

            // Reject any bet above the configured per-ball maximum before team bonus is applied.
            var boardConfig = boardController != null ? boardController.Config : null;
            // The cap applies to the per-ball bet, not the total: with maxBet 1000, a 1500 bet on
            // 1 ball is rejected, while 1000 on 10 balls passes here and is checked against the
            // balance as 10000.
            if (boardConfig != null && betAmount > boardConfig.maxBet)
            {
                Utilities.Log.W($"[PlinkoSceneController] Bet {betAmount} exceeds per-ball cap {boardConfig.maxBet}");
                HandleError("Maximum bet is " + UtilitiesManager.FormatNumber(boardConfig.maxBet) + " per ball");
                return;
            }

            // For example, a bet of 250 with 8 balls costs 2000, computed in long so that large
            // bets do not overflow int.
            long totalCost = betAmount * ballCount;

            // Check balance
            long balance = GetPlayerBalance();
            if (totalCost > balance)
            {
                Utilities.Log.W("[PlinkoSceneController] Insufficient balance");
                // The message contains "insufficient", so HandleError routes it to the rebuy
                // prompt; awaitingGameStart is still false here, so no flags need undoing.
                HandleError("Insufficient balance");
                return;
            }

            // Flags are raised before the server replies so a second tap is ignored;
            // awaitingGameStart lets HandleError release the button if the start fails.
            isGameInProgress = true;
            awaitingGameStart = true;
            currentTotalBet = totalCost;
            // Session totals count the bet at request time, before the server confirms the start.
            totalBetInSession += totalCost;
            betCountInSession++;
            lastBetAmount = totalCost;
            UpdatePlayButtonState();
            
            // Defer cart reset if delayed reset hasn't completed yet
            if (pendingBonusCartReset != null)
            {
                // The round start waits for an immediate cart reset instead of letting the delayed
                // reset fire in the middle of the new round.
                StartCoroutine(ResetBonusCartThenStart(betAmount, ballCount));
                return;
            }
            
            gameManager.StartGame(betAmount, ballCount);
        }

        /// <summary>
        /// Cancels the pending delayed reset, resets the cart at once, waits for the cart animation
        /// (0.5 seconds when there is no bonus controller), and then starts the game, so the reset
        /// animation finishes before the new round begins.
        /// </summary>
        private IEnumerator ResetBonusCartThenStart(long betAmount, int ballCount)
        {
            if (pendingBonusCartReset != null)
            {
                StopCoroutine(pendingBonusCartReset);
                // Clearing the handle lets later Play presses start directly instead of taking
                // this path again.
                pendingBonusCartReset = null;
            }
            
            bonusController?.ResetProgress();
            
            
            float waitDuration = bonusController != null ? bonusController.CartAnimationDuration : 0.5f;
            yield return new WaitForSeconds(waitDuration);
            
            gameManager.StartGame(betAmount, ballCount);
        }

        /// <summary>
        /// Blocks leaving during a round; otherwise this handler only records the analytics session
        /// end.
        /// </summary>
        private void OnBackButtonPressed()
        {
            if (isGameInProgress)
            {
                Utilities.Log.W("[PlinkoSceneController] Cannot leave during game");
                return;
            }
            
            // Session ended - back button pressed
            TrackSessionEnded("normal_exit");
        }

        private void HandleStartBonusPressed()
        {
            // Requires both a ready bonus and no round in progress, so repeated taps after the
            // start request are ignored once the round is running.
            if (!gameManager.IsBonusReady || isGameInProgress)
            {
                return;
            }
            
            // Haptic feedback for bonus game start
            if (HapticsManager.Instance != null)
            {
                HapticsManager.Instance.TriggerNotification(HapticNotificationType.Success);
            }
            
            // Mark that this is a bonus round so cart resets after animation
            wasBonusRound = true;
            
            // Hide start bonus button
            bonusController.ShowStartBonusButton(false);
            
            // Start bonus round (free bet with auto-play)
            gameManager.StartBonusRound();
        }

        private void HandleBalanceUpdated(long newBalance)
        {
            // Store incoming balance but don't animate until results are fully displayed
            if (suppressBalanceUpdates)
            {
                // A game manager update and an EventBus update arriving mid-round both land here,
                // and the last one wins.
                pendingFinalBalance = newBalance;
            }
            else if (betController != null)
            {
                betController.UpdateBalance(newBalance);
            }
            
            UpdatePlayButtonState();
        }

        private void HandleBonusProgressUpdated(int current, int max)
        {
            if (bonusController != null)
            {
                bonusController.SetProgress(current, max);
            }
            else
            {
                Utilities.Log.W($"[PlinkoSceneController] bonusController is null in HandleBonusProgressUpdated!");
            }
        }

        private void HandleBonusReady()
        {
            // During a round the button is not shown here; HandleGameEnded checks IsBonusReady and
            // shows it once the round is over.
            if (!isGameInProgress && bonusController != null)
            {
                bonusController.ShowStartBonusButton(true);
                // Locking the controls forces the player to take the bonus before changing bets or
                // playing.
                SetControlsEnabled(false);
            }
        }

        private void HandleError(string errorMessage)
        {
            Utilities.Log.E($"[PlinkoSceneController] Error: {errorMessage}");

            // Only a failed start releases the round state; an error after the server confirmed
            // the start leaves the round running.
            if (awaitingGameStart)
            {
                awaitingGameStart = false;
                isGameInProgress = false;
                UpdatePlayButtonState();
            }

            // Currency errors are detected by a case-insensitive search for "insufficient", which
            // covers both the local balance check and matching server messages.
            bool isCurrencyError = !string.IsNullOrEmpty(errorMessage) && errorMessage.IndexOf("insufficient", StringComparison.OrdinalIgnoreCase) >= 0;
            // When the rebuy prompt is shown the generic notification is skipped; otherwise the
            // same friendly text falls through to the notification below.
            if (isCurrencyError &&
                RebuyOfferPromptService.TryShowRebuyPrompt(
                    "plinko",
                    generalNotificationPrefab,
                    "Not enough chips to cover that bet.")) {
                return;
            }

            Transform parent = GetNotificationParent();
            if (generalNotificationPrefab != null && parent != null)
            {
                // Generic/Server errors should NOT have a return button
                GeneralNotificationController.ShowNotification(
                    generalNotificationPrefab,
                    parent,
                    isCurrencyError ? "Not enough chips to cover that bet." : errorMessage
                );
            }
            // If the notification UI is unavailable, keep the red Unity error log only.
        }

        private void HandleGameStarted()
        {
            isGameInProgress = true;
            awaitingGameStart = false;
            // The ball count comes from the manager rather than the bet controller, so a bonus
            // round uses the server's count.
            currentBallCount = gameManager.CurrentBallCount;
            ballsDropped = 0;
            currentGameResults.Clear();
            currentTotalWin = 0;
            
            // Store balance after bet (already deducted by server)
            balanceAfterBet = GetPlayerBalance();
            
            // Update bet controller balance display to show post-bet balance ONLY for regular plays
            // For bonus rounds, the player didn't spend anything, so we keep the bet controller state as is
            if (!gameManager.IsBonusRound && betController != null)
            {
                betController.UpdateBalance(balanceAfterBet);
            }
            
            // Suppress balance updates until results are fully displayed
            pendingFinalBalance = balanceAfterBet;
            suppressBalanceUpdates = true;

            // Reset and hide results panel for new game
            if (resultsPanel != null)
            {
                resultsPanel.Hide();
                // Results from the previous round are cleared before the new balls start
                // reporting.
                resultsPanel.ClearResults();
            }

            SetControlsEnabled(false);
            
            // Start dropping balls
            StartCoroutine(DropBallsSequence());
        }

        private void HandleGameEnded(PlinkoGameResults results)
        {
            gamesPlayedInSession++;
            isGameInProgress = false;
            PlayUISound(roundEndClip);
            
            // Subscribe to results panel animation complete event and show results
            if (resultsPanel != null)
            {
                // Subscribed per round and removed in HandleResultsAnimationComplete, so exactly
                // one listener is attached while the panel animates.
                resultsPanel.OnAnimationComplete += HandleResultsAnimationComplete;
                resultsPanel.ShowResults(currentGameResults, currentTotalWin);
            }
            else
            {
                // If no results panel, animate balance immediately
                AnimateBalanceAfterResults();
            }

            if (wasBonusRound)
            {
                wasBonusRound = false;
                
                // The handle is kept so that a Play press within the delay can cancel this reset
                // and run it immediately instead.
                pendingBonusCartReset = StartCoroutine(DelayedBonusCartReset());
            }
            
            // If the round filled the bonus meter, controls stay locked and the bonus button is
            // shown instead of re-enabling play.
            if (gameManager.IsBonusReady)
            {
                bonusController?.ShowStartBonusButton(true);
                SetControlsEnabled(false);
            }
            else
            {
                SetControlsEnabled(true);
            }
            
            UpdatePlayButtonState();
            
            // Track game completed event for CRM
            if (CRMManager.Instance != null)
            {
                CRMManager.Instance.TriggerEvent("game_completed", new Dictionary<string, object>
                {
                    { "game_type", "plinko" }
                });
            }
            
            // Request App Store rating after significant wins
            if (currentTotalBet > 0 && currentTotalWin >= (currentTotalBet * 5)) // 5x+ win triggers rating request
            {
                InAppReviewManager.Instance?.TryRequestReview("plinko_big_win");
            }
        }

        private IEnumerator DelayedBonusCartReset()
        {
            // The three-second delay lets the bonus results show before the cart progress visibly
            // resets.
            yield return new WaitForSeconds(3f);
            bonusController?.ResetProgress();
            // Clearing the handle tells OnPlayButtonPressed that no deferred reset is pending.
            pendingBonusCartReset = null;
        }

        private void HandleResultsAnimationComplete()
        {
            // Unsubscribe to avoid multiple calls
            if (resultsPanel != null)
            {
                resultsPanel.OnAnimationComplete -= HandleResultsAnimationComplete;
            }
            
            // Now animate the balance update after results are fully displayed
            AnimateBalanceAfterResults();
        }

        /// <summary>
        /// Ends suppression, then animates the held balance: with 9000 after the bet and 9600
        /// received, it animates from 9000 to 9600; when the two values are equal, the value is set
        /// directly.
        /// </summary>
        private void AnimateBalanceAfterResults()
        {
            suppressBalanceUpdates = false;
            
            // Animate balance from balanceAfterBet to pendingFinalBalance
            // This accounts for wins/losses that happened during the game
            if (betController != null && balanceAfterBet != pendingFinalBalance)
            {
                betController.AnimateBalanceUpdate(balanceAfterBet, pendingFinalBalance);
            }
            else if (betController != null)
            {
                betController.UpdateBalance(pendingFinalBalance);
            }
        }

        private void HandleBallLanded(int ballIndex, int slotIndex)
        {
            // This is triggered by the physics raycast on landing
            // The actual result is validated by the server in HandleBallValidated
            var multipliers = gameManager.CurrentMultipliers ?? boardController.Config.normalMultipliers;
            float multiplier = multipliers[slotIndex];
        }

        /// <summary>
        /// The server's validated result for each ball.
        /// This is the authoritative source for wins and haptic feedback.
        /// </summary>
        private void HandleBallValidated(PlinkoBallValidatedMessage msg)
        {
            // Track result for results panel (now has correct win amount)
            var result = new BallResult
            {
                BallIndex = msg.ballIndex,
                SlotIndex = msg.validatedSlot,
                Multiplier = msg.multiplier,
                WinAmount = msg.winAmount
            };
            // The validated slot is stored rather than the reported slot, so the results panel
            // shows the server's outcome.
            currentGameResults.Add(result);
            // Wins are summed here rather than taken from the end-of-game results; the total feeds
            // the results panel and the review threshold.
            currentTotalWin += msg.winAmount;

            // Haptic pulse based on server-validated multiplier
            if (HapticsManager.Instance != null)
            {
                // Haptic tiers: 10x or more is heavy, 2x up to 10x is medium (for example, 5x),
                // and anything below 2x is light.
                if (msg.multiplier >= 10f)
                {
                    HapticsManager.Instance.TriggerHaptic(HapticIntensity.Heavy);
                }
                else if (msg.multiplier >= 2f)
                {
                    HapticsManager.Instance.TriggerHaptic(HapticIntensity.Medium);
                }
                else
                {
                    HapticsManager.Instance.TriggerHaptic(HapticIntensity.Light);
                }
            }
        }

        private void HandleAllBallsFinished()
        {
            // The server sends the authoritative game end, which triggers results and the next-play state.
        }

        private void HandleBetChanged(long newBet)
        {
            // Play availability depends only on round and bonus state, not on the bet, so this
            // just refreshes the button.
            UpdatePlayButtonState();
        }

        private void HandleBallCountChanged(int newCount)
        {
            UpdatePlayButtonState();
        }

        /// <summary>
        /// Sends one drop request per ball and waits ballDropDelay between requests, but not after
        /// the last one; with 5 balls and 0.5 seconds, the last request goes out 2.0 seconds after
        /// the first.
        /// </summary>
        private IEnumerator DropBallsSequence()
        {
            int totalBalls = gameManager.CurrentBallCount;

            for (int i = 0; i < totalBalls; i++)
            {
                // Get random position from board spawn range
                int dropPosition = boardController.GetRandomDropPositionIndex();

                // Request ball drop from server
                gameManager.RequestBallDrop(dropPosition);
                // Counts requests sent, not balls that have landed.
                ballsDropped++;

                // Wait before next ball
                if (i < totalBalls - 1)
                {
                    yield return new WaitForSeconds(ballDropDelay);
                }
            }
        }

        private void SetControlsEnabled(bool enabled)
        {
            if (betController != null)
            {
                // Even when enabling is requested, bet controls stay locked while a bonus is
                // ready.
                betController.SetControlsEnabled(enabled && !gameManager.IsBonusReady);
            }

            UpdatePlayButtonState();
        }

        private void UpdatePlayButtonState()
        {
            // Play is available only when no round is running, no bonus is waiting, and a bet
            // controller exists to supply the bet.
            bool canPlay = !isGameInProgress && !gameManager.IsBonusReady && betController != null;

            if (playButton != null)
            {
                playButton.interactable = canPlay;
            }

            if (playButtonImage != null)
            {
                playButtonImage.sprite = canPlay ? playButtonOnSprite : playButtonOffSprite;
            }
        }

        private void PlayUISound(AudioClip clip)
        {
            if (uiAudioSource != null && clip != null)
            {
                uiAudioSource.PlayOneShot(clip);
            }
        }

        private long GetPlayerBalance()
        {
            // Get balance from PlayerDataManager
            if (PlayerDataManager.Instance != null)
            {
                // The balance comes from PlayerDataManager; without it, callers get 10000 after a
                // warning.
                return PlayerDataManager.Instance.Balance;
            }
            Utilities.Log.W("[PlinkoSceneController] PlayerDataManager not available, using default balance");
            return 10000; // Default fallback
        }
        
        #region Analytics Tracking

        /// <summary>
        /// Track Plinko session started for analytics
        /// </summary>
        private void TrackSessionStarted()
        {
            var sessionData = new Dictionary<string, object>
            {
                { "starting_balance", sessionStartingBalance }
            };
            // Both calls use null-conditional access, so analytics are skipped silently when
            // AmplitudeManager is absent.
            AmplitudeManager.Instance?.TrackEvent("plinko_session_started", sessionData);
            
            // Track first game played per session
            AmplitudeManager.Instance?.TrackFirstGamePlayedIfNeeded("plinko");
        }
        
        /// <summary>
        /// Track Plinko session ended for analytics with profit/loss tracking
        /// </summary>
        /// <param name="reason">Reason for session end (e.g., "normal_exit")</param>
        private void TrackSessionEnded(string reason)
        {
            // A start time of 0 reports a duration of 0; otherwise, starting at 12.0 and ending at
            // 312.4 gives 300.4, which is reported as 300.
            float durationSeconds = sessionStartTime > 0 ? Time.time - sessionStartTime : 0f;
            long endingBalance = GetPlayerBalance();
            // For example, starting at 10000 and leaving at 8500 reports -1500.
            long profitLoss = endingBalance - sessionStartingBalance;
            
            // Get min bet from board config
            var boardConfig = boardController != null ? boardController.Config : null;
            long minBet = boardConfig != null ? boardConfig.minBet : 0;
            
            var sessionData = new Dictionary<string, object>
            {
                { "reason", reason },
                { "session_duration_seconds", Mathf.RoundToInt(durationSeconds) },
                { "games_played", gamesPlayedInSession },
                { "starting_balance", sessionStartingBalance },
                { "ending_balance", endingBalance },
                { "profit_loss", profitLoss },
                { "total_bet", totalBetInSession },
                { "bet_amount", lastBetAmount },
                { "min_bet", minBet },
                { "bet_count", betCountInSession }
            };
            
            AmplitudeManager.Instance?.TrackEvent("plinko_session_ended", sessionData);
            
            // The session end is recorded in the shared counters as well as sent to analytics.
            SessionCounters.RecordSessionEnd("plinko");
        }
        #endregion
        
        #region App Lifecycle & Security

        /// <summary>
        /// Called when app is paused (background)
        /// </summary>
        private void HandleAppPaused()
        {
            // Game intentionally stays suspended during background — no early resume
        }

        /// <summary>
        /// Called when app is resumed (foreground)
        /// </summary>
        private void HandleAppResumed(TimeSpan backgroundDuration)
        {
            // Notify the player if the connection was lost while a game was running
            if (WebSocketManager.Instance == null || !WebSocketManager.Instance.IsConnected)
            {
                // The notice appears only when the socket manager is missing or disconnected and a
                // round was running at resume.
                if (isGameInProgress)
                {
                    ShowDisconnectedNotification("Game interrupted.\nPlease start a new round.");
                }
            }
        }

        /// <summary>
        /// The game-state release below sits inside the prefab and parent check, so it runs only
        /// when a notification can be shown.
        /// </summary>
        private void ShowDisconnectedNotification(string message)
        {
            Transform parent = GetNotificationParent();
            if (generalNotificationPrefab != null && parent != null)
            {
                if (activeNotification != null)
                {
                    // Any earlier disconnect notice is destroyed so that only one is visible.
                    Destroy(activeNotification.gameObject);
                }
                GameObject notificationObject = Instantiate(generalNotificationPrefab, parent);
                activeNotification = notificationObject.GetComponent<GeneralNotificationController>();
                if (activeNotification == null)
                {
                    // Prefabs without the controller get one added, and AutoWireReferences is
                    // called to connect its UI references.
                    activeNotification = notificationObject.AddComponent<GeneralNotificationController>();
                    activeNotification.AutoWireReferences();
                }
                
                // Release the game state so the player can bet again
                isGameInProgress = false;
                // If the round ended mid-suppression, the held balance is flushed now so the
                // display does not stay frozen at the post-bet value.
                if (suppressBalanceUpdates) AnimateBalanceAfterResults();
                SetControlsEnabled(true);
                UpdatePlayButtonState();
                
                activeNotification.ShowMessage(message);
            }
        }
        
        /// <summary>
        /// Get notification parent transform, or find canvas if not assigned
        /// </summary>
        private Transform GetNotificationParent()
        {
            if (notificationParent != null)
            {
                return notificationParent;
            }
            
            // Without an assigned parent, the first Canvas FindObjectOfType returns is used, and
            // which one is unspecified when several exist; when none is found, null makes callers
            // skip the notification.
            var canvas = FindObjectOfType<Canvas>();
            if (canvas != null)
            {
                return canvas.transform;
            }
            
            return null;
        }

        #endregion
    }
}
