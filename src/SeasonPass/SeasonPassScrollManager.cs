using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using LorlaVo.Utilities;

namespace LorlaVo.SeasonPass
{
    /// <summary>
    /// Legacy scrolling season pass: sizes the scroll content to the milestones, places the car
    /// marker at the player's milestone and scrolls a milestone to the middle of the view.
    /// Milestone positions come from the SeasonPassMilestoneLayoutManager on the same object.
    /// </summary>
    public class SeasonPassScrollManager : MonoBehaviour
    {
        [Header("Scroll View")]
        [SerializeField] private ScrollRect scrollRect;
        [SerializeField] private RectTransform contentContainer;

        [Header("Car")]
        [Tooltip("Marker that sits at the player's current milestone")]
        [SerializeField] private RectTransform carTransform;

        [Header("Animation")]
        [SerializeField] private float scrollAnimDuration = 0.5f;

        private SeasonPassMilestoneLayoutManager layoutManager;
        private Coroutine scrollAnimCoroutine;

        private void Awake()
        {
            layoutManager = GetComponent<SeasonPassMilestoneLayoutManager>();
            if (layoutManager == null)
            {
                Log.W("[SeasonPassScrollManager] SeasonPassMilestoneLayoutManager not found on this object");
            }
        }

        /// <summary>
        /// Makes the content wide enough for this many milestones, with the edge padding on both
        /// sides.
        /// </summary>
        public void UpdateContentWidth(int milestoneCount)
        {
            if (contentContainer == null || layoutManager == null || milestoneCount <= 0) return;

            // The first milestone's x is the edge padding, so adding it after the last milestone
            // gives the same margin on the right.
            float width = layoutManager.GetMilestoneX(milestoneCount - 1) + layoutManager.GetMilestoneX(0);
            contentContainer.sizeDelta = new Vector2(width, contentContainer.sizeDelta.y);
        }

        public void PositionCarAtMilestone(int milestoneIndex)
        {
            if (carTransform == null || layoutManager == null) return;

            carTransform.anchoredPosition = new Vector2(layoutManager.GetMilestoneX(milestoneIndex), carTransform.anchoredPosition.y);
        }

        /// <summary>
        /// Scrolls so the milestone sits in the middle of the view, clamped to the content's ends.
        /// </summary>
        public void ScrollToMilestone(int milestoneIndex, bool animate)
        {
            if (contentContainer == null || layoutManager == null) return;

            float viewportWidth = scrollRect != null && scrollRect.viewport != null
                ? scrollRect.viewport.rect.width
                : ((RectTransform)contentContainer.parent).rect.width;

            float targetContentX = layoutManager.GetMilestoneX(milestoneIndex) - viewportWidth * 0.5f;
            float maxScroll = contentContainer.rect.width - viewportWidth;
            targetContentX = Mathf.Clamp(targetContentX, 0f, Mathf.Max(0f, maxScroll));

            if (scrollAnimCoroutine != null)
            {
                StopCoroutine(scrollAnimCoroutine);
                scrollAnimCoroutine = null;
            }

            // Coroutines cannot start on an inactive object, so an inactive view jumps straight to
            // the target.
            if (animate && gameObject.activeInHierarchy)
            {
                scrollAnimCoroutine = StartCoroutine(AnimateScrollTo(targetContentX));
            }
            else
            {
                contentContainer.anchoredPosition = new Vector2(-targetContentX, contentContainer.anchoredPosition.y);
            }
        }

        private IEnumerator AnimateScrollTo(float targetContentX)
        {
            float startX = -contentContainer.anchoredPosition.x;
            float elapsed = 0f;
            if (scrollRect != null)
            {
                // A leftover fling would fight the animation.
                scrollRect.velocity = Vector2.zero;
            }

            while (elapsed < scrollAnimDuration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.SmoothStep(0f, 1f, elapsed / scrollAnimDuration);
                float currentX = Mathf.Lerp(startX, targetContentX, t);
                contentContainer.anchoredPosition = new Vector2(-currentX, contentContainer.anchoredPosition.y);
                yield return null;
            }

            contentContainer.anchoredPosition = new Vector2(-targetContentX, contentContainer.anchoredPosition.y);
            scrollAnimCoroutine = null;
        }
    }
}
