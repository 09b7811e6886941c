using System;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using LorlaVo.Utilities;
using LorlaVo.Roulette.Data;
using LorlaVo.Roulette.Networking;
using LorlaVo.Managers;

namespace LorlaVo.Roulette.Core
{
    /// <summary>
    /// Main controller for the Roulette game.
    /// Manages game state, coordinates between UI/animations, and handles API communication.
    /// Singleton pattern for global access.
    /// </summary>
    public class RouletteGameManager : MonoBehaviour
    {
        #region Singleton

        private static RouletteGameManager _instance;
        public static RouletteGameManager Instance
        {
            get
            {
                // If no instance exists, one is found or created on first access. An instance
                // created this way has no tableConfig until SetTableConfig is called.
                if (_instance == null)
                {
                    _instance = FindObjectOfType<RouletteGameManager>();
                    if (_instance == null)
                    {
                        GameObject go = new GameObject("RouletteGameManager");
                        _instance = go.AddComponent<RouletteGameManager>();
                    }
                }
                return _instance;
            }
        }

        #endregion

        #region Inspector Fields

        [Header("Configuration")]
        [SerializeField]
        private RouletteTableConfigSO tableConfig;

        #endregion

        #region Private Fields

        private RouletteAPIClient apiClient;
        private RouletteStateMachine stateMachine;
        private RouletteGameState gameState;

        // Track bet amount locally for deducting from balance on spin
        private long pendingBetAmount;

        // Idempotency + spin-watchdog state for the in-flight spin request.
        // currentSpinRequestId identifies the current in-flight spin; it is null
        // when no spin is in flight. Stale reconcile callbacks are
        // ignored if their captured requestId no longer matches.
        private string currentSpinRequestId;
        private float spinStartedAt;
        private Coroutine spinWatchdogCoroutine;

        // APIConfig refreshed on each Initialize() call. Used by the spin watchdog
        // to source rouletteSpinResponseTimeoutSeconds at request time.
        private LorlaVo.API.APIConfig cachedApiConfig;

        #endregion

        #region Properties

        /// <summary>
        /// Current game phase from state machine.
        /// </summary>
        public RoulettePhase CurrentPhase => stateMachine?.CurrentPhase ?? RoulettePhase.Idle;

        public RouletteGameState GameState => gameState;

        public RouletteTableConfigSO TableConfig => tableConfig;

        public bool CanPlaceBets => stateMachine?.CanPlaceBets ?? false;

        public bool CanSpin => stateMachine?.CanSpin ?? false;

        public bool IsAnimating => stateMachine?.IsAnimating ?? false;

        public int SelectedChipValue => gameState?.selectedChipValue ?? 0;

        #endregion

        #region Unity Lifecycle

        private void Awake()
        {
            // A second instance destroys itself, so the instance that survives scene loads keeps
            // its state and subscriptions.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            DontDestroyOnLoad(gameObject);

            stateMachine = new RouletteStateMachine();
            stateMachine.OnPhaseChanged += HandlePhaseChanged;

            gameState = new RouletteGameState();
        }

        private void OnDestroy()
        {
            if (stateMachine != null)
            {
                stateMachine.OnPhaseChanged -= HandlePhaseChanged;
            }
            if (apiClient != null)
            {
                apiClient.OnSpinComplete.RemoveListener(HandleSpinComplete);
                apiClient.OnTablesReceived.RemoveListener(HandleTablesReceived);
                apiClient.OnError.RemoveListener(HandleAPIError);
                apiClient.Dispose();
            }
            if (_instance == this)
            {
                _instance = null;
            }
        }

        #endregion

        #region Configuration

        /// <summary>
        /// Sets the table configuration from scene binder.
        /// </summary>
        public void SetTableConfig(RouletteTableConfigSO config)
        {
            if (config != null)
            {
                tableConfig = config;
            }
        }

        #endregion

        #region Public API - Game Flow

