using System;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;

namespace LorlaVo.UI
{
    /// <summary>
    /// UI drag component that enables a swipe-up-to-dismiss gesture.
    ///
    /// On drag end, if the upward distance exceeds <see cref="dismissThreshold"/>,
    /// the element animates off and the <see cref="OnSwipeDismissed"/> event fires
    /// so the parent controller can run its normal close animation. Otherwise the
    /// element snaps back to its original position.
    /// </summary>
    public class SwipeToDismiss : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        [Header("Swipe Settings")]
        [Tooltip("Minimum upward drag distance (px) to trigger dismiss")]
        [SerializeField] private float dismissThreshold = 80f;
        [Tooltip("Duration of the fly-off animation after release")]
        [SerializeField] private float dismissAnimDuration = 0.2f;
        [Tooltip("How far off-screen to animate (px)")]
        [SerializeField] private float dismissDistance = 400f;
        [Tooltip("Minimum drag distance before swipe is recognized (prevents accidental swipes from taps)")]
        [SerializeField] private float dragDeadzone = 10f;

        private RectTransform slideTarget;
        private CanvasGroup canvasGroup;
        private Vector2 restPosition;
        private float startRestAlpha;

        private bool isDragging;
        private bool isVerticalSwipe;
        private Vector2 dragStartPos;
        private Coroutine dismissCoroutine;

        /// <summary>
        /// Fired when the drag release exceeds dismissThreshold.
        /// The parent should handle the actual close animation.
        /// </summary>
        public event Action OnSwipeDismissed;

        /// <summary>
        /// Called by the parent controller to set up the swipe target.
        /// </summary>
        public void Initialize(RectTransform target, CanvasGroup cg, Vector2 restPos)
        {
            slideTarget = target;
            canvasGroup = cg;
            restPosition = restPos;
            // Fixed at 1, whatever the CanvasGroup's alpha was at setup, so a snap-back always
            // restores full opacity.
            startRestAlpha = 1f;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // Until Initialize is called, drags are ignored, and isDragging stays false so the
            // later handlers do nothing too.
            if (slideTarget == null || canvasGroup == null) return;

            dragStartPos = eventData.position;
            isDragging = true;
            isVerticalSwipe = false;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!isDragging || slideTarget == null) return;

            Vector2 delta = eventData.position - dragStartPos;

            // Determine swipe direction once dragged past deadzone
            if (!isVerticalSwipe)
            {
                // Small moves neither move the panel nor decide the direction, so a tap with
                // slight jitter is not read as a swipe.
                if (delta.magnitude < dragDeadzone) return;

                // Must be moving primarily vertically to count as vertical swipe
                if (Mathf.Abs(delta.y) < Mathf.Abs(delta.x))
                {
                    // Once cancelled, the gesture stays off until the next OnBeginDrag. A drag
                    // that starts sideways cannot turn vertical later.
                    isDragging = false;
                    return;
                }

                isVerticalSwipe = true;
            }

            // Clamp to upward only
            float upwardOffset = Mathf.Max(0f, delta.y);

            slideTarget.anchoredPosition = restPosition + new Vector2(0f, upwardOffset);

            // Fade out as it moves up
            float ratio = Mathf.Clamp01(upwardOffset / dismissThreshold);
            // Fading reaches its floor of 0.3 at the threshold. For example, a 40 px drag with an
            // 80 px threshold gives alpha 0.65.
            canvasGroup.alpha = Mathf.Lerp(startRestAlpha, 0.3f, ratio);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!isDragging || !isVerticalSwipe || slideTarget == null)
            {
                isDragging = false;
                return;
            }

            isDragging = false;

            // Measured from the release point, not the last clamped position, so dragging down
            // gives 0 and the panel snaps back.
            float currentUpward = Mathf.Max(0f, eventData.position.y - dragStartPos.y);

            if (currentUpward >= dismissThreshold)
            {
                // Animate off, then notify the parent
                if (dismissCoroutine != null) StopCoroutine(dismissCoroutine);
                dismissCoroutine = StartCoroutine(AnimateDismiss());
            }
            else
            {
                // Snap back
                if (dismissCoroutine != null) StopCoroutine(dismissCoroutine);
                dismissCoroutine = StartCoroutine(AnimateSnapBack());
            }
        }

        private IEnumerator AnimateDismiss()
        {
            Vector2 startPos = slideTarget.anchoredPosition;
            float startAlpha = canvasGroup.alpha;
            Vector2 endPos = restPosition + new Vector2(0f, dismissDistance);

            float elapsed = 0f;
            // A zero or negative duration skips the loop. Alpha is then set to 0 without moving
            // the panel, and the event still fires.
            while (elapsed < dismissAnimDuration)
            {
                elapsed += Time.deltaTime;
                // t can pass 1 on the last frame. Lerp clamps, so the panel ends exactly at
                // endPos.
                float t = elapsed / dismissAnimDuration;
                slideTarget.anchoredPosition = Vector2.Lerp(startPos, endPos, t);
                canvasGroup.alpha = Mathf.Lerp(startAlpha, 0f, t);
                yield return null;
            }

            canvasGroup.alpha = 0f;
            // Cleared before the event fires, so a handler can start a new drag or disable this
            // object without stopping a finished coroutine.
            dismissCoroutine = null;

            // Notify parent to run its own close animation and cleanup
            OnSwipeDismissed?.Invoke();
        }

        private IEnumerator AnimateSnapBack()
        {
            Vector2 startPos = slideTarget.anchoredPosition;
            float startAlpha = canvasGroup.alpha;
            float duration = 0.15f;

            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.SmoothStep(0f, 1f, elapsed / duration);
                slideTarget.anchoredPosition = Vector2.Lerp(startPos, restPosition, t);
                canvasGroup.alpha = Mathf.Lerp(startAlpha, startRestAlpha, t);
                yield return null;
            }

            slideTarget.anchoredPosition = restPosition;
            canvasGroup.alpha = startRestAlpha;
            dismissCoroutine = null;
        }

        private void OnDisable()
        {
            isDragging = false;
            // Unity stops coroutines on disable anyway; clearing the handle keeps the later
            // StopCoroutine checks consistent. A panel disabled mid-animation keeps its partial
            // position and alpha.
            if (dismissCoroutine != null)
            {
                StopCoroutine(dismissCoroutine);
                dismissCoroutine = null;
            }
        }
    }
}
