/*
 * Builds and drives a horizontally scrolling row of milestone items in which the item nearest the
 * viewport centre is drawn at full size and its neighbours shrink. Initialize stores the milestone
 * list, creates one view per entry at fixed slots, sizes the scroll content so the first and last
 * items can reach the centre, and jumps to a start index. After that, each scroll change (from
 * dragging, the arrow buttons or the scroll coroutine) recomputes item scales, the centred index,
 * the arrow states and the edge fade. The views list mirrors the milestone list index for index,
 * and every lookup depends on that alignment.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.SeasonPass
{
    /// <summary>
    /// Manages the carousel-style milestone rail for the season pass.
    /// Uses a horizontal scroll view with centered milestone templates that scale
    /// smoothly as they move away from center (iOS coverflow style).
    /// Supports dynamic data from backend with arbitrary length.
    /// </summary>
    public class SeasonPassCarouselManager : MonoBehaviour
    {
        /// <summary>
        /// Content is the ScrollRect's scrolled child; item positions are offsets from its left
        /// edge.
        /// </summary>
        [Header("Scroll View")]
        [SerializeField] private ScrollRect scrollRect;
        [SerializeField] private RectTransform contentContainer;

        /// <summary>
        /// Its RectTransform width sets the slot width used for all layout maths.
        /// </summary>
        [Header("Prefab")]
        [SerializeField] private GameObject milestonePrefab;

        [Header("Navigation")]
        [SerializeField] private Button leftArrowButton;
        [SerializeField] private Button rightArrowButton;

        /// <summary>
        /// Pixels between neighbouring item edges; one slot step is itemWidth + itemSpacing.
        /// </summary>
        [Header("Layout Settings")]
        [Tooltip("Gap between milestone items")]
        [SerializeField] private float itemSpacing = 16f;
        [Tooltip("Duration of animated scroll when using arrow buttons")]
        [SerializeField] private float scrollAnimDuration = 0.30f;

        /// <summary>
        /// An item at the centre gets centerScale, and one a full slot step or more away gets
        /// sideScale.
        /// </summary>
        [Header("Scale Settings")]
        [SerializeField] private float centerScale = 1f;
        [SerializeField] private float sideScale = 0.7905f;

        /// <summary>
        /// Pixel width of the RectMask2D soft edge, also used as the scroll distance over which
        /// each edge fade comes in.
        /// </summary>
        [Header("Scroll Edge Fade")]
        [Tooltip("Horizontal fade distance in pixels at the left/right edges of the carousel")]
        [SerializeField] private int scrollFadeSoftness = 40;

        /// <summary>
        /// Passes an index into the milestone list, not a milestone number.
        /// </summary>
        public Action<int> OnCurrentMilestoneChanged;
        /// <summary>
        /// Passes the milestone number reported by a view's claim click, not a list index.
        /// </summary>
        public Action<int> OnMilestoneClaimRequested;

        /// <summary>
        /// Index of the milestone treated as centred; scroll callbacks may move it to the nearest
        /// item.
        /// </summary>
        private int currentMilestoneIndex = 0;
        /// <summary>
        /// Handed to every view when it is created.
        /// </summary>
        private bool hasInsideTrack = false;

        /// <summary>
        /// Holds the caller's list itself, not a copy, so state changes made here are visible to
        /// the caller.
        /// </summary>
        private System.Collections.Generic.List<MilestoneData> allMilestones = new System.Collections.Generic.List<MilestoneData>();
        /// <summary>
        /// Parallel to allMilestones: slot i holds the view for milestone i, or null if the prefab
        /// had no view component.
        /// </summary>
        private System.Collections.Generic.List<CarouselMilestoneView> milestoneViews = new System.Collections.Generic.List<CarouselMilestoneView>();

        private Coroutine scrollAnimCoroutine;
        /// <summary>
        /// -1 means no view is highlighted.
        /// </summary>
        private int highlightedMilestoneIndex = -1;
        private float itemWidth = 0f;
        /// <summary>
        /// Set by SetupScrollViewFadeMask; until then UpdateScrollFadeEdges does nothing.
        /// </summary>
        private RectMask2D _scrollFadeMask;

        /// <summary>
        /// Listeners are added here and removed in OnDisable, so toggling the object never stacks
        /// duplicate handlers.
        /// </summary>
        private void OnEnable()
        {
            if (leftArrowButton != null)
            {
                leftArrowButton.onClick.AddListener(NavigateToPrevious);
            }

            if (rightArrowButton != null)
            {
                rightArrowButton.onClick.AddListener(NavigateToNext);
            }

            if (scrollRect != null)
            {
                scrollRect.onValueChanged.AddListener(OnScrollValueChanged);
            }
        }

        private void OnDisable()
        {
            if (leftArrowButton != null)
            {
                leftArrowButton.onClick.RemoveListener(NavigateToPrevious);
            }

            if (rightArrowButton != null)
            {
                rightArrowButton.onClick.RemoveListener(NavigateToNext);
            }

            if (scrollRect != null)
            {
                scrollRect.onValueChanged.RemoveListener(OnScrollValueChanged);
            }
        }

        /// <summary>
        /// Order matters: the width is needed to place the views, the content size then shifts them
        /// by the centring padding, and the canvas update refreshes the rect widths before
        /// ScrollToMilestone reads them. With a negative startIndex the view opens on the target
        /// milestone. An empty list clamps the index to 0. The highlight always marks the target
        /// milestone, even when startIndex centres a different one.
        /// </summary>
        public void Initialize(System.Collections.Generic.List<MilestoneData> milestones, bool playerHasInsideTrack, int startIndex = -1)
        {
            this.allMilestones = milestones ?? new System.Collections.Generic.List<MilestoneData>();
            this.hasInsideTrack = playerHasInsideTrack;

            if (startIndex < 0)
            {
                this.currentMilestoneIndex = FindCurrentTargetMilestone();
            }
            else
            {
                this.currentMilestoneIndex = Mathf.Clamp(startIndex, 0, Mathf.Max(0, allMilestones.Count - 1));
            }

            CalculateItemWidth();
            CreateAllMilestoneViews();
            UpdateContentSize();

            Canvas.ForceUpdateCanvases();

            ScrollToMilestone(currentMilestoneIndex, false);
            UpdateHighlight(FindCurrentTargetMilestone());
            UpdateScalesFromScrollPosition();

            UpdateNavigationButtons();

            SetupScrollViewFadeMask();
            UpdateScrollFadeEdges();
        }

        /// <summary>
        /// Navigate to a specific milestone by index in the milestones array.
        /// </summary>
        public void NavigateToMilestone(int index, bool animate = true)
        {
            // Out-of-range indices are ignored; otherwise the change event fires even when the
            // index did not change.
            if (index < 0 || index >= allMilestones.Count)
            {
                return;
            }

            currentMilestoneIndex = index;
            ScrollToMilestone(index, animate);
            UpdateNavigationButtons();
            OnCurrentMilestoneChanged?.Invoke(currentMilestoneIndex);
        }

        /// <summary>
        /// Navigate directly to the actual current target milestone.
        /// </summary>
        public void NavigateToCurrentTarget(bool animate = true)
        {
            // On an empty list this gives 0, which NavigateToMilestone then rejects.
            int targetIndex = FindCurrentTargetMilestone();
            NavigateToMilestone(targetIndex, animate);
        }

        /// <summary>
        /// Update a specific milestone's state and visual appearance.
        /// </summary>
        public void UpdateMilestoneState(int milestoneNumber, ClaimState newState)
        {
            // Looks up by milestone number and updates only the first match; unknown numbers are
            // ignored.
            int indexInArray = allMilestones.FindIndex(m => m.milestoneNumber == milestoneNumber);
            if (indexInArray >= 0)
            {
                allMilestones[indexInArray].claimState = newState;

                // The bounds and null checks cover views that failed to instantiate or were never
                // created.
                if (indexInArray < milestoneViews.Count && milestoneViews[indexInArray] != null)
                {
                    milestoneViews[indexInArray].UpdateClaimState(newState);
                }
            }
        }

        /// <summary>
        /// Show reward animation for a specific milestone.
        /// </summary>
        public void ShowRewardAnimation(int milestoneNumber, System.Collections.Generic.List<RewardData> rewards)
        {
            int indexInArray = allMilestones.FindIndex(m => m.milestoneNumber == milestoneNumber);
            if (indexInArray >= 0 && indexInArray < milestoneViews.Count && milestoneViews[indexInArray] != null)
            {
                milestoneViews[indexInArray].ShowRewardAnimation(rewards);
            }
        }

        /// <summary>
        /// Get the currently centered milestone data.
        /// </summary>
        public MilestoneData GetCurrentMilestone()
        {
            // Returns null when the list is empty.
            if (currentMilestoneIndex >= 0 && currentMilestoneIndex < allMilestones.Count)
            {
                return allMilestones[currentMilestoneIndex];
            }
            return null;
        }

        /// <summary>
        /// Get the current milestone index in the array.
        /// </summary>
        public int GetCurrentIndex()
        {
            return currentMilestoneIndex;
        }

        #region Navigation

        /// <summary>
        /// The sound and haptic feedback play only when a move is possible.
        /// </summary>
        private void NavigateToPrevious()
        {
            if (currentMilestoneIndex > 0)
            {
                AudioManager.Instance?.PlaySFX("short-click1.ogg", 1f);
                HapticsManager.Instance?.TriggerSelectionFeedback();
                NavigateToMilestone(currentMilestoneIndex - 1, true);
            }
        }

        private void NavigateToNext()
        {
            if (currentMilestoneIndex < allMilestones.Count - 1)
            {
                AudioManager.Instance?.PlaySFX("short-click1.ogg", 1f);
                HapticsManager.Instance?.TriggerSelectionFeedback();
                NavigateToMilestone(currentMilestoneIndex + 1, true);
            }
        }

        /// <summary>
        /// The arrows are disabled at the ends, and both are disabled for a list of zero or one
        /// item.
        /// </summary>
        private void UpdateNavigationButtons()
        {
            if (leftArrowButton != null)
            {
                leftArrowButton.interactable = currentMilestoneIndex > 0;
            }

            if (rightArrowButton != null)
            {
                rightArrowButton.interactable = currentMilestoneIndex < allMilestones.Count - 1;
            }
        }

        #endregion

        #region Content Layout

        /// <summary>
        /// Takes the prefab's sizeDelta.x. If that is missing or not positive, it falls back to 300
        /// pixels so the layout maths never divides by zero.
        /// </summary>
        private void CalculateItemWidth()
        {
            if (milestonePrefab != null)
            {
                RectTransform prefabRect = milestonePrefab.GetComponent<RectTransform>();
                if (prefabRect != null)
                {
                    itemWidth = prefabRect.sizeDelta.x;
                }
            }

            if (itemWidth <= 0)
            {
                itemWidth = 300f;
            }
        }

        /// <summary>
        /// Any existing views are destroyed first, so calling Initialize again rebuilds the row.
        /// </summary>
        private void CreateAllMilestoneViews()
        {
            if (milestonePrefab == null || contentContainer == null)
            {
                Log.E("[CarouselManager] Milestone prefab or content container not assigned!");
                return;
            }

            foreach (var view in milestoneViews)
            {
                if (view != null)
                {
                    Destroy(view.gameObject);
                }
            }
            milestoneViews.Clear();
            highlightedMilestoneIndex = -1;

            // A null entry is added when the component is missing, which keeps view indices
            // aligned with milestone indices.
            for (int i = 0; i < allMilestones.Count; i++)
            {
                GameObject milestoneObj = Instantiate(milestonePrefab, contentContainer);
                var view = milestoneObj.GetComponent<CarouselMilestoneView>();

                if (view != null)
                {
                    view.Initialize(allMilestones[i], hasInsideTrack);
                    view.OnClaimClicked = HandleMilestoneClaimClicked;

                    RectTransform rect = milestoneObj.GetComponent<RectTransform>();
                    if (rect != null)
                    {
                        // Anchoring to the content's left-middle makes anchoredPosition.x a
                        // distance from the content's left edge, which all the centring maths
                        // depends on.
                        rect.anchorMin = new Vector2(0, 0.5f);
                        rect.anchorMax = new Vector2(0, 0.5f);
                        rect.pivot = new Vector2(0.5f, 0.5f);

                        // These positions leave out the side padding; UpdateContentSize adds it.
                        float xPos = GetItemCenterX(i);
                        rect.anchoredPosition = new Vector2(xPos, 0);
                    }

                    milestoneViews.Add(view);
                }
                else
                {
                    Log.E("[CarouselManager] Milestone prefab missing CarouselMilestoneView component!");
                    milestoneViews.Add(null);
                }
            }
        }

        /// <summary>
        /// Pads each side by half of (viewport - item) so the first and last items can sit at the
        /// viewport centre. With 5 items of width 300, spacing 16 and a viewport of 800, the
        /// padding is 250 and the total width is 1500 + 64 + 500 = 2064.
        /// </summary>
        private void UpdateContentSize()
        {
            if (contentContainer == null || allMilestones.Count == 0)
            {
                return;
            }

            float viewportWidth = GetViewportWidth();
            float scrollPadding = (viewportWidth - itemWidth) * 0.5f;

            float totalWidth = (allMilestones.Count * itemWidth) + ((allMilestones.Count - 1) * itemSpacing) + (scrollPadding * 2f);
            contentContainer.sizeDelta = new Vector2(totalWidth, contentContainer.sizeDelta.y);

            for (int i = 0; i < milestoneViews.Count; i++)
            {
                if (milestoneViews[i] == null)
                {
                    continue;
                }

                RectTransform rect = milestoneViews[i].GetComponent<RectTransform>();
                if (rect != null)
                {
                    // With the numbers above, item 0 lands at x = 250 + 150 = 400, which is the
                    // viewport centre when the scroll is at 0.
                    float xPos = scrollPadding + GetItemCenterX(i);
                    rect.anchoredPosition = new Vector2(xPos, rect.anchoredPosition.y);
                }
            }
        }

        /// <summary>
        /// A slot is one item width plus one gap. Item 2 of width 300 with spacing 16 is centred at
        /// 2 * 316 + 150 = 782.
        /// </summary>
        private float GetItemCenterX(int index)
        {
            return index * (itemWidth + itemSpacing) + (itemWidth * 0.5f);
        }

        private void HandleMilestoneClaimClicked(int milestoneNumber)
        {
            OnMilestoneClaimRequested?.Invoke(milestoneNumber);
        }

        #endregion

        #region Scroll And Scaling

        /// <summary>
        /// Scales are updated before the centred index is recomputed, and the fade edges last.
        /// </summary>
        private void OnScrollValueChanged(Vector2 scrollPos)
        {
            UpdateScalesFromScrollPosition();
            UpdateCurrentIndexFromScroll();
            UpdateNavigationButtons();
            UpdateScrollFadeEdges();
        }

        /// <summary>
        /// Turns off any stencil Mask and its Image on the viewport and uses a RectMask2D, whose
        /// softness gives the faded horizontal edges.
        /// </summary>
        private void SetupScrollViewFadeMask()
        {
            if (scrollRect == null || scrollRect.viewport == null)
            {
                return;
            }

            GameObject viewportGO = scrollRect.viewport.gameObject;
            
            Mask existingMask = viewportGO.GetComponent<Mask>();
            if (existingMask != null)
            {
                existingMask.enabled = false;
            }
            
            Image viewportImage = viewportGO.GetComponent<Image>();
            if (viewportImage != null)
            {
                viewportImage.enabled = false;
            }
            
            RectMask2D mask2D = viewportGO.GetComponent<RectMask2D>();
            if (mask2D == null)
            {
                mask2D = viewportGO.AddComponent<RectMask2D>();
            }

            mask2D.softness = new Vector2Int(scrollFadeSoftness, 0);
            _scrollFadeMask = mask2D;
        }

        /// <summary>
        /// Negative padding pushes the soft edge outside the visible area, so an edge only fades
        /// once content is scrolled past it. With softness 40 and 10 pixels scrolled, leftFade is
        /// 0.25 and the left padding is -30. From 40 pixels on, the padding is 0 and the fade is
        /// full.
        /// </summary>
        private void UpdateScrollFadeEdges()
        {
            if (_scrollFadeMask == null || scrollRect == null || contentContainer == null)
            {
                return;
            }

            float viewportWidth = GetViewportWidth();
            float maxScroll = contentContainer.rect.width - viewportWidth;

            // When the content fits in the viewport, both fades are pushed fully out.
            if (maxScroll <= 0f)
            {
                _scrollFadeMask.padding = new Vector4(-scrollFadeSoftness, 0f, -scrollFadeSoftness, 0f);
                return;
            }

            float currentScroll = scrollRect.horizontalNormalizedPosition * maxScroll;
            float remainingScroll = maxScroll - currentScroll;

            float leftFade = Mathf.Clamp01(currentScroll / scrollFadeSoftness);
            float rightFade = Mathf.Clamp01(remainingScroll / scrollFadeSoftness);

            float leftPadding = -(1f - leftFade) * scrollFadeSoftness;
            float rightPadding = -(1f - rightFade) * scrollFadeSoftness;

            _scrollFadeMask.padding = new Vector4(leftPadding, 0f, rightPadding, 0f);
        }

        /// <summary>
        /// The scale falls linearly from centerScale to sideScale over one slot step. With a step
        /// of 316, an item 158 pixels off centre has a normalized distance of 0.5 and gets scale
        /// 0.89525 with the default settings.
        /// </summary>
        private void UpdateScalesFromScrollPosition()
        {
            if (milestoneViews.Count == 0 || scrollRect == null)
            {
                return;
            }

            float viewportWidth = GetViewportWidth();
            float viewportCenterX = GetViewportCenterX();
            float maxDistancePixels = itemWidth + itemSpacing;

            for (int i = 0; i < milestoneViews.Count; i++)
            {
                if (milestoneViews[i] == null)
                {
                    continue;
                }

                RectTransform rect = milestoneViews[i].GetComponent<RectTransform>();
                if (rect == null)
                {
                    continue;
                }

                float itemCenterX = rect.anchoredPosition.x;
                float pixelDistanceFromCenter = Mathf.Abs(itemCenterX - viewportCenterX);
                float normalizedDistance = Mathf.Clamp01(pixelDistanceFromCenter / maxDistancePixels);

                float scale = Mathf.Lerp(centerScale, sideScale, normalizedDistance);
                milestoneViews[i].SetScale(scale);
            }
        }

        /// <summary>
        /// Picks the item whose centre is nearest the viewport centre. On a tie the earlier index
        /// wins because the comparison is strict. If no view is usable, the index stays as it was.
        /// The event fires only when the index actually changes.
        /// </summary>
        private void UpdateCurrentIndexFromScroll()
        {
            float viewportCenterX = GetViewportCenterX();
            float closestDistance = float.MaxValue;
            int newCurrentIndex = currentMilestoneIndex;

            for (int i = 0; i < milestoneViews.Count; i++)
            {
                if (milestoneViews[i] == null)
                {
                    continue;
                }

                RectTransform rect = milestoneViews[i].GetComponent<RectTransform>();
                if (rect == null)
                {
                    continue;
                }

                float itemCenterX = rect.anchoredPosition.x;
                float distance = Mathf.Abs(itemCenterX - viewportCenterX);

                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    newCurrentIndex = i;
                }
            }

            if (newCurrentIndex != currentMilestoneIndex)
            {
                currentMilestoneIndex = newCurrentIndex;
                OnCurrentMilestoneChanged?.Invoke(currentMilestoneIndex);
            }
        }

        /// <summary>
        /// The negated content x is the scroll distance from the left edge, so adding half the
        /// viewport gives the viewport centre in item coordinates. A missing container gives 0.
        /// </summary>
        private float GetViewportCenterX()
        {
            if (contentContainer == null)
            {
                return 0f;
            }

            float viewportWidth = GetViewportWidth();
            return -contentContainer.anchoredPosition.x + (viewportWidth * 0.5f);
        }

        /// <summary>
        /// Any running scroll animation is stopped first, so only one coroutine moves the content
        /// at a time. The item is centred by shifting the content left by (itemCenterX -
        /// viewport/2), clamped to the scrollable range. With the 2064-pixel example, item 2 sits
        /// at 1032, which gives 632 within a maximum of 1264.
        /// </summary>
        private void ScrollToMilestone(int index, bool animate)
        {
            if (scrollRect == null || contentContainer == null || allMilestones.Count == 0)
            {
                return;
            }
            if (index < 0 || index >= milestoneViews.Count || milestoneViews[index] == null)
            {
                return;
            }

            float viewportWidth = GetViewportWidth();
            RectTransform target = milestoneViews[index].GetComponent<RectTransform>();
            if (target == null)
            {
                return;
            }

            float itemCenterX = target.anchoredPosition.x;
            float targetContentX = itemCenterX - (viewportWidth * 0.5f);

            float maxScroll = contentContainer.rect.width - viewportWidth;
            targetContentX = Mathf.Clamp(targetContentX, 0f, Mathf.Max(0f, maxScroll));

            if (scrollAnimCoroutine != null)
            {
                StopCoroutine(scrollAnimCoroutine);
                scrollAnimCoroutine = null;
            }

            // Coroutines cannot start on an inactive object, so an inactive carousel jumps
            // straight to the position.
            if (animate && gameObject.activeInHierarchy)
            {
                scrollAnimCoroutine = StartCoroutine(AnimateScrollTo(targetContentX));
            }
            else
            {
                contentContainer.anchoredPosition = new Vector2(-targetContentX, contentContainer.anchoredPosition.y);
                UpdateScalesFromScrollPosition();
            }
        }

        /// <summary>
        /// Zeroing the ScrollRect velocity stops leftover drag inertia from pushing the content
        /// while the tween runs.
        /// </summary>
        private IEnumerator AnimateScrollTo(float targetContentX)
        {
            float startX = -contentContainer.anchoredPosition.x;
            float elapsed = 0f;
            scrollRect.velocity = Vector2.zero;

            // SmoothStep eases the move and clamps t at 1 when elapsed overshoots. A duration of 0
            // skips the loop and goes straight to the final snap.
            while (elapsed < scrollAnimDuration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.SmoothStep(0f, 1f, elapsed / scrollAnimDuration);
                float currentX = Mathf.Lerp(startX, targetContentX, t);
                contentContainer.anchoredPosition = new Vector2(-currentX, contentContainer.anchoredPosition.y);
                UpdateScalesFromScrollPosition();
                yield return null;
            }

            // The final assignment lands exactly on the target whatever the last frame's time step
            // was.
            contentContainer.anchoredPosition = new Vector2(-targetContentX, contentContainer.anchoredPosition.y);
            UpdateScalesFromScrollPosition();
            scrollAnimCoroutine = null;
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Clears the previous highlight before setting the new one, so at most one view is
        /// highlighted; a repeated index does nothing.
        /// </summary>
        private void UpdateHighlight(int targetIndex)
        {
            if (highlightedMilestoneIndex == targetIndex)
            {
                return;
            }

            if (highlightedMilestoneIndex >= 0 && highlightedMilestoneIndex < milestoneViews.Count && milestoneViews[highlightedMilestoneIndex] != null)
            {
                milestoneViews[highlightedMilestoneIndex].SetHighlighted(false);
            }

            if (targetIndex >= 0 && targetIndex < milestoneViews.Count && milestoneViews[targetIndex] != null)
            {
                milestoneViews[targetIndex].SetHighlighted(true);
            }

            highlightedMilestoneIndex = targetIndex;
        }

        /// <summary>
        /// Falls back to 800 pixels when no viewport is assigned.
        /// </summary>
        private float GetViewportWidth()
        {
            if (scrollRect != null && scrollRect.viewport != null)
            {
                return scrollRect.viewport.rect.width;
            }
            return 800f;
        }

        /// <summary>
        /// The target is the first milestone that is Available or Locked, so everything before it
        /// is in some other state. When no milestone matches, the last index is used, and an empty
        /// list gives 0.
        /// </summary>
        private int FindCurrentTargetMilestone()
        {
            for (int i = 0; i < allMilestones.Count; i++)
            {
                if (allMilestones[i].claimState == ClaimState.Available)
                {
                    return i;
                }
                if (allMilestones[i].claimState == ClaimState.Locked)
                {
                    return i;
                }
            }

            return allMilestones.Count > 0 ? allMilestones.Count - 1 : 0;
        }
        #endregion

        /// <summary>
        /// Destroys the instantiated item objects along with this manager.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var view in milestoneViews)
            {
                if (view != null)
                {
                    Destroy(view.gameObject);
                }
            }
            milestoneViews.Clear();
        }
    }
}
