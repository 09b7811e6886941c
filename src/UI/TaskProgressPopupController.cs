using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using LorlaVo.Managers;
using LorlaVo.Utilities;


namespace LorlaVo.UI
{
    /// <summary>
    /// Controls the task completion progress popup animation.
    /// Handles slide-in, fill all progress meters incrementally, hold, and slide-out.
    /// </summary>
    public class TaskProgressPopupController : MonoBehaviour, IPointerClickHandler
    {
        [Header("UI References")]
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private RectTransform popupContainer;
        [SerializeField] private TextMeshProUGUI taskNameLabel;
        [SerializeField] private RectTransform progressContainer;
        [SerializeField] private TextMeshProUGUI rewardLabel;
        [SerializeField] private TextMeshProUGUI rewardIcon;
        [SerializeField] private TextMeshProUGUI levelLabel;

        [Header("Progress Meter")]
        [SerializeField] private Sprite progressMeterSprite;

        [SerializeField] private Vector2 meterSize = new Vector2(10, 22);
        [SerializeField] private float meterSpacing = 2f;
        [SerializeField] private Color meterFilledColor = new Color(0.216f, 0.243f, 0.596f, 1f);
        [SerializeField] private Color meterEmptyColor = new Color(0.3f, 0.3f, 0.3f, 0.5f);

        [Header("Animation Settings")]
        [SerializeField] private float slideInDuration = 0.3f;
        [SerializeField] private float progressFillDuration = 0.8f;
        [SerializeField] private float holdDuration = 1.5f;  // Now a maximum — tapping anywhere dismisses immediately.
        [Tooltip("Shortened hold used when HurryCheck reports another popup is waiting for the shared slot")]
        [SerializeField] private float hurriedHoldDuration = 0.75f;
        [SerializeField] private float fadeOutDuration = 0.5f;
        [SerializeField] private float slideDistance = 130f;  // Height of popup for slide animations


        private const int TOTAL_METERS = 10;
        public Func<bool> HurryCheck;

        private List<Image> progressMeters = new List<Image>();
        private Coroutine currentAnimation;
        public event Action OnPopupTapped;
        public event Action OnPopupDismissed;

        // Track original position of LevelLabel to restore it after other popups modify it
        private Vector2 levelLabelOriginalPosition;
        private bool levelLabelPositionCaptured = false;

        // Level-up meter sprites loaded from Resources
        private Sprite[] levelMeterSprites;

        // Maps lowercase reward-type strings to LorlaVoIcons character codes
        private static readonly Dictionary<string, string> rewardIconCharMap = new Dictionary<string, string>
        {
            { "chips", "c" },
            { "balance", "c" },
            { "gems", "f" },
            { "flash", "f" },
            { "action_points", "a" }
        };

        // Dismiss state
        private bool isClickable = false;

        // Swipe-to-dismiss
        private SwipeToDismiss swipeToDismiss;
        private RectTransform cachedSlideTarget;
        private Vector2 canonicalRestPos;
        private bool restPosCaptured = false;

        private void Awake()
        {
            ValidateReferences();
            
            // Capture original position of LevelLabel if not already captured
            if (levelLabel != null && !levelLabelPositionCaptured)
            {
                var rect = levelLabel.GetComponent<RectTransform>();
                if (rect != null)
                {
                    levelLabelOriginalPosition = rect.anchoredPosition;
                    levelLabelPositionCaptured = true;
                }
            }

            // Ensure canvas group starts hidden
            if (canvasGroup != null)
            {
                canvasGroup.blocksRaycasts = false;
            }
        }

        private void OnDestroy()
        {
            // Stop any running animation
            if (currentAnimation != null)
            {
                StopCoroutine(currentAnimation);
                currentAnimation = null;
            }

            // Clean up progress meters to prevent memory leaks
            progressMeters.Clear();
        }

