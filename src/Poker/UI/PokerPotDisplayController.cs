using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LorlaVo.Poker.Core;
using LorlaVo.Managers;
using LorlaVo.UI;
using LorlaVo.Utilities;

namespace LorlaVo.Poker.UI
{
    /// <summary>
    /// Displays the current pot amount on the poker table.
    /// Subscribes to game state changes and updates when pot changes.
    /// Also handles chip stack visual display and animations.
    /// </summary>
    public class PokerPotDisplayController : MonoBehaviour
    {
        [Header("Display")]
        [SerializeField] private TextMeshProUGUI potAmountLabel;
        [SerializeField] private ChipStackDisplay chipStackDisplay;

        [Header("Animation")]
        [SerializeField] private float countUpDuration = 0.5f;
        [SerializeField] private AnimationCurve countUpCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

        [Header("Pot Win Animation")]
        [SerializeField] private float potWinAnimationDuration = 0.6f;
        [SerializeField] private float potWinFadeOutDuration = 0.3f;
        [SerializeField] private AnimationCurve potWinMoveCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

        /// <summary>
        /// Event fired when pot animation to winner completes
        /// </summary>
        public event Action OnPotWinAnimationComplete;

        private ClientGameStateManager gameStateManager;
        private long currentDisplayedPot = 0;
        private long targetPot = 0;
        private Coroutine countUpCoroutine;
        private Coroutine potWinAnimationCoroutine;
        private bool isInitialized = false;
        private bool isHandActive = false;
        private bool isPotWinAnimating = false;
        private long lastChipStackAmount = 0;
        private Vector3 originalChipStackPosition;
        private Vector3 originalPotLabelPosition;
        private PotSplitFlightAnimator splitFlightAnimator;
        private Coroutine clearPotCoroutine;
        /// <summary>
        /// Initialize the display with a game state manager reference
        /// </summary>
        public void Initialize(ClientGameStateManager stateManager = null)
        {
            gameStateManager = stateManager;

            // Store original positions for reset after animation
            if (chipStackDisplay != null)
            {
                originalChipStackPosition = chipStackDisplay.transform.localPosition;
            }
            if (potAmountLabel != null)
            {
                originalPotLabelPosition = potAmountLabel.transform.localPosition;
            }

            // Hide pot display initially - only show during active hands
            SetPotAmount(0, animate: false);
            isInitialized = true;

            // Subscribe to events
            SubscribeToEvents();
        }

        private void OnEnable()
        {
            // Store original positions here as well
            if (!isInitialized)
            {
                if (chipStackDisplay != null)
                {
                    originalChipStackPosition = chipStackDisplay.transform.localPosition;
                }
                if (potAmountLabel != null)
                {
                    originalPotLabelPosition = potAmountLabel.transform.localPosition;
                }
                isInitialized = true;
            }

            SubscribeToEvents();
        }

        private void OnDisable()
        {
            UnsubscribeFromEvents();
        }

        /// <summary>
        /// Subscribe to pot-related events
        /// </summary>
        private void SubscribeToEvents()
        {
            // Unsubscribing first means OnEnable followed by Initialize never attaches a handler
            // twice.
            UnsubscribeFromEvents();

            // With no EventBus yet, nothing is subscribed, and a later enable or Initialize tries
            // again.
            if (EventBus.Instance == null)
            {
                return;
            }

            // Subscribe to table state updates (contains pot info)
            EventBus.Instance.OnTableStateUpdated += HandleTableStateUpdated;
            EventBus.Instance.OnBettingRoundEnded += HandleBettingRoundEnded;
            EventBus.Instance.OnPotAwarded += HandlePotAwarded;
            EventBus.Instance.OnHandStarted += HandleHandStarted;
            EventBus.Instance.OnHandEnded += HandleHandEnded;
        }

        /// <summary>
        /// Unsubscribe from all events
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            if (EventBus.Instance == null)
            {
                return;
            }

