/*
 * Keeps the client's copy of a three-slot blackjack round in step with a game server and passes
 * each change on to the rest of the app. Public action methods such as Hit or PlaceBets only
 * forward requests through the WebSocket client, tagged with the hand the server last put in play.
 * Server replies arrive through the client's events and land in the private handlers, which
 * overwrite the per-slot arrays, force the phase state machine and re-raise typed events on
 * EventBus. Initialize must run before actions reach the server, and CleanupClients or OnDestroy
 * detach every listener again. The dealt-round message is also saved to PlayerPrefs so that
 * RequestSessionResume can send it after a reconnect; round completion and game end erase it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using LorlaVo.Blackjack.Data;
using LorlaVo.Blackjack.Networking;
using LorlaVo.Managers;
using LorlaVo.API;
using static LorlaVo.Managers.EventBus;

namespace LorlaVo.Blackjack.Core
{
    /// <summary>
    /// Main game manager for multi-hand blackjack (3 hands simultaneously).
    /// Subscribes to WebSocket events and updates game state.
    /// </summary>
    public class BlackjackGameManager : MonoBehaviour
    {
        // =====================================================================
        // SINGLETON PATTERN
        // =====================================================================

        private static BlackjackGameManager _instance;
        /// <summary>
        /// Lazy accessor that returns the existing manager, or a scene search result, or failing
        /// both a new GameObject with this component attached. When the component is added this
        /// way, its Awake runs during AddComponent, so the new instance registers itself and builds
        /// its state machine before the getter returns.
        /// </summary>
        public static BlackjackGameManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<BlackjackGameManager>();
                    if (_instance == null)
                    {
                        GameObject go = new GameObject("BlackjackGameManager");
                        _instance = go.AddComponent<BlackjackGameManager>();
                    }
                }
                return _instance;
            }
            // Only this class can set the property; Awake and OnDestroy write the backing field
            // directly.
            private set => _instance = value;
        }

        // =====================================================================
        // CONFIGURATION
        // =====================================================================

        [Header("Configuration")]
        [SerializeField] private BlackjackTableConfigSO tableConfig;

        // =====================================================================
        // COMPONENTS
        // =====================================================================

        private BlackjackWebSocketClient wsClient; // Assigned in Initialize()
        /// <summary>
        /// Owns the current GamePhase; every handler below changes it with ForceTransitionTo, so
        /// the server message decides the phase and not any local transition rule.
        /// </summary>
        private BlackjackStateMachine stateMachine;

        // =====================================================================
        // GAME STATE — Multi-hand (PRD 02 §2.2)
        // =====================================================================

        private string currentGameId;
        /// <summary>
        /// Set both by StartGame and by the game_started message; the server's value wins once it
        /// arrives.
        /// </summary>
        private int currentTableId;
        private long playerBalance;

        // 3 hand slots
        private bool[] activeHands = new bool[3];                     // Which of the 3 hands are active
        /// <summary>
        /// One card list per slot, indexed 0–2; Awake creates the lists, and later handlers either
        /// swap in new lists built from server arrays or clear the existing ones.
        /// </summary>
        private List<Card>[] playerHands = new List<Card>[3];         // Each active hand's cards
        /// <summary>
        /// Per-slot stake. A split copies the original slot's value into the new slot, and
        /// deactivating a slot sets it to 0.
        /// </summary>
        private long[] currentBets = new long[3];                     // Per-hand bets
        /// <summary>
        /// Mostly server-reported totals; the split handler instead computes them locally with
        /// BlackjackHandEvaluator.
        /// </summary>
        private int[] handValues = new int[3];                        // Per-hand values
        private int[] streakCounts = new int[3];                      // Per-hand streaks
        private bool[] multiplierActive = new bool[3];                // Per-hand multiplier eligibility

        /// <summary>
        /// -1 means no hand is waiting for a decision, and Hit, Stand, Double and Split then do
        /// nothing. It is set by multi_hand_dealt and player_turn, and reset to -1 by
        /// ready_for_next and game_ended.
        /// </summary>
        private int currentHandIndex = -1;                            // Which hand player is acting on (0-2)
        private int dealerValue;
        /// <summary>
        /// Replaced with a new list by the deal, dealer_turn and dealer_hit handlers, but emptied
        /// in place by HandleReadyForNext.
        /// </summary>
        private List<Card> dealerHand = new List<Card>();
        private int handNumber;
        /// <summary>
        /// Action names from the latest player_turn message. No other handler empties it, so it
        /// keeps that turn's list until the next player_turn replaces it.
        /// </summary>
        private List<string> validActions = new List<string>();

        // =====================================================================
        // PUBLIC PROPERTIES
        // =====================================================================

        public BlackjackWebSocketClient WebSocketClient => wsClient;
        public GamePhase CurrentPhase => stateMachine.CurrentPhase;
        public long PlayerBalance => playerBalance;
        public string CurrentGameId => currentGameId;
        public int CurrentHandIndex => currentHandIndex;
        /// <summary>
        /// Exposes the array itself, not a copy, so any write by a caller changes the manager's
        /// state.
        /// </summary>
        public bool[] ActiveHands => activeHands;
        public int[] StreakCounts => streakCounts;
        /// <summary>
        /// Returns the live list; any list previously obtained here is the one HandleReadyForNext
        /// empties, unless a dealer message has replaced it first.
        /// </summary>
        public List<Card> DealerHand => dealerHand;

        // =====================================================================
        // LIFECYCLE
        // =====================================================================

        private void Awake()
        {
            // A second manager, for example one placed in a scene loaded later, destroys itself.
            // Its OnDestroy then finds no state machine or client and leaves _instance alone
            // because it is not the registered instance.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            // Registered before the state machine exists, so the Instance getter can return this
            // object before the rest of Awake has finished.
            _instance = this;
            DontDestroyOnLoad(gameObject);

            // Subscribing here, rather than in Initialize, means phase changes are rebroadcast
            // even when no WebSocket client has been set up.
            stateMachine = new BlackjackStateMachine();
            stateMachine.OnStateChanged += HandleStateMachineStateChanged;

            // Initialize hand arrays
            for (int i = 0; i < 3; i++)
            {
                // All three slots start with an empty list, so GetHand and HandleReadyForNext
                // never meet a null entry.
                playerHands[i] = new List<Card>();
            }
        }

        // =====================================================================
        // INITIALIZATION
        // =====================================================================

        public void Initialize(APIConfig apiConfig, WebSocketManager webSocketManager)
        {
            // Detaches and disposes any earlier client, so calling Initialize twice does not leave
            // handlers attached twice or keep an old connection alive.
            CleanupClients();

            // A new client is created on every call, wrapping the shared WebSocketManager. The
            // apiConfig argument is not used.
            wsClient = new BlackjackWebSocketClient(webSocketManager);

            SubscribeToWebSocketEvents();
        }

        public void CleanupClients()
        {
            UnsubscribeFromWebSocketEvents();
            // Removal happens before disposal, so the old client's events no longer point at this
            // manager once it is torn down.
            wsClient?.Dispose();
            wsClient = null;
        }

        // =====================================================================
        // WEBSOCKET EVENT SUBSCRIPTION
        // =====================================================================

        private void SubscribeToWebSocketEvents()
        {
            // Before Initialize there is no client, so subscribing does nothing; each handler
            // below matches one server message type.
            if (wsClient == null) return;

            wsClient.OnGameStarted.AddListener(HandleGameStarted);
            wsClient.OnHandActivated.AddListener(HandleHandActivated);
            wsClient.OnHandDeactivated.AddListener(HandleHandDeactivated);
            wsClient.OnMultiHandDealt.AddListener(HandleMultiHandDealt);
            wsClient.OnCardDealt.AddListener(HandleCardDealt);
            wsClient.OnPlayerTurn.AddListener(HandlePlayerTurn);
            wsClient.OnDoubled.AddListener(HandleDoubled);
            wsClient.OnSplitComplete.AddListener(HandleSplitComplete);
            wsClient.OnHandStood.AddListener(HandleHandStood);
            wsClient.OnDealerTurn.AddListener(HandleDealerTurn);
            wsClient.OnDealerHit.AddListener(HandleDealerHit);
            wsClient.OnHandResult.AddListener(HandleHandResult);
            wsClient.OnRoundComplete.AddListener(HandleRoundComplete);
            wsClient.OnReadyForNext.AddListener(HandleReadyForNext);
            wsClient.OnStreakUpdated.AddListener(HandleStreakUpdated);
            wsClient.OnSessionResumed.AddListener(HandleSessionResumed);
            wsClient.OnSessionExpired.AddListener(HandleSessionExpired);
            wsClient.OnGameEnded.AddListener(HandleGameEnded);
            wsClient.OnError.AddListener(HandleServerError);
        }

        /// <summary>
        /// Must remove exactly the handler delegates added in SubscribeToWebSocketEvents; a handler
        /// left out here would keep this manager reachable from the old client.
        /// </summary>
        private void UnsubscribeFromWebSocketEvents()
        {
            if (wsClient == null) return;

            wsClient.OnGameStarted.RemoveListener(HandleGameStarted);
            wsClient.OnHandActivated.RemoveListener(HandleHandActivated);
            wsClient.OnHandDeactivated.RemoveListener(HandleHandDeactivated);
            wsClient.OnMultiHandDealt.RemoveListener(HandleMultiHandDealt);
            wsClient.OnCardDealt.RemoveListener(HandleCardDealt);
            wsClient.OnPlayerTurn.RemoveListener(HandlePlayerTurn);
            wsClient.OnDoubled.RemoveListener(HandleDoubled);
            wsClient.OnSplitComplete.RemoveListener(HandleSplitComplete);
            wsClient.OnHandStood.RemoveListener(HandleHandStood);
            wsClient.OnDealerTurn.RemoveListener(HandleDealerTurn);
            wsClient.OnDealerHit.RemoveListener(HandleDealerHit);
            wsClient.OnHandResult.RemoveListener(HandleHandResult);
            wsClient.OnRoundComplete.RemoveListener(HandleRoundComplete);
            wsClient.OnReadyForNext.RemoveListener(HandleReadyForNext);
            wsClient.OnStreakUpdated.RemoveListener(HandleStreakUpdated);
            wsClient.OnSessionResumed.RemoveListener(HandleSessionResumed);
            wsClient.OnSessionExpired.RemoveListener(HandleSessionExpired);
            wsClient.OnGameEnded.RemoveListener(HandleGameEnded);
            wsClient.OnError.RemoveListener(HandleServerError);
        }

        // =====================================================================
        // PLAYER ACTIONS — NEW MULTI-HAND API
        // =====================================================================

        public void StartGame(long balance, int tableId = 0)
        {
            // Table and balance are stored before any reply arrives; HandleGameStarted later
            // overwrites them with the server's values.
            currentTableId = tableId;
            playerBalance = balance;
            if (wsClient != null)
            {
                wsClient.SendStartGame(balance, tableId);
            }
            else
            {
                // With no client, a game-started event is raised locally with a fixed game id, so
                // UI code can run without a server; no state beyond table and balance is set.
                Utilities.Log.W("[BlackjackGameManager] WebSocket client not initialized. Call Initialize() first. Triggering local game start event for testing.");
                if (EventBus.Instance != null)
                {
                    EventBus.Instance.TriggerBlackjackGameStarted(new BlackjackGameStartedEvent
                    {
                        gameId = "local-test-game",
                        balance = balance,
                        tableId = tableId
                    });
                }
            }
        }

        /// <summary>
        /// Toggle a hand on or off (PRD 02 §4.2).
        /// </summary>
        public void ActivateHand(int handIndex)
        {
            // Only slots 0, 1 and 2 exist; any other index is logged and dropped. The slot is
            // marked active later, when the hand_activated message comes back, not here.
            if (handIndex < 0 || handIndex >= 3)
            {
                Utilities.Log.E($"[BlackjackGameManager] Invalid hand index: {handIndex}");
                return;
            }

            // Without a client the request is dropped without a log, unlike StartGame.
            if (wsClient != null)
            {
                wsClient.SendActivateHand(handIndex);
            }
        }

        public void DeactivateHand(int handIndex)
        {
            if (handIndex < 0 || handIndex >= 3)
            {
                Utilities.Log.E($"[BlackjackGameManager] Invalid hand index: {handIndex}");
                return;
            }

            if (wsClient != null)
            {
                wsClient.SendDeactivateHand(handIndex);
            }
        }

        /// <summary>
        /// Place bets on multiple hands and deal initial cards (PRD 02 §3).
        /// </summary>
        public void PlaceBets(List<HandBet> bets)
        {
            // The bets list is sent as given, with no check on slots, amounts or balance here; the
            // server answers with multi_hand_dealt.
            if (wsClient != null)
            {
                wsClient.SendPlaceBets(bets);
            }
        }

        public void Hit()
        {
            // Refuses to send until a player_turn or deal message has chosen a hand; Stand, Double
            // and Split below follow the same guard and use the same hand index.
            if (currentHandIndex < 0)
            {
                return;
            }

            if (wsClient != null)
            {
                wsClient.SendHit(currentHandIndex);
            }
        }

        public void Stand()
        {
            if (currentHandIndex < 0)
            {
                return;
            }

            if (wsClient != null)
            {
                wsClient.SendStand(currentHandIndex);
            }
        }

        public void Double()
        {
            if (currentHandIndex < 0)
            {
                return;
            }

            if (wsClient != null)
            {
                wsClient.SendDouble(currentHandIndex);
            }
        }

        public void Split()
        {
            if (currentHandIndex < 0)
            {
                return;
            }

            if (wsClient != null)
            {
                wsClient.SendSplit(currentHandIndex);
            }
        }

        /// <summary>
        /// Asks the server to end the session; local state is reset only when game_ended arrives,
        /// in HandleGameEnded.
        /// </summary>
        public void EndGame()
        {
            if (wsClient != null)
            {
                wsClient.SendEndGame();
            }
        }

        // =====================================================================
        // QUERY METHODS
        // =====================================================================

        public List<Card> GetHand(int handIndex)
        {
            // An out-of-range index returns a new empty list, so callers can treat it like an
            // empty slot without a null check.
            if (handIndex < 0 || handIndex >= 3)
                return new List<Card>();
            // Returns the live list, which later messages may replace or clear.
            return playerHands[handIndex];
        }

        public long GetBet(int handIndex)
        {
            if (handIndex < 0 || handIndex >= 3)
                return 0;
            return currentBets[handIndex];
        }

        /// <summary>
        /// Plain membership check on the server-supplied names, so the action string must match the
        /// server's spelling exactly.
        /// </summary>
        public bool IsActionValid(string action)
        {
            return validActions.Contains(action);
        }

        // =====================================================================
        // MESSAGE HANDLERS — NEW MULTI-HAND PROTOCOL (PRD 02 §4.2)
        // =====================================================================

        private void HandleGameStarted(BlackjackGameStartedMessage msg)
        {
            // Fields are copied before the phase change so that listeners reacting to it already
            // see the new game id and balance.
            currentGameId = msg.gameState.gameId;
            playerBalance = msg.gameState.playerBalance;
            currentTableId = msg.gameState.tableId;
            handNumber = msg.gameState.handNumber;

            // Expects the message's activeHands and streakCounts arrays to hold at least three
            // entries; shorter arrays throw on the missing index.
            for (int i = 0; i < 3; i++)
            {
                activeHands[i] = msg.gameState.activeHands[i];
                streakCounts[i] = msg.gameState.streakCounts[i];
            }

            // The phase comes as a string from the server and is parsed, then forced regardless of
            // the current phase.
            var newPhase = BlackjackStateMachine.ParsePhase(msg.gameState.gamePhase);
            stateMachine.ForceTransitionTo(newPhase);

            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerBlackjackGameStarted(new BlackjackGameStartedEvent
                {
                    gameId = currentGameId,
                    balance = playerBalance,
                    tableName = msg.gameState.tableName,
                    tableId = currentTableId
                });
            }
        }

        private void HandleHandActivated(BlackjackHandActivatedMessage msg)
        {
            int handIndex = msg.handIndex;
            // The server's index is used without a range check; only values 0–2 fit the arrays.
            activeHands[handIndex] = true;

            // The event carries the same activeHands array object, not a snapshot, so listeners
            // that keep it see later changes.
            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerBlackjackHandActivated(new BlackjackHandActivatedEvent
                {
                    handIndex = handIndex,
                    activeHands = activeHands
                });
            }
        }

        /// <summary>
        /// Clears the stake along with the flag but raises no EventBus event, unlike activation.
        /// </summary>
        private void HandleHandDeactivated(BlackjackHandDeactivatedMessage msg)
        {
            int handIndex = msg.handIndex;
            activeHands[handIndex] = false;
            // Cards and hand value in the slot are left as they were.
            currentBets[handIndex] = 0;
        }

        private void HandleMultiHandDealt(BlackjackMultiHandDealtMessage msg)
        {
            // Cache for WebSocket reconnect recovery
            BlackjackStateCache.SaveMultiHandDealt(msg);

            // Update game state
            var newPhase = BlackjackStateMachine.ParsePhase(msg.gameState.gamePhase);
            // Forced before the hand data is copied, so any reaction to the phase change runs
            // before the new cards are stored.
            stateMachine.ForceTransitionTo(newPhase);

            // Sums every listed hand's stake for the balance event; for bets of 100 and 50 the
            // reported change is -150.
            long totalBet = 0;
            for (int i = 0; i < msg.hands.Length; i++)
            {
                totalBet += msg.hands[i].bet;
            }
            // The server's balance is stored as is; totalBet only feeds the reported change.
            playerBalance = msg.gameState.playerBalance;

            // Update hand data from HandData array
            for (int i = 0; i < msg.hands.Length; i++)
            {
                // Each entry names its own slot through index, so the array order does not matter
                // and slots missing from the message keep their previous cards, bet and value.
                var handData = msg.hands[i];
                // A new list is built from the server's array, so later changes to the message
                // object do not reach playerHands.
                playerHands[handData.index] = new List<Card>(handData.cards);
                currentBets[handData.index] = handData.bet;
                handValues[handData.index] = handData.value;
            }

            // Update dealer hand
            if (msg.dealerCards != null && msg.dealerCards.Length > 0)
            {
                // The dealer total is computed locally from the cards, while player totals come
                // from the server.
                dealerHand = new List<Card>(msg.dealerCards);
                dealerValue = BlackjackHandEvaluator.CalculateHandValue(dealerHand);
            }
            else
            {
                dealerHand = new List<Card>();
                dealerValue = 0;
                Utilities.Log.W("[BlackjackGameManager] Dealer cards are null or empty in multi_hand_dealt");
            }

            // Lets Hit and the other actions run straight after the deal, before any player_turn
            // message.
            currentHandIndex = msg.activeHandIndex;

            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerBlackjackMultiHandDealt(new BlackjackMultiHandDealtEvent
                {
                    hands = msg.hands,
                    dealerCards = msg.dealerCards,
                    activeHandIndex = msg.activeHandIndex
                });

                // Raised after the deal event, with the stake as a negative change.
                EventBus.Instance.TriggerBlackjackBalanceUpdated(new BlackjackBalanceUpdatedEvent
                {
                    newBalance = playerBalance,
                    change = -totalBet
                });
            }
        }

        /// <summary>
        /// The message carries the slot's full hand, which replaces the stored list, plus the
        /// single new card for the event.
        /// </summary>
        private void HandleCardDealt(BlackjackCardDealtMessage msg)
        {
            int handIndex = msg.handIndex;

            // If the full hand is missing or empty, the previous cards stay but the value below is
            // still overwritten.
            if (msg.hand != null && msg.hand.Length > 0)
            {
                playerHands[handIndex] = new List<Card>(msg.hand);
            }
            else
            {
                Utilities.Log.W($"[BlackjackGameManager] Hand array is null for hand {handIndex} in card_dealt");
            }
            // Takes the server's total, even when the card list was not updated.
            handValues[handIndex] = msg.value;

            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerBlackjackCardDealt(new BlackjackCardDealtEvent
                {
                    handIndex = handIndex,
                    card = msg.card,
                    fullHand = playerHands[handIndex],
                    handValue = msg.value,
                    isDealer = false
                });
            }
        }

        private void HandlePlayerTurn(BlackjackPlayerTurnMessage msg)
        {
            // The server decides which slot acts next, including after a stand or a bust.
            currentHandIndex = msg.handIndex;
            // Copied into a new list; the same list object goes out in the event.
            validActions = new List<string>(msg.validActions);

            stateMachine.ForceTransitionTo(GamePhase.Playing);

            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerBlackjackValidActionsUpdated(new BlackjackValidActionsUpdatedEvent
                {
                    handIndex = currentHandIndex,
                    validActions = validActions
                });
            }
        }

        /// <summary>
        /// The server sends the hand, the value, the doubled stake and the new balance.
        /// </summary>
        private void HandleDoubled(BlackjackDoubledMessage msg)
        {
            int handIndex = msg.handIndex;
            playerHands[handIndex] = new List<Card>(msg.hand);
            handValues[handIndex] = msg.value;
            currentBets[handIndex] = msg.totalBet;
            playerBalance = msg.balance;

            if (EventBus.Instance != null)
            {
                // The extra stake is taken as half the doubled total: a totalBet of 200 reports
                // -100. Integer division truncates, so 151 reports -75.
                EventBus.Instance.TriggerBlackjackBalanceUpdated(new BlackjackBalanceUpdatedEvent
                {
                    newBalance = playerBalance,
                    change = -msg.totalBet / 2
                });

                EventBus.Instance.TriggerBlackjackCardDealt(new BlackjackCardDealtEvent
                {
                    card = msg.card,
                    handIndex = handIndex,
                    isDealer = false,
                    fullHand = playerHands[handIndex],
                    handValue = handValues[handIndex]
                });

                EventBus.Instance.TriggerBlackjackDoubled(msg);
            }
        }

        /// <summary>
        /// A split fills a second slot from the original one; hands in the message are indexed by
        /// slot number, not by position in a short list.
        /// </summary>
        private void HandleSplitComplete(BlackjackSplitCompleteMessage msg)
        {
            int originalIndex = msg.originalHandIndex;
            int newIndex = msg.newHandIndex;

            // Copy split data into the hand slots (PRD 02 §4.2)
            if (msg.hands != null && msg.hands.Length > Math.Max(originalIndex, newIndex))
            {
                // Original hand → slot originalHandIndex
                playerHands[originalIndex] = new List<Card>(msg.hands[originalIndex]);
                // Both split hands get values computed locally from their cards, not taken from
                // the server.
                handValues[originalIndex] = BlackjackHandEvaluator.CalculateHandValue(playerHands[originalIndex]);
                activeHands[originalIndex] = true;

                // New hand → slot newHandIndex
                playerHands[newIndex] = new List<Card>(msg.hands[newIndex]);
                handValues[newIndex] = BlackjackHandEvaluator.CalculateHandValue(playerHands[newIndex]);
                activeHands[newIndex] = true;

                // Copy bet from original to new hand
                currentBets[newIndex] = currentBets[originalIndex];
            }

            // Read after the copy, so it is the original hand's stake, which the new slot now
            // matches; a stake of 50 reports a change of -50. If the guard above failed, slots
            // stay unchanged but the balance and events are still updated.
            long betDeducted = currentBets[originalIndex];
            playerBalance = msg.balance;

            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerBlackjackBalanceUpdated(new BlackjackBalanceUpdatedEvent
                {
                    newBalance = playerBalance,
                    change = -betDeducted
                });

                EventBus.Instance.TriggerBlackjackSplitComplete(msg);
            }
        }

        private void HandleHandStood(BlackjackHandStoodMessage msg)
        {
            // Turn advancement is handled separately via player_turn (same as Hit)
        }

        /// <summary>
        /// The full dealer hand replaces the stored one, and its total is computed locally.
        /// </summary>
        private void HandleDealerTurn(BlackjackDealerTurnMessage msg)
        {
            dealerHand = new List<Card>(msg.dealerHand);
            // The phase changes before the event so listeners see Dealer when the turn-started
            // event arrives.
            dealerValue = BlackjackHandEvaluator.CalculateHandValue(dealerHand);
            stateMachine.ForceTransitionTo(GamePhase.Dealer);

            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerBlackjackDealerTurnStarted(dealerHand);
            }
        }

        /// <summary>
        /// The total comes from the server here, unlike dealer_turn, which computes it locally.
        /// </summary>
        private void HandleDealerHit(BlackjackDealerHitMessage msg)
        {
            dealerHand = new List<Card>(msg.dealerHand);
            dealerValue = msg.value;

            if (EventBus.Instance != null && msg.dealerHand.Length > 0)
            {
                // The new card is taken as the last element of the full dealer hand; an empty hand
                // raises no event.
                Card newCard = msg.dealerHand[msg.dealerHand.Length - 1];
                EventBus.Instance.TriggerBlackjackDealerHit(newCard);
            }
        }

        /// <summary>
        /// One message per finished hand, so a round with three hands produces three results.
        /// </summary>
        private void HandleHandResult(BlackjackHandResultMessage msg)
        {
            int handIndex = msg.handIndex;
            HandOutcome outcome = BlackjackHandEvaluator.ParseOutcome(msg.outcome);

            // Update streak/multiplier state (PRD 02 §9)
            streakCounts[handIndex] = msg.streakCount;
            multiplierActive[handIndex] = msg.multiplierApplied;

            // Track daily action progress (local-only: server validates win/lose)
            if (DailyActionManager.Instance != null)
            {
                // One count per resolved hand. A natural matches both the win and the blackjack
                // checks, so a blackjack with a multiplier adds to four counters.
                DailyActionManager.Instance.TrackGameEventLocalOnly("blackjack_hand", 1);
                if (outcome == HandOutcome.Win || outcome == HandOutcome.Blackjack)
                    DailyActionManager.Instance.TrackGameEventLocalOnly("blackjack_win", 1);
                if (outcome == HandOutcome.Blackjack)
                    DailyActionManager.Instance.TrackGameEventLocalOnly("blackjack_natural", 1);
                if (msg.multiplierApplied)
                    DailyActionManager.Instance.TrackGameEventLocalOnly("blackjack_multiplier", 1);
            }

            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerBlackjackHandResult(new BlackjackHandResultEvent
                {
                    handIndex = handIndex,
                    outcome = outcome,
                    playerValue = msg.playerValue,
                    dealerValue = msg.dealerValue,
                    bet = msg.bet,
                    payout = msg.payout,
                    winAmount = msg.winAmount,
                    isBlackjack = msg.isBlackjack,
                    streakCount = msg.streakCount,
                    multiplierApplied = msg.multiplierApplied
                });
            }
        }

        /// <summary>
        /// Ends the round but keeps the cards on screen; clearing waits for ready_for_next.
        /// </summary>
        private void HandleRoundComplete(BlackjackRoundCompleteMessage msg)
        {
            playerBalance = msg.finalBalance; // Authoritative balance from server
            // Increments the local counter, while the event reports the server's own handNumber.
            handNumber++;

            // Don't reset playerHands/dealerHand here — HandleReadyForNext does it.
            BlackjackStateCache.Clear();
            // Erased here because a finished round has nothing to resume; the next deal saves a
            // new snapshot.
            stateMachine.ForceTransitionTo(GamePhase.Finished);

            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerBlackjackRoundComplete(new BlackjackRoundCompleteEvent
                {
                    handNumber = msg.handNumber,
                    totalBet = msg.totalBet,
                    totalPayout = msg.totalPayout,
                    netChange = msg.netChange,
                    finalBalance = msg.finalBalance
                });

                EventBus.Instance.TriggerBlackjackBalanceUpdated(new BlackjackBalanceUpdatedEvent
                {
                    newBalance = msg.finalBalance,
                    change = msg.netChange
                });
            }
        }

        /// <summary>
        /// Resets every slot's cards, stake and value but leaves activeHands and streakCounts, so
        /// slot choices and streaks carry into the next round.
        /// </summary>
        private void HandleReadyForNext(BlackjackReadyForNextMessage msg)
        {
            playerBalance = msg.balance;

            // Clear per-round card state for next hand
            for (int i = 0; i < 3; i++)
            {
                // Empties the existing list objects, so lists handed out earlier by GetHand or in
                // card events become empty as well.
                playerHands[i].Clear();
                currentBets[i] = 0;
                handValues[i] = 0;
            }
            dealerHand.Clear();
            // Action methods become no-ops until the next deal.
            currentHandIndex = -1;

            // Delay transition to Betting to let player see results (PRD 02 §4.1)
            StartCoroutine(TransitionToBettingAfterDelay(4f));
        }

        /// <summary>
        /// Runs on this component, so it needs an active GameObject.
        /// </summary>
        private IEnumerator TransitionToBettingAfterDelay(float delay)
        {
            yield return new WaitForSeconds(delay);
            // The coroutine is not cancelled by later messages; after the delay it forces Betting
            // whatever the phase is then.
            stateMachine.ForceTransitionTo(GamePhase.Betting);
        }

        /// <summary>
        /// Lets the server change a slot's streak and multiplier outside a hand result.
        /// </summary>
        private void HandleStreakUpdated(BlackjackStreakUpdatedMessage msg)
        {
            int handIndex = msg.handIndex;
            streakCounts[handIndex] = msg.streakCount;
            multiplierActive[handIndex] = msg.multiplierActive;

            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerBlackjackStreakUpdated(new BlackjackStreakUpdatedEvent
                {
                    handIndex = handIndex,
                    streakCount = msg.streakCount,
                    multiplierActive = msg.multiplierActive
                });
            }
        }

        /// <summary>
        /// Only the game id and balance are restored here; hands, bets and phase are left to
        /// listeners, which receive the full message.
        /// </summary>
        private void HandleSessionResumed(BlackjackSessionResumedMessage msg)
        {
            currentGameId = msg.gameState.gameId;
            playerBalance = msg.gameState.playerBalance;
            // The null-conditional skips the event when no EventBus exists, matching the explicit
            // checks used elsewhere.
            EventBus.Instance?.TriggerBlackjackSessionResumed(msg);
        }

        private void HandleSessionExpired(BlackjackSessionExpiredMessage msg)
        {
            Utilities.Log.W($"[BlackjackGameManager] Session expired: {msg.message}");
            EventBus.Instance?.TriggerBlackjackSessionExpired(msg);
        }

        /// <summary>
        /// Called when the WebSocket reconnects and the game has a loaded state snapshot.
        /// Sends a resume_session message to restore the game on the server.
        /// </summary>
        public void RequestSessionResume(object savedState = null)
        {
            // Without a client nothing is sent and the cached snapshot is kept.
            if (wsClient == null) return;

            // A caller-supplied state wins; otherwise the cached deal is used. If the cache is
            // empty or unreadable, null is passed on.
            object stateToResume = savedState ?? BlackjackStateCache.LoadAsObject();
            wsClient.SendResumeSession(stateToResume);
        }

        /// <summary>
        /// Clears the game id and turn, returns the state machine to its reset phase and erases the
        /// cache. It raises no event and keeps the slot arrays and balance as they are.
        /// </summary>
        private void HandleGameEnded(BlackjackGameEndedMessage msg)
        {
            currentGameId = null;
            currentHandIndex = -1;
            stateMachine.Reset();
            BlackjackStateCache.Clear();
        }

        /// <summary>
        /// Every phase change made by any handler is passed on to EventBus.
        /// </summary>
        private void HandleStateMachineStateChanged(GamePhase oldPhase, GamePhase newPhase)
        {
            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerBlackjackPhaseChanged(new BlackjackPhaseChangedEvent
                {
                    oldPhase = oldPhase,
                    newPhase = newPhase
                });
            }
        }

        /// <summary>
        /// The error text is logged and passed on, with no state change or phase change.
        /// </summary>
        private void HandleServerError(string error)
        {
            Utilities.Log.E($"[BlackjackGameManager] Server error: {error}");
            EventBus.Instance?.TriggerBlackjackServerError(new BlackjackServerErrorEvent { Message = error });
        }

        // =====================================================================
        // CLEANUP
        // =====================================================================

        /// <summary>Lightweight local state snapshot for page-reload recovery</summary>
        public static class BlackjackStateCache
        {
            /// <summary>
            /// One PlayerPrefs key holds at most one snapshot; each save replaces the previous one.
            /// </summary>
            private const string KEY = "BlackjackSavedState_v3";

            /// <summary>
            /// The whole multi_hand_dealt message is stored as JSON. Failures are logged and
            /// ignored so the deal still goes ahead.
            /// </summary>
            public static void SaveMultiHandDealt(BlackjackMultiHandDealtMessage msg)
            {
                try
                {
                    string json = JsonConvert.SerializeObject(msg);
                    PlayerPrefs.SetString(KEY, json);
                }
                catch (Exception ex)
                {
                    Utilities.Log.W($"[BlackjackStateCache] Save failed: {ex.Message}");
                }
            }

            /// <summary>
            /// Returns the untyped object Json.NET builds from the text rather than a typed
            /// message, or null when nothing is stored or parsing fails.
            /// </summary>
            public static object LoadAsObject()
            {
                string json = PlayerPrefs.GetString(KEY, null);
                if (string.IsNullOrEmpty(json)) return null;
                try
                {
                    return JsonConvert.DeserializeObject(json);
                }
                catch (Exception ex)
                {
                    Utilities.Log.W($"[BlackjackStateCache] Load failed: {ex.Message}");
                    return null;
                }
            }

            /// <summary>
            /// Deleting a missing key does nothing, so calling this more than once is harmless.
            /// </summary>
            public static void Clear()
            {
                PlayerPrefs.DeleteKey(KEY);
            }
        }

        /// <summary>
        /// Detaches from the state machine and the WebSocket client so neither keeps this destroyed
        /// component reachable.
        /// </summary>
        private void OnDestroy()
        {
            if (stateMachine != null)
            {
                stateMachine.OnStateChanged -= HandleStateMachineStateChanged;
            }

            CleanupClients();

            // Only the registered instance clears the static field, so destroying a duplicate
            // leaves the real manager in place.
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}
