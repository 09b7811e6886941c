using System.Collections;
using UnityEngine;
using DG.Tweening;
using TMPro;
using LorlaVo.UI;
using LorlaVo.Poker.Data;
using LorlaVo.Poker.Core;
using LorlaVo.Poker.UI.Seats;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.Poker.UI
{
    /// <summary>
    /// Orchestrator controller for a single poker seat.
    /// Delegates visual concerns to sub-controllers (Cards, Chips, Timer, ActionLabel, WinProbability).
    /// Manages identity (name, avatar, eliminated state) and top-level state transitions.
    /// </summary>
    public class PokerSeatController : MonoBehaviour
    {
        [Header("Player Info")]
        [SerializeField] private AvatarDisplayNode avatarDisplay;
        [SerializeField] private TextMeshProUGUI playerNameLabel;

        [Header("Sub-Controllers")]
        [SerializeField] private SeatCardController cardController;
        [SerializeField] private SeatChipController chipController;
        [SerializeField] private SeatTimerController timerController;
        [SerializeField] private SeatActionLabelController actionLabelController;
        [SerializeField] private SeatWinProbabilityController winProbabilityController;
        [SerializeField] private SeatWinSignController winSignController;

        [Header("Visual Effects")]
        [SerializeField] private UnityEngine.UI.Image activeHighlight;
        [SerializeField] private UnityEngine.UI.Image winnerRing;
        [SerializeField] private CanvasGroup seatCanvasGroup;
        [Tooltip("GrayscaleEffect component on SeatPanel to apply grayscale when folded")]
        [SerializeField] private GrayscaleEffect grayscaleEffect;

        [Header("Positions")]
        [SerializeField] private Transform dealerButtonPosition;
        [SerializeField] private Transform betChipPosition;
        [SerializeField] private Transform cardPosition;
        [SerializeField] private Transform potWinPosition;

        private int seatIndex; // 1-indexed seat number (1-10)
        private ClientGameStateManager gameStateManager;
        private PlayerSeatState currentState;
        private bool isLocalPlayer;
        private bool isInitialized = false;

        // Track if fold was client-side set (immediate feedback) vs server-confirmed
        private bool clientSideFolded = false;

        // Track if sit-out fold is pending
        private bool isPendingSitOutFold = false;
        private System.Collections.Generic.List<Card> cachedHoleCards = null;

        // Avatar caching to prevent redundant LoadAvatarFromData calls
        private string cachedAvatarPlayerId = null;

        /// <summary>
        /// Initializes the seat controller with its index and state manager reference.
        /// </summary>
        /// <param name="index">1-indexed seat number (1-10)</param>
        /// <param name="stateManager">Reference to client game state manager</param>
        public void Initialize(int index, ClientGameStateManager stateManager)
        {
            // Seat index is 1-based, from 1 to 10, and is passed on unchanged to the
            // sub-controllers and the seat-tapped event.
            seatIndex = index;
            gameStateManager = stateManager;

            // Auto-wire any sub-controllers that haven't been assigned via inspector
            AutoWireSubControllers();

            // Initialize sub-controllers that need seat index
            chipController?.Initialize(seatIndex);
            timerController?.Initialize(seatIndex);
            winProbabilityController?.Initialize(seatIndex);

            // Subscribe to sub-controller events
            if (actionLabelController != null)
            {
                actionLabelController.OnFoldShown += HandleFoldAction;
            }

            // The seat starts out shown as empty until the first SetSeatState.
            ClearSeat();
            isInitialized = true;
        }

        /// <summary>
        /// Auto-wires sub-controllers from GetComponentInChildren for any not set in inspector.
        /// </summary>
        private void AutoWireSubControllers()
        {
            if (cardController == null)
            {
                cardController = GetComponentInChildren<SeatCardController>(true);
            }
            if (chipController == null)
            {
                chipController = GetComponentInChildren<SeatChipController>(true);
            }
            if (timerController == null)
            {
                timerController = GetComponentInChildren<SeatTimerController>(true);
            }
            if (actionLabelController == null)
            {
                actionLabelController = GetComponentInChildren<SeatActionLabelController>(true);
            }
            if (winProbabilityController == null)
            {
                winProbabilityController = GetComponentInChildren<SeatWinProbabilityController>(true);
            }
            // winSignController is optional - don't auto-wire if missing
        }

        private void OnEnable()
        {
            // Subscribe to AvatarDisplayNode's OnClicked event for self-contained tap handling
            if (avatarDisplay != null)
            {
                avatarDisplay.OnClicked.AddListener(HandleSeatTapped);
            }
        }

        private void OnDisable()
        {
            if (avatarDisplay != null)
            {
                avatarDisplay.OnClicked.RemoveListener(HandleSeatTapped);
            }
        }

        private void OnDestroy()
        {
            // Unsubscribe from sub-controller events
            if (actionLabelController != null)
            {
                actionLabelController.OnFoldShown -= HandleFoldAction;
            }
        }

        /// <summary>
        /// Handles seat tap and broadcasts a seat-tapped event on the EventBus.
        /// Called by AvatarDisplayNode.OnClicked event.
        /// </summary>
        private void HandleSeatTapped()
        {
            // Empty seats do not raise tap events.
            if (currentState == null || !currentState.IsOccupied) return;

            EventBus.Instance?.TriggerSeatTapped(new EventBus.SeatTappedEvent
            {
                seatIndex = seatIndex,
                seatState = currentState
            });
        }

        /// <summary>
        /// Updates the seat display with new player state. Orchestrates all sub-controllers.
        /// </summary>
        /// <param name="state">Player state to display</param>
        /// <param name="isLocal">Whether this is the local player's seat</param>
        public void SetSeatState(PlayerSeatState state, bool isLocal)
        {
            currentState = state;
            isLocalPlayer = isLocal;

            // A null or unoccupied state goes through ClearSeat. That also sets currentState back
            // to null, so the assignment above does not last for empty seats.
            if (state == null || !state.IsOccupied)
            {
                ClearSeat();
                return;
            }

            // Restore CanvasGroup alpha
            if (seatCanvasGroup != null)
            {
                // Undoes the 0.3 alpha that ClearSeat sets for empty seats.
                seatCanvasGroup.alpha = 1f;
            }

            // Update name
            if (playerNameLabel != null)
            {
                playerNameLabel.text = state.playerName ?? "Player";
            }

            // Update chips
            if (chipController != null)
            {
                chipController.SetChipCount(state.chips);
            }

            // Update avatar (only reload when player changes to prevent flicker)
            if (avatarDisplay != null && state.avatarData != null)
            {
                // The avatar reloads only when the playerId changes. A new avatarData for the same
                // player is ignored until ClearSeat resets the cache. If avatarData is null, the
                // cache is left unchanged.
                if (cachedAvatarPlayerId != state.playerId)
                {
                    cachedAvatarPlayerId = state.playerId;
                    avatarDisplay.LoadAvatarFromData(state.avatarData);
                }
            }

            // Update hole cards
            UpdateHoleCards(state.holeCards, state.folded);

            // Update bet chip display via chip controller
            chipController?.SetBetAmount(state.currentBet);

            // Update folded state
            UpdateFoldedState(state.folded);

            // Update sitting out state
            UpdateSittingOutState(state.sittingOut);

            // Update eliminated state
            UpdateEliminatedState(state.isEliminated);
        }

        /// <summary>
        /// Clears the seat display to show an empty seat.
        /// </summary>
        public void ClearSeat()
        {
            currentState = null;
            isLocalPlayer = false;
            // ClearSeat leaves isPendingSitOutFold and cachedHoleCards unchanged. Only
            // SetPendingSitOutFold(false), or a fold confirmed in UpdateHoleCards, clears them.
            cachedAvatarPlayerId = null; // Reset cached avatar to force reload on next player
            clientSideFolded = false;

            // Ghost out empty seats with reduced alpha
            if (seatCanvasGroup != null)
            {
                // Empty seats are dimmed to 30% rather than hidden, so they still show and take
                // taps on the avatar. HandleSeatTapped then ignores them.
                seatCanvasGroup.alpha = 0.3f;
            }

            // Disable grayscale effect when clearing
            if (grayscaleEffect != null)
            {
                grayscaleEffect.SetGrayscale(false);
            }

            // Show empty seat label
            if (playerNameLabel != null)
            {
                playerNameLabel.text = "Empty";
            }

            // Delegate to all sub-controllers for cleanup
            cardController?.ResetForNewHand();
            chipController?.Clear();
            timerController?.StopTimer();
            actionLabelController?.HideAction();
            avatarDisplay?.ClearDisplay();
            SetActiveHighlight(false);
            HideWinnerEffect();
        }

        /// <summary>
        /// Resets seat state for a new hand while preserving player info.
        /// </summary>
        public void ResetForNewHand()
        {
            cardController?.ResetForNewHand();
            chipController?.ResetForNewHand();
            timerController?.ResetForNewHand();
            actionLabelController?.ResetForNewHand();
            winProbabilityController?.Hide();
            SetActiveHighlight(false);
            HideWinnerEffect();

            // Reset client-side fold tracking
            clientSideFolded = false;
            // This clears grayscale without checking sitting-out or eliminated state. The next
            // SetSeatState puts those back.
            SetFolded(false); // Remove grayscale
        }

        /// <summary>
        /// Resets seat state for a new hand while only resetting card positions
        /// instead of fully resetting the cards.
        /// </summary>
        public void ResetForNewHandKeepCards()
        {
            // Same as ResetForNewHand, except the card views are only moved back to their resting
            // positions, not cleared.
            cardController?.ResetCardPositions();
            chipController?.ResetForNewHand();
            timerController?.ResetForNewHand();
            actionLabelController?.ResetForNewHand();
            winProbabilityController?.Hide();
            SetActiveHighlight(false);
            HideWinnerEffect();

            // Reset client-side fold tracking
            clientSideFolded = false;
            SetFolded(false); // Remove grayscale
        }

        /// <summary>
        /// Hides hole cards.
        /// </summary>
        public void HideHoleCards()
        {
            cardController?.HideCards();
        }

        /// <summary>
        /// Sets the win probability display for this seat.
        /// </summary>
        /// <param name="equity">Win probability</param>
        /// <param name="isLeading">Whether this player is the current leader</param>
        public void SetWinProbability(float equity, bool isLeading)
        {
            winProbabilityController?.SetProbability(equity, isLeading);
        }

        /// <summary>
        /// Hides the win probability display.
        /// </summary>
        public void HideWinProbability()
        {
            winProbabilityController?.Hide();
        }

        // ========================================
        // ACTION LABEL DELEGATION (convenience API)
        // ========================================

        /// <summary>
        /// Shows a player action.
        /// Delegates to SeatActionLabelController.
        /// </summary>
        public void ShowAction(string action, long amount)
        {
            actionLabelController?.ShowAction(action, amount);
        }

        /// <summary>
        /// Hides the action label. Public API for external callers.
        /// </summary>
        public void HideAction()
        {
            actionLabelController?.HideAction();
        }

        /// <summary>
        /// Clears the action label immediately.
        /// </summary>
        public void ClearActionLabel()
        {
            actionLabelController?.ClearActionLabel();
        }

        /// <summary>
        /// Shows winner label with amount.
        /// </summary>
        public void ShowWinnerLabel(long amount)
        {
            actionLabelController?.ShowWinnerLabel(amount, null);
        }

        /// <summary>
        /// Shows winner label with amount and a custom label prefix.
        /// </summary>
        public void ShowWinnerLabel(long amount, string labelPrefix)
        {
            actionLabelController?.ShowWinnerLabel(amount, labelPrefix);
        }

        /// <summary>
        /// Shows sitting out status.
        /// </summary>
        public void ShowSitOutStatus(string status)
        {
            actionLabelController?.ShowSitOutStatus(status);
        }

        /// <summary>
        /// Wrapper to expose HideSitOutStatus externally.
        /// </summary>
        public void HideSitOutStatusPublic()
        {
            actionLabelController?.HideSitOutStatus();
        }

        /// <summary>
        /// Shows "WAITING" status (for sit-in pending).
        /// </summary>
        public void ShowWaitingStatus()
        {
            actionLabelController?.ShowSitOutStatus("WAITING");
        }

        // ========================================
        // TIMER DELEGATION
        // ========================================

        /// <summary>
        /// Starts the turn timer. Delegates to SeatTimerController.
        /// </summary>
        public void StartTimer(float duration)
        {
            timerController?.StartTimer(duration, true);
        }

        /// <summary>
        /// Stops the turn timer.
        /// </summary>
        public void StopTimer()
        {
            timerController?.StopTimer();
        }

        /// <summary>
        /// Plays turn vibration on the timer.
        /// </summary>
        public void PlayTurnVibration()
        {
            timerController?.PlayTurnVibration();
        }

        // ========================================
        // CHIP DELEGATION
        // ========================================

        /// <summary>
        /// Updates the chip counter display. Delegates to SeatChipController.
        /// </summary>
        public void UpdateChipCount(long chips)
        {
            chipController?.SetChipCount(chips);
        }

        /// <summary>
        /// Animates display change for pot winnings. Delegates to SeatChipController.
        /// </summary>
        /// <param name="winAmount">Amount won</param>
        public void AnimateWinnings(long winAmount)
        {
            chipController?.AnimateWinnings(winAmount);
        }

        /// <summary>
        /// Plays bet chip impact animation. Delegates to SeatChipController.
        /// </summary>
        public void PlayBetImpactAnimation()
        {
            chipController?.PlayBetImpactAnimation();
        }

        // ========================================
        // CARD DELEGATION
        // ========================================

        /// <summary>
        /// Updates hole cards display. Delegates to SeatCardController.
        /// </summary>
        public void UpdateHoleCardsDirectly(System.Collections.Generic.List<Card> cards, bool showFaceUp)
        {
            cardController?.ShowCards(cards, showFaceUp);
        }

        /// <summary>
        /// Plays card fold animation. Delegates to SeatCardController.
        /// </summary>
        public void PlayFoldCardAnimation()
        {
            cardController?.PlayFoldAnimation();
        }

        public void RaiseHoleCardsForShowdown()
        {
            cardController?.RaiseCardsToFront();
        }

        public void ResetHoleCardsZOrder()
        {
            cardController?.ResetCardsZOrder();
        }

        // ========================================
        // HIGHLIGHT AND WINNER (remain on orchestrator)
        // ========================================

        /// <summary>
        /// Sets the active player highlight (for turn indication).
        /// </summary>
        public void SetActiveHighlight(bool active)
        {
            if (activeHighlight != null)
            {
                activeHighlight.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Shows winner visual effect (celebration animation).
        /// </summary>
        public void ShowWinnerEffect()
        {
            // Each call starts a new pulse coroutine and never stops one already running. Calling
            // this twice in a row makes two loops write the ring colour at once, and whichever
            // finishes first hides the ring.
            if (winnerRing != null)
            {
                winnerRing.gameObject.SetActive(true);

                // Pulse animation
                StartCoroutine(PulseWinnerRing());
            }

            winSignController?.Play();
        }

        /// <summary>
        /// Hides winner visual effect.
        /// </summary>
        public void HideWinnerEffect()
        {
            if (winnerRing != null)
            {
                winnerRing.gameObject.SetActive(false);
            }

            winSignController?.Hide();
        }

        /// <summary>
        /// Marks the player as folded (visual change).
        /// </summary>
        public void SetFolded(bool folded, bool isClientSideSet = false)
        {
            // Update tracking if this is a client-side fold
            if (isClientSideSet && folded)
            {
                clientSideFolded = true;
            }

            if (grayscaleEffect != null)
            {
                // This also removes grayscale set for sitting-out or eliminated players when
                // folded is false.
                grayscaleEffect.SetGrayscale(folded);
            }

            // Dim timer when folded
            timerController?.SetDimmed(folded);
        }

        public void SetPendingSitOutFold(bool pending)
        {
            isPendingSitOutFold = pending;
            // Dropping the pending flag also discards the cached cards, so a later pending period
            // cannot show an older hand.
            if (!pending)
            {
                cachedHoleCards = null;
            }
        }

        // ========================================
        // POSITION GETTERS
        // ========================================

        /// <summary>
        /// Returns the dealer button anchor position.
        /// </summary>
        public Vector3 GetDealerButtonPosition()
        {
            // An anchor that is not assigned falls back to the seat's own position. The same
            // applies to the getters below.
            return dealerButtonPosition != null ? dealerButtonPosition.position : transform.position;
        }

        /// <summary>
        /// Returns the bet chip anchor position.
        /// </summary>
        public Vector3 GetBetChipPosition()
        {
            return betChipPosition != null ? betChipPosition.position : transform.position;
        }

        /// <summary>
        /// Returns the card anchor position.
        /// </summary>
        public Vector3 GetCardPosition()
        {
            return cardPosition != null ? cardPosition.position : transform.position;
        }

        /// <summary>
        /// Returns the pot win anchor position.
        /// Falls back to betChipPosition, then seat center if not assigned.
        /// </summary>
        public Vector3 GetPotWinPosition()
        {
            if (potWinPosition != null)
                return potWinPosition.position;

            // Fallback to betChipPosition if potWinPosition not assigned
            if (betChipPosition != null)
                return betChipPosition.position;

            return transform.position;
        }

        /// <summary>
        /// Returns the bet chip stack transform for animation.
        /// </summary>
        public Transform GetBetChipTransform()
        {
            return chipController?.GetBetChipTransform();
        }

        /// <summary>
        /// Clears the current bet display.
        /// </summary>
        public void ClearBet()
        {
            chipController?.ClearBet();
        }

        /// <summary>
        /// Returns true if this seat has an active bet.
        /// </summary>
        public bool HasActiveBet()
        {
            // With no chip controller, this reports no bet.
            return chipController?.HasActiveBet ?? false;
        }

        /// <summary>
        /// Forces the recorded bet amount for animation purposes.
        /// </summary>
        public void ForceSetBetForAnimation(long amount)
        {
            chipController?.ForceSetBetForAnimation(amount);
        }

        /// <summary>
        /// Detaches the bet chip stack so it can be animated independently.
        /// </summary>
        public GameObject DetachBetChipStack()
        {
            return chipController?.DetachBetChipStack();
        }

        /// <summary>
        /// Called when detached chip animation completes.
        /// </summary>
        public void OnBetChipAnimationComplete()
        {
            chipController?.OnBetChipAnimationComplete();
        }

        /// <summary>
        /// Suppresses or resumes bet display updates.
        /// </summary>
        public void SuppressBetUpdates(bool suppress)
        {
            chipController?.SuppressBetUpdates(suppress);
        }

        // ========================================
        // PRIVATE HELPERS
        // ========================================

        /// <summary>
        /// Handles fold action from action label controller.
        /// Sets clientSideFolded flag and triggers card fold animation.
        /// </summary>
        private void HandleFoldAction()
        {
            // Setting this flag makes later state updates keep the cards hidden and the seat grey
            // until the next reset, even before the server confirms the fold.
            clientSideFolded = true;
            cardController?.PlayFoldAnimation();
        }

        /// <summary>
        /// Updates hole cards display. Delegates actual card visual update to SeatCardController.
        /// Manages client-side fold tracking and pending sit-out logic.
        /// </summary>
        private void UpdateHoleCards(System.Collections.Generic.List<Card> cards, bool folded)
        {
            if (cardController == null)
            {
                Log.W("[PokerSeatController] UpdateHoleCards - cardController is NULL!");
                return;
            }
            
            // If client-side folded and animation is playing, don't interrupt it
            if (clientSideFolded)
            {
                if (!cardController.IsFoldAnimationPlaying)
                {
                    cardController.HideCards();
                }
                // Animation is playing or just finished - don't interrupt
                return;
            }
            
            // Fold animation still playing without a client-side fold - force-reset for new hand
            if (cardController.IsFoldAnimationPlaying)
            {
                Log.W("[PokerSeatController] UpdateHoleCards - fold animation still playing, force-resetting for new hand");
                cardController.ResetForNewHand();
            }
            
            // Handle pending sit-out fold for local player only
            if (isLocalPlayer && isPendingSitOutFold && !folded)
            {
                // Cache cards only if they're actually visible
                if (cards != null && cards.Count >= 2)
                {
                    // Only the first card is checked. A pair is treated as all hidden or all
                    // visible.
                    if (!cards[0].IsHidden)
                    {
                        cachedHoleCards = new System.Collections.Generic.List<Card>(cards);
                    }
                }

                // Show cached cards if available
                if (cachedHoleCards != null && cachedHoleCards.Count >= 2)
                {
                    cards = cachedHoleCards;
                }
            }
            else if (isLocalPlayer && folded && isPendingSitOutFold)
            {
                // Server confirmed fold - normal cleanup
                isPendingSitOutFold = false;
                cachedHoleCards = null;
            }

            // Fewer than two cards, or null, counts as nothing to show. This also covers a folded
            // local player whose cache was just dropped.
            if (cards == null || cards.Count < 2)
            {
                cardController.HideCards();
                return;
            }

            // Determine card visibility state
            bool cardsAreHidden = cards[0].IsHidden;

            // Revealed cards = visible face-up cards (real cards, not hidden)
            bool isRevealedCards = (isLocalPlayer || !cardsAreHidden) && !folded;
            // Hidden cards = opponent's cards are hidden but seat is NOT folded
            bool isHiddenCardsHandEnd = !isLocalPlayer && cardsAreHidden && !folded;

            if (isRevealedCards || isHiddenCardsHandEnd)
            {
                // Show cards
                cardController.ShowCards(cards, isRevealedCards);
                // Both branches above require !folded, so this always clears dimming.
                cardController.SetDimmed(folded);

                // Revealed opponent cards are lifted above neighbouring seats. If a later update
                // hides them again, they are dropped back to normal order, but only when they were
                // raised.
                if (isRevealedCards && !isLocalPlayer)
                {
                    cardController.RaiseCardsToFront();
                }
                else if (isHiddenCardsHandEnd && !isLocalPlayer && cardController.IsRaisedForShowdown)
                {
                    cardController.ResetCardsZOrder();
                }
            }
            else
            {
                cardController.HideCards();
            }
        }

        /// <summary>
        /// Updates visual state based on folded status.
        /// </summary>
        private void UpdateFoldedState(bool folded)
        {
            // If we're client-side folded, preserve that visual state
            bool effectiveFolded = folded || clientSideFolded;
            SetFolded(effectiveFolded);
        }

        /// <summary>
        /// Updates grayscale effect based on sitting out status.
        /// </summary>
        private void UpdateSittingOutState(bool sittingOut)
        {
            if (currentState == null || !currentState.IsOccupied)
            {
                return; // Don't change grayscale for empty seats
            }

            // Only apply grayscale if not folded (folded state takes priority)
            if (currentState.folded || clientSideFolded)
            {
                return; // Don't override grayscale set by SetFolded()
            }

            // Apply grayscale for sitting out players
            if (grayscaleEffect != null)
            {
                grayscaleEffect.SetGrayscale(sittingOut);
            }
        }

        /// <summary>
        /// Updates eliminated state visual.
        /// </summary>
        private void UpdateEliminatedState(bool isEliminated)
        {
            // The grey-out is never removed here for a seat that is not eliminated. The folded and
            // sitting-out updates before this call decide it in that case.
            if (!isEliminated) return;

            // Grayscale after elimination
            if (grayscaleEffect != null)
            {
                grayscaleEffect.SetGrayscale(true);
            }

            cardController?.HideCards();
            chipController?.ClearBet();
        }

        /// <summary>
        /// Pulses the winner ring animation.
        /// </summary>
        private IEnumerator PulseWinnerRing()
        {
            if (winnerRing == null) yield break;

            int pulses = 6;
            // Six pulses of 0.5 s each: 0.25 s fade in and 0.25 s fade out, about 3 s in total
            // before the ring is hidden. Alpha can pass 1 or drop below 0 on the last frame of a
            // half-pulse, since elapsed may overshoot by one deltaTime.
            float pulseDuration = 0.5f;

            for (int i = 0; i < pulses; i++)
            {
                // Fade in
                float elapsed = 0f;
                while (elapsed < pulseDuration / 2f)
                {
                    elapsed += Time.deltaTime;
                    float alpha = elapsed / (pulseDuration / 2f);
                    winnerRing.color = new Color(1f, 1f, 0f, alpha);
                    yield return null;
                }

                // Fade out
                elapsed = 0f;
                while (elapsed < pulseDuration / 2f)
                {
                    elapsed += Time.deltaTime;
                    float alpha = 1f - (elapsed / (pulseDuration / 2f));
                    winnerRing.color = new Color(1f, 1f, 0f, alpha);
                    yield return null;
                }
            }

            // The ring hides itself when the pulses end. The win sign is hidden here too, because
            // HideWinnerEffect also hides it.
            HideWinnerEffect();
        }
    }
}