            EventBus.Instance.OnTableStateUpdated -= HandleTableStateUpdated;
            EventBus.Instance.OnBettingRoundEnded -= HandleBettingRoundEnded;
            EventBus.Instance.OnPotAwarded -= HandlePotAwarded;
            EventBus.Instance.OnHandStarted -= HandleHandStarted;
            EventBus.Instance.OnHandEnded -= HandleHandEnded;
        }

        /// <summary>
        /// Handle table state update event
        /// Extracts pot value from table state and updates display
        /// </summary>
        private void HandleTableStateUpdated(Dictionary<string, object> tableData)
        {
            // Extract pot from table state
            long potValue = 0;
            // A "pot" key whose value is neither int nor long leaves potValue at zero and does not
            // fall back to gameStateManager.
            if (tableData != null && tableData.TryGetValue("pot", out var potRaw))
            {
                // 🔥 CRITICAL: Must extract as long to avoid integer overflow!
                if (potRaw is int intPot)
                {
                    potValue = intPot;
                }
                else if (potRaw is long longPot)
                {
                    potValue = longPot;
                }
            }
            else if (gameStateManager != null)
            {
                // Fallback to gameStateManager
                potValue = gameStateManager.CurrentTableState.currentPot;
            }

            // CRITICAL: Don't let pot go to 0 while hand is active
            if (isHandActive && potValue == 0 && currentDisplayedPot > 0)
            {
                return;
            }

            // CRITICAL: Don't let pot decrease while hand is active
            if (isHandActive && potValue < currentDisplayedPot && potValue > 0)
            {
                return;
            }

            // Also protect between hands
            if (!isHandActive && currentDisplayedPot > 0 && potValue < currentDisplayedPot)
            {
                return;
            }

            SetPotAmount(potValue, animate: true);
        }

        /// <summary>
        /// Handle betting round ended event
        /// </summary>
        private void HandleBettingRoundEnded(string phase, long potSize, List<long> betsCollected)
        {
            if (potSize > 0)
            {
                SetPotAmount(potSize, animate: true);
            }
        }

        /// <summary>
        /// Handle pot awarded event
        /// </summary>
        private void HandlePotAwarded(string winnerId, long amount, Dictionary<string, object> handInfo, int seatIndex)
        {
        }

        private void HandleHandStarted(int handNumber, int dealerSeat)
        {
            // Set before SetPotAmount(0) so UpdateTextDisplay shows an empty label rather than
            // hiding it.
            isHandActive = true;

            // Cancel any pending pot clear
            if (clearPotCoroutine != null)
            {
                StopCoroutine(clearPotCoroutine);
                clearPotCoroutine = null;
            }

            // Clear pot display immediately when new hand starts
            SetPotAmount(0, animate: false);
        }

        private void HandleHandEnded(int handNumber, List<Dictionary<string, object>> winners)
        {
            isHandActive = false;

            // Don't clear immediately - the pot will be cleared when HandleHandStarted is called
            // or after a delay if no new hand starts

            // Only auto-clear if we're not doing a win animation
            if (isPotWinAnimating || potWinAnimationCoroutine != null)
            {
                return;
            }

            // Clear pot after a delay
            clearPotCoroutine = StartCoroutine(ClearPotAfterDelay(5.0f));
        }

        /// <summary>
        /// Set the pot amount with optional animation
        /// </summary>
        public void SetPotAmount(long amount, bool animate = true)
        {
            targetPot = amount;

            // Update chip stack visual (instant, no animation)
            UpdateChipStackVisual(amount);

            // With no animation, or an unchanged amount, the value and text are applied at once. A
            // running count-up is stopped first on this path.
            if (animate && amount != currentDisplayedPot)
            {
                if (countUpCoroutine != null)
                {
                    // Restarting from currentDisplayedPot continues from the value shown
                    // mid-animation, so the numbers never jump.
                    StopCoroutine(countUpCoroutine);
                }
                countUpCoroutine = StartCoroutine(AnimatePotCountUp(currentDisplayedPot, amount));
            }
            else
            {
                if (countUpCoroutine != null)
                {
                    StopCoroutine(countUpCoroutine);
                    countUpCoroutine = null;
                }
                currentDisplayedPot = amount;
                UpdateTextDisplay();
            }
        }

