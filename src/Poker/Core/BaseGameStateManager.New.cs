/*
 * Keeps a client-side copy of a poker table's state in step with messages from a WebSocket client,
 * and passes each change on to the UI through EventBus. InitializeBase stores the client and the
 * player id and attaches one handler per server event; OnEnable, OnDisable, OnDestroy and Cleanup
 * attach and detach them, and isSubscribed stops listeners from being added twice. Most handlers
 * copy CurrentTableState into a local, change a few fields, assign it back, edit the affected seat
 * objects in place, and then fire events. Full snapshots go through HandleTableState, which puts
 * back the cached local hole cards and the shared showdown cache, so cards already known survive a
 * snapshot that lacks them. Derived classes supply seat mapping, tracking, game-specific events
 * and optional hooks that run before and after the shared steps.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using LorlaVo.Poker.Data;
using LorlaVo.Poker.Network;
using System.Collections.Generic;
using LorlaVo.Managers;
using LorlaVo.Haptics;
using LorlaVo.Utilities;
using LorlaVo.Poker.State;

namespace LorlaVo.Poker.Core
{
    /// <summary>
    /// Base class for game state managers that shares common WebSocket event handling.
    /// </summary>
    public abstract class BaseGameStateManager : MonoBehaviour
    {
        /// <summary>
        /// Source of all base events. It is null until InitializeBase runs and again after Cleanup,
        /// and neither subscribing nor unsubscribing touches any listener while it is null.
        /// </summary>
        protected BasePokerWebSocketClient baseWebSocketClient;
    /// <summary>
    /// True while the handlers are attached. Both sides check it, so a second subscribe adds no
    /// duplicate listeners and a second unsubscribe does nothing.
    /// </summary>
    protected bool isSubscribed = false;
    /// <summary>
    /// Set by InitializeBase and cleared by Cleanup. OnEnable re-subscribes only when this is true,
    /// so a component enabled before initialization attaches nothing.
    /// </summary>
    protected bool isInitialized = false;
    
    /// <summary>
    /// Used as the bracketed prefix on every error and warning log line written here.
    /// </summary>
    protected abstract string GetManagerName();
    
    protected abstract int GetBigBlindAmount();
    
    /// <summary>
    /// A pair of seat index conversions supplied by the derived class.
    /// GetSeatStateByDisplayPosition relies on DisplaySeatToServerSeat to turn a display position
    /// into an index into CurrentTableState.seats.
    /// </summary>
    public abstract int ServerSeatToDisplaySeat(int serverSeat);
    
    public abstract int DisplaySeatToServerSeat(int displaySeat);
    
    /// <summary>
    /// Called once from HandleHandEnded for each hand-ended message, before the derived hook and
    /// the event.
    /// </summary>
    protected abstract void TrackHandPlayed();
    
    /// <summary>
    /// Called from HandlePotAwarded for each awarded pot that matches the local seat or player id,
    /// so one hand with several pots won locally calls it more than once.
    /// </summary>
    protected abstract void TrackHandWon();
    
    // ==================== TABLE STATE ====================
    
    public PokerTableState CurrentTableState { get; protected set; }

        // ==================== PLAYER IDENTITY ====================

        public string MyPlayerId { get; protected set; }

        // ==================== TURN STATE ====================

        public TurnOptions CurrentTurnOptions { get; protected set; }

        /// <summary>
        /// Set true by HandleYourTurn. It is cleared when a local action arrives, when the hand
        /// ends, or on Cleanup. HandleError reads it to decide whether to bring the action UI back.
        /// </summary>
        public bool IsMyTurn { get; protected set; } = false;

        // ==================== COMPUTED PROPERTIES ====================

        public bool IsHandInProgress
        {
            get
            {
                // A null or empty phase, "waiting" and "hand_complete" all count as no hand. Any
                // other phase string, "showdown" included, counts as in progress.
                // PreserveLocalPlayerHoleCards applies the same three checks.
                var phase = CurrentTableState.gamePhase;
                return !string.IsNullOrEmpty(phase) && phase != "waiting" && phase != "hand_complete";
            }
        }

        /// <summary>
        /// False when the local player has no seat, because GetMySeatState returns null for the
        /// unseated index -1 or for an index outside the seats list.
        /// </summary>
        public bool AmISittingOut => GetMySeatState()?.sittingOut ?? false;

        // ==================== WIN PROBABILITIES ====================

        public List<WinProbabilityData> CurrentWinProbabilities { get; protected set; }
        
        // ==================== DERIVED CLASS HOOKS ====================
        
        protected virtual void OnShowdownStartedExtra(ShowdownStartedMessage msg) { }
        
        /// <summary>
        /// Runs at the end of HandleBettingRoundEnded, after every seat bet has been zeroed and the
        /// round-ended event has fired.
        /// </summary>
        protected virtual void OnBettingRoundEndedExtra(BettingRoundEndedMessage msg) { }
        
        /// <summary>
        /// Called after the base has applied a table state update.
        /// </summary>
        protected virtual void OnPostTableStateUpdate(PokerTableState newState, string reason) { }
        
        /// <summary>
        /// Called before a table state update is applied. Return false to suppress it.
        /// </summary>
        protected virtual bool OnPreTableStateUpdate(ref PokerTableState newState, PokerTableState oldState)
        {
            // The default applies every snapshot unchanged. An override can replace newState
            // through the ref parameter, and returning false makes HandleTableState drop the
            // message before any state or event changes.
            return true;
        }
        
        protected virtual bool IsLocalPlayerAction(int seatIndex, string playerId)
        {
            // The default matches by seat index only and ignores playerId, so it depends on
            // MySeatIndex being set; an override can match by id instead.
            return seatIndex == MySeatIndex;
        }
        
        // ==================== MONOBEHAVIOUR LIFECYCLE ====================
        
        protected virtual void Update()
        {
            // Override in derived class if needed
        }
        
        protected virtual void OnEnable()
        {
            // Re-attaches after a disable, but only once InitializeBase has run. The isSubscribed
            // check also makes an extra call harmless.
            if (isInitialized && !isSubscribed)
            {
                SubscribeToWebSocketEvents();
            }
        }
        
        /// <summary>
        /// Detaching here means a disabled manager stops changing state. OnEnable attaches again
        /// while isInitialized is still true.
        /// </summary>
        protected virtual void OnDisable()
        {
            UnsubscribeFromWebSocketEvents();
        }
        
        protected virtual void OnDestroy()
        {
            // Destroy also detaches, so the client keeps no listeners that point at a destroyed
            // component. The isSubscribed guard turns this into a no-op if OnDisable already ran.
            UnsubscribeFromWebSocketEvents();
        }
        
        // ==================== INITIALIZATION ====================
        
        /// <summary>
        /// Initializes the state manager with WebSocket client.
        /// </summary>
        protected void InitializeBase(BasePokerWebSocketClient wsClient, string playerId)
        {
            // The client and the player id are stored before subscribing, because
            // SubscribeToWebSocketEvents returns early when the client is null.
            baseWebSocketClient = wsClient;
            MyPlayerId = playerId;
            isInitialized = true;
            SubscribeToWebSocketEvents();
        }
        
        /// <summary>
        /// Cleans up state manager. Call when leaving a table.
        /// </summary>
        public virtual void Cleanup()
        {
            // Unsubscribing has to come before the client is set to null below; in the other order
            // the listeners could not be removed and would stay on the old client.
            UnsubscribeFromWebSocketEvents();
            // Resets local identity to unseated. MyPlayerId and CurrentTableState keep their
            // values.
            MySeatIndex = -1;
            MyHoleCards.Clear();
            IsMyTurn = false;
            // Cleared so that a later OnEnable does not subscribe until InitializeBase is called
            // again.
            isInitialized = false;
            baseWebSocketClient = null;
        }
        
        // ==================== EVENT SUBSCRIPTION ====================
        
        private void SubscribeToWebSocketEvents()
{
    // With no client there is nothing to attach to. isSubscribed stays false, so a later call can
    // still subscribe.
    if (baseWebSocketClient == null)
        {
        return;
    }
    
    if (isSubscribed)
    {
        return;
    }
    
    // The flag is set before the listeners are added, and each base handler is added once per
    // subscribed period.
    isSubscribed = true;
    
    // Subscribe to base events
    baseWebSocketClient.OnHoleCardsDealt.AddListener(HandleHoleCardsDealt);
    baseWebSocketClient.OnCommunityCardsDealt.AddListener(HandleCommunityCardsDealt);
    baseWebSocketClient.OnBettingRoundStarted.AddListener(HandleBettingRoundStarted);
    baseWebSocketClient.OnActionTimerStarted.AddListener(HandleActionTimerStarted);
    baseWebSocketClient.OnPlayerAction.AddListener(HandlePlayerAction);
    baseWebSocketClient.OnBettingRoundEnded.AddListener(HandleBettingRoundEnded);
    baseWebSocketClient.OnYourTurn.AddListener(HandleYourTurn);
    baseWebSocketClient.OnShowdownStarted.AddListener(HandleShowdownStarted);
    baseWebSocketClient.OnShowdownCardsRevealed.AddListener(HandleShowdownCardsRevealed);
    baseWebSocketClient.OnAllInCardsRevealed.AddListener(HandleAllInCardsRevealed);
    baseWebSocketClient.OnShowOrMuckPrompt.AddListener(HandleShowOrMuckPrompt);
    baseWebSocketClient.OnShowdownPlayerRevealed.AddListener(HandleShowdownPlayerRevealed);
    baseWebSocketClient.OnShowdownPlayerMucked.AddListener(HandleShowdownPlayerMucked);
    baseWebSocketClient.OnWinProbabilitiesUpdated.AddListener(HandleWinProbabilitiesUpdated);
    baseWebSocketClient.OnPotAwarded.AddListener(HandlePotAwarded);
    baseWebSocketClient.OnHandEnded.AddListener(HandleHandEnded);
    baseWebSocketClient.OnTableState.AddListener(HandleTableState);
    baseWebSocketClient.OnHandStrengthUpdate.AddListener(HandleHandStrengthUpdate);
    baseWebSocketClient.OnError.AddListener(HandleError);
    
    // Subscribe to derived class events (Ante, Blinds, Straddles, etc.)
    SubscribeToGameSpecificEvents();
}
        
        /// <summary>
        /// Derived classes attach their extra events here. It runs after all base listeners, and
        /// only when the base subscription actually went ahead.
        /// </summary>
        protected abstract void SubscribeToGameSpecificEvents();
        
        private void UnsubscribeFromWebSocketEvents()
        {
            // The flag is cleared before the null check, so if the client is already gone the
            // manager counts as unsubscribed without removing anything.
            if (!isSubscribed) return;
            isSubscribed = false;
            
            if (baseWebSocketClient == null) return;
            
            // Unsubscribe from base events
            baseWebSocketClient.OnHoleCardsDealt.RemoveListener(HandleHoleCardsDealt);
            baseWebSocketClient.OnCommunityCardsDealt.RemoveListener(HandleCommunityCardsDealt);
            baseWebSocketClient.OnBettingRoundStarted.RemoveListener(HandleBettingRoundStarted);
            baseWebSocketClient.OnActionTimerStarted.RemoveListener(HandleActionTimerStarted);
            baseWebSocketClient.OnPlayerAction.RemoveListener(HandlePlayerAction);
            baseWebSocketClient.OnBettingRoundEnded.RemoveListener(HandleBettingRoundEnded);
            baseWebSocketClient.OnYourTurn.RemoveListener(HandleYourTurn);
            baseWebSocketClient.OnShowdownStarted.RemoveListener(HandleShowdownStarted);
            baseWebSocketClient.OnShowdownCardsRevealed.RemoveListener(HandleShowdownCardsRevealed);
            baseWebSocketClient.OnAllInCardsRevealed.RemoveListener(HandleAllInCardsRevealed);
            baseWebSocketClient.OnShowOrMuckPrompt.RemoveListener(HandleShowOrMuckPrompt);
            baseWebSocketClient.OnShowdownPlayerRevealed.RemoveListener(HandleShowdownPlayerRevealed);
            baseWebSocketClient.OnShowdownPlayerMucked.RemoveListener(HandleShowdownPlayerMucked);
            baseWebSocketClient.OnWinProbabilitiesUpdated.RemoveListener(HandleWinProbabilitiesUpdated);
            baseWebSocketClient.OnPotAwarded.RemoveListener(HandlePotAwarded);
            baseWebSocketClient.OnHandEnded.RemoveListener(HandleHandEnded);
            baseWebSocketClient.OnTableState.RemoveListener(HandleTableState);
            baseWebSocketClient.OnHandStrengthUpdate.RemoveListener(HandleHandStrengthUpdate);
            baseWebSocketClient.OnError.RemoveListener(HandleError);
            
            // Unsubscribe from derived class events
            UnsubscribeFromGameSpecificEvents();
        }
        
        /// <summary>
        /// Has to remove what SubscribeToGameSpecificEvents added. It is reached only while a
        /// client is still present.
        /// </summary>
        protected abstract void UnsubscribeFromGameSpecificEvents();
        
        // ==================== BASE EVENT HANDLERS ====================
        
        protected virtual void HandleError(ErrorMessage msg)
{
    // Every error is forwarded to the EventBus and logged, whatever the turn state.
    EventBus.Instance?.TriggerPokerError(msg.message, msg.errorType);
    Log.E($"[{GetManagerName()}] Error: {msg.errorType} - {msg.message}");
    
    // If the server rejects something while the local player still holds the turn with at least
    // one valid action, the turn-started event is fired again so the action controls come back.
    // IsMyTurn and the turn options are not changed.
    if (IsMyTurn && CurrentTurnOptions.validActions != null && CurrentTurnOptions.validActions.Count > 0)
    {
        Log.W($"[{GetManagerName()}] Error received while IsMyTurn=true. Re-enabling action UI.");
        EventBus.Instance?.TriggerPlayerTurnStarted(MyPlayerId, MySeatIndex);
    }
}
        
        protected void HandleHoleCardsDealt(HoleCardsDealtMessage msg)
        {
            // Copy locals to avoid stale references from other coroutines/handlers
            int seatIndex = MySeatIndex;
            
            // MySeatIndex is copied into seatIndex once, so every step below uses the same index.
            // Cards that arrive before a seat is assigned are dropped, not cached.
            if (seatIndex < 0)
            {
                Log.W($"[{GetManagerName()}] Received hole cards but MySeatIndex is not set!");
                return;
            }
            
            // Missing or empty cards are ignored, which keeps any cards already cached in
            // MyHoleCards.
            if (msg.cards == null || msg.cards.Count == 0)
            {
                Log.W($"[{GetManagerName()}] Received hole_cards_dealt with null/empty cards! MySeatIndex={seatIndex}");
                return;
            }
            
            // Store copy of cards in MyHoleCards
            MyHoleCards = new List<Card>(msg.cards);
            
            // Update the table state seat (use seatIndex directly, not MySeatIndex)
            if (CurrentTableState.seats != null && seatIndex < CurrentTableState.seats.Count)
            {
                // The seat gets its own list, separate from MyHoleCards. A later
                // PreserveLocalPlayerHoleCards replaces it with the shared MyHoleCards reference.
                var seat = CurrentTableState.seats[seatIndex];
                if (seat != null)
                {
                    // Create a new list to ensure the seat has its own copy
                    seat.holeCards = new List<Card>(msg.cards);
                }
            }
            
            // Trigger EventBus and re-publish table state so UI updates
            var eventBus = EventBus.Instance;
            // With no EventBus, the state changes above still stand; only the notifications are
            // skipped.
            if (eventBus == null) return;
            
            // The payload is a list with one dictionary per seat holding seatIndex and cards.
            // HandleAllInCardsRevealed builds the same shape for the same event.
            var cardsData = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object>
                {
                    { "seatIndex", seatIndex },
                    { "cards", msg.cards }
                }
            };
            
            eventBus.TriggerHoleCardsDealt(cardsData);
            // A table-state event tagged hole_cards_dealt follows, so listeners that redraw from
            // CurrentTableState pick up the seat's new cards.
            eventBus.TriggerTableStateUpdated(new Dictionary<string, object>
            {
                { "tableId", CurrentTableState.tableId },
                { "phase", CurrentTableState.gamePhase },
                { "pot", CurrentTableState.currentPot },
                { "reason", "hole_cards_dealt" }
            });
        }
        
        protected void HandleCommunityCardsDealt(CommunityCardsDealtMessage msg)
        {
            var table = CurrentTableState;
            
            // The full board is used first. When the message has no allCommunityCards it falls
            // back to cards, then to an empty list, so communityCards is never set to null here.
            table.communityCards = msg.allCommunityCards ?? msg.cards ?? new List<Card>();
            table.gamePhase = msg.phase;
            table.currentPot = msg.potSize;
            // Written back through the setter, as every handler does after editing a local copy of
            // the table state.
            CurrentTableState = table;
            
            // Trigger UI update for community cards
            EventBus.Instance?.TriggerCommunityCardsUpdated(null);
        }
        
        protected void HandleHandStrengthUpdate(HandStrengthInfo handStrength)
        {
            var table = CurrentTableState;
            // Only this field changes. The UI reads it from CurrentTableState when the table-state
            // event below arrives.
            table.playerHandStrength = handStrength;
            CurrentTableState = table;
            
            // Hand strength UI is updated via the table_state_updated event
            var eventBus = EventBus.Instance;
            if (eventBus == null) return;
            
            eventBus.TriggerTableStateUpdated(new Dictionary<string, object>
            {
                { "tableId", CurrentTableState.tableId },
                { "phase", CurrentTableState.gamePhase },
                { "pot", CurrentTableState.currentPot },
                { "reason", "hand_strength_update" }
            });
        }
        
        protected void HandleBettingRoundStarted(BettingRoundStartedMessage msg)
        {
            var table = CurrentTableState;
            // Phase, acting seat, bet to match and pot all come from the message and overwrite the
            // values from the last snapshot.
            table.gamePhase = msg.gamePhase;
            table.actionOnSeat = msg.actionOnSeat;
            table.currentBet = msg.currentBet;
            table.currentPot = msg.potSize;
            CurrentTableState = table;
            
            EventBus.Instance?.TriggerBettingRoundStarted(msg.gamePhase, msg.actionOnSeat);
        }
        
        protected void HandleBettingRoundEnded(BettingRoundEndedMessage msg)
        {
            var table = CurrentTableState;
            // The pot is taken from totalPot. Then every seat's currentBet is zeroed because those
            // chips now sit in the pot. The event and the derived hook run only after the seats
            // are cleared.
            table.currentPot = msg.totalPot;
            CurrentTableState = table;
            
            ClearAllSeatBets();
            
            EventBus.Instance?.TriggerBettingRoundEnded(
                msg.gamePhase,
                msg.totalPot,
                msg.betsCollected
            );
            
            OnBettingRoundEndedExtra(msg);
        }
        
        protected virtual void HandleActionTimerStarted(ActionTimerStartedMessage msg)
        {
            // timeLimit is divided by 1000 before it is passed on, so 15000 becomes 15.0.
            EventBus.Instance?.TriggerActionTimerStarted(
                msg.oddsPlayerId,
                msg.timeLimit / 1000f,
                msg.seatIndex
            );
        }
        
        protected virtual void HandleYourTurn(YourTurnMessage msg)
        {
            IsMyTurn = true;
            
            // Options are rebuilt from each message. A missing validActions list becomes an empty
            // list, which HandleError treats as nothing to re-enable.
            CurrentTurnOptions = new TurnOptions
            {
                timeLimit = msg.timeLimit,
                minBet = msg.minBet,
                maxBet = msg.maxBet,
                callAmount = msg.callAmount,
                validActions = msg.validActions ?? new List<string>()
            };
            
            // Haptic feedback to alert player of turn
            if (HapticsManager.Instance != null)
                HapticsManager.Instance.TriggerHaptic(HapticIntensity.Medium);
            
            // The turn event carries the cached MySeatIndex, not a seat taken from the message.
            EventBus.Instance?.TriggerPlayerTurnStarted(MyPlayerId, MySeatIndex);
        }
        
        protected void HandlePlayerAction(PlayerActionMessage msg)
        {
            // Local player check
            if (IsLocalPlayerAction(msg.seatIndex, msg.oddsPlayerId))
            {
                // A local action ends the turn. CurrentTurnOptions keeps the last options until
                // the next turn message replaces them.
                IsMyTurn = false;

                // Trigger auto-action blink effects on local player card and UI
                if (msg.isAutoAction)
                {
                    EventBus.Instance?.TriggerLocalPlayerAutoActioned(msg.action);
                }
            }
            
            // Update pot size and raise tracking
            var table = CurrentTableState;
            // Pot and last raise are copied straight from the message before the seat is edited.
            table.currentPot = msg.newPotSize;
            table.lastRaiseAmount = msg.lastRaiseAmount;
            CurrentTableState = table;
            
            // IMPORTANT: Update seat state directly with new balance immediately
            // Don't wait for table_state_updated - the animation handles the visual chip update
            if (CurrentTableState.seats != null && msg.seatIndex >= 0 && msg.seatIndex < CurrentTableState.seats.Count)
            {
                var seat = CurrentTableState.seats[msg.seatIndex];
                if (seat != null)
                {
                    // A bet that leaves no chips is shown as all-in
                    string effectiveAction = msg.action;
                    // Any non-fold action with a positive amount that leaves the player at 0 chips
                    // is recorded as all_in. For example, a call of 80 that leaves 0 chips shows
                    // all_in, while a fold with 0 chips stays fold.
                    if (msg.playerChipsRemaining == 0 && msg.amount > 0 && msg.action != "fold")
                    {
                        effectiveAction = "all_in";
                    }
                    seat.lastAction = effectiveAction;
                    seat.lastActionAmount = msg.amount;
                    seat.chips = msg.playerChipsRemaining;
                    
                    // Normalize action to lowercase
                    string action = msg.action?.ToLower() ?? "";
                    
                    // For call, the bet increases. For raise/bet/all_in, it sets to the total amount.
                    if (action == "call")
                    {
                        // Call amounts add to what the seat already put in this round: a seat at
                        // 100 that calls 50 ends at 150. The match uses the lowercased server
                        // action, not effectiveAction, so a call rewritten as all_in still adds.
                        seat.currentBet += msg.amount;
                    }
                    else if (action == "bet" || action == "raise" || action == "all_in" || action.Contains("bet") || action.Contains("raise"))
                    {
                        // Bets, raises and all-ins replace the seat's round total instead, so a
                        // raise of 300 sets currentBet to 300 whatever the seat had in before.
                        // Actions such as check or fold leave currentBet as it was.
                        seat.currentBet = msg.amount;
                    }

                    // Set folded state
                    if (msg.action == "fold")
                    {
                        // Only this line sets folded to true. ResetSeatsForNewHand sets it back to
                        // false.
                        seat.folded = true;
                    }
                    
                    // If local player just ended up with 0 chips while another active player still has chips
                    if (msg.seatIndex == MySeatIndex && msg.playerChipsRemaining == 0)
                    {
                        // An opponent counts as active if the seat is occupied, is not this seat,
                        // has not folded, is not eliminated and still holds chips. The first one
                        // found ends the search.
                        bool hasActiveOpponent = false;
                        foreach (var other in CurrentTableState.seats)
                        {
                            if (other != null && other.IsOccupied && other != seat && !other.folded && !other.isEliminated && other.chips > 0)
                            {
                                hasActiveOpponent = true;
                                break;
                            }
                        }
                        
                        if (hasActiveOpponent)
                        {
                            // The heartbeat plays only when the local player is out of chips and
                            // someone can still act against them.
                            AudioManager.Instance?.PlaySFX("heartbeat", 1.0f);
                        }
                    }
                }
            }
            
            // Derive display action from seat state, falling back to the server's action
            string actionForEvent = msg.action;
            // actionForEvent uses the seat's lastAction when it has one, so listeners see all_in
            // where the stored action was rewritten. When the seat is missing or out of range, the
            // raw server action is used.
            if (CurrentTableState.seats != null && msg.seatIndex >= 0 && msg.seatIndex < CurrentTableState.seats.Count)
            {
                var seat = CurrentTableState.seats[msg.seatIndex];
                if (seat != null)
                {
                    actionForEvent = seat.lastAction ?? msg.action;
                }
            }
            
            EventBus.Instance?.TriggerPlayerActionTaken(
                msg.oddsPlayerId,
                actionForEvent,
                msg.amount,
                msg.seatIndex
            );
            
            // This table-state event carries no reason key, unlike the ones sent by the hole-card,
            // strength and reveal handlers.
            EventBus.Instance?.TriggerTableStateUpdated(new Dictionary<string, object>
            {
                { "tableId", CurrentTableState.tableId },
                { "phase", CurrentTableState.gamePhase },
                { "pot", CurrentTableState.currentPot }
            });

            // The hook runs last, after the seat state and both events have been updated.
            OnPlayerActionExtra(msg);
        }
        
        /// <summary>
        /// Called after base handles player action. Override to add game-specific handling.
        /// </summary>
        protected virtual void OnPlayerActionExtra(PlayerActionMessage msg) { }
        
        protected void HandleShowdownStarted(ShowdownStartedMessage msg)
        {
            var table = CurrentTableState;
            // The phase is set to showdown locally, not taken from the message, and the pot comes
            // from potSize.
            table.gamePhase = "showdown";
            table.currentPot = msg.potSize;
            CurrentTableState = table;
            
            OnShowdownStartedExtra(msg);
        }
        
        protected void HandleShowdownCardsRevealed(ShowdownCardsRevealedMessage msg)
        {
            // Use ShowdownStateManager for atomic cache + persist + pending-loss-flush
            if (msg.playerHands != null && CurrentTableState.seats != null)
            {
                // Each server hand becomes reveal data, with its description stored as handRank.
                // The whole list then goes to the shared showdownStateManager in one call,
                // together with the current seats.
                var revealDataList = new List<PlayerHandRevealData>();
                foreach (var ph in msg.playerHands)
                {
                    revealDataList.Add(new PlayerHandRevealData {
                        seatIndex = ph.seatIndex,
                        name = ph.name,
                        holeCards = ph.holeCards,
                        handRank = ph.description,
                        isWinner = ph.isWinner
                    });
                }
                
                showdownStateManager.ProcessShowdownRevealed(revealDataList, CurrentTableState.seats);
            }
            
            // The phase becomes showdown even when playerHands or seats was null and the cache
            // step was skipped.
            var table = CurrentTableState;
            table.gamePhase = "showdown";
            CurrentTableState = table;
            
            var eventBus = EventBus.Instance;
            if (eventBus == null) return;
            
            eventBus.TriggerTableStateUpdated(new Dictionary<string, object>
            {
                { "tableId", CurrentTableState.tableId },
                { "phase", CurrentTableState.gamePhase },
                { "pot", CurrentTableState.currentPot },
                { "reason", "showdown_cards_revealed" }
            });
        }
        
        protected void HandleShowOrMuckPrompt(ShowOrMuckPromptMessage msg)
        {
            // Passes the prompt on without changing any state. timeLimit is forwarded unchanged as
            // TimeLimitMs.
            EventBus.Instance?.TriggerShowOrMuckPrompt(new PokerShowOrMuckPromptEvent
            {
                IsWinner = msg.isWinner,
                IsWonByFolding = msg.isWonByFolding,
                TimeLimitMs = msg.timeLimit
            });
        }
        
        protected void HandleShowdownPlayerRevealed(ShowdownPlayerRevealedMessage msg)
        {
            // Cards go to the seat and to the showdown cache only when the message has cards and
            // the seat index is below the seat count. The reveal event below fires either way.
            if (msg.holeCards != null && CurrentTableState.seats != null && msg.seatIndex < CurrentTableState.seats.Count)
            {
                // Immediately update the seat state to ensure UI shows the cards
                var seat = CurrentTableState.seats[msg.seatIndex];
                if (seat != null)
                {
                    // A copied list, so later changes to the message's list do not reach the seat.
                    seat.holeCards = new List<Card>(msg.holeCards);
                }
                
                // Also update pending cache so HandleTableState preserves it
                // Use ShowdownStateManager for atomic cache + persist + pending-loss-flush
                var revealList = new List<PlayerHandRevealData>
                {
                    new PlayerHandRevealData {
                        seatIndex = msg.seatIndex,
                        name = msg.name,
                        holeCards = msg.holeCards,
                        handRank = msg.description,
                        isWinner = msg.isWinner
                    }
                };
                // Putting this single reveal in the cache lets PreserveShowdownRevealedCards
                // restore these cards after a later snapshot.
                showdownStateManager.ProcessShowdownRevealed(revealList, CurrentTableState.seats);
            }
            
            EventBus.Instance?.TriggerShowdownPlayerRevealed(new PokerShowdownPlayerRevealedEvent
            {
                SeatIndex = msg.seatIndex,
                HoleCards = msg.holeCards,
                Description = msg.description,
                IsWinner = msg.isWinner
            });
        }
        
        protected void HandleShowdownPlayerMucked(ShowdownPlayerMuckedMessage msg)
        {
            // Forwards only the seat index. The seat's state and the showdown cache are left
            // unchanged.
            EventBus.Instance?.TriggerShowdownPlayerMucked(new PokerShowdownPlayerMuckedEvent
            {
                SeatIndex = msg.seatIndex
            });
        }
        
        protected void HandleAllInCardsRevealed(AllInCardsRevealedMessage msg)
        {
            // Null cards or null seats stop the handler before isAllInShowdown is set or any event
            // fires.
            if (msg.playerCards == null || CurrentTableState.seats == null)
            {
                Log.W($"[{GetManagerName()}] HandleAllInCardsRevealed: playerCards or seats is null");
                return;
            }

            // Use ShowdownStateManager for atomic/persist/flush logic
            var cardData = new List<PlayerCardData>();
            foreach (var p in msg.playerCards)
            {
                cardData.Add(new PlayerCardData {
                    seatIndex = p.seatIndex,
                    playerId = p.playerId,
                    name = p.name,
                    holeCards = p.holeCards,
                    allIn = p.allIn
                });
            }
            // Every player's cards go to the showdown cache together, and then the table is marked
            // as an all-in showdown.
            showdownStateManager.ProcessAllInRevealed(cardData, CurrentTableState.seats);

            var table = CurrentTableState;
            table.isAllInShowdown = true;
            CurrentTableState = table;
            
            var eventBus = EventBus.Instance;
            if (eventBus == null) return;
            
            eventBus.TriggerTableStateUpdated(new Dictionary<string, object>
            {
                { "tableId", CurrentTableState.tableId },
                { "phase", CurrentTableState.gamePhase },
                { "pot", CurrentTableState.currentPot },
                { "reason", "all_in_cards_revealed" }
            });
            
            // Each revealed hand is also sent through the hole-cards-dealt event, one dictionary
            // per player with seatIndex, playerId and holeCards, so the listeners that draw dealt
            // cards show them too.
            if (EventBus.Instance != null)
            {
                var eventData = new List<Dictionary<string, object>>();
                foreach (var p in msg.playerCards)
                {
                    eventData.Add(new Dictionary<string, object>
                    {
                        { "seatIndex", p.seatIndex },
                        { "playerId", p.playerId },
                        { "holeCards", p.holeCards }
                    });
                }
                
                EventBus.Instance.TriggerHoleCardsDealt(eventData);
            }
        }
        
        protected void HandleWinProbabilitiesUpdated(WinProbabilitiesUpdatedMessage msg)
        {
            // Stored as given, null included. HandleHandEnded sets it back to null.
            CurrentWinProbabilities = msg.probabilities;
            EventBus.Instance?.TriggerWinProbabilitiesUpdated(msg.probabilities);
        }
        
        protected void HandlePotAwarded(PotAwardedMessage msg)
        {
            if (CurrentTableState.seats != null && msg.seatIndex >= 0 && msg.seatIndex < CurrentTableState.seats.Count)
            {
                var seat = CurrentTableState.seats[msg.seatIndex];
                // A winnerNewChips of 0 or less leaves the seat's chips untouched, so a message
                // without that value does not zero the stack.
                if (seat != null && msg.winnerNewChips > 0)
                {
                    seat.chips = msg.winnerNewChips;
                }
            }

            // A match on either the seat or the player id is enough to count a local win.
            if (msg.seatIndex == MySeatIndex || msg.winnerId == MyPlayerId)
            {
                TrackHandWon();
            }

            // description falls back to handRank when it is null.
            var details = new Dictionary<string, object>
            {
                { "handRank", msg.handRank },
                { "description", msg.description ?? msg.handRank }
            };
            
            EventBus.Instance?.TriggerPotAwardedExtended(
                msg.winnerId,
                msg.amount,
                details,
                msg.seatIndex,
                msg.sidePotIndex,
                msg.totalSidePots
            );
            
            OnPotAwardedExtra(msg);
        }
        
        protected virtual void OnPotAwardedExtra(PotAwardedMessage msg) { }
        
        protected void HandleHandEnded(HandEndedMessage msg)
        {
            // Clearing MyHoleCards in place also empties any seat whose holeCards is the same
            // list, as PreserveLocalPlayerHoleCards sets it.
            MyHoleCards.Clear();
            IsMyTurn = false;
            CurrentWinProbabilities = null;

            // Tracking and the derived hook run before the ended event, which is sent with an
            // empty result list.
            TrackHandPlayed();
            
            OnHandEndedExtra(msg);
            
            // Trigger statistics modal update
            EventBus.Instance?.TriggerHandEnded(
                msg.handNumber,
                new List<Dictionary<string, object>>()
            );
        }
        
        protected virtual void OnHandEndedExtra(HandEndedMessage msg) { }
        
        protected void HandleTableState(TableStateMessage msg)
        {
            // snapshot is a new state built from the message. previous is kept for comparison and
            // as the source of preserved config.
            var snapshot = msg.ToPokerTableState();
            var previous = CurrentTableState;
            
            // PRE-HOOK: derived class can override snapshot or suppress the handler
            if (!OnPreTableStateUpdate(ref snapshot, previous))
                return;

            // Detect new hand starting
            int previousHandNumber = previous.handNumber;
            int newHandNumber = snapshot.handNumber;
            // A hand counts as new only when the old number is positive and the new one is higher.
            // Going from 4 to 5 clears the animation queue, the cached hole cards and the showdown
            // cache, while the first snapshot (previous 0) or a repeat of 5 clears nothing.
            if (previousHandNumber > 0 && newHandNumber > previousHandNumber)
            {
                PokerAnimationSequencer.Instance?.ClearQueue();
                MyHoleCards.Clear();
                showdownStateManager.Clear();
            }
            
            // Preserve existing config if server sends empty/zero blinds (e.g., status after disconnect)
            if (snapshot.config.bigBlind == 0 && previous.config.bigBlind > 0)
            {
                // The whole config object is carried over, not just the blinds: a snapshot with
                // bigBlind 0 that follows one with bigBlind 20 keeps the earlier config.
                snapshot.config = previous.config;
            }
            
            // Track gamePhase change before updating
            string previousGamePhase = previous.gamePhase;
            
            // Assigned before the two preserve calls, because they read and edit
            // CurrentTableState.seats.
            CurrentTableState = snapshot;
            
            PreserveLocalPlayerHoleCards();
            // Showdown cards are applied after the local hole cards, so the cache is the last
            // thing written to the seats.
            PreserveShowdownRevealedCards();

            // Compared with the phase saved before assignment. A change from a null phase to any
            // phase also fires the event.
            if (previousGamePhase != snapshot.gamePhase)
            {
                EventBus.Instance?.TriggerGamePhaseChanged(previousGamePhase, snapshot.gamePhase);
            }

            // POST-HOOK: derived class can react to the applied state
            OnPostTableStateUpdate(snapshot, msg.reason);

            // Every applied snapshot ends with a table-state event with no reason key, sent after
            // the post hook has run.
            EventBus.Instance?.TriggerTableStateUpdated(new Dictionary<string, object>
            {
                { "tableId", snapshot.tableId },
                { "phase", snapshot.gamePhase },
                { "pot", snapshot.currentPot }
            });
        }
        
        // ==================== HOLE CARD PERSISTENCE ====================
        
        /// <summary>
        /// Ensures the local player's hole cards remain on their seat during active betting.
        /// Called after every table state update from the server.
        /// </summary>
        protected void PreserveLocalPlayerHoleCards()
        {
            // There is nothing to restore when no cards are cached or the player has no seat.
            if (MyHoleCards == null || MyHoleCards.Count == 0 || MySeatIndex < 0) return;
            
            var phase = CurrentTableState.gamePhase;
            // Outside a hand (no phase, waiting or hand_complete), the seat cards in the snapshot
            // are left as sent.
            if (string.IsNullOrEmpty(phase) || phase == "waiting" || phase == "hand_complete") return;
            
            // Update the seat with our cached cards (don't create copy, just assign reference)
            if (CurrentTableState.seats != null && MySeatIndex < CurrentTableState.seats.Count)
            {
                var seat = CurrentTableState.seats[MySeatIndex];
                if (seat != null && seat.IsOccupied && !seat.folded)
                {
                    // The seat gets the MyHoleCards list itself, so both point at the same list
                    // until MyHoleCards is replaced. Folded and empty seats are skipped, so a
                    // folded player's cards are not put back.
                    seat.holeCards = MyHoleCards;
                }
            }
        }
        
        /// <summary>
        /// Applies the shared showdown cache to the seat states.
        /// </summary>
        protected void PreserveShowdownRevealedCards()
        {
            if (CurrentTableState.seats == null) return;
            // All matching logic lives in showdownStateManager; this method only passes in the
            // current seats.
            showdownStateManager.PreserveCardsInSeats(CurrentTableState.seats);
        }

        
        // ==================== SEAT MANAGEMENT ====================
        
        /// <summary>
        /// Resets all seats at the start of a new hand.
        /// </summary>
        protected void ResetSeatsForNewHand()
        {
            if (CurrentTableState.seats == null) return;
            
            for (int i = 0; i < CurrentTableState.seats.Count; i++)
            {
                var seat = CurrentTableState.seats[i];
                if (seat == null) continue;
                
                // Each seat has its fold flag, bet and last action cleared, while chips stay. Hole
                // cards are left to OnResetSeatExtra, and isLocalPlayer lets an override treat the
                // local seat differently.
                seat.folded = false;
                seat.currentBet = 0;
                seat.lastAction = null;
                seat.lastActionAmount = 0;
                
                bool isLocalPlayer = (i == MySeatIndex);
                OnResetSeatExtra(seat, i, isLocalPlayer);
            }
        }
        
        protected virtual void OnResetSeatExtra(PlayerSeatState seat, int seatIndex, bool isLocalPlayer)
        {
            // The default gives a new empty list instead of clearing the old one, so a list shared
            // with MyHoleCards is not emptied.
            seat.holeCards = new List<Card>();
        }
        
        /// <summary>
        /// Clears bet amounts from all seats (called at end of betting round).
        /// </summary>
        protected void ClearAllSeatBets()
        {
            // Also called from HandleBettingRoundEnded. Only currentBet changes; chips and every
            // other seat field are untouched.
            if (CurrentTableState.seats == null) return;
            
            for (int i = 0; i < CurrentTableState.seats.Count; i++)
            {
                var seat = CurrentTableState.seats[i];
                if (seat != null) seat.currentBet = 0;
            }
        }
        
        /// <summary>
        /// Updates a seat's current bet amount.
        /// </summary>
        protected void UpdateSeatBet(int seatIndex, long amount)
        {
            // Negative or out-of-range indexes and missing seats are ignored without a log.
            if (CurrentTableState.seats == null || seatIndex < 0 || seatIndex >= CurrentTableState.seats.Count) return;
            
            var seat = CurrentTableState.seats[seatIndex];
            if (seat != null) seat.currentBet = amount;
        }
        
        /// <summary>
        /// Sets both the posted amount and the remaining stack: amount 20 and newChipTotal 980
        /// leave currentBet 20 and chips 980. Invalid indexes are ignored.
        /// </summary>
        protected void UpdateSeatBlindValues(int seatIndex, long amount, long newChipTotal)
        {
            if (CurrentTableState.seats == null)
            {
                return;
            }
            
            if (seatIndex < 0 || seatIndex >= CurrentTableState.seats.Count)
            {
                return;
            }
            
            var seat = CurrentTableState.seats[seatIndex];
            if (seat != null)
            {
                seat.currentBet = amount;
                seat.chips = newChipTotal;
            }
        }
        
        // ==================== UTILITY ====================
        
        /// <summary>
        /// Gets the seat state for a specific seat index.
        /// </summary>
        public PlayerSeatState GetSeatState(int seatIndex)
        {
            // Returns null when there are no seats, for a negative index such as the unseated -1,
            // and for an index past the end.
            if (CurrentTableState.seats == null || seatIndex < 0 || seatIndex >= CurrentTableState.seats.Count) return null;
            return CurrentTableState.seats[seatIndex];
        }
        
        /// <summary>
        /// Gets the local player's seat state.
        /// </summary>
        public PlayerSeatState GetMySeatState()
        {
            return GetSeatState(MySeatIndex);
        }

        protected PlayerSeatState GetMySeatStateFromSnapshot(PokerTableState snapshot)
        {
            // Same bounds checks as GetSeatState, but run against a snapshot passed in, such as
            // one a pre-update hook receives before it is applied.
            if (MySeatIndex < 0 || snapshot.seats == null || MySeatIndex >= snapshot.seats.Count) return null;
            return snapshot.seats[MySeatIndex];
        }
        
        /// <summary>
        /// Gets the seat state for a display position (relative coordinates).
        /// </summary>
        public PlayerSeatState GetSeatStateByDisplayPosition(int displayPosition)
        {
            // The display position is mapped to a server seat by the derived class, then looked up
            // with the usual bounds checks.
            int serverSeat = DisplaySeatToServerSeat(displayPosition);
            return GetSeatState(serverSeat);
        }
        
        // ==================== PLAYER IDENTITY ====================

        /// <summary>
        /// The local player's seat index. Set by the seat_assigned handler in the derived class.
        /// </summary>
        public int MySeatIndex { get; protected set; } = -1;

        // ==================== HOLE CARDS ====================

        /// <summary>
        /// The local player's cached hole cards. Set by the hole_cards_dealt handler.
        /// Persists until the hand ends.
        /// </summary>
        public List<Card> MyHoleCards { get; protected set; } = new List<Card>();

        /// <summary>
        /// One cache per manager, shared by the reveal handlers, the snapshot preserve step and the
        /// new-hand reset. This class only clears it, when a higher hand number arrives.
        /// </summary>
        protected ShowdownStateManager showdownStateManager = new ShowdownStateManager();
    }
}