        /// <summary>
        /// Show the popup with task completion information
        /// </summary>
        public void ShowTaskCompleted(string taskName, string rewardType, long rewardAmount, float previousProgress = 0.8f, int level = 0)
        {
            // Always stop any existing animation before starting a new one
            if (currentAnimation != null)
            {
                // currentAnimation is overwritten below, so the stopped coroutine never runs its
                // cleanup. The new animation takes over all state, including position.
                StopAllCoroutines();
            }
            DisableSwipeToDismiss();

            // Update task name label
            if (taskNameLabel != null)
                taskNameLabel.text = taskName;

            // Update level label (level-up popup only) and restore original position
            if (levelLabel != null)
            {
                var rect = levelLabel.GetComponent<RectTransform>();
                
                // Capture original position if not already captured (fallback for edge cases)
                if (!levelLabelPositionCaptured && rect != null)
                {
                    levelLabelOriginalPosition = rect.anchoredPosition;
                    levelLabelPositionCaptured = true;
                }

                // A level of 0 or below hides the level label.
                if (level > 0)
                {
                    levelLabel.text = level.ToString();
                    levelLabel.gameObject.SetActive(true);
                    
                    // Restore original position (another popup may have moved it)
                    if (levelLabelPositionCaptured && rect != null)
                    {
                        rect.anchoredPosition = levelLabelOriginalPosition;
                    }
                }
                else
                {
                    levelLabel.gameObject.SetActive(false);
                }
            }

            // Update reward label
            if (rewardLabel != null)
            {
                rewardLabel.text = FormatRewardText(rewardType, rewardAmount);
            }

            // Update reward icon
            UpdateRewardIcon(rewardType);

            // Calculate how many meters should already be filled (before animation starts)
            int initialFilledMeters = Mathf.FloorToInt(previousProgress * TOTAL_METERS);
            // A previousProgress of 1 or more still leaves the last meter empty, so at least one
            // meter always animates. Example: 0.85 gives floor(8.5) = 8 pre-filled, 2 animated;
            // 1.0 gives 10, clamped to 9.
            initialFilledMeters = Mathf.Clamp(initialFilledMeters, 0, TOTAL_METERS - 1);

            // Activate popup
            gameObject.SetActive(true);

            // Play popup appearance sound
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("special-achievement4", 1f);
            }

            // Clear any existing meters first (in case popup was reused)
            ClearProgressMeters();

            // Create all 10 progress meters (empty or filled based on previous progress)
            CreateAllProgressMeters(initialFilledMeters, level);

            // Snap back to the captured rest position before animating, since a stopped coroutine
            // or a swipe may have left the container mid-slide.
            var slideTarget = EnsureSlideTarget();
            if (slideTarget != null) slideTarget.anchoredPosition = canonicalRestPos;

            // Start animation
            currentAnimation = StartCoroutine(AnimatePopup(initialFilledMeters));
        }

        /// <summary>
        /// Force hide the popup
        /// </summary>
        public void Hide()
        {
            if (currentAnimation != null)
            {
                StopCoroutine(currentAnimation);
                currentAnimation = null;
            }

            isClickable = false;

            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0f;
                canvasGroup.blocksRaycasts = false;
            }

            if (cachedSlideTarget != null && restPosCaptured)
            {
                cachedSlideTarget.anchoredPosition = canonicalRestPos;
            }

