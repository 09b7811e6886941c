/*
 * Animates one side pot's chip visual splitting into per-winner stacks that fly to their targets
 * and then fade out. Configure supplies the source stack, its label and the timing; Play then
 * fills pooled copies with each winner's amount at the source position, hides the source, moves
 * the copies along the curve, fades them and calls the completion callback. The stack, canvas
 * group and label lists grow to the largest target count seen and are reused across plays.
 * Starting a new Play or disabling the component cuts a running flight short and clears the pool
 * first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using LorlaVo.Managers;
using LorlaVo.UI;
using LorlaVo.Utilities;

namespace LorlaVo.Poker.UI
{
    /// <summary>
    /// Animates chip stacks from side pots to player stacks
    /// </summary>
    public class PotSplitFlightAnimator : MonoBehaviour
    {
        /// <summary>
        /// Defaults used until Configure overrides them; both are in seconds.
        /// </summary>
        private float moveDuration = 0.6f;
        private float fadeDuration = 0.3f;
        /// <summary>
        /// Maps normalized time 0..1 to the interpolation factor for the move; only a non-null
        /// curve passed to Configure replaces it.
        /// </summary>
        private AnimationCurve moveCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        ChipStackDisplay sourceStack;
        TextMeshProUGUI sourceLabel;
        Coroutine flightCoroutine;

        /// <summary>
        /// Index-aligned lists: entry i of flightPool, flightCanvasGroups and flightLabels all
        /// belong to the same flight object, and a label slot is null when there was no source
        /// label to clone.
        /// </summary>
        private readonly List<ChipStackDisplay> flightPool = new List<ChipStackDisplay>();
        private readonly List<CanvasGroup> flightCanvasGroups = new List<CanvasGroup>();
        private readonly List<TextMeshProUGUI> flightLabels = new List<TextMeshProUGUI>();
        /// <summary>
        /// Kept outside the coroutine so it can be fired either at the normal end of the flight or
        /// from OnDisable when the flight is cut short.
        /// </summary>
        private Action pendingOnComplete;

        /// <summary>
        /// True from Play until the coroutine finishes or the component is disabled.
        /// </summary>
        public bool IsPlaying => flightCoroutine != null;

        #region Public API

        /// <summary>
        /// Prepare the animator to animate from a specific side pot.
        /// </summary>
        public void Configure(
            ChipStackDisplay source,
            TextMeshProUGUI label,
            float moveDur,
            float fadeDur,
            AnimationCurve curve)
        {
            sourceStack = source;
            sourceLabel = label;
            moveDuration = moveDur;
            fadeDuration = fadeDur;
            
            // A null curve keeps whatever curve was in use before.
            if (curve != null)
                moveCurve = curve;
        }
        
        /// <summary>
        /// Animate an award from the configured side pot to one or more winners.
        /// Every winner receives a real-amount flight stack from the same side-pot
        /// visual so no distributed value is hidden or recreated only at the target.
        /// </summary>
        public void Play(IReadOnlyList<PotFlightTarget> targets, Action onComplete)
        {
            // With nothing to animate, the callback still runs at once, so a caller that continues
            // on completion is not left waiting.
            if (sourceStack == null || targets == null || targets.Count == 0)
            {
                Log.W("[PotSplitFlightAnimator] Play called without source stack or targets");
                onComplete?.Invoke();
                return;
            }

            // A flight already running is stopped and its pool cleared before reuse; its pending
            // callback is overwritten by the new one without being invoked.
            if (flightCoroutine != null)
            {
                StopCoroutine(flightCoroutine);
                ResetFlights();
            }

            pendingOnComplete = onComplete;
            flightCoroutine = StartCoroutine(PlayCoroutine(targets));
        }

        IEnumerator PlayCoroutine(IReadOnlyList<PotFlightTarget> targets)
        {
            EnsureFlightStacks(targets.Count);

            Vector3 startPosition = sourceStack.transform.position;
            // Each flight label starts at the same offset from its stack that the source label had
            // from the source stack, e.g. 40 units above; because the label is parented to its
            // flight stack, it then moves with it.
            Vector3 labelOffset = sourceLabel != null
                ? sourceLabel.transform.position - startPosition
                : Vector3.zero;

            for (int i = 0; i < targets.Count; i++)
            {
                ChipStackDisplay stack = flightPool[i];
                stack.transform.position = startPosition;
                flightCanvasGroups[i].alpha = 1f;
                stack.UpdateChipStack(targets[i].Amount);

                TextMeshProUGUI label = flightLabels[i];
                if (label != null)
                {
                    label.text = UtilitiesManager.FormatNumber(targets[i].Amount);
                    label.transform.position = startPosition + labelOffset;
                    label.gameObject.SetActive(true);
                }
            }

            // The source is hidden after the copies carry their amounts, so during the move the
            // value is shown only by the flight stacks.
            sourceStack.Hide();
            if (sourceLabel != null)
                sourceLabel.gameObject.SetActive(false);

            float elapsed = 0f;
            // Progress uses scaled Time.deltaTime, so it follows Time.timeScale; the ratio is
            // clamped so the last frame evaluates the curve at exactly 1 (at 60 fps a 0.6 s move
            // takes about 36 frames).
            while (elapsed < moveDuration)
            {
                elapsed += Time.deltaTime;
                float t = moveCurve.Evaluate(Mathf.Clamp01(elapsed / moveDuration));
                for (int i = 0; i < targets.Count; i++)
                    flightPool[i].transform.position = Vector3.Lerp(startPosition, targets[i].WorldPosition, t);
                yield return null;
            }

            // Snaps to the exact targets, which also covers a moveDuration of zero or less, when
            // the loop above never runs.
            for (int i = 0; i < targets.Count; i++)
                flightPool[i].transform.position = targets[i].WorldPosition;

            // Fade out
            elapsed = 0f;
            // Alpha falls linearly from 1 to 0; since each label is a child of its stack, the
            // stack's CanvasGroup fades the label too.
            while (elapsed < fadeDuration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / fadeDuration);
                for (int i = 0; i < targets.Count; i++)
                    flightCanvasGroups[i].alpha = 1f - t;
                yield return null;
            }

            // Pool reset and handle cleared before the callback runs, so a callback that calls
            // Play again starts from an idle state.
            ResetFlights();
            flightCoroutine = null;
            Action completion = pendingOnComplete;
            pendingOnComplete = null;
            completion?.Invoke();
        }

        /// <summary>
        /// Grows the pool to at least count entries and never shrinks it.
        /// </summary>
        void EnsureFlightStacks(int count)
        {
            while (flightPool.Count < count)
            {
                // Parented to the source's parent with local values kept, so the copies sit in the
                // same canvas and layout space as the source.
                GameObject stackObject = new GameObject($"PotFlightStack_{flightPool.Count}", typeof(RectTransform));
                stackObject.transform.SetParent(sourceStack.transform.parent, false);
                ChipStackDisplay stack = stackObject.AddComponent<ChipStackDisplay>();
                stack.CopyLayoutFrom(sourceStack);
                CanvasGroup canvasGroup = stackObject.AddComponent<CanvasGroup>();
                flightPool.Add(stack);
                flightCanvasGroups.Add(canvasGroup);
                flightLabels.Add(CreateFlightLabel(stackObject.transform));
                stackObject.SetActive(false);
            }

            // Fills in label slots that are null, e.g. entries created while no source label was
            // configured.
            for (int i = 0; i < flightPool.Count; i++)
            {
                if (flightLabels[i] == null)
                    flightLabels[i] = CreateFlightLabel(flightPool[i].transform);
            }
        }

        /// <summary>
        /// Clones the source label under the given flight stack; returns null when there is no
        /// source label or the clone has no TextMeshProUGUI.
        /// </summary>
        TextMeshProUGUI CreateFlightLabel(Transform flightParent)
        {
            if (sourceLabel == null)
                return null;

            GameObject labelObject = UnityEngine.Object.Instantiate(sourceLabel.gameObject, flightParent);
            labelObject.name = "ShareAmountLabel";
            TextMeshProUGUI label = labelObject.GetComponent<TextMeshProUGUI>();
            if (label == null)
            {
                UnityEngine.Object.Destroy(labelObject);
                return null;
            }

            // A cloned CanvasGroup may carry the source's faded alpha; forcing it to 1 keeps the
            // clone visible.
            CanvasGroup canvasGroup = labelObject.GetComponent<CanvasGroup>();
            if (canvasGroup != null)
                canvasGroup.alpha = 1f;

            RectTransform labelTransform = label.rectTransform;
            RectTransform sourceTransform = sourceLabel.rectTransform;
            // Centered anchors plus the source's pivot and rect size make the clone keep the
            // source's size regardless of how the flight stack is laid out.
            labelTransform.anchorMin = new Vector2(0.5f, 0.5f);
            labelTransform.anchorMax = new Vector2(0.5f, 0.5f);
            labelTransform.pivot = sourceTransform.pivot;
            labelTransform.sizeDelta = sourceTransform.rect.size;
            labelObject.SetActive(false);
            return label;
        }

        /// <summary>
        /// Returns every pooled object to an idle, hidden, fully opaque state; destroyed stacks
        /// compare equal to null in Unity and are skipped.
        /// </summary>
        void ResetFlights()
        {
            for (int i = 0; i < flightPool.Count; i++)
            {
                if (flightPool[i] == null)
                    continue;
                flightPool[i].ClearChips();
                flightCanvasGroups[i].alpha = 1f;
                if (flightLabels[i] != null)
                    flightLabels[i].gameObject.SetActive(false);
                flightPool[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// When the component is disabled mid-flight, the pool is cleared and the pending callback
        /// still fires once.
        /// </summary>
        void OnDisable()
        {
            if (flightCoroutine != null)
            {
                StopCoroutine(flightCoroutine);
                flightCoroutine = null;
                ResetFlights();

                Action completion = pendingOnComplete;
                pendingOnComplete = null;
                completion?.Invoke();
            }
        }
        #endregion
    }
}
