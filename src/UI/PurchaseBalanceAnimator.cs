using UnityEngine;
using TMPro;
using System.Collections;

namespace LorlaVo.UI
{
    /// <summary>
    /// Handles animated count changes for balance labels (Chips and Gems).
    /// </summary>
    public class PurchaseBalanceAnimator : MonoBehaviour
    {
        [Header("Balance Labels")]
        [SerializeField] private TMP_Text chipBalanceLabel;
        [SerializeField] private TMP_Text gemBalanceLabel;

        [Header("Animation Settings")]
        [SerializeField] private float countUpDuration = 1f;
        [SerializeField] private AnimationCurve countUpCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

        private Coroutine chipCountUpCoroutine;
        private Coroutine gemCountUpCoroutine;
        private long currentChipBalance = 0;
        private long currentGemBalance = 0;

        /// <summary>
        /// Update balance displays immediately without animation.
        /// </summary>
        public void UpdateBalanceImmediate(long chipBalance, long gemBalance)
        {
            currentChipBalance = chipBalance;
            currentGemBalance = gemBalance;

            if (chipBalanceLabel != null)
            {
                chipBalanceLabel.text = Managers.UtilitiesManager.FormatNumber(chipBalance, 4);
            }

            if (gemBalanceLabel != null)
            {
                gemBalanceLabel.text = Managers.UtilitiesManager.FormatNumber(gemBalance, 4);
            }
        }

        /// <summary>
        /// Animate balance changes to new values with count-up effect.
        /// </summary>
        public void AnimateBalanceUpdate(long newChipBalance, long newGemBalance)
        {
            // Stop any existing animations
            if (chipCountUpCoroutine != null)
            {
                // A stopped count leaves its label on an in-between number. The next count starts
                // from the previous target, not from that shown number.
                StopCoroutine(chipCountUpCoroutine);
            }
            if (gemCountUpCoroutine != null)
            {
                StopCoroutine(gemCountUpCoroutine);
            }

            // Start new animations
            if (currentChipBalance != newChipBalance)
            {
                chipCountUpCoroutine = StartCoroutine(
                    CountUpAnimation(chipBalanceLabel, currentChipBalance, newChipBalance, countUpDuration)
                );
            }

            // When a value is unchanged, no coroutine starts. Any count that was just stopped is
            // not resumed.
            if (currentGemBalance != newGemBalance)
            {
                gemCountUpCoroutine = StartCoroutine(
                    CountUpAnimation(gemBalanceLabel, currentGemBalance, newGemBalance, countUpDuration)
                );
            }

            // Update current balances
            currentChipBalance = newChipBalance;
            // Current balances take the target at once, so the getters return the final values
            // even while the labels are still counting.
            currentGemBalance = newGemBalance;
        }

        /// <summary>
        /// Get current chip balance.
        /// </summary>
        public long GetCurrentChipBalance()
        {
            return currentChipBalance;
        }

        /// <summary>
        /// Get current gem balance.
        /// </summary>
        public long GetCurrentGemBalance()
        {
            return currentGemBalance;
        }

        /// <summary>
        /// Animate a label's count from start value to end value.
        /// </summary>
        private IEnumerator CountUpAnimation(TMP_Text label, long startValue, long endValue, float duration)
        {
            // With no label assigned, there is nothing to animate, and the stored balance is still
            // updated by the caller.
            if (label == null)
                yield break;

            float elapsedTime = 0f;

            // When duration is zero or negative, the loop is skipped and only the exact end value
            // is written.
            while (elapsedTime < duration)
            {
                // Time.deltaTime is scaled, so a time scale of zero pauses the count.
                elapsedTime += Time.deltaTime;
                // Clamping keeps the last frame's overshoot at 1, so the curve is never sampled
                // past its end. For example, with start 100, end 200 and a curve value of 0.5, the
                // label shows 150.
                float normalizedTime = Mathf.Clamp01(elapsedTime / duration);

                // Apply animation curve for easing
                float curveValue = countUpCurve.Evaluate(normalizedTime);

                // Interpolate between start and end values
                long currentValue = (long)System.Math.Round(startValue + (double)(endValue - startValue) * curveValue);

                // Update label
                label.text = Managers.UtilitiesManager.FormatNumber(currentValue, 4);

                // The label advances one step per rendered frame.
                yield return null;
            }

            // Ensure final value is exact
            label.text = Managers.UtilitiesManager.FormatNumber(endValue, 4);
        }
    }
}
