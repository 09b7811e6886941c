/*
 * Drives the poker table's seats, dealer button and pot-award display from table events.
 * Initialize gives the state manager to every seat controller and hooks handlers on the EventBus,
 * the side-pot manager, the WebSocket hole-card event and the pot display's animation event.
 * OnEnable and OnDisable add and remove those hooks again, with a flag that keeps repeated enables
 * from attaching handlers twice. Each event carries a server seat index, which is mapped to a
 * display index before seatControllers is indexed; display 0 is treated as the local player's
 * seat. State is kept across a hand: seats that left mid-hand are cleared shortly after the hand
 * ends, and old hole cards stay visible past a new hand's start until a running pot-win animation
 * finishes. Bet collection goes to the animation sequencer, and multi-pot awards go to the
 * side-pot manager, which calls back once per winning seat.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using LorlaVo.Poker.Data;
using LorlaVo.Poker.Network;
using LorlaVo.Poker.Core;
using LorlaVo.Managers;

namespace LorlaVo.Poker.UI
{
    /// <summary>
    /// Controller for the poker table UI.
    /// Manages the table surface, seats, and dealer button.
    /// </summary>
    public class PokerTableUIController : MonoBehaviour
    {
        /// <summary>
        /// Indexed by display seat, not server seat. The array length bounds every seat lookup, and
        /// empty slots are skipped everywhere. The default of five slots is replaced by whatever
        /// the inspector holds.
        /// </summary>
        [Header("Seat Controllers")]
        [SerializeField] private PokerSeatController[] seatControllers = new PokerSeatController[5];

        [Header("Dealer Button")]
        [SerializeField] private RectTransform dealerButton;
        /// <summary>
        /// Despite its name, this is the duration in seconds of one dealer-button move. At 0.3 and
        /// 60 frames per second a move takes about 18 frames, and zero or less makes the button
        /// jump straight to its target.
        /// </summary>
        [SerializeField] private float dealerButtonMoveSpeed = 0.3f;

        [Header("Table Elements")]
        [SerializeField] private Image tableBackground;
        [SerializeField] private Image tableSurface;
        [SerializeField] private Image tableBorder;

        [Header("Pot Display")]
        [SerializeField] private PokerPotDisplayController potDisplayController;
        /// <summary>
        /// Used only when a hand has more than one pot. It plays those awards and reports each
        /// winning display seat back through OnPotAwardedToSeat.
        /// </summary>
        [SerializeField] private SidePotManager sidePotManager;

        // Dependencies
        private PokerWebSocketClient webSocketClient;
        /// <summary>
        /// Also supplies the server-to-display seat mapping. When it is null, handlers fall back to
        /// using the server index as the display index.
        /// </summary>
        private ClientGameStateManager gameStateManager;

        // State
        private bool isInitialized;
        /// <summary>
        /// Display index the button was last sent to, or -1 before any move. Table-state updates
        /// compare against it so that an unchanged dealer does not restart the animation.
        /// </summary>
        private int currentDealerSeat = -1;
        /// <summary>
        /// Display seats whose player left while a hand was running. They keep a "LEFT TABLE" label
        /// until ClearPlayersWhoLeftMidHand runs after the hand ends, and the start of a new hand
        /// empties the set.
        /// </summary>
        private HashSet<int> playersLeftMidHand = new HashSet<int>();
        /// <summary>
        /// Set when a hand starts while the pot-win animation is still running. Old hole cards then
        /// stay on the seats for that animation and are hidden when it reports completion.
        /// </summary>
        private bool isPendingCardClear;
        /// <summary>
        /// Hand number that started while the pot was animating, or -1. It lets the completion
        /// handler tell whether a completion signal still belongs to that hand.
        /// </summary>
        private int pendingCardClearHandNumber = -1;

        // Multi-pot tracking
        private int pendingPotAwards;
        /// <summary>
        /// Largest side-pot count reported in the current award sequence, starting at 1.
        /// HandleAllPotsAwarded resets it along with pendingPotAwards.
        /// </summary>
        private int totalExpectedPots = 1;

        // Subscription tracking
        private bool isSubscribed;

        /// <summary>
        /// Initialize the controller with dependencies.
        /// </summary>
        public void Initialize(PokerWebSocketClient wsClient, ClientGameStateManager stateManager)
        {
            // Dependencies are stored before subscribing because SubscribeToEvents only hooks the
            // hole-card event when webSocketClient is non-null, and every handler maps seats
            // through gameStateManager.
            webSocketClient = wsClient;
            gameStateManager = stateManager;

            // Initialize seat controllers
            for (int i = 0; i < seatControllers.Length; i++)
            {
                if (seatControllers[i] != null)
                {
                    // Each seat controller receives its display index i, not a server index.
                    seatControllers[i].Initialize(i, gameStateManager);
                }
            }

            // Subscribe to events
            SubscribeToEvents();
            if (potDisplayController != null)
            {
                // Added here directly; OnEnable removes the handler before re-adding it, so a
                // later re-enable does not attach it twice.
                potDisplayController.OnPotWinAnimationComplete += HandlePotWinAnimationComplete;
            }

            // Until this flag is set, OnEnable skips subscribing. An enable that happens before
            // Initialize therefore leaves handlers unattached until Initialize runs.
            isInitialized = true;
        }

        /// <summary>
        /// Re-attaches handlers after the component is enabled again. SubscribeToEvents checks
        /// isSubscribed, and the pot handler is removed before being added, so this call adds no
        /// duplicate hooks when Initialize has already run.
        /// </summary>
        private void OnEnable()
        {
            if (isInitialized)
            {
                SubscribeToEvents();
                if (potDisplayController != null)
                {
                    potDisplayController.OnPotWinAnimationComplete -= HandlePotWinAnimationComplete;
                    potDisplayController.OnPotWinAnimationComplete += HandlePotWinAnimationComplete;
                }
            }
        }

        private void OnDisable()
        {
            // Cancels every pending Invoke on this component, which here means the delayed label
            // clear and left-seat clear queued by HandleHandEnded.
            CancelInvoke();
            UnsubscribeFromEvents();
            if (potDisplayController != null)
            {
                potDisplayController.OnPotWinAnimationComplete -= HandlePotWinAnimationComplete;
            }
        }

        #region Event Subscription

        /// <summary>
        /// Attaches all table handlers once. If EventBus has no instance yet, the method returns
        /// without setting isSubscribed, so a later OnEnable can try again. Once the flag is set,
        /// repeat calls do nothing until UnsubscribeFromEvents clears it.
        /// </summary>
        private void SubscribeToEvents()
        {
            if (EventBus.Instance == null)
            {
                return;
            }

            if (isSubscribed)
            {
                return;
            }
            isSubscribed = true;

            EventBus.Instance.OnTableStateUpdated += HandleTableStateUpdated;
            EventBus.Instance.OnPlayerJoinedTable += HandlePlayerJoined;
            EventBus.Instance.OnPlayerLeftTable += HandlePlayerLeft;
            EventBus.Instance.OnHandStarted += HandleHandStarted;
            EventBus.Instance.OnHandEnded += HandleHandEnded;
            EventBus.Instance.OnPlayerActionTaken += HandlePlayerAction;
            EventBus.Instance.OnDealerButtonMoved += HandleDealerButtonMoved;
            EventBus.Instance.OnPlayerTurnStarted += HandlePlayerTurnStarted;
            EventBus.Instance.OnPlayerTurnEnded += HandlePlayerTurnEnded;
            EventBus.Instance.OnActionTimerStarted += HandleActionTimerStarted;
            EventBus.Instance.OnPlayerSitOutChanged += HandlePlayerSitOutChanged;
            EventBus.Instance.OnBettingRoundEnded += HandleBettingRoundEnded;
            EventBus.Instance.OnBettingRoundStarted += HandleBettingRoundStarted;
            EventBus.Instance.OnCommunityCardsUpdated += HandleCommunityCardsDealt;
            EventBus.Instance.OnPotAwardedExtended += HandlePotAwardedExtended;
            // HandleAllPotsAwarded is attached both here and to the side-pot manager; it only
            // resets counters, so running it from both sources gives the same result.
            EventBus.Instance.OnAllPotsAwarded += HandleAllPotsAwarded;
            EventBus.Instance.OnWinProbabilitiesUpdated += HandleWinProbabilitiesUpdated;

            // Subscribe to SidePotManager animation complete event
            if (sidePotManager != null)
            {
                sidePotManager.OnPotAwardedToSeat += HandleSidePotAwardedToSeat;
                sidePotManager.OnAllPotsAwarded += HandleAllPotsAwarded;
            }

            // Subscribe to hole cards event to update face-down cards
            if (webSocketClient != null)
            {
                // Hole cards arrive through the WebSocket client's UnityEvent rather than the
                // EventBus, and the listener updates only the local seat.
                webSocketClient.OnHoleCardsDealt.AddListener(HandleHoleCardsDealt);
            }
        }

        /// <summary>
        /// Detaches what SubscribeToEvents attached. The flag is cleared first, so a later
        /// SubscribeToEvents attaches again even when this call returned early because the bus
        /// instance was gone.
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            if (!isSubscribed)
            {
                return;
            }
            isSubscribed = false;

            if (EventBus.Instance == null)
            {
                return;
            }

            EventBus.Instance.OnTableStateUpdated -= HandleTableStateUpdated;
            EventBus.Instance.OnPlayerJoinedTable -= HandlePlayerJoined;
            EventBus.Instance.OnPlayerLeftTable -= HandlePlayerLeft;
            EventBus.Instance.OnHandStarted -= HandleHandStarted;
            EventBus.Instance.OnHandEnded -= HandleHandEnded;
            EventBus.Instance.OnPlayerActionTaken -= HandlePlayerAction;
            EventBus.Instance.OnDealerButtonMoved -= HandleDealerButtonMoved;
            EventBus.Instance.OnPlayerTurnStarted -= HandlePlayerTurnStarted;
            EventBus.Instance.OnPlayerTurnEnded -= HandlePlayerTurnEnded;
            EventBus.Instance.OnActionTimerStarted -= HandleActionTimerStarted;
            EventBus.Instance.OnPlayerSitOutChanged -= HandlePlayerSitOutChanged;
            EventBus.Instance.OnBettingRoundEnded -= HandleBettingRoundEnded;
            EventBus.Instance.OnBettingRoundStarted -= HandleBettingRoundStarted;
            EventBus.Instance.OnCommunityCardsUpdated -= HandleCommunityCardsDealt;
            EventBus.Instance.OnPotAwardedExtended -= HandlePotAwardedExtended;
            EventBus.Instance.OnAllPotsAwarded -= HandleAllPotsAwarded;
            EventBus.Instance.OnWinProbabilitiesUpdated -= HandleWinProbabilitiesUpdated;

            // Unsubscribe from SidePotManager
            if (sidePotManager != null)
            {
                sidePotManager.OnPotAwardedToSeat -= HandleSidePotAwardedToSeat;
                sidePotManager.OnAllPotsAwarded -= HandleAllPotsAwarded;
            }

            // Unsubscribe from hole cards event
            if (webSocketClient != null)
            {
                webSocketClient.OnHoleCardsDealt.RemoveListener(HandleHoleCardsDealt);
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// The tableData argument is not read; seat and dealer data come from the state manager's
        /// CurrentTableState, and every seat controller is refreshed from it. The dealer button
        /// moves only when the server dealer index is non-negative and its display seat differs
        /// from currentDealerSeat.
        /// </summary>
        private void HandleTableStateUpdated(Dictionary<string, object> tableData)
        {
            if (gameStateManager == null) return;

            var tableState = gameStateManager.CurrentTableState;
            UpdateAllSeats(tableState);

            // Update dealer button
            int displayDealerSeat = gameStateManager.ServerSeatToDisplaySeat(tableState.dealerPosition);
            if (tableState.dealerPosition >= 0 && displayDealerSeat != currentDealerSeat)
            {
                MoveDealerButton(displayDealerSeat);
            }
        }

        private void HandlePlayerJoined(string playerId, int serverSeatIndex, Dictionary<string, object> playerData)
        {
            // With no state manager, the server index is used directly as the display index. The
            // range check below drops seats that have no controller.
            int displaySeat = gameStateManager?.ServerSeatToDisplaySeat(serverSeatIndex) ?? serverSeatIndex;
            if (displaySeat >= 0 && displaySeat < seatControllers.Length && seatControllers[displaySeat] != null)
            {
                // The seat state is looked up by server index, while the controller is picked by
                // display index.
                var seatState = gameStateManager?.GetSeatState(serverSeatIndex);
                if (seatState != null)
                {
                    // Display seat 0 counts as the local seat only when a local player is seated
                    // (MySeatIndex >= 0). With a null manager the lifted comparison evaluates to
                    // false.
                    bool isMySeat = displaySeat == 0 && gameStateManager?.MySeatIndex >= 0;
                    seatControllers[displaySeat].SetSeatState(seatState, isMySeat);
                }
            }
        }

        /// <summary>
        /// During a hand, the seat keeps its player shown with a "LEFT TABLE" label and is recorded
        /// for clearing after the hand. Between hands, the seat is cleared at once.
        /// </summary>
        private void HandlePlayerLeft(string playerId, int serverSeatIndex, string reason)
        {
            int displaySeat = gameStateManager?.ServerSeatToDisplaySeat(serverSeatIndex) ?? serverSeatIndex;
            if (displaySeat >= 0 && displaySeat < seatControllers.Length && seatControllers[displaySeat] != null)
            {
                // If hand is in progress, keep the player visible with "Left Table" status
                // The seat will be cleared properly at hand end
                if (gameStateManager != null && gameStateManager.IsHandInProgress)
                {
                    seatControllers[displaySeat].ShowSitOutStatus("LEFT TABLE");
                    playersLeftMidHand.Add(displaySeat);
                }
                else
                {
                    seatControllers[displaySeat].ClearSeat();
                }
            }
        }

        /// <summary>
        /// Resets per-hand tracking, then resets every seat. If the previous hand's pot-win
        /// animation is still running, the seats keep their cards and the clear is deferred to
        /// HandlePotWinAnimationComplete, tagged with this hand number. The dealer button then
        /// moves unconditionally, so its animation restarts even when the seat has not changed.
        /// </summary>
        private void HandleHandStarted(int handNumber, int serverDealerSeat)
        {
            // Emptying the set here also drops any seats from the previous hand that were still
            // waiting for the delayed ClearPlayersWhoLeftMidHand.
            playersLeftMidHand.Clear();
            isPendingCardClear = false;
            pendingCardClearHandNumber = -1;

            // Check if a pot win animation is still playing from the previous hand
            bool potAnimating = potDisplayController != null && potDisplayController.IsPotWinAnimating;

            foreach (var seat in seatControllers)
            {
                if (seat != null)
                {
                    if (potAnimating)
                    {
                        // Preserve old cards so pot can animate them to winner
                        seat.ResetForNewHandKeepCards();
                        isPendingCardClear = true;
                        pendingCardClearHandNumber = handNumber;
                    }
                    else
                    {
                        seat.ResetForNewHand();
                    }
                }
            }

            // Move dealer button
            int displayDealer = gameStateManager?.ServerSeatToDisplaySeat(serverDealerSeat) ?? serverDealerSeat;
            MoveDealerButton(displayDealer);
        }

        /// <summary>
        /// Runs when the pot display finishes a win animation, and acts only when a card clear is
        /// pending. Example: the pending hand is 12. If the state manager now reports hand 13, the
        /// signal is stale and nothing is hidden. If it still reports 12, or there is no state
        /// manager (giving -1), every seat's hole cards are hidden. The pending flag is cleared in
        /// both cases.
        /// </summary>
        private void HandlePotWinAnimationComplete()
        {
            if (isPendingCardClear)
            {
                isPendingCardClear = false;

                // Ignore stale signal: if a new hand has started since the pending clear, skip.
                // The new hand manages its own card state via ResetForNewHand().
                int currentHand = gameStateManager != null ? gameStateManager.CurrentTableState.handNumber : -1;
                if (pendingCardClearHandNumber >= 0 && currentHand > pendingCardClearHandNumber)
                {
                    pendingCardClearHandNumber = -1;
                    return;
                }

                pendingCardClearHandNumber = -1;
                foreach (var seat in seatControllers)
                {
                    if (seat != null)
                    {
                        seat.HideHoleCards();
                    }
                }
            }
        }

        /// <summary>
        /// The winners list is not read. Timers stop at once, action labels clear after 2 seconds,
        /// and seats vacated mid-hand clear after 2.5 seconds, so "LEFT TABLE" stays visible
        /// briefly after the labels vanish. Pending sit-out fold flags reset because the hand they
        /// referred to is over. Both delays are Invoke timers that OnDisable cancels.
        /// </summary>
        private void HandleHandEnded(int handNumber, List<Dictionary<string, object>> winners)
        {
            // Stop all action timers
            StopAllSeatTimers();

            // Clear action labels after a short delay
            Invoke(nameof(ClearAllActionLabels), 2f);
            
            // Process any seats that left mid-hand
            if (playersLeftMidHand.Count > 0)
            {
                // Delay clearing if we want to show "left table" status briefly
                Invoke(nameof(ClearPlayersWhoLeftMidHand), 2.5f);
            }

            // Clear pending sit-out fold flags (hand is complete)
            for (int i = 0; i < seatControllers.Length; i++)
            {
                if (seatControllers[i] != null)
                {
                    seatControllers[i].SetPendingSitOutFold(false);
                }
            }
        }
        
        /// <summary>
        /// Invoked 2.5 seconds after a hand ends. It clears each recorded display seat that is
        /// still in range, then empties the set.
        /// </summary>
        private void ClearPlayersWhoLeftMidHand()
        {
            foreach (int displaySeat in playersLeftMidHand)
            {
                if (displaySeat >= 0 && displaySeat < seatControllers.Length && seatControllers[displaySeat] != null)
                {
                    seatControllers[displaySeat].ClearSeat();
                }
            }
            playersLeftMidHand.Clear();
        }

        /// <summary>
        /// Stops the acting seat's timer and shows its action label; a fold, in any letter case,
        /// also marks the seat folded. The pending sit-out fold flag is cleared only when the
        /// folding seat is the local player's, which is checked by comparing the server index
        /// against MySeatIndex.
        /// </summary>
        private void HandlePlayerAction(string playerId, string action, long amount, int serverSeatIndex)
        {
            int displaySeat = gameStateManager?.ServerSeatToDisplaySeat(serverSeatIndex) ?? serverSeatIndex;
            if (displaySeat >= 0 && displaySeat < seatControllers.Length && seatControllers[displaySeat] != null)
            {
                // Stop timer for this seat
                seatControllers[displaySeat].StopTimer();

                // Show action label
                seatControllers[displaySeat].ShowAction(action, amount);

                // If folded, mark as folded
                if (action.ToLower() == "fold")
                {
                    seatControllers[displaySeat].SetFolded(true, true);
                }

                // Clear pending sit-out fold flag if this was our fold
                if (gameStateManager != null && serverSeatIndex == gameStateManager.MySeatIndex && action.ToLower() == "fold")
                {
                    seatControllers[displaySeat].SetPendingSitOutFold(false);
                }
            }
        }

        /// <summary>
        /// Only the new server seat is used; oldServerSeat is not read.
        /// </summary>
        private void HandleDealerButtonMoved(int oldServerSeat, int newServerSeat)
        {
            int displaySeat = gameStateManager?.ServerSeatToDisplaySeat(newServerSeat) ?? newServerSeat;
            MoveDealerButton(displaySeat);
        }

        /// <summary>
        /// Clearing the label at turn start means each seat shows only its latest action. The
        /// highlight is turned off again by HandlePlayerTurnEnded or by a sit-out.
        /// </summary>
        private void HandlePlayerTurnStarted(string playerId, int serverSeatIndex)
        {
            int displaySeat = gameStateManager?.ServerSeatToDisplaySeat(serverSeatIndex) ?? serverSeatIndex;
            if (displaySeat >= 0 && displaySeat < seatControllers.Length && seatControllers[displaySeat] != null)
            {
                // Clear any previous action displayed on THIS seat when it becomes their turn
                // This ensures each seat's action box only shows their current action
                seatControllers[displaySeat].ClearActionLabel();
                
                // Highlight active player
                seatControllers[displaySeat].SetActiveHighlight(true);
            }
        }

        /// <summary>
        /// Computes an effective win chance per seat and highlights the leader or leaders. Each
        /// seat's tie chance is split over an estimated number of tied players: the count of
        /// entries with tiePct above 0.1, but never fewer than 2. Example: A (win 40, tie 10) and B
        /// (win 50, tie 10) give a divisor of 2, so A = 45 and B = 55; only B is highlighted. If
        /// every effective value is within 0.1 of the highest, all seats are highlighted. Null or
        /// empty input, or a missing manager, does nothing.
        /// </summary>
        private void HandleWinProbabilitiesUpdated(List<WinProbabilityData> probabilities)
        {
            if (probabilities == null || probabilities.Count == 0 || gameStateManager == null) return;

            // Count players with significant tie chances (indicates shared win possibility)
            int numPlayersWithTieChance = 0;
            foreach (var prob in probabilities)
            {
                if (prob.tiePct > 0.1f)
                    numPlayersWithTieChance++;
            }
            
            // Estimate minimum players in any tie scenario
            // If there's a 5.9% tie chance, at least 2 players tied, so divide by ~2-3
            if (numPlayersWithTieChance < 2)
                numPlayersWithTieChance = 2;

            // Calculate effective probabilities (win + shared tie) for each player
            float highestProb = 0f;
            // Entries line up with probabilities by index, so the update loop reads
            // effectiveProbs[i] for probabilities[i].
            float[] effectiveProbs = new float[probabilities.Count];
            
            for (int i = 0; i < probabilities.Count; i++)
            {
                // Split the tie equally among estimated tied players
                effectiveProbs[i] = probabilities[i].winPct + (probabilities[i].tiePct / numPlayersWithTieChance);
                if (effectiveProbs[i] > highestProb)
                    highestProb = effectiveProbs[i];
            }

            // Check if all active players are within 0.1% of each other (can't see cards scenario)
            bool allEqual = true;
            // The 0.1 tolerance is in the same units as winPct and tiePct.
            for (int i = 0; i < effectiveProbs.Length; i++)
            {
                if (Mathf.Abs(effectiveProbs[i] - highestProb) > 0.1f)
                {
                    allEqual = false;
                    break;
                }
            }

            // Now update all seats based on the calculated probabilities
            for (int i = 0; i < probabilities.Count; i++)
            {
                var prob = probabilities[i];
                // Each entry names its server seat. Entries whose display seat has no controller
                // are skipped.
                int displaySeat = gameStateManager.ServerSeatToDisplaySeat(prob.seatIndex);

                if (displaySeat >= 0 && displaySeat < seatControllers.Length && 
                    seatControllers[displaySeat] != null)
                {
                    // Highlight only if:
                    // 1. All players are equal (can't see scenario) → highlight all, OR
                    // 2. This player's effective probability matches the highest
                    bool isHighest = allEqual || (Mathf.Abs(effectiveProbs[i] - highestProb) < 0.1f);
                    seatControllers[displaySeat].SetWinProbability(effectiveProbs[i], isHighest);
                }
            }
        }

        /// <summary>
        /// Only the end of the river round stops all timers here; other rounds leave timers to the
        /// turn and timer events. The bet-collection animation is queued for every round.
        /// </summary>
        private void HandleBettingRoundEnded(string phase, long potSize, List<long> betsCollected)
        {
            // Stop all timers when a betting round ends (important for all-in situations)
            if (phase?.ToLower() == "river")
            {
                StopAllSeatTimers();
            }
            
            // Queue bet collection animation
            QueueBetsCollectedAnimation(phase, potSize, betsCollected);
        }

        /// <summary>
        /// Gathers the seats' chip stacks and hands them to PokerAnimationSequencer to animate into
        /// the pot. The server's betsCollected list, indexed by server seat, is preferred; without
        /// it, every seat that reports an active bet is used. Each stack's parent and local
        /// position are recorded at the same list index as the stack. Bet updates are suppressed on
        /// all seats, and this method lifts the suppression only when nothing was detached.
        /// </summary>
        private void QueueBetsCollectedAnimation(string phase, long potSize, List<long> betsCollected)
        {
            // Check if animation sequencer exists
            if (PokerAnimationSequencer.Instance == null)
            {
                // With no sequencer there is no animation, and bets are cleared straight away. Bet
                // suppression is not touched on this path.
                ClearAllBets();
                return;
            }

            // Collect bet chip stacks from all seats
            var chipStacks = new List<GameObject>();
            var originalParents = new List<Transform>();
            var originalPositions = new List<Vector3>();

            // Prefer betsCollected from server (correct per-seat amounts even if client missed BetPlaced events)
            if (betsCollected != null && betsCollected.Count > 0)
            {
                // Example: betsCollected [0, 50, 100] skips server seat 0, then forces bets of 50
                // and 100 onto the display seats mapped from server seats 1 and 2 before detaching
                // their stacks.
                for (int serverSeat = 0; serverSeat < betsCollected.Count; serverSeat++)
                {
                    long amount = betsCollected[serverSeat];
                    if (amount <= 0) continue;

                    int displaySeat = gameStateManager?.ServerSeatToDisplaySeat(serverSeat) ?? serverSeat;
                    if (displaySeat < 0 || displaySeat >= seatControllers.Length || seatControllers[displaySeat] == null)
                        continue;

                    // Ensure client state matches server state before animating
                    seatControllers[displaySeat].ForceSetBetForAnimation(amount);

                    // A seat may return no stack. In that case nothing is recorded for it, which
                    // keeps the three lists aligned.
                    GameObject chipStack = seatControllers[displaySeat].DetachBetChipStack();
                    if (chipStack != null)
                    {
                        originalParents.Add(chipStack.transform.parent);
                        originalPositions.Add(chipStack.transform.localPosition);
                        chipStacks.Add(chipStack);
                    }
                }
            }
            else
            {
                // Fallback: detach whatever the client currently has
                for (int i = 0; i < seatControllers.Length; i++)
                {
                    if (seatControllers[i] == null) continue;

                    if (seatControllers[i].HasActiveBet())
                    {
                        GameObject chipStack = seatControllers[i].DetachBetChipStack();
                        if (chipStack != null)
                        {
                            originalParents.Add(chipStack.transform.parent);
                            originalPositions.Add(chipStack.transform.localPosition); 
                            chipStacks.Add(chipStack);
                        }
                    }
                }
            }

            // Suppress bet updates on ALL seats during animation to prevent premature clearing
            for (int i = 0; i < seatControllers.Length; i++)
            {
                if (seatControllers[i] != null)
                    seatControllers[i].SuppressBetUpdates(true);
            }

            // No bets to animate - unsuppress and clear immediately
            if (chipStacks.Count == 0)
            {
                // When no stack was detached, suppression is lifted again and nothing is queued.
                // Bets are not cleared on this path either.
                for (int i = 0; i < seatControllers.Length; i++)
                {
                    if (seatControllers[i] != null)
                        seatControllers[i].SuppressBetUpdates(false);
                }
                return;
            }

            // Cache pot position NOW (in UI context) before queuing the animation.
            // This is used as a fallback if the pot display position is unavailable
            // at animation time (e.g., during UI transitions after a fold to win).
            Vector3 capturedPotPosition = potDisplayController != null
                ? potDisplayController.GetPotPosition()
                : Vector3.zero;

            // Create animation data
            var data = new BetsCollectedData
            {
                BetChipStacks = chipStacks,
                OriginalParents = originalParents,
                OriginalLocalPositions = originalPositions,
                NewPotTotal = potSize,
                Phase = phase,
                PotPosition = capturedPotPosition
            };

            // Queue the animation
            PokerAnimationSequencer.Instance.QueueBetsCollected(data);
        }

        /// <summary>
        /// Clears every seat's bet without animation. It is reached only when no animation
        /// sequencer exists.
        /// </summary>
        private void ClearAllBets()
        {
            foreach (var seat in seatControllers)
            {
                seat?.ClearBet();
            }
        }
        
        /// <summary>
        /// Does the same work as StopAllTimers: both stop the timer on every non-null seat.
        /// </summary>
        private void StopAllSeatTimers()
        {
            // Stop timers on all seats (used when showdown/all-in ends betting)
            for (int i = 0; i < seatControllers.Length; i++)
            {
                if (seatControllers[i] != null)
                {
                    seatControllers[i].StopTimer();
                }
            }
        }

        /// <summary>
        /// phase and actionOnSeat are not read; every seat's action label is cleared at the start
        /// of each betting round.
        /// </summary>
        private void HandleBettingRoundStarted(string phase, int actionOnSeat)
        {
            foreach (var seat in seatControllers)
            {
                if (seat != null)
                {
                    seat.ClearActionLabel();
                }
            }
        }

        /// <summary>
        /// The card list is not read; any community-card update clears all action labels.
        /// </summary>
        private void HandleCommunityCardsDealt(List<Dictionary<string, object>> cards)
        {
            foreach (var seat in seatControllers)
            {
                if (seat != null)
                {
                    seat.ClearActionLabel();
                }
            }
        }


        /// <summary>
        /// Routes one pot award. Every award increments pendingPotAwards and raises
        /// totalExpectedPots to the largest count seen, until HandleAllPotsAwarded resets both.
        /// With a side-pot manager and more than one pot, the award becomes a PotAwardedMessage
        /// passed with the display seat, and the manager later calls HandleSidePotAwardedToSeat.
        /// Otherwise the winner label and effect show at once, for example whenever totalSidePots
        /// is 1.
        /// </summary>
        private void HandlePotAwardedExtended(string winnerId, long amount, Dictionary<string, object> handInfo, int serverSeatIndex, int sidePotIndex, int totalSidePots)
        {
            int displaySeat = gameStateManager?.ServerSeatToDisplaySeat(serverSeatIndex) ?? serverSeatIndex;
            
            // Track total expected pots for render pot clearing
            totalExpectedPots = Math.Max(totalExpectedPots, totalSidePots);
            pendingPotAwards++;
            
            // Delegate to SidePotManager if available
            if (sidePotManager != null && totalSidePots > 1)
            {
                // The message keeps the server seat index, while ProcessPotAwarded receives the
                // display seat separately.
                var pot = new PotAwardedMessage
                {
                    winnerId = winnerId,
                    seatIndex = serverSeatIndex,
                    amount = amount,
                    sidePotIndex = sidePotIndex,
                    totalSidePots = totalSidePots
                };
                
                // handRank and description are optional keys. A missing key leaves the field
                // unset, and a null value becomes an empty string.
                if (handInfo.TryGetValue("handRank", out var rank))
                    pot.handRank = rank?.ToString() ?? "";
                
                if (handInfo.TryGetValue("description", out var desc))
                    pot.description = desc?.ToString() ?? "";
                
                sidePotManager.ProcessPotAwarded(pot, displaySeat);
            }
            else
            {
                // Single pot - animate directly to winner
                AnimatePotToWinner(displaySeat, amount, false);
            }
        }
        
        /// <summary>
        /// Callback from the side-pot manager, which already supplies a display seat, so no mapping
        /// happens here.
        /// </summary>
        private void HandleSidePotAwardedToSeat(int displaySeat, long amount, bool isSplitPot)
        {
            AnimatePotToWinner(displaySeat, amount, isSplitPot);
        }
        
        /// <summary>
        /// Resets the counters for the next award sequence. It is reached from both the EventBus
        /// and the side-pot manager.
        /// </summary>
        private void HandleAllPotsAwarded()
        {
            // Reset multi-pot tracking
            pendingPotAwards = 0;
            totalExpectedPots = 1;
        }
        
        /// <summary>
        /// Shows the winner's amount, tagged "SPLIT" when the pot is shared, and plays the winner
        /// effect. An out-of-range or unassigned display seat logs a warning and does nothing.
        /// </summary>
        private void AnimatePotToWinner(int displaySeat, long amount, bool isSplitPot)
        {
            if (displaySeat < 0 || displaySeat >= seatControllers.Length || seatControllers[displaySeat] == null)
            {
                Utilities.Log.W($"[PokerTableUIController] Invalid display seat {displaySeat} for pot animation");
                return;
            }
            
            // Show winner amount on seat
            if (isSplitPot)
            {
                seatControllers[displaySeat].ShowWinnerLabel(amount, "SPLIT");
            }
            else
            {
                seatControllers[displaySeat].ShowWinnerLabel(amount);
            }
            
            // Visual effect on winner's seat
            seatControllers[displaySeat].ShowWinnerEffect();
        }

        /// <summary>
        /// Removes the highlight and stops the timer for the seat whose turn ended.
        /// </summary>
        private void HandlePlayerTurnEnded(string playerId, int serverSeatIndex)
        {
            int displaySeat = gameStateManager?.ServerSeatToDisplaySeat(serverSeatIndex) ?? serverSeatIndex;
            if (displaySeat >= 0 && displaySeat < seatControllers.Length && seatControllers[displaySeat] != null)
            {
                seatControllers[displaySeat].SetActiveHighlight(false);
                seatControllers[displaySeat].StopTimer();
            }
        }

        /// <summary>
        /// Keeps at most one countdown running. All seat timers stop before the timer starts on the
        /// mapped seat, so a turn-end event that never arrived cannot leave a stale countdown. If
        /// the seat is invalid, no timer runs at all.
        /// </summary>
        private void HandleActionTimerStarted(string playerId, float timeLimit, int serverSeatIndex)
        {
            int displaySeat = gameStateManager?.ServerSeatToDisplaySeat(serverSeatIndex) ?? serverSeatIndex;
            
            // Stop ALL timers first (belt-and-suspenders approach)
            StopAllTimers();
            
            // Start timer only on the correct seat
            if (displaySeat >= 0 && displaySeat < seatControllers.Length && seatControllers[displaySeat] != null)
            {
                seatControllers[displaySeat].StartTimer(timeLimit);
            }
        }
        
        /// <summary>
        /// Null-conditional call, so unassigned slots are skipped.
        /// </summary>
        private void StopAllTimers()
        {
            foreach (var seat in seatControllers)
            {
                seat?.StopTimer();
            }
        }

        /// <summary>
        /// Hole cards always go to display seat 0, the local player's seat, shown face up; no seat
        /// index is read from the message. The check below fails only when the array is empty or
        /// slot 0 is unassigned.
        /// </summary>
        private void HandleHoleCardsDealt(HoleCardsDealtMessage msg)
        {
            if (gameStateManager == null) return;

            int mySeat = gameStateManager.MySeatIndex;
            int displaySeat = 0; // My seat is always display index 0
            
            if (displaySeat < 0 || displaySeat >= seatControllers.Length || seatControllers[displaySeat] == null)
            {
                Utilities.Log.W($"[PokerTableUIController] Invalid display seat {displaySeat}");
                return;
            }

            // Update my own seat's cards directly
            seatControllers[displaySeat].UpdateHoleCardsDirectly(msg.cards, showFaceUp: true);
        }

        /// <summary>
        /// A sit-out shows "SAT OUT", stops the timer and drops the highlight for any seat. Only
        /// for the local player during a hand does it also play the fold animation, mark the seat
        /// folded and clear the pending fold flag, since the fold has now happened. Sitting back in
        /// hides the label and clears the pending flag. The local-player check compares server
        /// indices.
        /// </summary>
        private void HandlePlayerSitOutChanged(int serverSeatIndex, bool isSittingOut)
        {
            int displaySeat = gameStateManager?.ServerSeatToDisplaySeat(serverSeatIndex) ?? serverSeatIndex;
            bool isMySeat = gameStateManager != null && serverSeatIndex == gameStateManager.MySeatIndex;
            
            if (displaySeat >= 0 && displaySeat < seatControllers.Length && seatControllers[displaySeat] != null)
            {
                if (isSittingOut)
                {
                    // Always stop timer and show sit-out status for all players
                    seatControllers[displaySeat].StopTimer();
                    seatControllers[displaySeat].ShowSitOutStatus("SAT OUT");
                    seatControllers[displaySeat].SetActiveHighlight(false);
                    
                    // If it's my seat AND hand is in progress, play fold animation on my cards
                    bool handInProgress = gameStateManager != null && gameStateManager.IsHandInProgress;
                    if (isMySeat && handInProgress)
                    {
                        // Clear the pending flag - fold happened immediately
                        seatControllers[displaySeat].SetPendingSitOutFold(false);
                        seatControllers[displaySeat].PlayFoldCardAnimation();
                        // Also update the seat controller's fold state
                        seatControllers[displaySeat].SetFolded(true, true);
                    }
                }
                else
                {
                    // Sitting back in - reset states
                    seatControllers[displaySeat].HideSitOutStatusPublic();
                    seatControllers[displaySeat].SetPendingSitOutFold(false);
                }
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Refreshes each display seat from the table state. For display index i, the server index
        /// comes from DisplaySeatToServerSeat, and a server index outside the seats list passes a
        /// null seat state to the controller. Only min(seats count, controllers) indices are
        /// visited: with 5 controllers and 9 server seats, indices 0 to 4 update; with 3 server
        /// seats, display seats 3 and 4 are left unchanged.
        /// </summary>
        private void UpdateAllSeats(PokerTableState tableState)
        {
            if (tableState.seats == null) return;

            int mySeat = gameStateManager?.MySeatIndex ?? -1;
            int seatCount = Mathf.Min(tableState.seats.Count, seatControllers.Length);

            for (int i = 0; i < seatCount; i++)
            {
                if (seatControllers[i] == null) continue;

                // Convert display index i back to server index for seat state lookup
                int serverIndex = gameStateManager?.DisplaySeatToServerSeat(i) ?? i;
                
                // Get seat state using server index
                PlayerSeatState seatState = null;
                if (serverIndex >= 0 && serverIndex < tableState.seats.Count)
                {
                    seatState = tableState.seats[serverIndex];
                }
                
                // Check if this display position is my seat (display index 0 = my seat)
                bool isMySeat = (i == 0 && mySeat >= 0);
                // As in HandlePlayerJoined, display 0 is the local seat only while a local player
                // is seated.
                seatControllers[i].SetSeatState(seatState, isMySeat);
            }
        }

        /// <summary>
        /// Invoked 2 seconds after a hand ends; hides the action label on every seat.
        /// </summary>
        private void ClearAllActionLabels()
        {
            foreach (var seat in seatControllers)
            {
                if (seat != null)
                {
                    seat.HideAction();
                }
            }
        }

        /// <summary>
        /// Get the seat controller for a specific seat.
        /// </summary>
        public PokerSeatController GetSeatController(int seatIndex)
        {
            // seatIndex is a display index. An out-of-range index returns null, and so does an
            // unassigned slot.
            if (seatIndex >= 0 && seatIndex < seatControllers.Length)
            {
                return seatControllers[seatIndex];
            }
            return null;
        }

        /// <summary>
        /// Get all seat controllers.
        /// </summary>
        public PokerSeatController[] GetSeatControllers()
        {
            // Returns the live serialized array, not a copy, so changes made by callers affect
            // this controller's seat lookups.
            return seatControllers;
        }

        #endregion

        #region Dealer Button Animation

        /// <summary>
        /// Ignores the move when the button or the target controller is missing, or the index is
        /// out of range; currentDealerSeat is left unchanged in those cases. Otherwise it records
        /// the seat, then restarts the animation. StopAllCoroutines halts any move still running,
        /// and any other coroutine on this component, so a new move starts from the button's
        /// mid-flight position.
        /// </summary>
        private void MoveDealerButton(int seatIndex)
        {
            if (dealerButton == null) return;
            if (seatIndex < 0 || seatIndex >= seatControllers.Length) return;
            if (seatControllers[seatIndex] == null) return;

            currentDealerSeat = seatIndex;
            Vector3 targetPosition = seatControllers[seatIndex].GetDealerButtonPosition();

            // Animate to new position
            StopAllCoroutines();
            StartCoroutine(AnimateDealerButton(targetPosition));
        }

        /// <summary>
        /// Moves the button in world space over dealerButtonMoveSpeed seconds using smoothstep
        /// easing t*t*(3-2t), which starts and ends slowly; at t = 0.5 the eased value is also 0.5,
        /// so the button is halfway. The final assignment snaps it exactly onto the target after
        /// the last frame.
        /// </summary>
        private IEnumerator AnimateDealerButton(Vector3 targetPosition)
        {
            Vector3 startPosition = dealerButton.position;
            float elapsed = 0f;

            while (elapsed < dealerButtonMoveSpeed)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / dealerButtonMoveSpeed;
                // Smooth step for nice easing
                t = t * t * (3f - 2f * t);
                dealerButton.position = Vector3.Lerp(startPosition, targetPosition, t);
                yield return null;
            }

            dealerButton.position = targetPosition;
        }

        /// <summary>
        /// Show the dealer button.
        /// </summary>
        public void ShowDealerButton()
        {
            // Only toggles visibility. Position is set by MoveDealerButton, whose coroutine runs
            // on this component, so a hidden button still receives position updates.
            if (dealerButton != null)
            {
                dealerButton.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Hide the dealer button.
        /// </summary>
        public void HideDealerButton()
        {
            if (dealerButton != null)
            {
                dealerButton.gameObject.SetActive(false);
            }
        }

        #endregion

        #region Visual Effects

        /// <summary>
        /// Apply table visuals from config.
        /// </summary>
        public void ApplyTableVisuals(PokerTableConfigSO config)
        {
            // Each sprite is swapped only when both the config sprite and the target Image exist.
            // A null sprite in the config keeps the current look.
            if (config == null) return;

            if (config.tableBackgroundSprite != null && tableBackground != null)
            {
                tableBackground.sprite = config.tableBackgroundSprite;
            }

            if (config.tableSurfaceSprite != null && tableSurface != null)
            {
                tableSurface.sprite = config.tableSurfaceSprite;
            }

            if (config.tableBorderSprite != null && tableBorder != null)
            {
                tableBorder.sprite = config.tableBorderSprite;
            }
        }

        /// <summary>
        /// Show winner highlight animation on a seat.
        /// </summary>
        public void ShowWinnerHighlight(int seatIndex)
        {
            // Takes a display index. An invalid index is ignored silently, unlike
            // AnimatePotToWinner, which logs a warning.
            if (seatIndex >= 0 && seatIndex < seatControllers.Length && seatControllers[seatIndex] != null)
            {
                seatControllers[seatIndex].ShowWinnerEffect();
            }
        }

        /// <summary>
        /// Clear winner highlight on a seat.
        /// </summary>
        public void ClearWinnerHighlight(int seatIndex)
        {
            if (seatIndex >= 0 && seatIndex < seatControllers.Length && seatControllers[seatIndex] != null)
            {
                seatControllers[seatIndex].HideWinnerEffect();
            }
        }

        /// <summary>
        /// Get bet position for a seat (for animations).
        /// </summary>
        public Vector3 GetSeatBetPosition(int seatIndex)
        {
            // Returns Vector3.zero for an invalid or unassigned seat, which callers cannot tell
            // apart from a real position at the origin.
            if (seatIndex >= 0 && seatIndex < seatControllers.Length && seatControllers[seatIndex] != null)
            {
                return seatControllers[seatIndex].GetBetChipPosition();
            }
            return Vector3.zero;
        }

        /// <summary>
        /// Get card deal position for a seat.
        /// </summary>
        public Vector3 GetSeatCardPosition(int seatIndex)
        {
            // Same fallback as GetSeatBetPosition: an invalid seat yields Vector3.zero.
            if (seatIndex >= 0 && seatIndex < seatControllers.Length && seatControllers[seatIndex] != null)
            {
                return seatControllers[seatIndex].GetCardPosition();
            }
            return Vector3.zero;
        }

        #endregion
    }
}