            gameObject.SetActive(false);
        }

        /// <summary>
        /// Handle pointer click/tap on the popup - triggers immediate dismissal
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            // Taps count only during the hold phase. isClickable is false during slide-in, fill
            // and slide-out.
            if (!isClickable) return;

            // Prevent re-entry
            isClickable = false;

            if (currentAnimation != null)
            {
                StopCoroutine(currentAnimation);
                currentAnimation = null;
            }
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0f;
                canvasGroup.blocksRaycasts = false;
            }
            gameObject.SetActive(false);

            // Cancel any slide-out movement so the next popup starts from rest
            var slideTarget = EnsureSlideTarget();
            if (slideTarget != null)
            {
                // Reset the scale as well as the position, since a swipe gesture may have changed
                // localScale on this target.
                slideTarget.localScale = Vector3.one;
                if (restPosCaptured)
                {
                    slideTarget.anchoredPosition = canonicalRestPos;
                }
            }

            // A tap raises OnPopupTapped but not OnPopupDismissed. Listeners must handle both to
            // learn when the popup is gone.
            OnPopupTapped?.Invoke();
        }

        #region Swipe Dismissal

        /// <summary>
        /// Enable swipe-to-dismiss on this popup.
        /// Call after initial animation completes so animation conflicts are avoided.
        /// </summary>
        private void EnableSwipeToDismiss(RectTransform slideTarget, Vector2 restPos)
        {
            if (swipeToDismiss == null)
            {
                swipeToDismiss = gameObject.AddComponent<SwipeToDismiss>();
            }
            swipeToDismiss.Initialize(slideTarget, canvasGroup, restPos);
            // Subscribe only after the fade-in and fill. DisableSwipeToDismiss unsubscribes, so
            // each show adds exactly one handler as long as every path disables swipe first.
            swipeToDismiss.OnSwipeDismissed += OnSwipedAway;
            swipeToDismiss.enabled = true;
        }

        /// <summary>
        /// Disable swipe-to-dismiss (called before normal dismissal to avoid conflict).
        /// </summary>
        private void DisableSwipeToDismiss()
        {
            if (swipeToDismiss != null)
            {
                swipeToDismiss.OnSwipeDismissed -= OnSwipedAway;
                swipeToDismiss.enabled = false;
            }
        }

        /// <summary>
        /// Called when the user swipes the popup off-screen.
        /// </summary>
        private void OnSwipedAway()
        {
            DisableSwipeToDismiss();
            isClickable = false;
            // Hide clears currentAnimation and deactivates the object. OnPopupDismissed is raised
            // after that, so a listener may show the next popup right away.
            Hide();
            OnPopupDismissed?.Invoke();
        }

        #endregion

        #region Animation

        /// <summary>
        /// Returns the currently authoritative slide target RectTransform, caching it on first call.
        /// Callers that need to reset position before starting an animation should use this.
        /// </summary>
        private RectTransform EnsureSlideTarget()
        {
            if (cachedSlideTarget == null)
                cachedSlideTarget = popupContainer != null ? popupContainer : GetComponent<RectTransform>();

            // The rest position is captured only once, on the first call. Any later call to this
            // method must not happen while the target is off its rest spot, or that offset would
            // become the new rest position.
            if (!restPosCaptured && cachedSlideTarget != null)
            {
                canonicalRestPos = cachedSlideTarget.anchoredPosition;
                restPosCaptured = true;
            }
            return cachedSlideTarget;
        }

        private IEnumerator AnimatePopup(int initialFilledMeters)
        {
            if (canvasGroup == null)
            {
                yield break;
            }
            
            // Disable raycast blocking during animation
            canvasGroup.blocksRaycasts = false;

            RectTransform slideTarget = EnsureSlideTarget();
            if (slideTarget == null)
            {
                yield break;
            }

            // Every slide is measured from canonicalRestPos, never from the current position, so
            // an interrupted slide cannot shift the rest point over time.
            Vector2 startPos = canonicalRestPos;
            Vector2 hiddenPos = new Vector2(startPos.x, startPos.y + slideDistance);

            // Start off-screen, alpha already full
            slideTarget.anchoredPosition = hiddenPos;
            canvasGroup.alpha = 1f;

            // Slide into canonical position
            float elapsed = 0f;
            while (elapsed < slideInDuration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.SmoothStep(0f, 1f, elapsed / slideInDuration);
                slideTarget.anchoredPosition = Vector2.Lerp(hiddenPos, startPos, t);
                yield return null;
            }

            slideTarget.anchoredPosition = startPos;

            // Fill progress meters one by one
            // Calculate how many more meters need to be filled
            int metersToAnimate = TOTAL_METERS - initialFilledMeters;
            // The fill time is split across the meters still to fill, so the whole fill takes
            // about progressFillDuration. Example: 0.8s over 2 meters waits 0.4s before each one.
            // Max(1, ...) guards the division if the count ever reaches zero.
            float meterDelay = progressFillDuration / Mathf.Max(1, metersToAnimate);
            
            // Only animate meters that need to be filled (don't re-animate already-filled meters)
            for (int i = initialFilledMeters; i < TOTAL_METERS; i++)
            {
                yield return new WaitForSeconds(meterDelay);

                // Animate this meter filling up
                yield return StartCoroutine(AnimateMeterFill(i));
            }

            // Re-enable raycast blocking and popup click/tap dismissal
            // This allows players to tap anywhere on screen to dismiss the popup
            canvasGroup.blocksRaycasts = true;
            isClickable = true;

            // Enable swipe-to-dismiss after the popup has settled at its position
            EnableSwipeToDismiss(slideTarget, startPos);

            // Hold for the configured duration — or until another popup arrives.
            // After hurriedHoldDuration of holding, if HurryCheck reports a popup waiting, cut short
            // so each popup gets visible-time without making
            // the player wait on a back-to-back chain.
            float holdElapsed = 0f;
            while (holdElapsed < holdDuration)
            {
                // The hurry check only counts after hurriedHoldDuration has passed, so even a
                // hurried popup stays up at least that long. With no HurryCheck set, it holds for
                // the full holdDuration unless tapped or swiped.
                if (holdElapsed >= hurriedHoldDuration && HurryCheck != null && HurryCheck())
                    break;
                holdElapsed += Time.deltaTime;
                yield return null;
            }

            // Disable swipe before tap/auto-dismiss to avoid conflict
            DisableSwipeToDismiss();
            isClickable = false;
            canvasGroup.blocksRaycasts = false;

            // Slide off-screen WHILE holding full opacity, then hide
            yield return StartCoroutine(AnimateSlideOut(slideTarget, startPos, hiddenPos));
            // Deactivate first, then reset the position, so the snap back to rest is never seen on
            // screen.
            gameObject.SetActive(false);
            currentAnimation = null;

            // Restore the slide target to its captured rest position so the next
            // popup starts from its base content position.
            slideTarget.anchoredPosition = startPos;

            // Notify listeners of dismissal
            OnPopupDismissed?.Invoke();
        }

        /// <summary>
        /// Back-style easing. With s = 1.70158, the curve overshoots 1 partway through and returns
        /// to exactly 1 when t = 1.
        /// </summary>
        private float EaseOutBack(float t)
        {
            const float s = 1.70158f;
            return 1f + (s + 1f) * Mathf.Pow(t - 1f, 3f) + s * Mathf.Pow(t - 1f, 2f);
        }

        /// <summary>
        /// Slide off-screen while maintaining full opacity.
        /// </summary>
        private IEnumerator AnimateSlideOut(RectTransform slideTarget, Vector2 startPos, Vector2 hiddenPos)
        {
            float elapsed = 0f;
            // The slide-out reuses fadeOutDuration as its time. Alpha is never changed here.
            while (elapsed < fadeOutDuration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / fadeOutDuration;
                
                // Keep full opacity throughout slide - popup visible while sliding away
                slideTarget.anchoredPosition = Vector2.Lerp(startPos, hiddenPos, t);
                
                yield return null;
            }
        }

        #endregion

        #region Progress Meter Management

        /// <summary>
        /// Returns the progress meter sprite corresponding to the given level-up tier.
        /// Level 1 → level1 sprite, Level 2 → level2 sprite, etc. (clamped to 1–5).
        /// Sprites load from Resources as Sprite type (no "Resources/" in path).
        /// Returns null if the tier sprite cannot load.
        /// </summary>
        private Sprite GetProgressMeterSpriteForLevel(int level)
        {
            // The sprites load once on first use and are cached. Null entries are kept, so a
            // missing sprite is not retried.
            if (levelMeterSprites == null)
            {
                levelMeterSprites = new Sprite[5];
                for (int tier = 0; tier < 5; tier++)
                {
                    int tierNumber = tier + 1;
                    string path = $"Assets by Pages/Daily Action/JiraFinal/daily-action-progress-meter_10x30_level{tierNumber}";
                    levelMeterSprites[tier] = Resources.Load<Sprite>(path);

                    if (levelMeterSprites[tier] == null)
                    {
                        Log.W($"[TaskProgressPopup] Failed to load progress meter sprite: {path}");
                    }
                }
            }

            // Levels above 5 use the level-5 sprite. Levels of 0 or below are never passed in,
            // because the caller checks level > 0.
            int spriteIndex = Mathf.Clamp(level - 1, 0, 4);
            return levelMeterSprites[spriteIndex];
        }

        /// <summary>
        /// Destroy all existing progress meters (for popup reuse)
        /// </summary>
        private void ClearProgressMeters()
        {
            foreach (var meter in progressMeters)
            {
                if (meter != null)
                    Destroy(meter.gameObject);
            }
            progressMeters.Clear();
            
            // Also clean up any children in progress container
            if (progressContainer != null)
            {
                // This also removes children that were not created by this script, so
                // progressContainer should hold only meters.
                foreach (Transform child in progressContainer)
                {
                    // Destroy is deferred to the end of the frame, so the old children still exist
                    // while the new meters are added.
                    Destroy(child.gameObject);
                }
            }
        }

        /// <summary>
        /// Create all 10 progress meters, pre-filling the first filledCount meters.
        /// Sprite is chosen by the level-up tier: level N uses the levelN asset.
        /// </summary>
        private void CreateAllProgressMeters(int filledCount, int level = 0)
        {
            if (progressContainer == null) return;

            // Choose sprite based on level-up tier (level 2→level2.png asset, etc.)
            Sprite spriteToUse = null;
            if (level > 0)
            {
                spriteToUse = GetProgressMeterSpriteForLevel(level);
            }

            if (spriteToUse == null)
            {
                spriteToUse = progressMeterSprite;
            }

            // Calculate total width and center the meters
            float totalMeterWidth = TOTAL_METERS * meterSize.x + (TOTAL_METERS - 1) * meterSpacing;
            // The row of meters is centered on the container's anchor. Example: 10 meters 10 wide
            // with spacing 2 give a total width of 118, so the first center is at -54.
            float startX = -totalMeterWidth / 2f + meterSize.x / 2f;

            for (int i = 0; i < TOTAL_METERS; i++)
            {
                // Create meter GameObject
                var meterGo = new GameObject($"ProgressMeter_{i}");
                meterGo.transform.SetParent(progressContainer, false);

                var image = meterGo.AddComponent<Image>();

                // Set sprite (filled if within filledCount, empty otherwise)
                if (spriteToUse != null)
                {
                    image.sprite = spriteToUse;
                }
                
                // Set initial color based on fill state
                bool shouldBeFilled = i < filledCount;
                image.color = shouldBeFilled ? meterFilledColor : meterEmptyColor;
                // preserveAspect is set only when a sprite exists, so a sprite-less Image still
                // fills the full meterSize rectangle.
                image.preserveAspect = spriteToUse != null;

                // Setup rect transform
                var rectTransform = meterGo.GetComponent<RectTransform>();
                rectTransform.sizeDelta = meterSize;
                
                // Position horizontally
                float xPos = startX + i * (meterSize.x + meterSpacing);
                rectTransform.anchoredPosition = new Vector2(xPos, 0);
                
                progressMeters.Add(image);
            }
        }

        private IEnumerator AnimateMeterFill(int index)
        {
            if (index < 0 || index >= progressMeters.Count) yield break;

            var meterImage = progressMeters[index];
            if (meterImage == null) yield break;

            var meterRect = meterImage.GetComponent<RectTransform>();
            float duration = 0.15f;
            float elapsed = 0f;

            // Scale punch effect
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / duration;

                // Scale pulse: grow then shrink
                float scale = Mathf.LerpUnclamped(1f, 1.3f, EaseOutBack(t * 0.5f));
                if (t > 0.5f)
                    scale = Mathf.Lerp(1.3f, 1f, (t - 0.5f) * 2f);

                meterRect.localScale = Vector3.one * scale;

                // Color flash
                meterImage.color = Color.Lerp(meterEmptyColor, meterFilledColor, t);
                
                yield return null;
            }
            
            meterRect.localScale = Vector3.one;
            meterImage.color = meterFilledColor;
        }

        #endregion

        #region Helpers

        private string FormatRewardText(string rewardType, long rewardAmount)
        {
            // Only show the number — the icon already identifies the currency
            return rewardAmount.ToString("N0");
        }

        private void UpdateRewardIcon(string rewardType)
        {
            if (rewardIcon == null) return;

            // A null reward type becomes an empty key, finds no match, and hides the icon.
            string key = rewardType?.ToLower() ?? "";
            if (rewardIconCharMap.TryGetValue(key, out string iconChar))
            {
                rewardIcon.text = iconChar;
                rewardIcon.gameObject.SetActive(true);
            }
            else
            {
                Log.W($"[TaskProgressPopup] No icon character for reward type: {rewardType}");
                rewardIcon.gameObject.SetActive(false);
            }
        }

        private void ValidateReferences()
        {
            if (canvasGroup == null)
            {
                canvasGroup = GetComponent<CanvasGroup>();
                if (canvasGroup == null)
                {
                    canvasGroup = gameObject.AddComponent<CanvasGroup>();
                }
            }

            if (popupContainer == null)
            {
                Log.W("[TaskProgressPopup] PopupContainer not assigned - slide animation will be skipped. " +
                                "For slide animation, assign a child RectTransform to popupContainer in the prefab.");
            }

            if (taskNameLabel == null)
            {
                Log.W("[TaskProgressPopup] TaskNameLabel not assigned");
            }

            if (progressContainer == null)
            {
                Log.W("[TaskProgressPopup] ProgressContainer not assigned");
            }
        }

        #endregion
    }
}
