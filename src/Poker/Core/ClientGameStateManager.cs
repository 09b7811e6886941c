/*
 * Keeps the client's copy of a poker table in step with server messages and turns it into events
 * for the rest of the game. Socket handlers for joins, leaves, sit-outs, chip top-ups, hand start,
 * blinds and action moves edit the shared CurrentTableState in place and fire EventBus
 * notifications. Full state snapshots pass a stale-hand check, keep known community cards and go
 * into a bounded history. When the action reaches the local seat, betting options come from the
 * server if it sent them; otherwise they are computed from the table state. Seat numbers are
 * rotated so the local player always shows at display position 0.
 */
using UnityEngine;
using LorlaVo.Managers;
using LorlaVo.Poker.Data;
using LorlaVo.Poker.Network;
using LorlaVo.Utilities;
using System.Collections.Generic;
using System.Linq;

namespace LorlaVo.Poker.Core
{
    /// <summary>
    /// Client-side game state manager for poker.
    /// Thin coordinator that delegates event handling and state access to managers.
    /// </summary>
    public class ClientGameStateManager : BaseGameStateManager
    {
        /// <summary>
        /// Upper bound on stateHistory; each enqueue past this count drops the oldest snapshot.
        /// </summary>
        private const int MAX_HISTORY = 50;

        /// <summary>
        /// Set by Initialize and cleared by Cleanup; the subscribe, unsubscribe and turn-forwarding
        /// code all do nothing while it is null.
        /// </summary>
        private PokerWebSocketClient webSocketClient;
        /// <summary>
        /// Recent table snapshots, oldest first; written by UpdateTableState and
        /// OnPostTableStateUpdate.
        /// </summary>
        private Queue<PokerTableState> stateHistory = new Queue<PokerTableState>();

        public static ClientGameStateManager Instance { get; private set; }

        /// <summary>
        /// Derived only from the current table state, not from the IsMyTurn flag. It needs a seat,
        /// a hand in progress, the action on that seat, and the seat neither sitting out nor
        /// folded.
        /// </summary>
        public bool IsMyTurnNow
        {
            get
            {
                if (MySeatIndex < 0) return false;
                if (!IsHandInProgress) return false;
                if (CurrentTableState.actionOnSeat != MySeatIndex) return false;

                var mySeat = GetMySeatState();
                if (mySeat == null) return false;
                if (mySeat.sittingOut || mySeat.folded) return false;

                return true;
            }
        }

        public bool AmIInHand
        {
            get
            {
                // A missing seat state counts as not in the hand. Otherwise the seat must be
                // unfolded, not sitting out, and pass its own IsInHand check.
                var mySeat = GetMySeatState();
                return mySeat != null && !mySeat.folded && !mySeat.sittingOut && mySeat.IsInHand;
            }
        }