        /// <summary>
        /// Initializes the game manager with configuration.
        /// </summary>
        public void Initialize(LorlaVo.API.APIConfig apiConfig)
        {
            // Unsubscribe from and dispose of the previous client before replacing it, so a
            // re-initialization never delivers callbacks twice.
            if (apiClient != null)
            {
                apiClient.OnSpinComplete.RemoveListener(HandleSpinComplete);
                apiClient.OnTablesReceived.RemoveListener(HandleTablesReceived);
                apiClient.OnError.RemoveListener(HandleAPIError);
                apiClient.Dispose();
            }

            cachedApiConfig = apiConfig;
            apiClient = new RouletteAPIClient(apiConfig);
        apiClient.OnSpinComplete.AddListener(HandleSpinComplete);
            apiClient.OnTablesReceived.AddListener(HandleTablesReceived);
            apiClient.OnError.AddListener(HandleAPIError);

            // Sync selected chip from table config to ensure consistency
            if (tableConfig != null && tableConfig.chipDenominations.Length > 0)
            {
                gameState.selectedChipValue = tableConfig.chipDenominations[0];
            }
        }

        /// <summary>
        /// Starts the game with a specific table ID from any table.
        /// </summary>
        public void StartGame(string tableId, long playerBalance)
        {
            if (apiClient == null)
            {
                Log.E("[RouletteGameManager] Not initialized. Call Initialize() first.");
                return;
            }

            gameState.Reset();
            gameState.tableId = tableId;
            gameState.playerBalance = playerBalance;

            // Look up table info from available tables if present
            if (availableTables.TryGetValue(tableId, out RouletteTableInfo info))
            {
                gameState.tableName = info.tableName;
                gameState.stakeLevel = info.stakeLevel;
            }
            else if (tableConfig != null)
            {
                gameState.tableName = tableConfig.tableName;
                gameState.stakeLevel = tableConfig.stakeLevel;
            }

            // Sync chip selection from table config
            if (tableConfig != null && tableConfig.chipDenominations.Length > 0)
            {
                gameState.selectedChipValue = tableConfig.chipDenominations[0];
            }

            stateMachine.TransitionTo(RoulettePhase.Betting);

            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerRouletteGameStarted(
                    new EventBus.RouletteGameStartedEvent
                    {
                        tableId = tableId,
                        tableName = gameState.tableName,
                        balance = playerBalance
                    });
            }
        }

        /// <summary>
        /// Ends the current game session.
        /// </summary>
        public void EndGame()
        {
            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerRouletteGameEnded(
                    new EventBus.RouletteGameEndedEvent
                    {
                        totalSpins = gameState.totalSpins,
                        netResult = gameState.netResult,
                        finalBalance = gameState.playerBalance
                    });
            }

