/*
 * Keeps the client's view of a three-seat Sit & Go table and its tournament in step with server
 * messages, as a single instance built on BaseGameStateManager. Initialize stores the socket
 * client and then runs base setup, and the client's SNG-specific events are wired to handlers that
 * fill TournamentState (blinds, prize data, eliminations, finish) and edit CurrentTableState.
 * Overridden base hooks filter incoming table snapshots, reset seats for a new hand, and turn
 * action, pot and turn messages into C# events whose seat numbers are rotated so the local player
 * sits at display seat 0. Many handlers also publish a small state dictionary through EventBus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LorlaVo.Poker.Core;
using LorlaVo.Poker.Data;
using LorlaVo.Managers;
using LorlaVo.Haptics;
using LorlaVo.Poker.Network;
using LorlaVo.Utilities;

namespace LorlaVo.Poker.SNG
{
    /// <summary>
    /// Manages SNG (Sit & Go) tournament state and game logic
    /// </summary>
    public class SNGGameStateManager : BaseGameStateManager
    {
        /// <summary>
        /// Set by Initialize and cleared by Cleanup; while it is null the subscribe and unsubscribe
        /// overrides return without touching any listener.
        /// </summary>
        private SNGWebSocketClient webSocketClient;
        public static SNGGameStateManager Instance { get; private set; }

        // SNG-specific state
        public SNGTournamentState TournamentState { get; private set; } = new SNGTournamentState();

        // Events
        public event Action<SNGTournamentState> OnTournamentStateUpdated;
        /// <summary>
        /// Level is whatever the server message carries; the starting message sets it to 0 as the
        /// first index of the blind schedule.
        /// </summary>
        public event Action<int, int, int> OnBlindLevelChanged; // level, sb, bb
        public event Action<int> OnBlindTimerTick; // seconds remaining
        public event Action<SNGPlayerEliminatedMessage> OnPlayerEliminatedEvent;
        public event Action<SNGFinishedMessage> OnTournamentFinished;
        public event Action<PokerTableState> OnTableStateUpdated;
        /// <summary>
        /// Carries the display seat, not the server seat.
        /// </summary>
        public event Action<int> OnDealerButtonMovedEvent; // new dealer position
        public event Action<long, long> OnBlindsPostedEvent; // small, big
        public event Action<List<Card>> OnHoleCardsReceived;
        public event Action<List<Card>> OnCommunityCardsDealtEvent;
        /// <summary>
        /// The seat argument is already converted to display numbering by OnPlayerActionExtra.
        /// </summary>
        public event Action<int, string, long> OnPlayerActionReceived; // seat, action, amount
        public event Action<TurnOptions> OnMyTurnStarted;
        public event Action OnMyTurnEnded;
        /// <summary>
        /// The seat argument is a display seat, converted in OnPotAwardedExtra.
        /// </summary>
        public event Action<int, long> OnPotAwardedEvent; // seat, amount
        public event Action OnHandEndedEvent;

        /// <summary>
        /// A second manager that wakes while another instance exists destroys its own GameObject,
        /// so Instance always refers to the first one.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // A destroyed duplicate must not clear the surviving instance's reference, hence the
            // identity check.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        // ==================== Template Method Implementations ====================

        protected override string GetManagerName() => "SNGGameStateManager";

        /// <summary>
        /// Falls back to 20 when no positive big blind has been received yet, so the local
        /// turn-option math never uses a zero minimum raise.
        /// </summary>
        protected override int GetBigBlindAmount()
        {
            return TournamentState.bigBlind > 0 ? TournamentState.bigBlind : 20;
        }

        /// <summary>
        /// Rotates the three seats so the local player lands at display seat 0; before a seat is
        /// known the index passes through unchanged. Example with MySeatIndex 2: server seat 0
        /// gives (0 - 2 + 3) % 3 = 1, and server seat 2 gives 0. Adding 3 keeps the left operand
        /// non-negative for server seats 0 to 2.
        /// </summary>
        public override int ServerSeatToDisplaySeat(int serverSeat)
        {
            if (MySeatIndex < 0) return serverSeat;
            int MAX_PLAYERS = 3;
            return (serverSeat - MySeatIndex + MAX_PLAYERS) % MAX_PLAYERS;
        }

        /// <summary>
        /// Inverse of ServerSeatToDisplaySeat: with MySeatIndex 2, display seat 1 gives (1 + 2) % 3
        /// = 0, the server seat that produced it.
        /// </summary>
        public override int DisplaySeatToServerSeat(int displaySeat)
        {
            if (MySeatIndex < 0) return displaySeat;
            int MAX_PLAYERS = 3;
            return (displaySeat + MySeatIndex) % MAX_PLAYERS;
        }

        protected override bool IsLocalPlayerAction(int seatIndex, string playerId)
        {
            // Either match is enough, so an action is recognised as local even when one of the two
            // identifiers is missing from the message.
            return seatIndex == MySeatIndex || playerId == MyPlayerId;
        }

        protected override void OnResetSeatExtra(PlayerSeatState seat, int seatIndex, bool isLocalPlayer)
        {
            // Empty and eliminated seats keep whatever cards they had.
            if (!seat.IsOccupied || seat.isEliminated) return;

            if (isLocalPlayer)
            {
                // The local seat starts empty; its real cards arrive separately. Opponents get two
                // face-down placeholders so their hands show as card backs.
                seat.holeCards = new List<Card>();
            }
            else
            {
                seat.holeCards = new List<Card>
                {
                    new Card { hidden = true, isBack = true },
                    new Card { hidden = true, isBack = true }
                };
            }
        }

        protected override void OnPlayerActionExtra(PlayerActionMessage msg)
        {
            // An action by the local player closes the local turn before the action itself is
            // broadcast.
            if (IsLocalPlayerAction(msg.seatIndex, msg.oddsPlayerId))
            {
                OnMyTurnEnded?.Invoke();
            }

            var displaySeat = ServerSeatToDisplaySeat(msg.seatIndex);
            OnPlayerActionReceived?.Invoke(displaySeat, msg.action, msg.amount);
        }

        protected override void OnHandEndedExtra(HandEndedMessage msg)
        {
            // Reads the table state, edits it and writes it back; "hand_complete" also stops
            // PreserveOpponentCardBacks and relaxes the hand-number check in
            // OnPreTableStateUpdate.
            var state = CurrentTableState;
            state.gamePhase = "hand_complete";
            state.currentPot = 0;
            if (state.seats != null)
            {
                foreach (var seat in state.seats)
                {
                    // Per-seat bets are cleared so the next hand does not start with chips shown
                    // in front of players.
                    if (seat != null) seat.currentBet = 0;
                }
            }
            CurrentTableState = state;
            
            OnHandEndedEvent?.Invoke();
        }

        protected override void OnPotAwardedExtra(PotAwardedMessage msg)
        {
            var displaySeat = ServerSeatToDisplaySeat(msg.seatIndex);
            OnPotAwardedEvent?.Invoke(displaySeat, msg.amount);
        }

        protected override void OnShowdownStartedExtra(ShowdownStartedMessage msg)
        {
            // Showdown ends any pending local turn; OnMyTurnEnded is not raised here.
            IsMyTurn = false;
        }

        protected override void OnBettingRoundEndedExtra(BettingRoundEndedMessage msg)
        {
            // Only the phase is copied into table state; the pot published below comes from the
            // message's totalPot, not from CurrentTableState.
            var state = CurrentTableState;
            state.gamePhase = msg.gamePhase;
            CurrentTableState = state;
            
            if (EventBus.Instance != null)
            {
                var stateData = new Dictionary<string, object>
                {
                    { "tableId", CurrentTableState.tableId },
                    { "phase", msg.gamePhase },
                    { "pot", msg.totalPot },
                    { "reason", "betting_round_ended" }
                };
                EventBus.Instance.TriggerTableStateUpdated(stateData);
            }
        }

        protected override void HandleError(ErrorMessage msg)
        {
            // Re-raises OnMyTurnStarted with the saved options so the action UI returns after a
            // rejected action; skipped when no turn is pending or no actions were stored.
            if (IsMyTurn && CurrentTurnOptions.validActions != null && CurrentTurnOptions.validActions.Count > 0)
            {
                Log.W("[SNGGameStateManager] Error received while IsMyTurn=true. Re-enabling action UI.");
                OnMyTurnStarted?.Invoke(CurrentTurnOptions);
            }
        }

        protected override void HandleYourTurn(YourTurnMessage msg)
        {
            // A message with no valid actions is ignored entirely, leaving IsMyTurn and the stored
            // options untouched.
            if (msg.validActions != null && msg.validActions.Count > 0)
            {
                IsMyTurn = true;
                // The options are stored so HandleError can re-offer them if the server rejects
                // the chosen action.
                CurrentTurnOptions = new TurnOptions
                {
                    validActions = msg.validActions,
                    minBet = msg.minBet,
                    maxBet = msg.maxBet,
                    callAmount = msg.callAmount,
                    timeLimit = msg.timeLimit
                };
                OnMyTurnStarted?.Invoke(CurrentTurnOptions);
                
                if (HapticsManager.Instance != null)
                {
                    HapticsManager.Instance.TriggerHaptic(HapticIntensity.Medium);
                }
                
                EventBus.Instance?.TriggerPlayerTurnStarted(MyPlayerId, MySeatIndex);
            }
        }

        /// <summary>
        /// Returns false to drop the incoming snapshot. Guards apply only while a hand is in
        /// progress, that is, when the old phase is set and is neither "waiting" nor
        /// "hand_complete".
        /// </summary>
        protected override bool OnPreTableStateUpdate(ref PokerTableState newState, PokerTableState oldState)
        {
            if (!string.IsNullOrEmpty(oldState.gamePhase) && oldState.gamePhase != "waiting" && oldState.gamePhase != "hand_complete")
            {
                // Within the same hand the board never shrinks: if the new snapshot has fewer or
                // no community cards, say 3 old against 0 new, the old 3 are kept.
                if (oldState.communityCards != null && newState.handNumber == oldState.handNumber)
                {
                    if (newState.communityCards == null || newState.communityCards.Count < oldState.communityCards.Count)
                    {
                        newState.communityCards = oldState.communityCards;
                    }
                }

                // A snapshot from an earlier hand number is stale and is rejected while a hand is
                // live.
                if (newState.handNumber < oldState.handNumber)
                {
                    return false;
                }
            }

            // SNG: Preserve eliminated status from previous state
            if (oldState.seats != null && newState.seats != null)
            {
                // Elimination is sticky per index: once a seat is marked eliminated, a later
                // snapshot cannot clear the flag, even outside a hand.
                for (int i = 0; i < oldState.seats.Count && i < newState.seats.Count; i++)
                {
                    if (oldState.seats[i]?.isEliminated == true && newState.seats[i] != null)
                    {
                        newState.seats[i].isEliminated = true;
                    }
                }
            }

            return true;
        }

        protected override void OnPostTableStateUpdate(PokerTableState newState, string reason)
        {
            // Card backs are restored before listeners receive the new state so opponents never
            // flash empty during a hand.
            PreserveOpponentCardBacks();
            OnTableStateUpdated?.Invoke(CurrentTableState);

            // Only a non-empty board raises the EventBus notification, and its payload is an empty
            // list; listeners receive no card data through it.
            if (CurrentTableState.communityCards != null && CurrentTableState.communityCards.Count > 0)
            {
                EventBus.Instance?.TriggerCommunityCardsUpdated(new List<Dictionary<string, object>>());
            }
        }

        // ==================== SNG-Specific Methods ====================

        /// <summary>
        /// Initializes SNG game state manager with WebSocket client and player ID.
        /// </summary>
        public void Initialize(SNGWebSocketClient wsClient, string playerId)
        {
            // The client is stored before InitializeBase runs; SubscribeToGameSpecificEvents
            // returns without subscribing while this field is null.
            webSocketClient = wsClient;
            InitializeBase(wsClient, playerId);
        }

        /// <summary>
        /// Cleans up all subscriptions and state. Call when leaving table/tournament.
        /// </summary>
        public override void Cleanup()
        {
            // The field is cleared only after base.Cleanup returns, since
            // UnsubscribeFromGameSpecificEvents does nothing once it is null.
            base.Cleanup();
            webSocketClient = null;
        }

        // ==================== Event Subscription Overrides ====================

        protected override void SubscribeToGameSpecificEvents()
        {
            // Each listener added here has a matching RemoveListener in
            // UnsubscribeFromGameSpecificEvents; the two lists must change together or a handler
            // stays attached.
            if (webSocketClient == null) return;

            webSocketClient.OnSNGJoined.AddListener(HandleSNGJoined);
            webSocketClient.OnSNGReconnected.AddListener(HandleSNGReconnected);
            webSocketClient.OnSNGStarting.AddListener(HandleSNGStarting);
            webSocketClient.OnBlindLevelChanged.AddListener(HandleBlindLevelChanged);
            webSocketClient.OnBlindTimer.AddListener(HandleBlindTimer);
            webSocketClient.OnPlayerEliminated.AddListener(HandlePlayerEliminated);
            webSocketClient.OnSNGFinished.AddListener(HandleSNGFinished);
            webSocketClient.OnHandStarting.AddListener(HandleHandStarting);
            webSocketClient.OnDealerButtonMoved.AddListener(HandleDealerButtonMoved);
            webSocketClient.OnBlindsPosted.AddListener(HandleBlindsPosted);
            webSocketClient.OnActionMoved.AddListener(HandleActionMoved);
        }

        protected override void UnsubscribeFromGameSpecificEvents()
        {
            if (webSocketClient == null) return;

            webSocketClient.OnSNGJoined.RemoveListener(HandleSNGJoined);
            webSocketClient.OnSNGReconnected.RemoveListener(HandleSNGReconnected);
            webSocketClient.OnSNGStarting.RemoveListener(HandleSNGStarting);
            webSocketClient.OnBlindLevelChanged.RemoveListener(HandleBlindLevelChanged);
            webSocketClient.OnBlindTimer.RemoveListener(HandleBlindTimer);
            webSocketClient.OnPlayerEliminated.RemoveListener(HandlePlayerEliminated);
            webSocketClient.OnSNGFinished.RemoveListener(HandleSNGFinished);
            webSocketClient.OnHandStarting.RemoveListener(HandleHandStarting);
            webSocketClient.OnDealerButtonMoved.RemoveListener(HandleDealerButtonMoved);
            webSocketClient.OnBlindsPosted.RemoveListener(HandleBlindsPosted);
            webSocketClient.OnActionMoved.RemoveListener(HandleActionMoved);
        }

        // ==================== SNG Event Handlers ====================

        private void HandleSNGJoined(SNGJoinedMessage msg)
        {
            // The seat index is taken as-is, so seat rotation starts working as soon as the join
            // is confirmed.
            MySeatIndex = msg.seatIndex;
            TournamentState.tableId = msg.tableId;
            TournamentState.status = msg.status;
            TournamentState.entryFee = msg.entryFee;
            OnTournamentStateUpdated?.Invoke(TournamentState);
        }

        private void HandleSNGReconnected(SNGReconnectedMessage msg)
        {
            // A negative index in the message keeps the previously known seat rather than
            // resetting rotation.
            if (msg.seatIndex >= 0) MySeatIndex = msg.seatIndex;
            TournamentState.tableId = msg.tableId;
            TournamentState.entryFee = msg.entryFee;
            TournamentState.jackpotMultiplier = msg.jackpotMultiplier;
            TournamentState.prizePool = msg.prizePool;
            TournamentState.startingStack = msg.startingStack;
            TournamentState.status = msg.status;
            TournamentState.activePlayerCount = msg.activePlayerCount;
            TournamentState.handCount = msg.handCount;

            if (msg.blindSchedule != null)
            {
                // Only small and big blind values are copied into the schedule; level numbers and
                // the isCurrent flag are dropped.
                TournamentState.blindSchedule = msg.blindSchedule.Select(b => new BlindLevel
                {
                    smallBlind = b.smallBlind,
                    bigBlind = b.bigBlind
                }).ToList();

                // The current level is found by the isCurrent flag; if no entry has it, the
                // previous blind level and amounts stay in place.
                var currentLevel = msg.blindSchedule.FirstOrDefault(b => b.isCurrent);
                if (currentLevel != null)
                {
                    TournamentState.blindLevel = currentLevel.level;
                    TournamentState.smallBlind = currentLevel.smallBlind;
                    TournamentState.bigBlind = currentLevel.bigBlind;
                }
            }
            OnTournamentStateUpdated?.Invoke(TournamentState);
        }

        /// <summary>
        /// Sets up the tournament at its start: level index 0 of the schedule becomes the live
        /// blinds, and the seat list from the message replaces the table's seats.
        /// </summary>
        public void HandleSNGStarting(SNGStartingMessage msg)
        {
            TournamentState.status = "starting";
            TournamentState.jackpotMultiplier = msg.jackpotMultiplier;
            TournamentState.prizePool = msg.prizePool;
            TournamentState.startingStack = msg.startingStack;
            // Assumes a full table of 3 when the message has no seat list.
            TournamentState.activePlayerCount = msg.seats?.Count ?? 3;

            if (msg.blindSchedule != null && msg.blindSchedule.Count > 0)
            {
                TournamentState.blindLevel = 0;
                TournamentState.smallBlind = msg.blindSchedule[0].smallBlind;
                TournamentState.bigBlind = msg.blindSchedule[0].bigBlind;
                TournamentState.blindSchedule = msg.blindSchedule;
            }

            // An empty seat list leaves the existing table seats alone.
            if (msg.seats != null && msg.seats.Count > 0)
            {
                InitializeSeatsFromSNGData(msg.seats, msg.startingStack);
            }

            // Multiplier tracking runs once per start, before listeners hear about the new state.
            TrackMultiplierTaskProgress(msg.jackpotMultiplier);
            OnTournamentStateUpdated?.Invoke(TournamentState);

            if (EventBus.Instance != null)
            {
                var stateData = new Dictionary<string, object>
                {
                    { "tableId", TournamentState.tableId },
                    { "phase", "starting" },
                    { "pot", 0 },
                    { "reason", "sng_starting" }
                };
                EventBus.Instance.TriggerTableStateUpdated(stateData);
            }
        }

        /// <summary>
        /// Always builds exactly three seats: first placeholders with only an index and an empty
        /// hand, then each valid entry from the message overwrites its slot. Entries that are null
        /// or outside 0 to 2 are skipped, and a repeated index ends up with the last entry for it.
        /// </summary>
        private void InitializeSeatsFromSNGData(List<SNGSeatData> sngSeats, int startingStack)
        {
            var state = CurrentTableState;
            state.tableId = TournamentState.tableId;
            state.seats = new List<PlayerSeatState>(3);

            for (int i = 0; i < 3; i++)
            {
                state.seats.Add(new PlayerSeatState { seatIndex = i, holeCards = new List<Card>() });
            }

            foreach (var sngSeat in sngSeats)
            {
                if (sngSeat != null && sngSeat.seatIndex >= 0 && sngSeat.seatIndex < 3)
                {
                    // A seat reporting zero or negative chips gets the starting stack, for example
                    // 0 becomes 1500 when startingStack is 1500.
                    state.seats[sngSeat.seatIndex] = new PlayerSeatState
                    {
                        seatIndex = sngSeat.seatIndex,
                        playerId = sngSeat.playerId,
                        playerName = sngSeat.playerName,
                        chips = sngSeat.chips > 0 ? sngSeat.chips : startingStack,
                        isBot = sngSeat.isBot,
                        avatarData = sngSeat.avatarData,
                        folded = false,
                        currentBet = 0,
                        holeCards = new List<Card>(),
                        playStyle = sngSeat.playStyle,
                        skillLevel = sngSeat.skillLevel,
                        characterId = sngSeat.characterId
                    };
                }
            }

            CurrentTableState = state;
        }

        private void HandleBlindLevelChanged(SNGBlindLevelChangedMessage msg)
        {
            TournamentState.blindLevel = msg.level;
            TournamentState.smallBlind = msg.smallBlind;
            TournamentState.bigBlind = msg.bigBlind;
            // Resets the countdown that HandleBlindTimer then updates tick by tick.
            TournamentState.secondsToNextLevel = msg.nextLevelInSeconds;

            // The upcoming blinds are updated only when the message includes them; otherwise the
            // old preview values remain.
            if (msg.nextLevel != null)
            {
                TournamentState.nextSmallBlind = msg.nextLevel.smallBlind;
                TournamentState.nextBigBlind = msg.nextLevel.bigBlind;
            }

            OnBlindLevelChanged?.Invoke(msg.level, msg.smallBlind, msg.bigBlind);
            OnTournamentStateUpdated?.Invoke(TournamentState);
        }

        private void HandleBlindTimer(SNGBlindTimerMessage msg)
        {
            TournamentState.secondsToNextLevel = msg.secondsRemaining;
            OnBlindTimerTick?.Invoke(msg.secondsRemaining);
        }

        private void HandlePlayerEliminated(SNGPlayerEliminatedMessage msg)
        {
            // The remaining count comes from the server, not from counting eliminated seats.
            TournamentState.activePlayerCount = msg.remainingPlayers;

            // Finish position is recorded only for the local player; other players' positions are
            // only in the forwarded message.
            if (msg.playerId == MyPlayerId)
            {
                TournamentState.isEliminated = true;
                TournamentState.myFinishPosition = msg.finishPosition;
            }

            // The seat object is changed in place; OnPreTableStateUpdate then keeps its eliminated
            // flag across later snapshots.
            if (CurrentTableState.seats != null && msg.seatIndex >= 0 && msg.seatIndex < CurrentTableState.seats.Count)
            {
                var eliminatedSeat = CurrentTableState.seats[msg.seatIndex];
                if (eliminatedSeat != null)
                {
                    eliminatedSeat.isEliminated = true;
                    eliminatedSeat.chips = 0;
                    eliminatedSeat.holeCards = new List<Card>();
                }
            }

            OnPlayerEliminatedEvent?.Invoke(msg);
            OnTournamentStateUpdated?.Invoke(TournamentState);

            if (EventBus.Instance != null)
            {
                var stateData = new Dictionary<string, object>
                {
                    { "tableId", CurrentTableState.tableId },
                    { "phase", CurrentTableState.gamePhase },
                    { "pot", CurrentTableState.currentPot },
                    { "reason", "player_eliminated" }
                };
                EventBus.Instance.TriggerTableStateUpdated(stateData);
            }
        }

        private void HandleSNGFinished(SNGFinishedMessage msg)
        {
            TournamentState.status = "finished";
            // Only the winner's position is set here; a local player who lost keeps the position
            // recorded when eliminated.
            if (msg.winnerId == MyPlayerId)
            {
                TournamentState.isWinner = true;
                TournamentState.myFinishPosition = 1;
                TrackTournamentWonTaskProgress();
            }
            OnTournamentFinished?.Invoke(msg);
            OnTournamentStateUpdated?.Invoke(TournamentState);
        }

        /// <summary>
        /// Starts a new hand. If no seats exist yet, for example after missing the starting
        /// message, a three-seat table is rebuilt from this message's seat list before anything
        /// else runs.
        /// </summary>
        private void HandleHandStarting(SNGHandStartingMessage msg)
        {
            if (msg == null) return;
            if (CurrentTableState.seats == null || CurrentTableState.seats.Count == 0)
            {
                Log.W("[SNGGameStateManager] Seats were null in HandleHandStarting - Initializing from message data");
                var fixState = CurrentTableState;
                fixState.tableId = TournamentState.tableId;
                fixState.seats = new List<PlayerSeatState>(3);
                for (int i = 0; i < 3; i++)
                {
                    fixState.seats.Add(new PlayerSeatState { seatIndex = i, holeCards = new List<Card>() });
                }
                
                if (msg.seats != null)
                {
                    foreach (var seat in msg.seats)
                    {
                        if (seat != null && seat.seatIndex >= 0 && seat.seatIndex < 3)
                        {
                            // Seats rebuilt this way carry only id, name and chips; bot, avatar
                            // and style data stay unset.
                            fixState.seats[seat.seatIndex] = new PlayerSeatState
                            {
                                seatIndex = seat.seatIndex,
                                playerId = seat.playerId,
                                playerName = seat.playerName,
                                chips = seat.chips,
                                holeCards = new List<Card>()
                            };
                        }
                    }
                }
                CurrentTableState = fixState;
            }
            // Local cards, turn state and showdown data are cleared before the new hand number is
            // written, so nothing from the previous hand remains.
            MyHoleCards.Clear();
            IsMyTurn = false;
            CurrentTurnOptions = default(TurnOptions);
            showdownStateManager.Clear();

            var state = CurrentTableState;
            state.handNumber = msg.handNumber;
            state.gamePhase = "starting";
            state.currentPot = 0;
            state.communityCards = new List<Card>();
            state.isAllInShowdown = false;
            CurrentTableState = state;

            // Chips are synced from the message before ResetSeatsForNewHand, which is a base
            // method.
            UpdateChipsFromHandStarting(msg.seats);
            ResetSeatsForNewHand();

            // Passes -1 in the second argument rather than a seat number.
            EventBus.Instance?.TriggerHandStarted(msg.handNumber, -1);

            if (EventBus.Instance != null)
            {
                var stateData = new Dictionary<string, object>
                {
                    { "tableId", CurrentTableState.tableId },
                    { "phase", CurrentTableState.gamePhase },
                    { "pot", CurrentTableState.currentPot },
                    { "reason", "hand_starting" }
                };
                EventBus.Instance.TriggerTableStateUpdated(stateData);
            }
        }

        /// <summary>
        /// Updates chips on existing seat objects in place; entries that are null or outside the
        /// current seat list are ignored.
        /// </summary>
        private void UpdateChipsFromHandStarting(List<SNGHandStartingSeat> seats)
        {
            if (seats == null || CurrentTableState.seats == null) return;

            foreach (var seatData in seats)
            {
                if (seatData != null && seatData.seatIndex >= 0 && seatData.seatIndex < CurrentTableState.seats.Count)
                {
                    var seat = CurrentTableState.seats[seatData.seatIndex];
                    if (seat != null)
                    {
                        seat.chips = seatData.chips;
                    }
                }
            }
        }

        /// <summary>
        /// Stores the server position in state while the C# event gets the display seat; EventBus
        /// receives both raw server positions.
        /// </summary>
        private void HandleDealerButtonMoved(DealerButtonMovedMessage msg)
        {
            var state = CurrentTableState;
            state.dealerPosition = msg.newPosition;
            CurrentTableState = state;

            OnDealerButtonMovedEvent?.Invoke(ServerSeatToDisplaySeat(msg.newPosition));
            EventBus.Instance?.TriggerDealerButtonMoved(msg.oldPosition, msg.newPosition);

            if (EventBus.Instance != null)
            {
                var stateData = new Dictionary<string, object>
                {
                    { "tableId", CurrentTableState.tableId },
                    { "phase", CurrentTableState.gamePhase },
                    { "pot", CurrentTableState.currentPot },
                    { "reason", "dealer_button_moved" }
                };
                EventBus.Instance.TriggerTableStateUpdated(stateData);
            }
        }

        private void HandleBlindsPosted(SNGBlindsPostedMessage msg)
        {
            var state = CurrentTableState;
            // The pot is replaced by the server's total rather than increased by the blind
            // amounts.
            state.currentPot = msg.potSize;
            CurrentTableState = state;

            // Either blind entry may be missing, and each present one updates its seat through the
            // base UpdateSeatBlindValues.
            if (msg.smallBlind != null)
            {
                UpdateSeatBlindValues(msg.smallBlind.seatIndex, msg.smallBlind.amount, msg.smallBlind.newChipTotal);
            }

            if (msg.bigBlind != null)
            {
                UpdateSeatBlindValues(msg.bigBlind.seatIndex, msg.bigBlind.amount, msg.bigBlind.newChipTotal);
            }

            OnBlindsPostedEvent?.Invoke(msg.smallBlindAmount, msg.bigBlindAmount);

            if (EventBus.Instance != null)
            {
                var stateData = new Dictionary<string, object>
                {
                    { "tableId", CurrentTableState.tableId },
                    { "phase", CurrentTableState.gamePhase },
                    { "pot", CurrentTableState.currentPot },
                    { "reason", "blinds_posted" }
                };
                EventBus.Instance.TriggerTableStateUpdated(stateData);
            }
        }

        private void HandleActionMoved(SNGActionMovedMessage msg)
        {
            // Captured before the state is overwritten; it is needed to announce the end of the
            // previous player's turn.
            int previousActionSeat = CurrentTableState.actionOnSeat;

            var state = CurrentTableState;
            state.actionOnSeat = msg.actionOnSeat;
            state.currentBet = msg.currentBet;
            state.currentPot = msg.potSize;
            CurrentTableState = state;

            // Nothing is announced when there was no previous seat (negative) or the action stays
            // on the same seat; the player id is passed as null.
            if (previousActionSeat >= 0 && previousActionSeat != msg.actionOnSeat)
            {
                EventBus.Instance?.TriggerPlayerTurnEnded(null, previousActionSeat);
            }
        }

        protected override void HandleActionTimerStarted(ActionTimerStartedMessage msg)
        {
            // Base handling runs first; the rest applies only when the timer belongs to the local
            // seat or player id.
            base.HandleActionTimerStarted(msg);

            if (msg.seatIndex == MySeatIndex || msg.oddsPlayerId == MyPlayerId)
            {
                IsMyTurn = true;

                // Server-provided options are used only when there are valid actions and a
                // positive minimum raise; otherwise they are derived from the table snapshot.
                if (msg.validActions != null && msg.validActions.Count > 0 && msg.minRaise > 0)
                {
                    CurrentTurnOptions = new TurnOptions
                    {
                        validActions = msg.validActions,
                        minBet = msg.minRaise,
                        maxBet = msg.maxRaise,
                        callAmount = msg.callAmount,
                        timeLimit = msg.timeLimit
                    };
                }
                else
                {
                    Log.W("[SNGGameStateManager] Server didn't provide betting options, calculating locally (legacy mode)");
                    CurrentTurnOptions = CalculateTurnOptionsLocally(msg);
                }

                OnMyTurnStarted?.Invoke(CurrentTurnOptions);
                EventBus.Instance?.TriggerPlayerTurnStarted(MyPlayerId, MySeatIndex);
            }
        }

        /// <summary>
        /// Derives turn options from the table snapshot. Example: big blind 20, no last raise,
        /// table bet 40, own bet 20, 500 chips gives toCall 20 (call allowed), totalAvailable 520,
        /// minRaiseTo 40 + 20 = 60 (raise allowed), plus fold and all_in, and callAmount 20.
        /// </summary>
        private TurnOptions CalculateTurnOptionsLocally(ActionTimerStartedMessage msg)
        {
            var currentState = CurrentTableState;
            int bigBlind = GetBigBlindAmount();
            long effectiveLastRaise = currentState.lastRaiseAmount;

            var mySeat = GetMySeatStateFromSnapshot(currentState);
            long serverChips = mySeat?.chips ?? 0;
            long serverCurrentBet = mySeat?.currentBet ?? 0;
            
            // The message's chip count wins when positive; otherwise the seat's chips from the
            // snapshot are used, or 0 if the seat is not found.
            long myChips = msg.playerChips > 0 ? msg.playerChips : serverChips;
            long currentBet = msg.currentBet;
            long myCurrentBet = serverCurrentBet;
            // With no bet yet on a postflop street, the seat's stored bet is ignored so it counts
            // neither toward the call baseline nor toward totalAvailable.
            if (PokerPhases.IsPostflop(msg.gamePhase) && currentBet == 0)
            {
                myCurrentBet = 0;
            }

            long toCall = currentBet - myCurrentBet;
            int effectiveMinRaise = bigBlind;

            var validActions = new List<string> { "fold" };

            if (toCall <= 0)
            {
                validActions.Add("check");
            }
            else if (myChips >= toCall)
            {
                validActions.Add("call");
            }

            long totalAvailable = myChips + myCurrentBet;
            long minRaiseTo = 0;

            // With no bet on the table the option is "bet" at one big blind; "raise" is never
            // offered alongside it.
            if (currentBet == 0)
            {
                validActions.Add("bet");
                minRaiseTo = effectiveMinRaise;
            }
            else
            {
                // The raise increment is the last raise when known, otherwise the big blind, so a
                // 40 bet after a 30 raise needs 70.
                long raiseIncrement = effectiveLastRaise > 0 ? effectiveLastRaise : effectiveMinRaise;
                minRaiseTo = currentBet + raiseIncrement;
                if (totalAvailable >= minRaiseTo)
                {
                    validActions.Add("raise");
                }
            }

            if (myChips > 0)
            {
                validActions.Add("all_in");
            }

            // maxBet is the whole stack including chips already in, and callAmount is capped at
            // the stack, so 15 chips facing 20 gives callAmount 15.
            return new TurnOptions
            {
                validActions = validActions,
                minBet = minRaiseTo,
                maxBet = totalAvailable,
                callAmount = Math.Min(toCall, myChips),
                timeLimit = msg.timeLimit
            };
        }

        /// <summary>
        /// Gives every active opponent two face-down cards during a hand when their hand is empty,
        /// so cards are never drawn as missing. Folded, eliminated and empty seats are skipped, and
        /// the local seat is matched by server index.
        /// </summary>
        private void PreserveOpponentCardBacks()
        {
            string phase = CurrentTableState.gamePhase;
            if (string.IsNullOrEmpty(phase) || phase == "waiting" || phase == "hand_complete")
                return;

            if (CurrentTableState.seats == null) return;

            for (int i = 0; i < CurrentTableState.seats.Count; i++)
            {
                var seat = CurrentTableState.seats[i];
                if (seat == null || !seat.IsOccupied || seat.folded || seat.isEliminated)
                    continue;

                // The check uses the raw list index, which equals the server seat index for seats
                // built by this class.
                if (i != MySeatIndex)
                {
                    if (seat.holeCards == null || seat.holeCards.Count == 0)
                    {
                        seat.holeCards = new List<Card>
                        {
                            new Card { hidden = true, isBack = true, rank = "back", suit = "back" },
                            new Card { hidden = true, isBack = true, rank = "back", suit = "back" }
                        };
                    }
                }
            }
        }

        // ==================== SNG-Specific Public API ====================

        public void UpdateSeatChips(int seatIndex, long newChipTotal)
        {
            // Out-of-range indices, a missing seat list or a null seat make the call a no-op; the
            // seat object is changed in place.
            if (CurrentTableState.seats == null || seatIndex < 0 || seatIndex >= CurrentTableState.seats.Count) return;
            var seat = CurrentTableState.seats[seatIndex];
            if (seat != null) seat.chips = newChipTotal;
        }

        public void UpdatePotSize(long newPotTotal)
        {
            // Replaces the pot with the given total rather than adding to it.
            var state = CurrentTableState;
            state.currentPot = newPotTotal;
            CurrentTableState = state;
        }

        // ==================== Analytics/Tracking ====================

        protected override void TrackHandPlayed()
        {
            // The daily-action count is skipped without that manager, while the AppsFlyer call is
            // made only when its instance exists.
            if (DailyActionManager.Instance != null)
            {
                DailyActionManager.Instance.TrackGameEventLocalOnly("sng_hand", 1);
            }
            AppsFlyerManager.Instance?.TrackPokerHandPlayed("sng");
        }

        protected override void TrackHandWon()
        {
            // Counted only locally; unlike TrackHandPlayed, nothing is sent to AppsFlyer.
            if (DailyActionManager.Instance == null) return;
            DailyActionManager.Instance.TrackGameEventLocalOnly("sng_hand_win", 1);
        }

        private void TrackMultiplierTaskProgress(float multiplier)
        {
            if (DailyActionManager.Instance == null) return;
            // Only tables with a multiplier of 5 or more count toward the daily task.
            if (multiplier >= 5.0f)
            {
                DailyActionManager.Instance.TrackGameEventLocalOnly("sng_multiplier_game", 1);
            }
        }

        private void TrackTournamentWonTaskProgress()
        {
            if (DailyActionManager.Instance == null) return;
            DailyActionManager.Instance.TrackGameEventLocalOnly("sng_tournament_win", 1);
        }

        // ==================== SNG-Specific Properties ====================

        public bool IsEliminated => TournamentState.isEliminated;
        /// <summary>
        /// Becomes true only when HandleSNGFinished names the local player as winner.
        /// </summary>
        public bool IsWinner => TournamentState.isWinner;
    }
}