        /// <summary>
        /// Get the current pot amount
        /// </summary>
        public long GetPotAmount()
        {
            return targetPot;
        }

        /// <summary>
        /// Get the world position of the pot display (for animations)
        /// </summary>
        public Vector3 GetPotPosition()
        {
            return transform.position;
        }

        /// <summary>
        /// Show the pot display
        /// </summary>
        public void Show()
        {
            gameObject.SetActive(true);
        }

        /// <summary>
        /// Hide the pot display
        /// </summary>
        public void Hide()
        {
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Animate pot chips flying to the winning player's position
        /// Called when pot is awarded to a winner
        /// </summary>
        /// <param name="targetPosition">World position to move pot chips toward</param>
        public void AnimatePotToWinner(Vector3 targetPosition)
        {
            if (chipStackDisplay == null)
            {
                Log.W($"[PokerPotDisplayController] Cannot animate pot - chipStackDisplay is null");
                return;
            }

            // Defensive: don't double-play the animation if a previous invocation
            // is still in flight.
            if (isPotWinAnimating)
            {
                return;
            }

            // Stop any ongoing animations so we don't race the win-move on the
            // same chip stack / pot label.
            StopAllCoroutines();
            countUpCoroutine = null;
            clearPotCoroutine = null;

            // Refresh the pot label with the last known pot value so the chips
            // visibly carry their total amount during the flight animation.
            if (potAmountLabel != null)
            {
                // During a count-up currentDisplayedPot lags behind targetPot, so targetPot is
                // preferred to show the final total on the chips in flight.
                long flightAmount = targetPot > 0 ? targetPot : currentDisplayedPot;
                if (flightAmount > 0)
                {
                    potAmountLabel.text = FormatChips(flightAmount);
                }
            }

            // Start pot-to-winner animation
            potWinAnimationCoroutine = StartCoroutine(AnimatePotToWinnerCoroutine(targetPosition));
        }

        public void AnimatePotToWinners(IReadOnlyList<PotFlightTarget> targets)
        {
            if (targets == null || targets.Count == 0)
            {
                return;
            }

            if (chipStackDisplay == null)
            {
                Log.W("[PokerPotDisplayController] Cannot animate pot - chipStackDisplay is null");
                return;
            }

            // A single winner takes the single-stack flight only while the stack holds chips. With
            // no chips, or with several winners, the split animator is used.
            if (targets.Count == 1 && chipStackDisplay.GetActiveChipCount() > 0)
            {
                AnimatePotToWinner(targets[0].WorldPosition);
                return;
            }

            // Checked after the single-winner branch, because AnimatePotToWinner makes its own
            // in-flight check.
            if (isPotWinAnimating)
            {
                return;
            }

            StopAllCoroutines();
            countUpCoroutine = null;
            clearPotCoroutine = null;

            if (splitFlightAnimator == null)
            {
                splitFlightAnimator = GetComponent<PotSplitFlightAnimator>();
                if (splitFlightAnimator == null)
                {
                    splitFlightAnimator = gameObject.AddComponent<PotSplitFlightAnimator>();
                }
            }

            splitFlightAnimator.Configure(
                chipStackDisplay,
                potAmountLabel,
                potWinAnimationDuration,
                potWinFadeOutDuration,
                potWinMoveCurve);

            // Set before Play so UpdateTextDisplay leaves the label alone while the split animator
            // owns it. HandleSplitFlightsComplete clears it.
            isPotWinAnimating = true;
            splitFlightAnimator.Play(targets, HandleSplitFlightsComplete);
        }

        /// <summary>
        /// Check if pot win animation is in progress
        /// </summary>
        public bool IsPotWinAnimating => isPotWinAnimating;

        /// <summary>
        /// Update the text display
        /// </summary>
        private void UpdateTextDisplay()
        {
            if (potAmountLabel == null)
            {
                return;
            }

            // CRITICAL: Don't update text visibility or content if pot win animation is
            // in progress.
            if (isPotWinAnimating)
            {
                return;
            }

            if (currentDisplayedPot > 0)
            {
                potAmountLabel.text = FormatChips(currentDisplayedPot);
                potAmountLabel.gameObject.SetActive(true);
            }
            else if (isHandActive)
            {
                // During active hand with no pot, show empty (not "0")
                potAmountLabel.text = "";
                potAmountLabel.gameObject.SetActive(true);
            }
            else
            {
                potAmountLabel.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Update chip stack visual to match pot amount
        /// </summary>
        private void UpdateChipStackVisual(long amount)
        {
            if (chipStackDisplay == null)
            {
                Log.W($"[PokerPotDisplayController] chipStackDisplay is NULL - wire it in Inspector!");
                return;
            }

            // Skip if amount hasn't changed
            if (amount == lastChipStackAmount)
            {
                return;
            }
            lastChipStackAmount = amount;

            if (amount > 0)
            {
                chipStackDisplay.UpdateChipStack(amount);
            }
            else
            {
                chipStackDisplay.ClearChips();
                chipStackDisplay.Hide();
            }
        }

        /// <summary>
        /// Animate pot count by gradually incrementing
        /// </summary>
        private System.Collections.IEnumerator AnimatePotCountUp(long from, long to)
        {
            float elapsed = 0f;

            while (elapsed < countUpDuration)
            {
                elapsed += Time.deltaTime;
                float t = countUpCurve.Evaluate(elapsed / countUpDuration);
                // Interpolates in double and rounds back to long, so large pots keep their
                // precision. Example: from 100 to 300 with t = 0.5 shows 200. Overshoot from the
                // curve is clamped by the final assignment after the loop.
                currentDisplayedPot = (long)Math.Round(from + (double)(to - from) * t);
                UpdateTextDisplay();
                yield return null;
            }

            // The loop can end with elapsed past the duration, so the exact target is written
            // here. This also keeps the text right when countUpDuration is zero or negative and
            // the loop never runs.
            currentDisplayedPot = to;
            UpdateTextDisplay();
            countUpCoroutine = null;
        }

        /// <summary>
        /// Animate pot chips flying to winner position
        /// </summary>
        private System.Collections.IEnumerator AnimatePotToWinnerCoroutine(Vector3 targetWorldPosition)
        {
            // Set inside the coroutine on its first step. The caller's in-flight check relies on
            // this flag.
            isPotWinAnimating = true;

            RectTransform chipStackRect = chipStackDisplay.GetComponent<RectTransform>();
            if (chipStackRect == null)
            {
                Log.E($"[PokerPotDisplayController] ChipStackDisplay has no RectTransform!");
                isPotWinAnimating = false;
                yield break;
            }

            CanvasGroup canvasGroup = chipStackDisplay.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                canvasGroup = chipStackDisplay.gameObject.AddComponent<CanvasGroup>();
            }

            // Move the pot amount label along with the chips
            RectTransform labelRect = null;
            CanvasGroup labelCanvasGroup = null;
            Vector3 labelStartPosition = Vector3.zero;
            // The label only travels with the chips if it is visible when the flight starts. A
            // hidden label stays where it is.
            bool animateLabel = potAmountLabel != null && potAmountLabel.gameObject.activeInHierarchy;

            if (animateLabel)
            {
                labelRect = potAmountLabel.rectTransform;
                labelStartPosition = labelRect.position;

                labelCanvasGroup = potAmountLabel.GetComponent<CanvasGroup>();
                if (labelCanvasGroup == null)
                {
                    labelCanvasGroup = potAmountLabel.gameObject.AddComponent<CanvasGroup>();
                }
                labelCanvasGroup.alpha = 1f; // Show the label during animation
            }

            Vector3 startPosition = chipStackRect.position;
            float elapsed = 0f;

            // Phase 1: Move chips (and label if animating) to winner
            while (elapsed < potWinAnimationDuration)
            {
                elapsed += Time.deltaTime;
                float t = potWinMoveCurve.Evaluate(elapsed / potWinAnimationDuration);
                chipStackRect.position = Vector3.Lerp(startPosition, targetWorldPosition, t);

                // Move label along with chips
                if (animateLabel)
                {
                    // The label follows the chips' displacement rather than the target point, so
                    // it keeps its offset from the stack.
                    Vector3 offset = chipStackRect.position - startPosition;
                    labelRect.position = labelStartPosition + offset;
                }

                yield return null;
            }

            chipStackRect.position = targetWorldPosition;
            if (animateLabel)
            {
                Vector3 offset = targetWorldPosition - startPosition;
                labelRect.position = labelStartPosition + offset;
            }

            // Phase 2: Fade out chips and label
            elapsed = 0f;

            while (elapsed < potWinFadeOutDuration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / potWinFadeOutDuration;
                canvasGroup.alpha = 1f - t;
                if (animateLabel)
                {
                    labelCanvasGroup.alpha = 1f - t;
                }
                yield return null;
            }

            // Alpha is restored only after the stack is cleared and hidden below, so the next pot
            // appears at full opacity.
            canvasGroup.alpha = 1f;

            // Reset position
            chipStackRect.localPosition = originalChipStackPosition;

            if (animateLabel)
            {
                labelCanvasGroup.alpha = 1f;
                labelRect.localPosition = originalPotLabelPosition;
                potAmountLabel.gameObject.SetActive(false);
            }

            chipStackDisplay.ClearChips();
            chipStackDisplay.Hide();

            // Clear pot state
            currentDisplayedPot = 0;
            targetPot = 0;
            lastChipStackAmount = 0;
            isPotWinAnimating = false;
            potWinAnimationCoroutine = null;

            // Fire event so controller knows animation is complete
            OnPotWinAnimationComplete?.Invoke();

            // Fire EventBus event for other listeners
            EventBus.Instance?.TriggerPotAnimationFinished();

        }

        private void HandleSplitFlightsComplete()
        {
            if (chipStackDisplay != null)
            {
                chipStackDisplay.ClearChips();
                chipStackDisplay.Hide();
            }

            if (potAmountLabel != null)
            {
                potAmountLabel.gameObject.SetActive(false);
            }

            currentDisplayedPot = 0;
            targetPot = 0;
            lastChipStackAmount = 0;
            isPotWinAnimating = false;
            OnPotWinAnimationComplete?.Invoke();
            EventBus.Instance?.TriggerPotAnimationFinished();
        }

        private System.Collections.IEnumerator ClearPotAfterDelay(float delay)
        {
            yield return new WaitForSeconds(delay);
            clearPotCoroutine = null;

            // Don't clear if hand is still active or animation is running
            if (isHandActive || isPotWinAnimating)
            {
                yield break;
            }

            // Stop any count-up animation
            if (countUpCoroutine != null)
            {
                StopCoroutine(countUpCoroutine);
                countUpCoroutine = null;
            }

            // Clear the pot display
            UpdateChipStackVisual(0);
            currentDisplayedPot = 0;
            targetPot = 0;
            UpdateTextDisplay();
        }

        /// <summary>
        /// Format chip amount for display
        /// </summary>
        private string FormatChips(long chips)
        {
            return LorlaVo.Managers.UtilitiesManager.FormatNumber(chips, 4);
        }
    }
}