            gameState.Reset();
            stateMachine.Reset();
        }

        /// <summary>
        /// Fetches available tables from the server.
        /// </summary>
        public void FetchTables()
        {
            if (apiClient == null)
            {
                Log.E("[RouletteGameManager] Not initialized");
                return;
            }

            apiClient.GetTables();
        }

        #endregion

        #region Public API - Chips

        /// <summary>
        /// Selects a chip denomination for betting.
        /// </summary>
        public void SelectChip(int chipValue)
        {
            gameState.selectedChipValue = chipValue;

            if (EventBus.Instance != null)
            {
                // If the value is not among the denominations, chipIndex is -1. With no table
                // config, it is 0.
                int chipIndex = tableConfig != null
                    ? Array.IndexOf(tableConfig.chipDenominations, chipValue)
                    : 0;

                EventBus.Instance.TriggerRouletteChipSelected(
                    new EventBus.RouletteChipSelectedEvent
                    {
                        chipValue = chipValue,
                        chipIndex = chipIndex
                    });
            }
        }

        /// <summary>
        /// Selects a chip by index from the table config.
        /// </summary>
        public void SelectChipByIndex(int index)
        {
            if (tableConfig != null && index >= 0 && index < tableConfig.chipDenominations.Length)
            {
                SelectChip(tableConfig.chipDenominations[index]);
            }
        }

        /// <summary>
        /// Syncs the in-memory balance from PlayerDataManager (source of truth).
        /// Must be called before any balance check to prevent stale-balance rejections.
        /// </summary>
        private void SyncBalanceFromPlayerData()
        {
            if (PlayerDataManager.Instance != null && gameState != null)
            {
                gameState.playerBalance = PlayerDataManager.Instance.Balance;
            }
        }

        #endregion

        #region Public API - Betting

        /// <summary>
        /// Places a bet with the selected chip amount.
        /// </summary>
        public bool PlaceBet(RouletteBet bet)
        {
            if (!CanPlaceBets)
            {
                Log.W("[RouletteGameManager] Cannot place bets in current phase");
                return false;
            }

            // Set bet amount from selected chip
            bet.amount = gameState.selectedChipValue;

            // Validate table limits
            if (tableConfig != null)
            {
                if (!tableConfig.ValidateBetAmount(bet.amount, out string error))
                {
                    Log.W($"[RouletteGameManager] {error}");
                    return false;
                }

                // The table limit is checked against the total that would exist after this chip is
                // added.
                if (!tableConfig.ValidateTotalBet(gameState.totalBetAmount + bet.amount, out error))
                {
                    Log.W($"[RouletteGameManager] {error}");
                    return false;
                }
            }

            // Sync balance from PlayerDataManager before checking (defensive against stale cache)
            SyncBalanceFromPlayerData();

            // Check balance before placing bet
            if (!gameState.CanAffordBet(bet.amount))
            {
                Log.W("[RouletteGameManager] Insufficient balance");

                if (EventBus.Instance != null)
                {
                    EventBus.Instance.TriggerRouletteBetRejected(
                        new EventBus.RouletteBetRejectedEvent
                        {
                            attemptedAmount = bet.amount,
                            totalBetAmount = gameState.totalBetAmount,
                            balance = gameState.playerBalance
                        });
                }

                return false;
            }

            gameState.AddBet(bet);

            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerRouletteBetPlaced(
                    new EventBus.RouletteBetPlacedEvent
                    {
                        bet = bet,
                        totalBetAmount = gameState.totalBetAmount,
                        betCount = gameState.currentBets.Count
                    });
            }

            return true;
        }

        /// <summary>
        /// Removes the selected chip amount from a bet position.
        /// </summary>
        public bool RemoveChip(string positionKey)
        {
            if (!CanPlaceBets)
            {
                Log.W("[RouletteGameManager] Cannot modify bets in current phase");
                return false;
            }

            // Get the bet before removing chip (for event)
            var bet = gameState.GetBetAtPosition(positionKey);
            if (bet == null)
            {
                return false;
            }

            // Remove only the selected chip amount from this position
            int chipValue = gameState.selectedChipValue;
            if (gameState.RemoveChipFromPosition(positionKey, chipValue))
            {
                if (EventBus.Instance != null)
                {
                    // As with UndoLastBet, the event's bet carries the amount removed, not the
                    // amount left on the spot.
                    var removedChip = new RouletteBet { type = bet.type, numbers = (int[])bet.numbers?.Clone(), column = bet.column, dozen = bet.dozen, amount = chipValue, boardPosition = bet.boardPosition };
                    EventBus.Instance.TriggerRouletteBetRemoved(
                        new EventBus.RouletteBetRemovedEvent
                        {
                            bet = removedChip,
                            totalBetAmount = gameState.totalBetAmount,
                            betCount = gameState.currentBets.Count
                        });
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears all current bets.
        /// </summary>
        public void ClearBets()
        {
            if (!CanPlaceBets)
            {
                Log.W("[RouletteGameManager] Cannot clear bets in current phase");
                return;
            }

            long previousTotal = gameState.totalBetAmount;
            gameState.ClearBets();

            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerRouletteBetsCleared(
                    new EventBus.RouletteBetsClearedEvent
                    {
                        previousTotalBet = previousTotal
                    });
            }
        }

        /// <summary>
        /// Undoes the last bet placed (removes one chip from the most recent bet position).
        /// </summary>
        public bool UndoLastBet()
        {
            if (!CanPlaceBets)
            {
                Log.W("[RouletteGameManager] Cannot undo bets in current phase");
                return false;
            }

            var removedBet = gameState.UndoLastBet();
            if (removedBet == null)
            {
                return false;
            }

            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerRouletteBetRemoved(
                    new EventBus.RouletteBetRemovedEvent
                    {
                        bet = removedBet.bet,
                        totalBetAmount = gameState.totalBetAmount,
                        betCount = gameState.currentBets.Count
                    });
            }

            return true;
        }

        /// <summary>
        /// Returns true if there are bets that can be undone.
        /// </summary>
        public bool HasBetsToUndo => gameState?.HasBetsToUndo() ?? false;

        /// <summary>
        /// Restores bets from the previous spin.
        /// </summary>
        public bool RepeatLastBets()
        {
            if (!CanPlaceBets)
            {
                Log.W("[RouletteGameManager] Cannot place bets in current phase");
                return false;
            }

            // Sync balance from PlayerDataManager before checking (defensive against stale cache)
            SyncBalanceFromPlayerData();

            // Check if player has enough balance for estimated total
            long estimatedTotal = gameState.GetLastSpinBetsTotal();
            // A saved total of 0 skips the balance check, and gameState.RepeatLastBets decides
            // whether there is anything to restore.
            if (estimatedTotal > 0 && estimatedTotal > gameState.playerBalance)
            {
                Log.W($"[RouletteGameManager] Cannot repeat bets: total {estimatedTotal} exceeds balance {gameState.playerBalance}");

                if (EventBus.Instance != null)
                {
                    EventBus.Instance.TriggerRouletteBetRejected(
                        new EventBus.RouletteBetRejectedEvent
                        {
                            attemptedAmount = estimatedTotal,
                            totalBetAmount = gameState.totalBetAmount,
                            balance = gameState.playerBalance
                        });
                }

                return false;
            }

            // Clear current bets
            if (gameState.currentBets.Count > 0)
            {
                long prevTotal = gameState.totalBetAmount;
                gameState.ClearBets();

                if (EventBus.Instance != null)
                {
                    EventBus.Instance.TriggerRouletteBetsCleared(
                        new EventBus.RouletteBetsClearedEvent
                        {
                            previousTotalBet = prevTotal
                        });
                }
            }

            bool success = gameState.RepeatLastBets();

            if (success)
            {
                // Trigger bet placed events for each repeated bet
                foreach (var bet in gameState.currentBets)
                {
                    if (EventBus.Instance != null)
                    {
                        EventBus.Instance.TriggerRouletteBetPlaced(
                            new EventBus.RouletteBetPlacedEvent
                            {
                                bet = bet,
                                totalBetAmount = gameState.totalBetAmount,
                                betCount = gameState.currentBets.Count
                            });
                    }
                }
            }

            return success;
        }

        #endregion

        #region Public API - Spin

        /// <summary>
        /// Initiates a spin with current bets.
        /// </summary>
        public void Spin()
        {
            if (!CanSpin)
            {
                Log.W("[RouletteGameManager] Cannot spin in current phase or no bets placed");
                return;
            }

            if (gameState.currentBets.Count == 0)
            {
                Log.W("[RouletteGameManager] No bets placed");
                return;
            }

            // Save bets for repeat, then transition
            gameState.SaveLastSpinBets();

            // Track bet locally for balance deduction
            pendingBetAmount = gameState.totalBetAmount;

            // Immediately deduct bet from displayed balance
            if (PlayerDataManager.Instance != null)
            {
                long newBalance = PlayerDataManager.Instance.Balance - pendingBetAmount;
                PlayerDataManager.Instance.SetBalanceSilent(newBalance);
                gameState.playerBalance = newBalance;
            }

            stateMachine.TransitionTo(RoulettePhase.Spinning);

            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerRouletteSpinStarted(
                    new EventBus.RouletteSpinStartedEvent
                    {
                        totalBet = pendingBetAmount,
                        betCount = gameState.currentBets.Count
                    });
            }

            // Send spin request with idempotency key + response timeout.
            // The watchdog lets us reconcile via a status request if the spin
            // response never arrives.
            currentSpinRequestId = Guid.NewGuid().ToString();
            spinStartedAt = Time.realtimeSinceStartup;
            apiClient.Spin(gameState.tableId, gameState.currentBets, currentSpinRequestId);
            // Stop any leftover watchdog before starting a new one, so only one timeout is ever
            // running against currentSpinRequestId.
            CancelSpinWatchdog();
            spinWatchdogCoroutine = StartCoroutine(SpinWatchdogCoroutine());
        }

        private void CancelSpinWatchdog()
        {
            if (spinWatchdogCoroutine != null)
            {
                StopCoroutine(spinWatchdogCoroutine);
                spinWatchdogCoroutine = null;
            }
        }

        private float GetSpinTimeoutSeconds()
        {
            // Read from cachedApiConfig at request time; 12s when no config is cached.
            if (cachedApiConfig != null)
            {
                return cachedApiConfig.rouletteSpinResponseTimeoutSeconds;
            }
            // Fallback used when Initialize has not supplied an APIConfig.
            return 12f;
        }

        private System.Collections.IEnumerator SpinWatchdogCoroutine()
        {
            float timeout = GetSpinTimeoutSeconds();
            yield return new WaitForSeconds(timeout);

            // If the spin completed or failed before timeout, this coroutine was
            // stopped via CancelSpinWatchdog — we never get here. Reaching here
            // means the spin response still hasn't arrived and we owe the player a reconcile.
            spinWatchdogCoroutine = null;

            float elapsedMs = (Time.realtimeSinceStartup - spinStartedAt) * 1000f;
            Log.W($"[RouletteGameManager] Spin watchdog fired after {elapsedMs:F0}ms — entering Reconciling for request_id={currentSpinRequestId}");

            // Emit watchdog_fired instrumentation event.
            TrackAmplitudeEvent("roulette_spin_timeout", new Dictionary<string, object>
            {
                { "request_id", currentSpinRequestId },
                { "table_id", gameState?.tableId },
                { "total_bet", pendingBetAmount },
                { "time_since_request_ms", (long)elapsedMs }
            });

            // Move to Reconciling phase until reconcile lands or fails.
            stateMachine.ForceTransitionTo(RoulettePhase.Reconciling);

            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerRouletteReconcileStarted(
                    new EventBus.RouletteReconcileStartedEvent
                    {
                        requestId = currentSpinRequestId
                    });
            }

            // Issue reconcile request. We capture the requestId so callbacks
            // arriving later can be ignored if the user has already started a
            // new spin (different requestId).
            string reconcilingRequestId = currentSpinRequestId;
            apiClient.GetSpinStatus(reconcilingRequestId, (RouletteSpinResponse spin) =>
            {
                HandleReconcileFound(reconcilingRequestId, spin);
            }, () =>
            {
                HandleReconcileNotFound(reconcilingRequestId);
            }, (string err) =>
            {
                HandleReconcileFailed(reconcilingRequestId, err);
            });
        }

        private void HandleReconcileFound(string requestId, RouletteSpinResponse spin)
        {
            // Stale-callback guard: if the user already started a new spin
            // (different requestId), ignore this reconcile result.
            if (requestId != currentSpinRequestId || CurrentPhase != RoulettePhase.Reconciling)
            {
                Log.W($"[RouletteGameManager] Reconcile found arrived for stale request_id={requestId}, ignoring");
                return;
            }

            float elapsedMs = (Time.realtimeSinceStartup - spinStartedAt) * 1000f;
            TrackAmplitudeEvent("roulette_reconcile_hit_result", new Dictionary<string, object>
            {
                { "request_id", requestId },
                { "winning_number", spin?.result?.winningNumber },
                { "total_payout", spin?.result?.totalPayout },
                { "time_since_request_ms", (long)elapsedMs }
            });

            // Fire reconcile-ended then replay through the normal success path.
            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerRouletteReconcileEnded(
                    new EventBus.RouletteReconcileEndedEvent
                    {
                        result = EventBus.RouletteReconcileResult.Found,
                        requestId = requestId
                    });
            }

            // Replay through the normal success path. That path cancels the watchdog, clears the
            // request id, takes the server's newBalance and zeroes pendingBetAmount, so the
            // optimistic debit is replaced rather than applied again.
            HandleSpinComplete(spin);
        }

        private void HandleReconcileNotFound(string requestId)
        {
            // Stale-callback guard
            if (requestId != currentSpinRequestId || CurrentPhase != RoulettePhase.Reconciling)
            {
                Log.W($"[RouletteGameManager] Reconcile not_found arrived for stale request_id={requestId}, ignoring");
                return;
            }

            TrackAmplitudeEvent("roulette_reconcile_not_found", new Dictionary<string, object>
            {
                { "request_id", requestId },
                { "table_id", gameState?.tableId },
                { "total_bet", pendingBetAmount }
            });

            // Refund the optimistic debit and return to Betting so the player
            // can re-spin.
            if (pendingBetAmount > 0 && PlayerDataManager.Instance != null)
            {
                long refundedBalance = PlayerDataManager.Instance.Balance + pendingBetAmount;
                PlayerDataManager.Instance.UpdateBalance(refundedBalance);
                gameState.playerBalance = refundedBalance;
                pendingBetAmount = 0;
            }

            // Don't reset gameState.currentBets — let the player re-spin straight away.
            currentSpinRequestId = null;
            stateMachine.ForceTransitionTo(RoulettePhase.Betting);

            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerRouletteReconcileEnded(
                    new EventBus.RouletteReconcileEndedEvent
                    {
                        result = EventBus.RouletteReconcileResult.NotFound,
                        requestId = requestId
                    });
            }
        }

        private void HandleReconcileFailed(string requestId, string error)
        {
            // Stale-callback guard
            if (requestId != currentSpinRequestId || CurrentPhase != RoulettePhase.Reconciling)
            {
                Log.W($"[RouletteGameManager] Reconcile failure arrived for stale request_id={requestId}, ignoring");
                return;
            }

            Log.E($"[RouletteGameManager] Reconcile FAILED for request_id={requestId}: {error}");

            TrackAmplitudeEvent("roulette_reconcile_failed", new Dictionary<string, object>
            {
                { "request_id", requestId },
                { "error_message", error }
            });

            // Keep the phase in Reconciling, just surface the failure.
            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerRouletteReconcileEnded(
                    new EventBus.RouletteReconcileEndedEvent
                    {
                        result = EventBus.RouletteReconcileResult.Failed,
                        requestId = requestId
                    });
            }
        }

        private void TrackAmplitudeEvent(string eventName, Dictionary<string, object> properties)
        {
            if (AmplitudeManager.Instance != null)
            {
                AmplitudeManager.Instance.TrackEvent(eventName, properties);
            }
        }

        private void HandleSpinComplete(RouletteSpinResponse response)
        {
            // A spin answer arriving after the reconcile already replayed it (or refunded it) has no
            // spin in flight left to settle, and is not applied a second time.
            if (currentSpinRequestId == null)
            {
                Log.W("[RouletteGameManager] Spin answer arrived with no spin in flight, ignoring");
                return;
            }

            // First successful response (spin or reconcile) clears the watchdog.
            CancelSpinWatchdog();
            currentSpinRequestId = null;

            // This is a normal transition, unlike the forced ones in the reconcile paths. Whether
            // it succeeds from Spinning or from Reconciling depends on RouletteStateMachine's
            // rules.
            stateMachine.TransitionTo(RoulettePhase.BallLanding);

            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerRouletteResult(
                    new EventBus.RouletteResultEvent
                    {
                        winningNumber = response.result.winningNumber,
                        winningNumberDisplay = response.result.winningNumberDisplay,
                        winningColor = response.result.winningColor,
                        wheelPosition = response.result.wheelPosition
                    });
            }

            // Build result for statistics.
            var result = new RouletteSpinResult
            {
                winningNumber = response.result.winningNumber,
                winningNumberDisplay = response.result.winningNumberDisplay,
                winningColor = response.result.winningColor,
                wheelPosition = response.result.wheelPosition,
                payouts = response.result.payouts,
                totalBet = response.result.totalBet,
                totalPayout = response.result.totalPayout,
                netResult = response.result.netResult
            };

            // Update statistics immediately
            gameState.UpdateStatistics(result);

            // Update balance immediately from the server's new balance.
            gameState.playerBalance = response.newBalance;
            pendingBetAmount = 0;
            if (PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.UpdateBalance(response.newBalance);
            }

            // Track daily tasks after spin (deferred by one frame)
            StartCoroutine(TrackDailyTasksDeferred(response.result));
        }

        private System.Collections.IEnumerator TrackDailyTasksDeferred(RouletteSpinResult result)
        {
            yield return null; // Wait one frame
            
            if (DailyActionManager.Instance == null)
                yield break;

            DailyActionManager.Instance.TrackGameEvent("roulette_spin", 1);

            if (result.totalPayout > 0)
            {
                DailyActionManager.Instance.TrackGameEvent("roulette_win", 1);
            }

            // Big win (payout >= 5x total bet)
            if (result.totalPayout >= result.totalBet * 5)
            {
                DailyActionManager.Instance.TrackGameEvent("roulette_win_big", 1);
            }

            // Per-bet-type wins (winning bet types from payouts)
            if (result.payouts != null)
            {
                // Wins are collected in a set, so each bet type counts at most once per spin,
                // however many winning chips of that type there were.
                var wonBetTypes = new HashSet<string>();
                foreach (var payout in result.payouts)
                {
                    if (payout.won && !string.IsNullOrEmpty(payout.betType))
                    {
                        wonBetTypes.Add(payout.betType);
                    }
                }

                if (wonBetTypes.Contains("straight"))
                    DailyActionManager.Instance.TrackGameEvent("roulette_win_straight", 1);
                if (wonBetTypes.Contains("split"))
                    DailyActionManager.Instance.TrackGameEvent("roulette_win_split", 1);
                if (wonBetTypes.Contains("corner"))
                    DailyActionManager.Instance.TrackGameEvent("roulette_win_corner", 1);
                if (wonBetTypes.Contains("street"))
                    DailyActionManager.Instance.TrackGameEvent("roulette_win_street", 1);
                if (wonBetTypes.Contains("dozen"))
                    DailyActionManager.Instance.TrackGameEvent("roulette_win_dozen", 1);
                // Red and black wins are counted together as one color win.
                if (wonBetTypes.Contains("red") || wonBetTypes.Contains("black"))
                    DailyActionManager.Instance.TrackGameEvent("roulette_win_color", 1);
            }
        }

        private void HandleTablesReceived(RouletteTablesResponse response)
        {
            // Store received tables for later lookup by StartGame
            availableTables.Clear();
            foreach (var table in response.tables)
            {
                availableTables[table.tableId] = table;
            }
        }

        private System.Collections.Generic.Dictionary<string, RouletteTableInfo> availableTables = new System.Collections.Generic.Dictionary<string, RouletteTableInfo>();

        private void HandleAPIError(string error)
        {
            Log.E($"[RouletteGameManager] API Error: {error}");

            // If we're already in Reconciling, the reconcile outcome drives the
            // transition via HandleReconcileFailed/NotFound/Found.
            if (CurrentPhase == RoulettePhase.Reconciling)
            {
                return;
            }

            // Read the phase and request id before anything is cleared, because both values are
            // needed after the state is reset.
            bool wasInFlight = CurrentPhase == RoulettePhase.Spinning;
            string failedRequestId = currentSpinRequestId;
            CancelSpinWatchdog();
            currentSpinRequestId = null;

            // Refund optimistically-deducted bet on spin failure
            if (pendingBetAmount > 0 && PlayerDataManager.Instance != null)
            {
                long refundedBalance = PlayerDataManager.Instance.Balance + pendingBetAmount;
                PlayerDataManager.Instance.UpdateBalance(refundedBalance);
                gameState.playerBalance = refundedBalance;
                pendingBetAmount = 0;
            }

            if (wasInFlight)
            {
                stateMachine.ForceTransitionTo(RoulettePhase.Betting);
                // Surface the abort to listeners.
                if (EventBus.Instance != null)
                {
                    EventBus.Instance.TriggerRouletteReconcileEnded(
                        new EventBus.RouletteReconcileEndedEvent
                        {
                            result = EventBus.RouletteReconcileResult.NotFound,
                            requestId = failedRequestId
                        });
                }
            }
        }

        #endregion

        #region Public API - State Transitions (called by animation completion)

        /// <summary>
        /// Called when ball landing animation completes.
        /// </summary>
        public void OnBallLandingComplete()
        {
            stateMachine.TransitionTo(RoulettePhase.ShowingResult);
        }

        /// <summary>
        /// Called when result display is complete.
        /// </summary>
        public void OnResultDisplayComplete()
        {
            // A null lastResult compares as false, so the game goes directly to Finished.
            if (gameState.lastResult?.totalPayout > 0)
            {
                stateMachine.TransitionTo(RoulettePhase.PayingOut);
                if (EventBus.Instance != null)
                {
                    EventBus.Instance.TriggerRoulettePayout(
                        new EventBus.RoulettePayoutEvent
                        {
                            results = gameState.lastResult.payouts,
                            totalPayout = gameState.lastResult.totalPayout,
                            netResult = gameState.lastResult.netResult,
                            newBalance = gameState.playerBalance
                        });
                }
            }
            else
            {
                stateMachine.TransitionTo(RoulettePhase.Finished);
            }
        }

        /// <summary>
        /// Called when payout animation completes.
        /// </summary>
        public void OnPayoutComplete()
        {
            stateMachine.TransitionTo(RoulettePhase.Finished);
        }

        /// <summary>
        /// Called when ready for next round (after collapse or continue).
        /// </summary>
        public void OnReadyForNextRound()
        {
            // The bets are cleared before returning to Betting, so the next round starts with no
            // chips on the table. The previous layout is still available through RepeatLastBets.
            ClearBetsInternal();
            stateMachine.TransitionTo(RoulettePhase.Betting);
        }

        /// <summary>
        /// Internal bet clear that doesn't check phase (used after server response).
        /// </summary>
        private void ClearBetsInternal()
        {
            long previousTotal = gameState.totalBetAmount;
            gameState.ClearBets();

            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerRouletteBetsCleared(
                    new EventBus.RouletteBetsClearedEvent
                    {
                        previousTotalBet = previousTotal
                    });
            }
        }

        /// <summary>
        /// Called when results are dismissed by user (via Collapse or Continue button).
        /// </summary>
        public void OnResultsDismissed()
        {
            switch (CurrentPhase)
            {
                case RoulettePhase.BallLanding:
                case RoulettePhase.ShowingResult:
                    // Dismissed during animation - skip to finished, still process payout
                    if (gameState.lastResult?.totalPayout > 0)
                    {
                        stateMachine.TransitionTo(RoulettePhase.PayingOut);
                        if (EventBus.Instance != null)
                        {
                            EventBus.Instance.TriggerRoulettePayout(
                                new EventBus.RoulettePayoutEvent
                                {
                                    results = gameState.lastResult.payouts,
                                    totalPayout = gameState.lastResult.totalPayout,
                                    netResult = gameState.lastResult.netResult,
                                    newBalance = gameState.playerBalance
                                });
                        }
                        stateMachine.TransitionTo(RoulettePhase.Finished);
                    }
                    else
                    {
                        stateMachine.TransitionTo(RoulettePhase.Finished);
                    }
                    OnReadyForNextRound();
                    break;

                case RoulettePhase.PayingOut:
                    // Dismissed during payout animation - skip to finished
                    stateMachine.TransitionTo(RoulettePhase.Finished);
                    OnReadyForNextRound();
                    break;

                case RoulettePhase.Finished:
                    // Results were shown then dismissed, transition to betting
                    OnReadyForNextRound();
                    break;

                default:
                    // Not in a dismissable phase
                    break;
            }
        }

        #endregion

        #region Event Handlers

        private void HandlePhaseChanged(RoulettePhase oldPhase, RoulettePhase newPhase)
        {
            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerRoulettePhaseChanged(
                    new EventBus.RoulettePhaseChangedEvent
                    {
                        oldPhase = oldPhase,
                        newPhase = newPhase
                    });
            }
        }

        #endregion
    }
}
