/*
 * Keeps a poker table's seats, dealer button, bet chips and pot labels in step with game events
 * from the shared EventBus and from the SidePotManager. Nearly every handler turns a server seat
 * index into a display seat through the SNGGameStateManager, then checks the range and null before
 * touching that seat's controller. Fields shared across handlers track the dealer's display seat,
 * a deferred hole-card hide tied to a hand number, and pot-award counters. Initialize must run
 * before any event wiring happens; after that, OnEnable and OnDisable attach and detach the
 * handlers again. Bet chips are handed to PokerAnimationSequencer while seat bet updates stay
 * suppressed, and a timer set at hand end lifts the suppression.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Managers;
using LorlaVo.Poker.Data;
using LorlaVo.Poker.UI;
using LorlaVo.Poker.Core;
using LorlaVo.Utilities;

namespace LorlaVo.Poker.SNG
{
    public class SNGTableUIController : MonoBehaviour
    {
        [Header("Table Elements")]
        [SerializeField] private Image tableBackground;
        [SerializeField] private Image tableSurface;
        [SerializeField] private Image tableBorder;

        [Header("Seat Controllers")]
        [SerializeField] private PokerSeatController[] seatControllers = new PokerSeatController[3];

        [Header("Dealer Button")]
        [SerializeField] private RectTransform dealerButton;
        /// <summary>
        /// Despite the name, AnimateDealerButton uses this as a duration in seconds, so larger
        /// values make the button slower. At zero or below the loop never runs and the button jumps
        /// straight to its target.
        /// </summary>
        [SerializeField] private float dealerButtonMoveSpeed = 0.3f;

        [Header("Pot Display")]
        [SerializeField] private UI.PokerPotDisplayController potDisplayController;
        /// <summary>
        /// Handles awards when a hand has more than one pot. Its OnPotAwardedToSeat event comes
        /// back into AnimatePotToWinner through HandleSidePotAwardedToSeat.
        /// </summary>
        [SerializeField] private SidePotManager sidePotManager;

        private SNGGameStateManager gameStateManager;
        /// <summary>
        /// -1 means no button has been placed yet. HandleTableStateUpdated compares against this so
        /// that repeated state updates do not restart the button animation.
        /// </summary>
        private int currentDealerSeat = -1;
        private bool isInitialized = false;
        /// <summary>
        /// Set when a new hand starts while the pot-win animation is still playing, so the last
        /// hand's hole cards stay visible until HandlePotWinAnimationComplete hides them.
        /// </summary>
        private bool isPendingCardClear = false;
        /// <summary>
        /// The hand number that set the pending clear. It lets the completion handler skip hiding
        /// cards once a later hand is in progress.
        /// </summary>
        private int pendingCardClearHandNumber = -1;

        // Pot multi-award tracking
        private int pendingPotAwards = 0;
        /// <summary>
        /// Raised to the largest totalSidePots seen. HandleAllPotsAwarded resets it to 1 and resets
        /// pendingPotAwards to 0.
        /// </summary>
        private int totalExpectedPots = 1;

        /// <summary>
        /// Initialize and OnEnable both call SubscribeToEvents. Without this flag, handlers would
        /// be added twice and each event would run them twice.
        /// </summary>
        private bool isSubscribed = false;

        /// <summary>
        /// Must be called once the manager exists. Seats get their display index, and the pot-win
        /// callback is attached here, detached in OnDisable and attached again in OnEnable.
        /// </summary>
        public void Initialize(SNGGameStateManager stateManager)
        {
            gameStateManager = stateManager;
            for (int i = 0; i < seatControllers.Length; i++)
            {
                if (seatControllers[i] != null)
                {
                    // The index passed is the display seat, so seat controllers never hold server
                    // indices.
                    seatControllers[i].Initialize(i, null);
                }
            }
            SubscribeToEvents();
            if (potDisplayController != null)
                potDisplayController.OnPotWinAnimationComplete += HandlePotWinAnimationComplete;
            // Set last so that an OnEnable that runs before Initialize does nothing, because there
            // is no state manager to map seats with yet.
            isInitialized = true;
        }

        private void OnEnable()
        {
            if (isInitialized)
            {
                SubscribeToEvents();
                if (potDisplayController != null)
                {
                    // Removing first keeps exactly one attachment when Initialize has already
                    // added the callback. Removing a handler that was never added does nothing in
                    // C#.
                    potDisplayController.OnPotWinAnimationComplete -= HandlePotWinAnimationComplete;
                    potDisplayController.OnPotWinAnimationComplete += HandlePotWinAnimationComplete;
                }
            }
        }

        private void OnDisable()
        {
            // Cancels the ClearAllActionLabels and FallbackClearBets timers scheduled by
            // HandleHandEnded, so they cannot fire late against a fresh hand.
            CancelInvoke();
            UnsubscribeFromEvents();
            if (potDisplayController != null)
                potDisplayController.OnPotWinAnimationComplete -= HandlePotWinAnimationComplete;
        }

        private void SubscribeToEvents()
        {
            if (EventBus.Instance == null) return;
            // The EventBus check comes before the flag is set, so a call made while the bus is
            // missing leaves the flag false and a later call can still subscribe.
            if (isSubscribed) return;
            isSubscribed = true;

            EventBus.Instance.OnTableStateUpdated += HandleTableStateUpdated;
            EventBus.Instance.OnHandStarted += HandleHandStarted;
            EventBus.Instance.OnHandEnded += HandleHandEnded;
            EventBus.Instance.OnPlayerActionTaken += HandlePlayerAction;
            EventBus.Instance.OnDealerButtonMoved += HandleDealerButtonMoved;
            EventBus.Instance.OnPlayerTurnStarted += HandlePlayerTurnStarted;
            EventBus.Instance.OnPlayerTurnEnded += HandlePlayerTurnEnded;
            EventBus.Instance.OnActionTimerStarted += HandleActionTimerStarted;
            EventBus.Instance.OnBettingRoundEnded += HandleBettingRoundEnded;
            EventBus.Instance.OnBettingRoundStarted += HandleBettingRoundStarted;
            EventBus.Instance.OnCommunityCardsUpdated += HandleCommunityCardsDealt;
            EventBus.Instance.OnPotAwardedExtended += HandlePotAwardedExtended;
            EventBus.Instance.OnAllPotsAwarded += HandleAllPotsAwarded;
            EventBus.Instance.OnWinProbabilitiesUpdated += HandleWinProbabilitiesUpdated;
            EventBus.Instance.OnHoleCardsDealt += HandleHoleCardsDealt;
            EventBus.Instance.OnChipsReturned += HandleChipsReturned;

            if (sidePotManager != null)
            {
                sidePotManager.OnPotAwardedToSeat += HandleSidePotAwardedToSeat;
                // This event and the EventBus event both reach HandleAllPotsAwarded. The handler
                // only assigns fixed values, so running it twice changes nothing.
                sidePotManager.OnAllPotsAwarded += HandleAllPotsAwarded;
            }
        }

        private void UnsubscribeFromEvents()
        {
            if (!isSubscribed) return;
            // The flag is cleared before the bus check, so a later SubscribeToEvents attaches
            // again even when the bus was gone here.
            isSubscribed = false;

            if (EventBus.Instance == null) return;

            EventBus.Instance.OnTableStateUpdated -= HandleTableStateUpdated;
            EventBus.Instance.OnHandStarted -= HandleHandStarted;
            EventBus.Instance.OnHandEnded -= HandleHandEnded;
            EventBus.Instance.OnPlayerActionTaken -= HandlePlayerAction;
            EventBus.Instance.OnDealerButtonMoved -= HandleDealerButtonMoved;
            EventBus.Instance.OnPlayerTurnStarted -= HandlePlayerTurnStarted;
            EventBus.Instance.OnPlayerTurnEnded -= HandlePlayerTurnEnded;
            EventBus.Instance.OnActionTimerStarted -= HandleActionTimerStarted;
            EventBus.Instance.OnBettingRoundEnded -= HandleBettingRoundEnded;
            EventBus.Instance.OnBettingRoundStarted -= HandleBettingRoundStarted;
            EventBus.Instance.OnCommunityCardsUpdated -= HandleCommunityCardsDealt;
            EventBus.Instance.OnPotAwardedExtended -= HandlePotAwardedExtended;
            EventBus.Instance.OnAllPotsAwarded -= HandleAllPotsAwarded;
            EventBus.Instance.OnWinProbabilitiesUpdated -= HandleWinProbabilitiesUpdated;
            EventBus.Instance.OnHoleCardsDealt -= HandleHoleCardsDealt;
            EventBus.Instance.OnChipsReturned -= HandleChipsReturned;

            if (sidePotManager != null)
            {
                sidePotManager.OnPotAwardedToSeat -= HandleSidePotAwardedToSeat;
                sidePotManager.OnAllPotsAwarded -= HandleAllPotsAwarded;
            }
        }

        /// <summary>
        /// The payload is ignored. Seats and the dealer position are read from the manager's
        /// current table state instead.
        /// </summary>
        private void HandleTableStateUpdated(Dictionary<string, object> tableData)
        {
            if (gameStateManager == null) return;
            var tableState = gameStateManager.CurrentTableState;
            UpdateAllSeats(tableState);
            int displayDealerSeat = gameStateManager.ServerSeatToDisplaySeat(tableState.dealerPosition);
            // A negative dealerPosition means no dealer is set yet. The comparison also skips
            // seats the button already sits at, because MoveDealerButton restarts the animation by
            // stopping all coroutines.
            if (tableState.dealerPosition >= 0 && displayDealerSeat != currentDealerSeat)
            {
                MoveDealerButton(displayDealerSeat);
            }
        }

        private void HandleHandStarted(int handNumber, int serverDealerSeat)
        {
            // Cancels the label and bet timers left by the previous HandleHandEnded so they cannot
            // wipe the new hand's display. Invoke works by method name, so renaming those methods
            // silently breaks both the scheduling and the cancelling.
            CancelInvoke("FallbackClearBets");
            CancelInvoke("ClearAllActionLabels");
            isPendingCardClear = false;
            pendingCardClearHandNumber = -1;

            // While the pot-win animation is still running, each seat resets but keeps its cards,
            // and the hand number is recorded. Otherwise seats are reset fully at once.
            bool isPotWinAnimating = potDisplayController != null && potDisplayController.IsPotWinAnimating;

            foreach (var seatController in seatControllers)
            {
                if (seatController != null)
                {
                    if (isPotWinAnimating)
                    {
                        seatController.ResetForNewHandKeepCards();
                        // Set inside the loop, so if every seat slot is null the pending clear is
                        // never flagged.
                        isPendingCardClear = true;
                        pendingCardClearHandNumber = handNumber;
                    }
                    else
                    {
                        seatController.ResetForNewHand();
                    }
                }
            }

            if (serverDealerSeat >= 0)
            {
                // Without a manager the server index is used as the display index unchanged.
                int displayDealerSeat = gameStateManager?.ServerSeatToDisplaySeat(serverDealerSeat) ?? serverDealerSeat;
                MoveDealerButton(displayDealerSeat);
            }
        }

        private void HandlePotWinAnimationComplete()
        {
            if (isPendingCardClear)
            {
                isPendingCardClear = false;
                int currentHandNumber = gameStateManager != null ? gameStateManager.CurrentTableState.handNumber : -1;
                // Example: the clear was flagged at hand 12. If the animation ends while the state
                // reports hand 13, the visible cards belong to the new hand, so nothing is hidden.
                // If it still reports 12, the cards are hidden. When there is no manager the
                // current number is -1, so the cards are hidden.
                if (pendingCardClearHandNumber >= 0 && currentHandNumber > pendingCardClearHandNumber)
                {
                    pendingCardClearHandNumber = -1;
                    return;
                }
                pendingCardClearHandNumber = -1;
                foreach (var seatController in seatControllers)
                {
                    if (seatController != null)
                        seatController.HideHoleCards();
                }
            }
        }

        private void HandleHandEnded(int handNumber, List<Dictionary<string, object>> winners)
        {
            // Timers stop and pending sit-out folds are cleared at once. Action labels clear after
            // two seconds and bets after three, unless HandleHandStarted or OnDisable cancels them
            // first.
            StopAllSeatTimers();
            for (int i = 0; i < seatControllers.Length; i++)
            {
                if (seatControllers[i] != null)
                    seatControllers[i].SetPendingSitOutFold(false);
            }
            Invoke("ClearAllActionLabels", 2f);
            Invoke("FallbackClearBets", 3f);
        }

        /// <summary>
        /// Lifts the bet-update suppression set in QueueBetsCollectedAnimation before clearing each
        /// bet. Within this class, this is the only place that lifts it after chips have been
        /// detached.
        /// </summary>
        private void FallbackClearBets()
        {
            foreach (var seatController in seatControllers)
            {
                if (seatController != null)
                {
                    seatController.SuppressBetUpdates(false);
                    seatController.ClearBet();
                }
            }
        }

        private void StopAllSeatTimers()
        {
            for (int i = 0; i < seatControllers.Length; i++)
            {
                if (seatControllers[i] != null)
                    seatControllers[i].StopTimer();
            }
        }

        private void HandlePlayerAction(string playerId, string action, long amount, int serverSeatIndex)
        {
            int displaySeatIndex = gameStateManager?.ServerSeatToDisplaySeat(serverSeatIndex) ?? serverSeatIndex;
            if (displaySeatIndex >= 0 && displaySeatIndex < seatControllers.Length && seatControllers[displaySeatIndex] != null)
            {
                seatControllers[displaySeatIndex].StopTimer();
                seatControllers[displaySeatIndex].ShowAction(action, amount);
                // ToUpper makes the match case-insensitive, so "fold" and "Fold" both mark the
                // seat folded.
                if (action.ToUpper() == "FOLD")
                {
                    seatControllers[displaySeatIndex].SetFolded(true, true);
                }
                // Only the local player's own fold clears that seat's pending sit-out fold flag.
                // Folds by other seats leave it alone.
                if (gameStateManager != null && serverSeatIndex == gameStateManager.MySeatIndex && action.ToUpper() == "FOLD")
                {
                    seatControllers[displaySeatIndex].SetPendingSitOutFold(false);
                }
            }
        }

        private void HandleDealerButtonMoved(int oldServerSeat, int newServerSeat)
        {
            int displaySeatIndex = gameStateManager?.ServerSeatToDisplaySeat(newServerSeat) ?? newServerSeat;
            MoveDealerButton(displaySeatIndex);
        }

        private void HandlePlayerTurnStarted(string playerId, int serverSeatIndex)
        {
            int displaySeatIndex = gameStateManager?.ServerSeatToDisplaySeat(serverSeatIndex) ?? serverSeatIndex;
            if (displaySeatIndex >= 0 && displaySeatIndex < seatControllers.Length && seatControllers[displaySeatIndex] != null)
            {
                // The label from the seat's previous action is cleared before the highlight turns
                // on.
                seatControllers[displaySeatIndex].ClearActionLabel();
                seatControllers[displaySeatIndex].SetActiveHighlight(true);
            }
        }

        private void HandlePlayerTurnEnded(string playerId, int serverSeatIndex)
        {
            int displaySeatIndex = gameStateManager?.ServerSeatToDisplaySeat(serverSeatIndex) ?? serverSeatIndex;
            if (displaySeatIndex >= 0 && displaySeatIndex < seatControllers.Length && seatControllers[displaySeatIndex] != null)
            {
                seatControllers[displaySeatIndex].SetActiveHighlight(false);
                seatControllers[displaySeatIndex].StopTimer();
            }
        }

        private void HandleWinProbabilitiesUpdated(List<WinProbabilityData> probabilities)
        {
            if (probabilities == null || probabilities.Count == 0 || gameStateManager == null) return;

            // Counts entries whose tie share is above 0.1. Each tie share is then divided by this
            // count and added to that seat's win share.
            int tieCount = 0;
            foreach (var prob in probabilities)
            {
                if (prob.tiePct > 0.1f) tieCount++;
            }
            // A floor of 2 splits a tie at least two ways and avoids dividing by zero when no
            // entry has a tie share.
            if (tieCount < 2) tieCount = 2;

            float maxDisplayValue = 0f;
            float[] displayValues = new float[probabilities.Count];
            for (int i = 0; i < probabilities.Count; i++)
            {
                // Example: A has win 40 and tie 20, B has win 40 and tie 20. tieCount is 2, so
                // both show 50, they match the maximum, and both are highlighted. With win 60 and
                // 40 and no ties, the values are 60 and 40 and only A is highlighted.
                displayValues[i] = probabilities[i].winPct + (probabilities[i].tiePct / tieCount);
                if (displayValues[i] > maxDisplayValue) maxDisplayValue = displayValues[i];
            }

            // isTie stays true only when every value lies within 0.1 of the maximum. In that case
            // every mapped seat is highlighted.
            bool isTie = true;
            for (int i = 0; i < displayValues.Length; i++)
            {
                if (Mathf.Abs(displayValues[i] - maxDisplayValue) > 0.1f)
                {
                    isTie = false;
                    break;
                }
            }

            for (int i = 0; i < probabilities.Count; i++)
            {
                var prob = probabilities[i];
                // displayValues[i] lines up with probabilities[i]. The seat comes from the entry's
                // own seatIndex, not from its position in the list.
                int displaySeat = gameStateManager.ServerSeatToDisplaySeat(prob.seatIndex);
                if (displaySeat >= 0 && displaySeat < seatControllers.Length && seatControllers[displaySeat] != null)
                {
                    bool shouldHighlight = isTie || Mathf.Abs(displayValues[i] - maxDisplayValue) < 0.1f;
                    seatControllers[displaySeat].SetWinProbability(displayValues[i], shouldHighlight);
                }
            }
        }

        private void HandleBettingRoundEnded(string phase, long potSize, List<long> betsCollected)
        {
            // Timers stop only after the river. Every round end, river included, goes on to queue
            // the chip collection.
            if (phase?.ToLower() == "river")
            {
                StopAllSeatTimers();
            }
            QueueBetsCollectedAnimation(phase, potSize, betsCollected);
        }

        private void QueueBetsCollectedAnimation(string phase, long potSize, List<long> betsCollected)
        {
            // Without an animation sequencer, bets are cleared at once and no suppression is
            // applied.
            if (PokerAnimationSequencer.Instance == null)
            {
                ClearAllBets();
                return;
            }

            var betChipStacks = new List<GameObject>();
            var originalParents = new List<Transform>();
            var originalLocalPositions = new List<Vector3>();

            if (betsCollected != null && betsCollected.Count > 0)
            {
                // betsCollected is indexed by server seat. Each positive amount is forced onto the
                // seat's display so the detached stack shows the collected value.
                for (int serverSeat = 0; serverSeat < betsCollected.Count; serverSeat++)
                {
                    long betAmount = betsCollected[serverSeat];
                    if (betAmount > 0)
                    {
                        int displaySeat = gameStateManager?.ServerSeatToDisplaySeat(serverSeat) ?? serverSeat;
                        if (displaySeat >= 0 && displaySeat < seatControllers.Length && seatControllers[displaySeat] != null)
                        {
                            seatControllers[displaySeat].ForceSetBetForAnimation(betAmount);
                            GameObject chipStack = seatControllers[displaySeat].DetachBetChipStack();
                            if (chipStack != null)
                            {
                                // The three lists are always appended together, so index k in each
                                // describes the same chip stack. The sequencer receives them as
                                // parallel lists.
                                originalParents.Add(chipStack.transform.parent);
                                originalLocalPositions.Add(chipStack.transform.localPosition);
                                betChipStacks.Add(chipStack);
                            }
                        }
                    }
                }
            }
            else
            {
                // With no collected amounts, the code falls back to whatever seats currently
                // report an active bet.
                for (int i = 0; i < seatControllers.Length; i++)
                {
                    if (seatControllers[i] != null && seatControllers[i].HasActiveBet())
                    {
                        GameObject chipStack = seatControllers[i].DetachBetChipStack();
                        if (chipStack != null)
                        {
                            originalParents.Add(chipStack.transform.parent);
                            originalLocalPositions.Add(chipStack.transform.localPosition);
                            betChipStacks.Add(chipStack);
                        }
                    }
                }
            }

            // Bet updates are suppressed on every seat so incoming state cannot redraw chips while
            // the detached stacks are moving.
            for (int i = 0; i < seatControllers.Length; i++)
            {
                if (seatControllers[i] != null)
                    seatControllers[i].SuppressBetUpdates(true);
            }

            // When no stack was detached there is nothing to animate, so suppression is lifted
            // right away.
            if (betChipStacks.Count == 0)
            {
                for (int i = 0; i < seatControllers.Length; i++)
                {
                    if (seatControllers[i] != null)
                        seatControllers[i].SuppressBetUpdates(false);
                }
                return;
            }

            // Without a pot display the chips head to the world origin.
            Vector3 potPosition = potDisplayController != null ? potDisplayController.GetPotPosition() : Vector3.zero;

            var animData = new BetsCollectedData
            {
                BetChipStacks = betChipStacks,
                OriginalParents = originalParents,
                OriginalLocalPositions = originalLocalPositions,
                NewPotTotal = potSize,
                Phase = phase,
                PotPosition = potPosition
            };

            PokerAnimationSequencer.Instance.QueueBetsCollected(animData);
        }

        private void ClearAllBets()
        {
            foreach (var seatController in seatControllers)
                seatController?.ClearBet();
        }

        private void HandleBettingRoundStarted(string phase, int actionOnSeat)
        {
            // Labels from the previous betting round are cleared. The phase and acting seat are
            // not used.
            foreach (var seatController in seatControllers)
            {
                if (seatController != null)
                    seatController.ClearActionLabel();
            }
        }

        private void HandleCommunityCardsDealt(List<Dictionary<string, object>> cards)
        {
            // Dealing community cards also clears every seat's action label. The card data itself
            // is ignored here.
            foreach (var seatController in seatControllers)
            {
                if (seatController != null)
                    seatController.ClearActionLabel();
            }
        }

        private void HandleActionTimerStarted(string playerId, float timeLimit, int serverSeatIndex)
        {
            int displaySeatIndex = gameStateManager?.ServerSeatToDisplaySeat(serverSeatIndex) ?? serverSeatIndex;
            if (displaySeatIndex >= 0 && displaySeatIndex < seatControllers.Length && seatControllers[displaySeatIndex] != null)
            {
                seatControllers[displaySeatIndex].StartTimer(timeLimit);
            }
            else
            {
                // Logged instead of thrown, so a seat that does not map leaves every timer
                // stopped.
                Log.W($"[SNGTableUIController] Cannot start timer - displaySeat={displaySeatIndex} out of range or controller null");
            }
        }

        private void HandlePotAwardedExtended(string winnerId, long amount, Dictionary<string, object> handInfo, int serverSeatIndex, int sidePotIndex, int totalSidePots)
        {
            int displaySeatIndex = gameStateManager?.ServerSeatToDisplaySeat(serverSeatIndex) ?? serverSeatIndex;
            // Example: with the counter at 1 and an award reporting 3 side pots, the counter
            // becomes 3. It never drops until HandleAllPotsAwarded.
            totalExpectedPots = System.Math.Max(totalExpectedPots, totalSidePots);
            pendingPotAwards++;

            // With more than one pot, the award goes to SidePotManager, which calls back through
            // HandleSidePotAwardedToSeat. A single pot is shown directly and never gets the split
            // label.
            if (sidePotManager != null && totalSidePots > 1)
            {
                var awardMessage = new PotAwardedMessage
                {
                    winnerId = winnerId,
                    seatIndex = serverSeatIndex,
                    amount = amount,
                    sidePotIndex = sidePotIndex,
                    totalSidePots = totalSidePots
                };
                // Missing keys leave the message fields at their defaults, and a null value
                // becomes an empty string.
                if (handInfo.TryGetValue("handRank", out object handRankObj)) awardMessage.handRank = handRankObj?.ToString() ?? "";
                if (handInfo.TryGetValue("description", out object descObj)) awardMessage.description = descObj?.ToString() ?? "";
                sidePotManager.ProcessPotAwarded(awardMessage, displaySeatIndex);
            }
            else
            {
                AnimatePotToWinner(displaySeatIndex, amount, false);
            }
        }

        /// <summary>Called by SidePotManager when the UI should animate a pot to a specific seat.</summary>
        private void HandleSidePotAwardedToSeat(int displaySeat, long amount, bool isSplitPot)
        {
            AnimatePotToWinner(displaySeat, amount, isSplitPot);
        }

        private void HandleAllPotsAwarded()
        {
            pendingPotAwards = 0;
            totalExpectedPots = 1;
        }

        private void AnimatePotToWinner(int displaySeat, long amount, bool isSplitPot)
        {
            // A seat that does not map is logged and skipped, so the amount goes unshown.
            if (displaySeat < 0 || displaySeat >= seatControllers.Length || seatControllers[displaySeat] == null)
            {
                Log.W($"[SNGTableUIController] Invalid display seat {displaySeat} for pot animation");
                return;
            }
            // A split pot shows the amount with a "SPLIT" tag. Either way the winner effect plays
            // afterwards.
            if (isSplitPot)
            {
                seatControllers[displaySeat].ShowWinnerLabel(amount, "SPLIT");
            }
            else
            {
                seatControllers[displaySeat].ShowWinnerLabel(amount);
            }
            seatControllers[displaySeat].ShowWinnerEffect();
        }

        private void HandleHoleCardsDealt(List<Dictionary<string, object>> cardsData)
        {
            if (gameStateManager == null) return;

            // More than one entry is treated as per-seat card data for a showdown-style reveal. A
            // null list, an empty list or a single entry falls through to showing only the local
            // player's cards.
            if (cardsData != null && cardsData.Count > 1)
            {
                foreach (var cardData in cardsData)
                {
                    if (!cardData.TryGetValue("seatIndex", out object seatObj))
                    {
                        Log.W($"[SNGTableUIController] No seatIndex in cardData");
                        continue;
                    }
                    // Convert.ToInt32 accepts any boxed numeric type, such as long or double from
                    // deserialized data, but throws on values it cannot convert.
                    int serverSeat = System.Convert.ToInt32(seatObj);
                    int displaySeat = gameStateManager.ServerSeatToDisplaySeat(serverSeat);

                    if (displaySeat < 0 || displaySeat >= seatControllers.Length || seatControllers[displaySeat] == null)
                    {
                        Log.W($"[SNGTableUIController] Invalid display seat {displaySeat} for server seat {serverSeat}");
                        continue;
                    }

                    if (!cardData.TryGetValue("holeCards", out object cardsObj))
                    {
                        Log.W($"[SNGTableUIController] No holeCards for seat {serverSeat}");
                        continue;
                    }

                    // The pattern match needs an actual List<Card>. Any other shape, or fewer than
                    // two cards, is logged and that seat is skipped.
                    if (cardsObj is List<Card> holeCards && holeCards.Count >= 2)
                    {
                        seatControllers[displaySeat].UpdateHoleCardsDirectly(holeCards, true);
                    }
                    else
                    {
                        Log.W($"[SNGTableUIController] holeCards is not List<Card> or has fewer than 2 cards. Type: {cardsObj?.GetType()?.Name ?? "null"}");
                    }
                }
            }
            else
            {
                // Display seat 0 is the local player's seat, matching the isMySeat rule in
                // UpdateAllSeats.
                int mySeat = 0;
                var cards = gameStateManager.MyHoleCards;
                if (mySeat < seatControllers.Length && seatControllers[mySeat] != null && cards != null && cards.Count >= 2)
                {
                    seatControllers[mySeat].UpdateHoleCardsDirectly(cards, true);
                }
                else
                {
                    Log.W($"[SNGTableUIController] HandleHoleCardsDealt FAILED - conditions not met!");
                }
            }
        }

        private void HandleChipsReturned(string playerId, long amount, long newChipTotal, int serverSeatIndex, string reason)
        {
            if (gameStateManager == null) return;
            int displaySeatIndex = gameStateManager.ServerSeatToDisplaySeat(serverSeatIndex);

            if (displaySeatIndex >= 0 && displaySeatIndex < seatControllers.Length && seatControllers[displaySeatIndex] != null)
            {
                var tableState = gameStateManager.CurrentTableState;
                // The seat state is looked up by server index, because the state's seats list is
                // ordered by server seat.
                if (tableState.seats != null && serverSeatIndex >= 0 && serverSeatIndex < tableState.seats.Count)
                {
                    var seatState = tableState.seats[serverSeatIndex];
                    if (seatState != null)
                    {
                        // Same rule as UpdateAllSeats: only display seat 0 counts as the local
                        // seat, and only while the player holds a seat.
                        bool isMySeat = displaySeatIndex == 0 && gameStateManager.MySeatIndex >= 0;
                        seatControllers[displaySeatIndex].SetSeatState(seatState, isMySeat);
                    }
                }
            }

            if (potDisplayController != null)
            {
                // The pot is set from the manager's currentPot, not from the returned amount
                // passed to this handler.
                long uncalledAmount = gameStateManager.CurrentTableState.currentPot;
                potDisplayController.SetPotAmount(uncalledAmount, animate: true);
            }
        }

        private void UpdateAllSeats(PokerTableState tableState)
        {
            if (tableState.seats == null)
            {
                Log.W($"[SNGTableUIController] UpdateAllSeats: tableState.seats is null");
                return;
            }
            int mySeat = gameStateManager?.MySeatIndex ?? -1;
            // Runs over display seats and maps each one back to a server seat. A server seat
            // outside the seats list sends null to SetSeatState.
            for (int displaySeat = 0; displaySeat < seatControllers.Length; displaySeat++)
            {
                if (seatControllers[displaySeat] == null) continue;
                int serverSeat = gameStateManager?.DisplaySeatToServerSeat(displaySeat) ?? displaySeat;
                PlayerSeatState seatState = null;
                if (serverSeat >= 0 && serverSeat < tableState.seats.Count)
                {
                    seatState = tableState.seats[serverSeat];
                }
                bool isMySeat = displaySeat == 0 && mySeat >= 0;
                seatControllers[displaySeat].SetSeatState(seatState, isMySeat);
            }
        }

        private void ClearAllActionLabels()
        {
            // Called by name through Invoke two seconds after a hand ends. HideAction is used
            // here, where other handlers use ClearActionLabel.
            foreach (var seatController in seatControllers)
            {
                if (seatController != null)
                    seatController.HideAction();
            }
        }

        private void MoveDealerButton(int seatIndex)
        {
            if (dealerButton == null) return;
            if (seatIndex < 0 || seatIndex >= seatControllers.Length) return;
            if (seatControllers[seatIndex] == null) return;

            // The seat is recorded before the animation starts, so a quick repeat of the same seat
            // is skipped by HandleTableStateUpdated. StopAllCoroutines cancels any button move
            // still in flight, since this class starts no other coroutine.
            currentDealerSeat = seatIndex;
            Vector3 targetPosition = seatControllers[seatIndex].GetDealerButtonPosition();
            StopAllCoroutines();
            StartCoroutine(AnimateDealerButton(targetPosition));
        }

        private IEnumerator AnimateDealerButton(Vector3 targetPosition)
        {
            Vector3 startPosition = dealerButton.position;
            float elapsed = 0f;
            while (elapsed < dealerButtonMoveSpeed)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / dealerButtonMoveSpeed;
                // Example: with a duration of 0.3, after 0.075 seconds t is 0.25, which eases to
                // 0.15625. At the halfway point it eases to 0.5. Vector3.Lerp clamps t, so an
                // overshoot on the last frame stays at the target.
                t = t * t * (3f - 2f * t); // Smooth step
                dealerButton.position = Vector3.Lerp(startPosition, targetPosition, t);
                yield return null;
            }
            // Snapping at the end guarantees the exact target however the last frame's time
            // landed.
            dealerButton.position = targetPosition;
        }

        public void ShowDealerButton()
        {
            if (dealerButton != null) dealerButton.gameObject.SetActive(true);
        }

        public void HideDealerButton()
        {
            if (dealerButton != null) dealerButton.gameObject.SetActive(false);
        }

        public void ApplyTableVisuals(PokerTableConfigSO config)
        {
            // Only sprites the config supplies are replaced. A null sprite keeps the current
            // image.
            if (config == null) return;
            if (config.tableBackgroundSprite != null && tableBackground != null)
                tableBackground.sprite = config.tableBackgroundSprite;
            if (config.tableSurfaceSprite != null && tableSurface != null)
                tableSurface.sprite = config.tableSurfaceSprite;
            if (config.tableBorderSprite != null && tableBorder != null)
                tableBorder.sprite = config.tableBorderSprite;
        }

        public PokerSeatController GetSeatController(int seatIndex)
        {
            // An index in range can still return null if that slot was left empty.
            if (seatIndex >= 0 && seatIndex < seatControllers.Length)
                return seatControllers[seatIndex];
            return null;
        }

        public PokerSeatController[] GetSeatControllers()
        {
            // Returns the array itself, so changes made by callers alter this controller's seats.
            return seatControllers;
        }

        public Vector3 GetSeatBetPosition(int seatIndex)
        {
            if (seatIndex >= 0 && seatIndex < seatControllers.Length && seatControllers[seatIndex] != null)
            {
                return seatControllers[seatIndex].GetBetChipPosition();
            }
            // Vector3.zero stands for an invalid or empty seat, which callers cannot tell apart
            // from a real position at the origin.
            return Vector3.zero;
        }
    }
}