        private void Awake()
        {
            // A second instance destroys its own GameObject and leaves the existing Instance in
            // place.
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
            // Only the registered instance clears Instance, so a duplicate destroyed in Awake does
            // not unset the live one.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        protected override string GetManagerName() => "ClientGameStateManager";

        protected override bool OnPreTableStateUpdate(ref PokerTableState newState, PokerTableState oldState)
        {
            // True when the previous phase was an active one: non-empty and neither waiting nor
            // hand_complete. Only then are the hand-number and community-card checks applied.
            bool isNewHand = !string.IsNullOrEmpty(oldState.gamePhase) &&
                            oldState.gamePhase != "waiting" &&
                            oldState.gamePhase != "hand_complete";

            if (isNewHand)
            {
                // A snapshot from an earlier hand returns false, which the log reports as a
                // rejection.
                if (newState.handNumber < oldState.handNumber)
                {
                    Log.W($"[ClientGameStateManager] Rejecting stale table_state: hand {newState.handNumber} < current {oldState.handNumber}");
                    return false;
                }

                // Within the same hand the board only grows. If the new snapshot has no cards or
                // fewer cards, the old list is kept; for example, three flop cards stay when a
                // same-hand snapshot arrives with none.
                if (oldState.communityCards != null && newState.handNumber == oldState.handNumber)
                {
                    if (newState.communityCards == null || newState.communityCards.Count < oldState.communityCards.Count)
                    {
                        newState.communityCards = oldState.communityCards;
                    }
                }
            }

            return true;
        }

        protected override int GetBigBlindAmount() => CurrentTableState.config.bigBlind;

        public override int ServerSeatToDisplaySeat(int serverSeat)
        {
            // Before the player is seated, seat numbers pass through unchanged. Seat count falls
            // back to 5 when the seat list is null.
            if (MySeatIndex < 0) return serverSeat;
            int totalSeats = CurrentTableState.seats?.Count ?? 5;
            if (serverSeat < 0 || serverSeat >= totalSeats)
            {
                Log.W($"[ClientGameStateManager] ServerSeatToDisplaySeat: serverSeat {serverSeat} out of range [0, {totalSeats}). Returning unmodified.");
                return serverSeat;
            }
            // Rotates so the local seat becomes 0. With 5 seats and MySeatIndex 3, server seat 1
            // gives (1 - 3 + 5) % 5 = 3 and server seat 3 gives 0.
            return (serverSeat - MySeatIndex + totalSeats) % totalSeats;
        }

        public override int DisplaySeatToServerSeat(int displaySeat)
        {
            if (MySeatIndex < 0) return displaySeat;
            int totalSeats = CurrentTableState.seats?.Count ?? 5;
            // Inverse of ServerSeatToDisplaySeat. With 5 seats and MySeatIndex 3, display seat 3
            // gives (3 + 3) % 5 = 1. Unlike the forward mapping, there is no range check here.
            return (displaySeat + MySeatIndex) % totalSeats;
        }

        public void Initialize(PokerWebSocketClient wsClient, string playerId)
        {
            // Assigned before InitializeBase; SubscribeToGameSpecificEvents returns early while
            // this field is null.
            webSocketClient = wsClient;
            InitializeBase(wsClient, playerId);
        }

        public override void Cleanup()
        {
            // The base cleanup runs while the client is still set, since
            // UnsubscribeFromGameSpecificEvents returns early once it is null.
            base.Cleanup();
            webSocketClient = null;
        }

        protected override void SubscribeToGameSpecificEvents()
        {
            // Each listener added here must have a matching RemoveListener in
            // UnsubscribeFromGameSpecificEvents.
            if (webSocketClient == null) return;

            webSocketClient.OnTableJoined.AddListener(HandleTableJoined);
            webSocketClient.OnTableLeft.AddListener(HandleTableLeft);
            webSocketClient.OnPlayerJoined.AddListener(HandlePlayerJoined);
            webSocketClient.OnPlayerLeft.AddListener(HandlePlayerLeft);
            webSocketClient.OnSitOutSuccess.AddListener(HandleSitOutSuccess);
            webSocketClient.OnPlayerSitOutChanged.AddListener(HandlePlayerSitOutChanged);
            webSocketClient.OnAddChipsSuccess.AddListener(HandleAddChipsSuccess);
            webSocketClient.OnAddChipsQueued.AddListener(HandleAddChipsQueued);
            webSocketClient.OnHandStarting.AddListener(HandleHandStarting);
            webSocketClient.OnBlindsPosted.AddListener(HandleBlindsPosted);
            webSocketClient.OnActionMoved.AddListener(HandleActionMoved);
        }

        protected override void UnsubscribeFromGameSpecificEvents()
        {
            if (webSocketClient == null) return;

            webSocketClient.OnTableJoined.RemoveListener(HandleTableJoined);
            webSocketClient.OnTableLeft.RemoveListener(HandleTableLeft);
            webSocketClient.OnPlayerJoined.RemoveListener(HandlePlayerJoined);
            webSocketClient.OnPlayerLeft.RemoveListener(HandlePlayerLeft);
            webSocketClient.OnSitOutSuccess.RemoveListener(HandleSitOutSuccess);
            webSocketClient.OnPlayerSitOutChanged.RemoveListener(HandlePlayerSitOutChanged);
            webSocketClient.OnAddChipsSuccess.RemoveListener(HandleAddChipsSuccess);
            webSocketClient.OnAddChipsQueued.RemoveListener(HandleAddChipsQueued);
            webSocketClient.OnHandStarting.RemoveListener(HandleHandStarting);
            webSocketClient.OnBlindsPosted.RemoveListener(HandleBlindsPosted);
            webSocketClient.OnActionMoved.RemoveListener(HandleActionMoved);
        }

        // === Table Lifecycle ===

        private void HandleTableJoined(TableJoinedMessage msg)
        {
            // The seat is stored before the state update, so the seat mapping and the local-seat
            // lookups used during that update already see the new seat.
            MySeatIndex = msg.seatIndex;
            UpdateTableState(msg.tableState);
            EventBus.Instance?.TriggerPlayerJoinedTable(MyPlayerId, msg.seatIndex, new Dictionary<string, object>());
        }

        private void HandleTableLeft(TableLeftMessage msg)
        {
            // Leaving resets the local seat to -1, so seat mapping passes through and IsMyTurnNow
            // is false.
            MySeatIndex = -1;
            MyHoleCards.Clear();
            IsMyTurn = false;

            // Update player's chip balance from server response
            // Fallback: if newBalance isn't available, add chips_cashed_out to current balance
            if (msg.newBalance > 0)
            {
                UpdatePlayerChipBalance(msg.newBalance);
            }
            else if (msg.chipsCashedOut > 0)
            {
                AddChipsToPlayerBalance(msg.chipsCashedOut);
            }

            // The local player's leave event carries seat -1 because MySeatIndex has already been
            // reset.
            EventBus.Instance?.TriggerPlayerLeftTable(MyPlayerId, -1, msg.reason);
        }

        /// <summary>
        /// Update the player's chip balance to match the server's authoritative value
        /// </summary>
        private void UpdatePlayerChipBalance(long newBalance)
        {
            // Neither the balance nor the balance event changes when PlayerDataManager has no
            // instance.
            if (PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.UpdateBalance(newBalance);
                EventBus.Instance?.TriggerBalanceUpdated(newBalance);
            }
        }

        /// <summary>
        /// Add chips to the player's current balance (fallback when newBalance not available)
        /// </summary>
        private void AddChipsToPlayerBalance(long chipsToAdd)
        {
            if (PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.AddBalance(chipsToAdd);
                // The event carries the manager's balance after the addition, not the added
                // amount.
                long newBalance = PlayerDataManager.Instance.Balance;
                EventBus.Instance?.TriggerBalanceUpdated(newBalance);
            }
        }

        private void HandlePlayerJoined(PlayerJoinedMessage msg)
        {
            // If the seat list is null or the index is past its end, the seat data is skipped, but
            // the join event below still fires.
            if (CurrentTableState.seats != null && msg.seatIndex < CurrentTableState.seats.Count)
            {
                var seat = CurrentTableState.seats[msg.seatIndex];
                if (seat == null)
                {
                    // An empty slot gets a new seat object, so later handlers that index this seat
                    // find it non-null.
                    seat = new PlayerSeatState { seatIndex = msg.seatIndex };
                    CurrentTableState.seats[msg.seatIndex] = seat;
                }

                seat.playerId = msg.oddsPlayerId;
                seat.playerName = msg.oddsPlayerName;
                seat.chips = msg.chips;
                seat.isBot = msg.isBot;
                seat.avatarData = msg.avatarData;
            }
            EventBus.Instance?.TriggerPlayerJoinedTable(msg.oddsPlayerId, msg.seatIndex,
                new Dictionary<string, object> { { "name", msg.oddsPlayerName }, { "chips", msg.chips } });
        }

        private void HandlePlayerLeft(PlayerLeftMessage msg)
        {
            if (CurrentTableState.seats != null && msg.seatIndex < CurrentTableState.seats.Count)
            {
                var seat = CurrentTableState.seats[msg.seatIndex];
                if (seat != null)
                {
                    // Only identity and chips are cleared. Other fields such as isBot, avatarData
                    // and sittingOut keep their values until the next join overwrites them.
                    seat.playerId = null;
                    seat.playerName = null;
                    seat.chips = 0;
                }
            }
            EventBus.Instance?.TriggerPlayerLeftTable(msg.oddsPlayerId, msg.seatIndex, msg.reason);
        }

        private void HandleSitOutSuccess(SitOutSuccessMessage msg)
        {
            int mySeat = MySeatIndex;
            // Applies to the local seat only. When not seated, there is neither a state change nor
            // an event.
            if (mySeat < 0) return;

            if (CurrentTableState.seats != null && mySeat < CurrentTableState.seats.Count)
            {
                var seat = CurrentTableState.seats[mySeat];
                if (seat != null)
                {
                    seat.sittingOut = msg.sittingOut;
                }
            }
            EventBus.Instance?.TriggerPlayerSitOutChanged(mySeat, msg.sittingOut);
        }

        private void HandlePlayerSitOutChanged(PlayerSitOutChangedMessage msg)
        {
            // Same seat update as HandleSitOutSuccess but for any seat named in the message; the
            // event fires even when the index is out of range.
            if (CurrentTableState.seats != null && msg.seatIndex < CurrentTableState.seats.Count)
            {
                var seat = CurrentTableState.seats[msg.seatIndex];
                if (seat != null)
                {
                    seat.sittingOut = msg.sittingOut;
                }
            }
            EventBus.Instance?.TriggerPlayerSitOutChanged(msg.seatIndex, msg.sittingOut);
        }

        private void HandleAddChipsSuccess(AddChipsSuccessMessage msg)
        {
            // Update chips in current seat state if it exists
            if (CurrentTableState.seats != null && MySeatIndex >= 0 && MySeatIndex < CurrentTableState.seats.Count)
            {
                var seat = CurrentTableState.seats[MySeatIndex];
                if (seat != null)
                {
                    seat.chips = msg.newChips;
                }
            }

            // Update player's local balance to match server
            if (PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.UpdateBalance(msg.balanceAfter);
            }

            // Trigger balance update so UI refreshes with the server's authoritative balance
            EventBus.Instance?.TriggerBalanceUpdated(msg.balanceAfter);

            // Unlike the update from a full snapshot, this event carries a reason key so listeners
            // can tell a chip top-up apart.
            EventBus.Instance?.TriggerTableStateUpdated(new Dictionary<string, object>
            {
                { "tableId", CurrentTableState.tableId },
                { "phase", CurrentTableState.gamePhase },
                { "pot", CurrentTableState.currentPot },
                { "reason", "add_chips_success" }
            });
        }

        private void HandleAddChipsQueued(AddChipsQueuedMessage msg)
        {
            // Player is in an active hand — chips are queued for between hands.
            // Update balance (server already deducted) but do NOT modify seat chips.
            if (PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.UpdateBalance(msg.balanceAfter);
            }

            // Seat chips stay as they are; only the account balance and its event change.
            EventBus.Instance?.TriggerBalanceUpdated(msg.balanceAfter);
        }

        // === Hand Lifecycle ===

        private void HandleHandStarting(HandStartingMessage msg)
        {
            // Clears per-hand local data: hole cards, the turn flag and showdown data.
            MyHoleCards.Clear();
            IsMyTurn = false;
            showdownStateManager.Clear();

            // Reads, edits and assigns back through CurrentTableState, resetting pot, board and
            // all-in flag and setting the phase to starting.
            var state = CurrentTableState;
            state.handNumber = msg.handNumber;
            state.dealerPosition = msg.dealerSeat;
            state.gamePhase = "starting";
            state.currentPot = 0;
            state.communityCards = new List<Card>();
            state.isAllInShowdown = false;
            CurrentTableState = state;

            // Runs after the new hand number and dealer are written into the table state.
            ResetSeatsForNewHand();

            EventBus.Instance?.TriggerHandStarted(msg.handNumber, msg.dealerSeat);
        }

        private void HandleBlindsPosted(BlindsPostedMessage msg)
        {
            var state = CurrentTableState;
            // The pot becomes the server's pot size rather than a sum of the two blind amounts.
            state.currentPot = msg.potSize;
            CurrentTableState = state;

            // Each blind is applied only if present in the message, so a missing blind leaves its
            // seat unchanged.
            if (msg.smallBlind != null)
                UpdateSeatBlindValues(msg.smallBlind.seatIndex, msg.smallBlind.amount, msg.smallBlind.newChipTotal);
            if (msg.bigBlind != null)
                UpdateSeatBlindValues(msg.bigBlind.seatIndex, msg.bigBlind.amount, msg.bigBlind.newChipTotal);

            EventBus.Instance?.TriggerTableStateUpdated(new Dictionary<string, object>
            {
                { "tableId", CurrentTableState.tableId },
                { "phase", CurrentTableState.gamePhase },
                { "pot", CurrentTableState.currentPot },
                { "reason", "blinds_posted" }
            });
        }

        private void HandleActionMoved(ActionMovedMessage msg)
        {
            // Updates action seat, bet and pot without firing an event here; IsMyTurnNow reflects
            // the new action seat at once.
            var state = CurrentTableState;
            state.actionOnSeat = msg.newSeat;
            state.currentBet = msg.currentBet;
            state.currentPot = msg.potSize;
            CurrentTableState = state;
        }

        protected override void HandleActionTimerStarted(ActionTimerStartedMessage msg)
        {
            // Big blind, last raise and the local seat's chips and bet are read before the base
            // handler runs, so they reflect the state prior to that call.
            var state = CurrentTableState;
            int bigBlind = state.config.bigBlind;
            long lastRaiseAmount = state.lastRaiseAmount;
            var snapshot = GetMySeatStateFromSnapshot(state);
            long myChips = snapshot?.chips ?? 0;
            long myOldBet = snapshot?.currentBet ?? 0;

            base.HandleActionTimerStarted(msg);

            if (msg.seatIndex == MySeatIndex)
            {
                // A zero or negative chip count in the message falls back to the chips captured
                // from the snapshot.
                long playerChips = msg.playerChips > 0 ? msg.playerChips : myChips;
                long currentBet = msg.currentBet;
                long myCurrentBet = myOldBet;

                // After the flop, an open round with no bet means nothing carried over from the
                // earlier street counts toward this round.
                if (PokerPhases.IsPostflop(msg.gamePhase) && currentBet == 0)
                    myCurrentBet = 0;

                int minimumRaise = bigBlind;
                // Preflop big-blind option: if the bet is still just the big blind and the local
                // seat is the big blind with no recorded bet, its bet is treated as the blind.
                // With a big blind of 20, toCall becomes 20 - 20 = 0, so check is offered instead
                // of call.
                if (msg.gamePhase == "preflop" && currentBet == minimumRaise &&
                    MySeatIndex == GetBigBlindSeatFromSnapshot(state) && myCurrentBet == 0)
                    myCurrentBet = minimumRaise;

                // Server options are used only when there is at least one action and a positive
                // minimum raise. Otherwise the options are computed locally below.
                if (msg.validActions != null && msg.validActions.Count > 0 && msg.minRaise > 0)
                {
                    var yourTurnMsg = new YourTurnMessage
                    {
                        timeLimit = msg.timeLimit,
                        minBet = msg.minRaise,
                        maxBet = msg.maxRaise,
                        callAmount = msg.callAmount,
                        validActions = msg.validActions
                    };
                    HandleYourTurn(yourTurnMsg);
                    // The message is handled locally and then re-raised on the socket client's
                    // OnYourTurn, so listeners see it as a normal turn.
                    webSocketClient?.OnYourTurn?.Invoke(yourTurnMsg);
                    return;
                }

                Log.W("[ClientGameStateManager] Server didn't provide betting options, calculating locally");

                // Worked case: currentBet 50, own bet 20, lastRaise 30, chips 200. toCall is 30,
                // call is allowed, min total is 50 + 30 = 80, raise is allowed since 170 > 0, max
                // total is 200 + 20 = 220, and callAmount is 30.
                long toCall = currentBet - myCurrentBet;
                var validActions = new List<string> { "fold" };

                if (toCall == 0) validActions.Add("check");
                else if (toCall > 0 && playerChips >= toCall) validActions.Add("call");

                // With no recorded raise, the big blind is the minimum raise step. An unopened
                // round needs only the big blind as its total bet.
                long effectiveLastRaise = lastRaiseAmount > 0 ? lastRaiseAmount : minimumRaise;
                long minRaiseTotalBet = currentBet == 0 ? minimumRaise : (currentBet + effectiveLastRaise);
                if (playerChips - toCall > 0) validActions.Add(currentBet == 0 ? "bet" : "raise");
                if (playerChips > 0) validActions.Add("all_in");

                // The maximum is a total bet: all remaining chips plus what is already in front of
                // the player this round.
                long maxRaiseTotalBet = playerChips + myCurrentBet;

                var calcMsg = new YourTurnMessage
                {
                    timeLimit = msg.timeLimit,
                    minBet = minRaiseTotalBet,
                    maxBet = maxRaiseTotalBet,
                    callAmount = System.Math.Min(toCall, playerChips),
                    validActions = validActions
                };
                HandleYourTurn(calcMsg);
                webSocketClient?.OnYourTurn?.Invoke(calcMsg);
            }
        }

        // === Table State Management ===

        private void UpdateTableState(PokerTableState newState)
        {
            // A snapshot without a big blind keeps the previous config, so the betting math and
            // GetBigBlindAmount keep a non-zero blind.
            if (newState.config.bigBlind == 0 && CurrentTableState.config.bigBlind > 0)
            {
                newState.config = CurrentTableState.config;
            }

            // Captured before the overwrite so the phase-change event can report both phases.
            string oldPhase = CurrentTableState.gamePhase;

            CurrentTableState = newState;

            // Run after the new state is stored, so cards the snapshot lacks are restored onto the
            // new state.
            PreserveLocalPlayerHoleCards();
            PreserveShowdownRevealedCards();

            stateHistory.Enqueue(newState);
            if (stateHistory.Count > MAX_HISTORY)
                stateHistory.Dequeue();

            // The phase event fires only on a change; the table-state event below fires on every
            // snapshot and has no reason key.
            if (oldPhase != newState.gamePhase)
            {
                EventBus.Instance?.TriggerGamePhaseChanged(oldPhase, newState.gamePhase);
            }

            EventBus.Instance?.TriggerTableStateUpdated(new Dictionary<string, object>
            {
                { "tableId", newState.tableId },
                { "phase", newState.gamePhase },
                { "pot", newState.currentPot }
            });
        }

        // === Game-Specific Abstract Method Implementations ===

        protected override void OnPostTableStateUpdate(PokerTableState newState, string reason)
        {
            stateHistory.Enqueue(newState);
            if (stateHistory.Count > MAX_HISTORY)
                stateHistory.Dequeue();

            // Catches a turn the client missed: the action is on the local seat but IsMyTurn is
            // false. A turn is built only for an active seat in a betting phase, which excludes
            // waiting, hand_complete and showdown.
            if (!IsMyTurn && MySeatIndex >= 0 && newState.actionOnSeat == MySeatIndex)
            {
                var myState = GetMySeatState();
                bool phaseIsActivePlay = !string.IsNullOrEmpty(newState.gamePhase) &&
                                         newState.gamePhase != "waiting" &&
                                         newState.gamePhase != "hand_complete" &&
                                         newState.gamePhase != "showdown";

                if (myState != null && !myState.sittingOut && !myState.folded && phaseIsActivePlay)
                {
                    Log.W("[ClientGameStateManager] State sync detected PHANTOM TURN - synthesizing turn event.");
                    SynthesizeTurnFromTableState(newState, myState);
                }
            }
        }

        /// <summary>
        /// Builds betting options purely from a table state. Unlike the timer path there is no
        /// server time limit or preflop big-blind adjustment.
        /// </summary>
        private void SynthesizeTurnFromTableState(PokerTableState tableState, PlayerSeatState mySeat)
        {
            // Uses the stored seat chips and bets directly. The difference is clamped at zero, so
            // a seat that has bet more than the table bet is offered check.
            long playerChips = mySeat.chips;
            long currentBet = tableState.currentBet;
            long myCurrentBet = mySeat.currentBet;
            int bigBlind = tableState.config.bigBlind;
            long lastRaiseAmount = tableState.lastRaiseAmount;

            long toCall = System.Math.Max(0, currentBet - myCurrentBet);
            var validActions = new List<string> { "fold" };

            if (toCall == 0) validActions.Add("check");
            else if (playerChips >= toCall) validActions.Add("call");

            long effectiveLastRaise = lastRaiseAmount > 0 ? lastRaiseAmount : bigBlind;
            long minRaiseTotalBet = currentBet == 0 ? bigBlind : (currentBet + effectiveLastRaise);
            // A raise needs chips beyond the call. For example, 30 chips facing a 30 call get
            // fold, call and all_in but no raise.
            if (playerChips > toCall) validActions.Add(currentBet == 0 ? "bet" : "raise");
            if (playerChips > 0) validActions.Add("all_in");

            long maxRaiseTotalBet = playerChips + myCurrentBet;

            var synthesizedMsg = new YourTurnMessage
            {
                timeLimit = 20000,
                minBet = minRaiseTotalBet,
                maxBet = maxRaiseTotalBet,
                callAmount = System.Math.Min(toCall, playerChips),
                validActions = validActions
            };
            HandleYourTurn(synthesizedMsg);
            webSocketClient?.OnYourTurn?.Invoke(synthesizedMsg);
        }

        public int GetDealerDisplayPosition() => ServerSeatToDisplaySeat(CurrentTableState.dealerPosition);
        public int GetActionOnDisplayPosition() => ServerSeatToDisplaySeat(CurrentTableState.actionOnSeat);

        public bool IsLocalPlayerAtDisplayPosition(int displayPosition)
        {
            // Display position 0 is always the local seat once seated, because
            // ServerSeatToDisplaySeat maps MySeatIndex to 0.
            return displayPosition == 0 && MySeatIndex >= 0;
        }

        private int GetBigBlindSeatFromDealer()
        {
            // Finds the big blind by walking clockwise from the dealer over occupied seats that
            // are not sitting out. It returns -1 if no such seat is found.
            int totalSeats = CurrentTableState.seats?.Count ?? 5;
            int dealerPos = CurrentTableState.dealerPosition;

            int actualPlayerCount = 0;
            if (CurrentTableState.seats != null)
            {
                foreach (var seat in CurrentTableState.seats)
                {
                    if (seat != null && seat.IsOccupied && !seat.sittingOut) actualPlayerCount++;
                }
            }

            // With two or fewer active players, the big blind is the first active seat after the
            // dealer.
            if (actualPlayerCount <= 2)
            {
                for (int i = 1; i < totalSeats; i++)
                {
                    int nextSeat = (dealerPos + i) % totalSeats;
                    var seat = GetSeatState(nextSeat);
                    if (seat != null && seat.IsOccupied && !seat.sittingOut) return nextSeat;
                }
            }
            else
            {
                int foundCount = 0;
                // Otherwise it is the second active seat after the dealer. With 5 seats, dealer 4
                // and active seats 0, 2, 3 and 4, seat 0 counts first, seat 1 is skipped and seat
                // 2 is returned.
                for (int i = 1; i < totalSeats && foundCount < 2; i++)
                {
                    int nextSeat = (dealerPos + i) % totalSeats;
                    var seat = GetSeatState(nextSeat);
                    if (seat != null && seat.IsOccupied && !seat.sittingOut)
                    {
                        foundCount++;
                        if (foundCount == 2) return nextSeat;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Shortcut for a snapshot: with exactly two active players the next active seat after the dealer is returned.
        /// Otherwise it is two seats past the dealer, with no check for empty seats.
        /// </summary>
        private int GetBigBlindSeatFromSnapshot(PokerTableState snapshot)
        {
            int totalSeats = snapshot.seats?.Count ?? 5;
            int dealerPos = snapshot.dealerPosition;

            int actualPlayerCount = 0;
            if (snapshot.seats != null)
            {
                foreach (var seat in snapshot.seats)
                {
                    // Occupancy here means a non-empty playerId rather than IsOccupied.
                    if (seat != null && !string.IsNullOrEmpty(seat.playerId) && !seat.sittingOut) actualPlayerCount++;
                }
            }

            if (actualPlayerCount == 2)
            {
                for (int i = 1; i < totalSeats; i++)
                {
                    var seat = snapshot.seats[(dealerPos + i) % totalSeats];
                    if (seat != null && !string.IsNullOrEmpty(seat.playerId) && !seat.sittingOut) return (dealerPos + i) % totalSeats;
                }
            }
            // Used for any count other than two. With 5 seats and dealer 4, this gives (4 + 2) % 5
            // = 1 whether or not that seat is filled.
            return (dealerPos + 2) % totalSeats;
        }

        protected override void TrackHandPlayed()
        {
            if (DailyActionManager.Instance != null)
            {
                // Counts the hand locally with the daily action tracker, then reports it to the
                // analytics manager as a cash hand if one exists.
                DailyActionManager.Instance.TrackGameEventLocalOnly("poker_hand", 1);
            }
            AppsFlyerManager.Instance?.TrackPokerHandPlayed("cash");
        }

        protected override void TrackHandWon()
        {
            // Only the local daily counter records a win; no analytics call is made.
            if (DailyActionManager.Instance == null)
                return;

            DailyActionManager.Instance.TrackGameEventLocalOnly("poker_hand_win", 1);
        }
    }
}
