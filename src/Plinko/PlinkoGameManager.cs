/*
 * Runs a Plinko session between the player, the board and either a WebSocket server or a local
 * test-mode simulation. StartGame asks for a session, and the started message sets
 * currentSessionId, which is what IsGameActive reads. Each RequestBallDrop reserves a ball index
 * and asks for an outcome; the outcome records a pending entry and spawns the ball; the board's
 * landed event reports the slot, and validation updates balance and bonus progress, clears the
 * entry and may end the game. The board's finished event counts balls as a second route to
 * EndGame, which clears the session and schedules the bonus board reset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using LorlaVo.Plinko.API;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.Plinko
{
    public class PlinkoGameManager : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private PlinkoBoardController boardController;
        [SerializeField] private PlinkoBoardConfig config;
        
        [Header("Settings")]
        [SerializeField] private bool useTestMode = false;

        [Tooltip("In test mode, exercise the path-replay ball (true) or the legacy guided-physics ball (false)")]
        [SerializeField] private bool testModeUsePathReplay = true;

        [Tooltip("Seconds to keep the bonus board visible after the last ball lands")]
        [SerializeField] private float bonusEndDelay = 3f;
        
        /// <summary>
        /// Raised with the server balance on each game start and each ball validation.
        /// </summary>
        public UnityEvent<long> OnBalanceUpdated = new UnityEvent<long>();
        public UnityEvent<int, int> OnBonusProgressUpdated = new UnityEvent<int, int>();
        public UnityEvent OnBonusReady = new UnityEvent();
        public UnityEvent<string> OnError = new UnityEvent<string>();
        
        public UnityEvent OnGameStarted = new UnityEvent();
        public UnityEvent<PlinkoGameResults> OnGameEnded = new UnityEvent<PlinkoGameResults>();
        public UnityEvent<PlinkoBallValidatedMessage> OnBallValidated = new UnityEvent<PlinkoBallValidatedMessage>();
        
        /// <summary>
        /// Present only between OnEnable and OnDisable outside test mode, and only if a
        /// WebSocketManager instance existed at enable time.
        /// </summary>
        private LorlaVo.Plinko.API.PlinkoWebSocketClient wsClient;
        private string currentSessionId;
        private long currentBetAmount;
        /// <summary>
        /// Set locally by StartGame, then replaced by the value in the server's started,
        /// bonus-started or restored message.
        /// </summary>
        private int currentBallCount;
        private bool isBonusRound;
        private float[] currentMultipliers;
        
        /// <summary>
        /// Index for the next RequestBallDrop; it counts requested drops, not landed ones.
        /// </summary>
        private int nextBallIndex;
        /// <summary>
        /// Incremented in HandleBallFinished outside test mode and in SimulateBallValidation in
        /// test mode, so each ball counts once in either mode.
        /// </summary>
        private int ballsCompleted;
        private int bonusProgress;
        /// <summary>
        /// Default until a bonus-triggered or bonus-status message supplies the server's maximum.
        /// </summary>
        private int bonusMaxProgress = 30;
        private bool isBonusReady;
        
        /// <summary>
        /// Balls with an outcome but no validation yet, keyed by ball index; a non-empty map blocks
        /// the end-of-game check in HandleBallFinished.
        /// </summary>
        private Dictionary<int, BallDropState> pendingBalls = new Dictionary<int, BallDropState>();
        private Dictionary<int, float> ballDropTimes = new Dictionary<int, float>();
        
        public bool IsGameActive => !string.IsNullOrEmpty(currentSessionId);
        public bool IsBonusRound => isBonusRound;
        public bool IsBonusReady => isBonusReady;
        public int BonusProgress => bonusProgress;
        public int BonusMaxProgress => bonusMaxProgress;
        public float[] CurrentMultipliers => currentMultipliers;
        public int CurrentBallCount => currentBallCount;
        
        /// <summary>
        /// StartTime is when the outcome arrived and is used to time the fall.
        /// </summary>
        private class BallDropState
        {
            public int BallIndex;
            public int TargetSlot;
            public float DropPosition;
            public float StartTime;
        }
        
        private void Awake()
        {
            if (config == null)
            {
                Log.E("[PlinkoGameManager] Config not assigned!");
            }
        }
        
        private void OnEnable()
        {
            // The client is created on each enable and disposed on each disable, so its listeners
            // are attached once per enabled period.
            if (!useTestMode && WebSocketManager.Instance != null)
            {
                wsClient = new LorlaVo.Plinko.API.PlinkoWebSocketClient(WebSocketManager.Instance);
                SubscribeToWebSocketEvents();
            }
            
            if (boardController != null)
            {
                // Board events are wired in both modes, since test mode also relies on the landed
                // and finished callbacks.
                boardController.OnBallLanded += HandleBallLanded;
                boardController.OnBallFinished += HandleBallFinished;
            }
        }
        
        private void OnDisable()
        {
            if (wsClient != null)
            {
                UnsubscribeFromWebSocketEvents();
                wsClient.Dispose();
                wsClient = null;
            }
            
            if (boardController != null)
            {
                boardController.OnBallLanded -= HandleBallLanded;
                boardController.OnBallFinished -= HandleBallFinished;
            }
        }
        
        private void SubscribeToWebSocketEvents()
        {
            wsClient.OnGameStarted.AddListener(HandleGameStartedMessage);
            wsClient.OnBonusStarted.AddListener(HandleBonusStartedMessage);
            wsClient.OnBallOutcome.AddListener(HandleBallOutcomeMessage);
            wsClient.OnBallValidated.AddListener(HandleBallValidatedMessage);
            wsClient.OnBonusTriggered.AddListener(HandleBonusTriggeredMessage);
            wsClient.OnBonusStatus.AddListener(HandleBonusStatusMessage);
            wsClient.OnSessionRestored.AddListener(HandleSessionRestoredMessage);
            wsClient.OnError.AddListener(HandleErrorMessage);
        }
        
        private void UnsubscribeFromWebSocketEvents()
        {
            wsClient.OnGameStarted.RemoveListener(HandleGameStartedMessage);
            wsClient.OnBonusStarted.RemoveListener(HandleBonusStartedMessage);
            wsClient.OnBallOutcome.RemoveListener(HandleBallOutcomeMessage);
            wsClient.OnBallValidated.RemoveListener(HandleBallValidatedMessage);
            wsClient.OnBonusTriggered.RemoveListener(HandleBonusTriggeredMessage);
            wsClient.OnBonusStatus.RemoveListener(HandleBonusStatusMessage);
            wsClient.OnSessionRestored.RemoveListener(HandleSessionRestoredMessage);
            wsClient.OnError.RemoveListener(HandleErrorMessage);
        }
        
        /// <summary>
        /// Refuses while a session id is set. In test mode the session starts at once; otherwise it
        /// begins only when the server's started message arrives. If not connected, an error is
        /// raised after the counters have already been reset.
        /// </summary>
        public void StartGame(long betAmount, int ballCount)
        {
            if (IsGameActive)
            {
                Log.W("[PlinkoGameManager] Game already in progress");
                return;
            }
            
            currentBetAmount = betAmount;
            currentBallCount = ballCount;
            nextBallIndex = 0;
            ballsCompleted = 0;
            pendingBalls.Clear();
            ballDropTimes.Clear();

            if (useTestMode)
            {
                SimulateGameStart(betAmount, ballCount);
                return;
            }
            
            if (wsClient != null && wsClient.IsConnected)
            {
                wsClient.SendStartGame(betAmount, ballCount);
            }
            else
            {
                Log.E("[PlinkoGameManager] Not connected to server");
                OnError?.Invoke("Not connected to server");
            }
        }
        
        /// <summary>
        /// Only checks isBonusReady here; counters and the board are reset when the server's
        /// bonus-started message arrives.
        /// </summary>
        public void StartBonusRound()
        {
            if (!isBonusReady)
            {
                Log.W("[PlinkoGameManager] Bonus not ready");
                return;
            }
            
            if (useTestMode)
            {
                SimulateBonusStart();
                return;
            }
            
            if (wsClient != null && wsClient.IsConnected)
            {
                wsClient.SendBonusStart();
            }
        }
        
        /// <summary>
        /// Post-increment hands out 0, 1, 2 and so on, and stops once currentBallCount drops have
        /// been requested; calls made before a session exists are ignored.
        /// </summary>
        public void RequestBallDrop(int dropPositionIndex)
        {
            if (!IsGameActive || nextBallIndex >= currentBallCount)
            {
                return;
            }
            
            int ballIndex = nextBallIndex++;
            float normalizedPosition = boardController.GetNormalizedDropPosition(dropPositionIndex);

            ballDropTimes[ballIndex] = Time.time;

            if (useTestMode)
            {
                // The int overload of Random.Range excludes its max, giving slots 0 to
                // slotCount-1. The fake outcome below goes through the same handler as a server
                // message, with a null bounceSequence when testModeUsePathReplay is off.
                int targetSlot = UnityEngine.Random.Range(0, config.slotCount);

                HandleBallOutcomeMessage(new PlinkoBallOutcomeMessage
                {
                    ballIndex = ballIndex,
                    targetSlot = targetSlot,
                    dropPosition = normalizedPosition,
                    pathSeed = Guid.NewGuid().ToString("N").Substring(0, 8),
                    bounceSequence = testModeUsePathReplay ? BuildTestBounceSequence(targetSlot, config.rows) : null
                });
                return;
            }
            
            if (wsClient != null)
            {
                wsClient.SendDropBallPhase2(ballIndex, normalizedPosition);
            }
        }
        
        public void CheckBonusProgress()
        {
            if (!useTestMode && wsClient != null && wsClient.IsConnected)
            {
                wsClient.SendBonusCheck();
            }
        }
        
        /// <summary>
        /// Only sends the request; state is rebuilt in HandleSessionRestoredMessage.
        /// </summary>
        public void RestoreSession(string sessionId)
        {
            if (!useTestMode && wsClient != null && wsClient.IsConnected)
            {
                wsClient.SendSessionRestore(sessionId);
            }
        }
        
        /// <summary>
        /// Setting currentSessionId makes IsGameActive true, which enables RequestBallDrop.
        /// Multipliers reach the board only when their count equals config.slotCount, but
        /// currentMultipliers keeps the server array either way, and local bonus counting reads it.
        /// </summary>
        private void HandleGameStartedMessage(PlinkoGameStartedMessage msg)
        {
            currentSessionId = msg.sessionId;
            currentBetAmount = msg.betAmount;
            currentBallCount = msg.ballCount;
            currentMultipliers = msg.multipliers;
            isBonusRound = false;
            
            OnBalanceUpdated?.Invoke(msg.balance);
            
            if (PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.UpdateBalance(msg.balance);
            }
            
            if (boardController != null)
            {
                boardController.ResetBoard();
                if (msg.multipliers != null && msg.multipliers.Length == config.slotCount)
                {
                    boardController.UpdateSlotMultipliers(msg.multipliers);
                }
            }
            
            OnGameStarted?.Invoke();
        }
        
        /// <summary>
        /// Counters are reset here because StartBonusRound only sends the request. Clearing
        /// isBonusReady blocks another StartBonusRound until the bonus is ready again.
        /// </summary>
        private void HandleBonusStartedMessage(PlinkoBonusStartedMessage msg)
        {
            currentSessionId = msg.sessionId;
            currentBetAmount = msg.betAmount;
            currentBallCount = msg.ballCount;
            currentMultipliers = msg.multipliers;
            isBonusRound = true;
            isBonusReady = false;
            
            nextBallIndex = 0;
            ballsCompleted = 0;
            pendingBalls.Clear();
            
            if (boardController != null)
            {
                boardController.ResetBoard();
                boardController.SetBonusMode(true);
                if (msg.multipliers != null)
                {
                    boardController.UpdateSlotMultipliers(msg.multipliers);
                }
            }
            
            OnGameStarted?.Invoke();
        }
        
        /// <summary>
        /// A repeated ball index overwrites the earlier pending entry.
        /// </summary>
        private void HandleBallOutcomeMessage(PlinkoBallOutcomeMessage msg)
        {
            pendingBalls[msg.ballIndex] = new BallDropState
            {
                BallIndex = msg.ballIndex,
                TargetSlot = msg.targetSlot,
                DropPosition = msg.dropPosition,
                StartTime = Time.time
            };
            
            int dropPositionIndex = boardController.GetRandomDropPositionIndex();
            boardController.SpawnBall(msg.ballIndex, msg.targetSlot, dropPositionIndex, msg.bounceSequence);
        }
        
        /// <summary>
        /// Server-sent progress takes priority. Only when the message carries none does the client
        /// count locally, adding one per non-bonus ball whose slot multiplier approximately equals
        /// bonusTriggerMultiplier, or 0.2 if config is missing. Example with a maximum of 30:
        /// progress 29 plus one hit gives 30, which sets isBonusReady and raises OnBonusReady.
        /// </summary>
        private void HandleBallValidatedMessage(PlinkoBallValidatedMessage msg)
        {
            OnBalanceUpdated?.Invoke(msg.balance);
            
            if (PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.UpdateBalance(msg.balance);
            }
            
            OnBallValidated?.Invoke(msg);
            
            if (msg.bonusProgress.HasValue)
            {
                bonusProgress = msg.bonusProgress.Value;
                OnBonusProgressUpdated?.Invoke(bonusProgress, bonusMaxProgress);
                
                if (msg.bonusReady.HasValue && msg.bonusReady.Value)
                {
                    isBonusReady = true;
                    OnBonusReady?.Invoke();
                }
            }
            else if (!isBonusRound && currentMultipliers != null && msg.validatedSlot >= 0 && msg.validatedSlot < currentMultipliers.Length)
            {
                float landedMultiplier = currentMultipliers[msg.validatedSlot];
                float bonusMultiplier = config != null ? config.bonusTriggerMultiplier : 0.2f;
                
                if (Mathf.Approximately(landedMultiplier, bonusMultiplier))
                {
                    // Min holds progress at the maximum even if more trigger hits arrive.
                    bonusProgress = Mathf.Min(bonusProgress + 1, bonusMaxProgress);
                    OnBonusProgressUpdated?.Invoke(bonusProgress, bonusMaxProgress);
                    
                    if (bonusProgress >= bonusMaxProgress)
                    {
                        isBonusReady = true;
                        OnBonusReady?.Invoke();
                    }
                }
            }
            
            // Removing the entry lets a later HandleBallFinished pass its empty-map check.
            pendingBalls.Remove(msg.ballIndex);
            
            // EndGame clears the session, so whichever of this and HandleBallFinished runs first
            // ends the game, and the other's IsGameActive check skips it.
            if (msg.gameComplete && msg.gameResults != null && IsGameActive)
            {
                EndGame(msg.gameResults);
            }
        }
        
        /// <summary>
        /// Updates progress and maximum but leaves isBonusReady unchanged.
        /// </summary>
        private void HandleBonusTriggeredMessage(PlinkoBonusTriggeredMessage msg)
        {
            bonusProgress = msg.progress;
            bonusMaxProgress = msg.maxProgress;
            OnBonusProgressUpdated?.Invoke(bonusProgress, bonusMaxProgress);
        }
        
        /// <summary>
        /// Unlike the triggered message, this also sets isBonusReady, so a false ready flag clears
        /// a pending bonus.
        /// </summary>
        private void HandleBonusStatusMessage(PlinkoBonusStatusMessage msg)
        {
            bonusProgress = msg.progress;
            bonusMaxProgress = msg.maxProgress;
            isBonusReady = msg.ready;
            OnBonusProgressUpdated?.Invoke(bonusProgress, bonusMaxProgress);
            
            if (msg.ready)
            {
                OnBonusReady?.Invoke();
            }
        }
        
        /// <summary>
        /// nextBallIndex resumes from the server's dropped count, so a restored session does not
        /// reuse ball indices.
        /// </summary>
        private void HandleSessionRestoredMessage(PlinkoSessionRestoredMessage msg)
        {
            currentSessionId = msg.sessionId;
            currentBetAmount = msg.betAmount;
            currentBallCount = msg.ballCount;
            currentMultipliers = msg.multipliers;
            isBonusRound = msg.isBonusRound;
            
            nextBallIndex = msg.ballsDropped;
            
            if (boardController != null)
            {
                boardController.ResetBoard();
                boardController.SetBonusMode(msg.isBonusRound);
                if (msg.multipliers != null)
                {
                    boardController.UpdateSlotMultipliers(msg.multipliers);
                }
            }
            
            OnGameStarted?.Invoke();
        }
        
        private void HandleErrorMessage(PlinkoErrorMessage msg)
        {
            Log.E($"[PlinkoGameManager] Server error: {msg.message} (action: {msg.action})");
            OnError?.Invoke(msg.message);
        }
        
        /// <summary>
        /// Landings with no pending entry are logged and not reported.
        /// </summary>
        private void HandleBallLanded(int ballIndex, int slotIndex)
        {
            if (!pendingBalls.TryGetValue(ballIndex, out BallDropState dropState))
            {
                Log.W($"[PlinkoGameManager] No pending state for ball {ballIndex}");
                return;
            }
            
            // Seconds from outcome receipt to landing; bounce count and final position are sent as
            // zeros.
            float dropTime = Time.time - dropState.StartTime;
            
            PlinkoClientPhysicsData clientData = new PlinkoClientPhysicsData
            {
                dropTime = dropTime,
                bounceCount = 0,
                finalX = 0f,
                finalY = 0f
            };
            
            // Test mode validates locally instead of sending a result.
            if (useTestMode)
            {
                SimulateBallValidation(ballIndex, slotIndex, dropState.TargetSlot);
                return;
            }
            
            if (wsClient != null)
            {
                wsClient.SendBallResult(ballIndex, slotIndex, clientData);
            }
        }
        
        private void HandleBallFinished(int ballIndex)
        {
            // Counted for every finished ball, including balls with no pending state; in test mode
            // the simulated validation already counts each ball.
            if (!useTestMode) ballsCompleted++;

            // Ends the game only when every ball has finished, a session is still active and no
            // ball awaits validation; the results report a totalWin of 0.
            if (ballsCompleted >= currentBallCount && IsGameActive && pendingBalls.Count == 0)
            {
                PlinkoGameResults results = new PlinkoGameResults
                {
                    totalBalls = currentBallCount,
                    totalWin = 0,
                    betAmount = currentBetAmount
                };

                EndGame(results);
            }
        }
        
        private void SimulateGameStart(long betAmount, int ballCount)
        {
            // Sixteen random hex characters act as a local session id, making IsGameActive true
            // without a server.
            currentSessionId = Guid.NewGuid().ToString("N").Substring(0, 16);
            currentMultipliers = config.normalMultipliers;
            
            if (boardController != null)
            {
                boardController.ResetBoard();
            }
            
            OnGameStarted?.Invoke();
        }
        
        private void SimulateBonusStart()
        {
            currentSessionId = Guid.NewGuid().ToString("N").Substring(0, 16);
            // Fixed 5 balls at a bet of 100; bonus progress restarts at 0 further down.
            currentBallCount = 5;
            currentBetAmount = 100;
            isBonusRound = true;
            isBonusReady = false;
            
            nextBallIndex = 0;
            ballsCompleted = 0;
            
            currentMultipliers = GenerateRandomBonusMultipliers();
            
            if (boardController != null)
            {
                boardController.ResetBoard();
                boardController.SetBonusMode(true);
                boardController.UpdateSlotMultipliers(currentMultipliers);
            }
            
            bonusProgress = 0;
            OnBonusProgressUpdated?.Invoke(0, bonusMaxProgress);
            
            OnGameStarted?.Invoke();
        }
        
        private void SimulateBallValidation(int ballIndex, int reportedSlot, int targetSlot)
        {
            // reportedSlot must index currentMultipliers. The cast truncates: a bet of 100 at
            // multiplier 0.2 gives 20.
            float multiplier = currentMultipliers[reportedSlot];
            long payout = (long)(currentBetAmount * multiplier);
            
            ballsCompleted++;
            
            // Each non-bonus ball on a 0.2 multiplier adds one to progress; reaching the maximum
            // readies the bonus.
            if (!isBonusRound && Mathf.Approximately(multiplier, 0.2f))
            {
                bonusProgress++;
                OnBonusProgressUpdated?.Invoke(bonusProgress, bonusMaxProgress);
                
                if (bonusProgress >= bonusMaxProgress)
                {
                    isBonusReady = true;
                    OnBonusReady?.Invoke();
                }
            }
            
            // EndGame runs before the pending entry is removed below, so the last ball's entry is
            // still present while OnGameEnded handlers run.
            if (ballsCompleted >= currentBallCount)
            {
                PlinkoGameResults results = new PlinkoGameResults
                {
                    totalBalls = currentBallCount,
                    totalWin = payout,
                    betAmount = currentBetAmount
                };
                
                EndGame(results);
            }
            
            pendingBalls.Remove(ballIndex);
        }
        
        /// <summary>
        /// Picks each slot's multiplier by a weighted draw: weights 3 and 1 give a total of 4,
        /// draws 0 to 2 pick pool[0] and a draw of 3 picks pool[1]. weights must be at least as
        /// long as pool; with a total weight of 0 no entry matches and every slot stays 0.
        /// </summary>
        private float[] GenerateRandomBonusMultipliers()
        {
            float[] multipliers = new float[config.slotCount];
            float[] pool = config.bonusMultiplierPool;
            int[] weights = config.bonusMultiplierWeights;
            
            int totalWeight = 0;
            foreach (int w in weights)
            {
                totalWeight += w;
            }
            
            for (int i = 0; i < config.slotCount; i++)
            {
                int randomValue = UnityEngine.Random.Range(0, totalWeight);
                int cumulative = 0;
                
                for (int j = 0; j < pool.Length; j++)
                {
                    cumulative += weights[j];
                    if (randomValue < cumulative)
                    {
                        multipliers[i] = pool[j];
                        break;
                    }
                }
            }
            
            return multipliers;
        }
        
        // Right/left steps counted from the landing slot, shuffled so they stay interleaved
        private static int[] BuildTestBounceSequence(int targetSlot, int rows)
        {
            // The first targetSlot entries are +1 and the rest -1, so the sum is 2*targetSlot -
            // rows: 8 rows and slot 5 give five +1 and three -1, for a net of +2.
            var sequence = new int[rows];

            for (int i = 0; i < rows; i++)
            {
                sequence[i] = i < targetSlot ? 1 : -1;
            }

            // A Fisher–Yates shuffle keeps the counts, so the sum and the end lane stay the same
            // while the order varies.
            for (int i = rows - 1; i > 0; i--)
            {
                int swapIndex = UnityEngine.Random.Range(0, i + 1);
                (sequence[i], sequence[swapIndex]) = (sequence[swapIndex], sequence[i]);
            }

            return sequence;
        }

        /// <summary>
        /// Tracking runs before currentSessionId is cleared; clearing it makes IsGameActive false,
        /// so later end checks skip.
        /// </summary>
        private void EndGame(PlinkoGameResults results)
        {
            TrackPlinkoGameCompleted();
            
            currentSessionId = null;
            
            if (isBonusRound)
            {
                isBonusRound = false;
                // isBonusRound is cleared now, but the board stays in bonus mode until the delayed
                // reset runs.
                StartCoroutine(DelayedBonusBoardReset());
            }
            
            OnGameEnded?.Invoke(results);
        }
        
        // Keeps the bonus board on screen long enough for the player to see the
        // result, then restores the normal multipliers for the next session.
        private System.Collections.IEnumerator DelayedBonusBoardReset()
        {
            yield return new WaitForSeconds(bonusEndDelay);

            boardController?.SetBonusMode(false);
            boardController?.ResetToNormalMultipliers();
        }
        
        /// <summary>
        /// The ball-drop event is skipped when the ball count is not positive; the game event is
        /// recorded whenever the manager exists.
        /// </summary>
        private void TrackPlinkoGameCompleted()
        {
            if (DailyActionManager.Instance == null)
            {
                Log.W("[PlinkoGameManager] DailyActionManager not available for task tracking");
                return;
            }
            
            if (currentBallCount > 0)
            {
                DailyActionManager.Instance.TrackGameEvent("plinko_ball_drop", currentBallCount);
            }
            
            DailyActionManager.Instance.TrackGameEvent("plinko_game", 1);
        }
    }
}
