using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Managers;
using LorlaVo.SeasonPass;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    /// <summary>
    /// Animated popup controller for when player unlocks a Season Pass milestone.
    /// Displays briefly with slide-in, hold, and slide-out animations.
    /// Displays milestone number. Can be swiped away while it is held on screen.
    /// </summary>
    public class SeasonPassMilestonePopupController : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private RectTransform popupContainer;
        [SerializeField] private TextMeshProUGUI milestoneNumberText;
        [SerializeField] private TextMeshProUGUI completedLabel;

        [Header("Background")]
        [SerializeField] private Image popupBackground; // Reference to the background image
        [SerializeField] private Sprite basicMilestoneSprite;
        [SerializeField] private Sprite insideTrackMilestoneSprite;

        [Header("Animation Settings")]
        [SerializeField] private float slideInDuration = 0.3f;
        [SerializeField] private float holdDuration = 2.0f;
        [Tooltip("Shortened hold used when HurryCheck reports another popup is waiting for the shared slot")]
        [SerializeField] private float hurriedHoldDuration = 0.75f;
        [SerializeField] private float slideOutDuration = 0.3f;
        [SerializeField] private float slideDistance = 200f;

        [Header("Audio")]
        [SerializeField] private string achievementSoundKey = "special-achievement3";

        /// <summary>
        /// Returns true when other work is waiting,
        /// causing the popup to dismiss early.
        /// </summary>
        public System.Func<bool> HurryCheck;

        private Coroutine currentAnimation;
        private SwipeToDismiss swipeToDismiss;

        public event Action OnPopupDismissed;

        /// <summary>
        /// Cached reference to the transform that rests on screen (popupContainer or
        /// root), together with its captured on-screen position.
        /// </summary>
        private RectTransform cachedSlideTarget;
        /// <summary>
        /// Captured once, on the first EnsureSlideTarget call, and never recaptured, so the popup
        /// must be at its on-screen position the first time it is shown.
        /// </summary>
        private Vector2 canonicalRestPos;
        private bool restPosCaptured;

        /// <summary>
        /// Adds a CanvasGroup when none is found, so later code can usually rely on canvasGroup
        /// being set.
        /// </summary>
        private void Awake()
        {
            ValidateReferences();

            // Block raycasts initially via CanvasGroup only - NEVER call SetActive(false) before coroutines
            if (canvasGroup != null)
            {
                canvasGroup.blocksRaycasts = false;
            }
        }

        private void OnDestroy()
        {
            if (currentAnimation != null)
            {
                StopCoroutine(currentAnimation);
                currentAnimation = null;
            }
        }

        /// <summary>
        /// Show milestone unlocked popup with slide-in/hold/slide-out animation.
        /// </summary>
        /// <param name="milestoneNumber">Milestone number (1, 2, 3, etc.)</param>
        /// <param name="trackType">Track type (Basic or Inside Track) for sprite selection</param>
        public void ShowMilestoneUnlocked(int milestoneNumber, TrackType trackType = TrackType.Basic)
        {
            // Stop any running animation
            if (currentAnimation != null)
            {
                // A new show restarts from the top: the old coroutine is stopped so two animations
                // never fight over the same transform and alpha.
                StopCoroutine(currentAnimation);
            }

            // Set background sprite based on track type BEFORE animation starts
            if (popupBackground != null)
            {
                // Any track type other than InsideTrack falls back to the basic sprite.
                Sprite spriteToUse = trackType == TrackType.InsideTrack
                    ? insideTrackMilestoneSprite
                    : basicMilestoneSprite;

                if (spriteToUse != null)
                {
                    // When the chosen sprite is missing, the previous sprite stays in place and
                    // only a warning is logged.
                    popupBackground.sprite = spriteToUse;
                }
                else
                {
                    Log.W($"[SeasonPassMilestonePopup] Missing sprite for track type: {trackType}");
                }
            }

            // Set milestone text
            if (milestoneNumberText != null)
            {
                milestoneNumberText.text = milestoneNumber.ToString();
            }

            // Set "Milestone Unlocked!" text
            if (completedLabel != null)
            {
                completedLabel.text = "Milestone Unlocked!";
            }

            // Activate root BEFORE starting coroutine
            gameObject.SetActive(true);

            // Play achievement sound for milestone unlock
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX(achievementSoundKey);
            }

            // Snap slide target to canonical rest position so the slide always travels from the correct off-screen position
            RectTransform slideTarget = EnsureSlideTarget();
            if (slideTarget != null)
            {
                // Undoes any offset left by an interrupted slide or a swipe before the next
                // animation reads its positions.
                slideTarget.anchoredPosition = canonicalRestPos;
            }

            // Start animation immediately
            currentAnimation = StartCoroutine(AnimatePopup());
        }

        /// <summary>
        /// Hide popup immediately without animation.
        /// </summary>
        public void Hide()
        {
            // Stop any running animation
            if (currentAnimation != null)
            {
                // Clearing the handle keeps a later show from stopping a coroutine that has
                // already ended.
                StopCoroutine(currentAnimation);
                currentAnimation = null;
            }

            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0f;
            }

            // Snap back to canonical rest position via cached reference, ensures animation always starts from the right place
            if (cachedSlideTarget != null && restPosCaptured)
            {
                // Only snaps back once a rest position exists; before the first show there is
                // nothing to restore.
                cachedSlideTarget.anchoredPosition = canonicalRestPos;
            }

            gameObject.SetActive(false);
            // Fires on every Hide call, including swipe dismissal, so listeners may get it without
            // a full animation having run.
            OnPopupDismissed?.Invoke();
        }

        /// <summary>
        /// Enable swipe-to-dismiss. The panel tracks the finger.
        /// </summary>
        private void EnableSwipeToDismiss(RectTransform slideTarget, Vector2 restPos)
        {
            // The component is added once and reused on later shows.
            if (swipeToDismiss == null)
            {
                swipeToDismiss = gameObject.AddComponent<SwipeToDismiss>();
            }

            swipeToDismiss.Initialize(slideTarget, canvasGroup, restPos);
            // Removing before adding keeps one subscription even when this runs on every show.
            swipeToDismiss.OnSwipeDismissed -= OnSwipedAway;
            swipeToDismiss.OnSwipeDismissed += OnSwipedAway;
            swipeToDismiss.enabled = true;
        }

        /// <summary>
        /// Disable swipe-to-dismiss before starting dismiss animation.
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
        /// Called when user swipes the panel out.
        /// </summary>
        private void OnSwipedAway()
        {
            // Unhooks the swipe handler before Hide so the panel cannot be dismissed a second time
            // while it is being hidden.
            DisableSwipeToDismiss();
            Hide();
        }

        /// <summary>
        /// Lazily resolve and cache the rest-position transform. The first call captures
        /// the on-screen position so later calls always return it.
        /// Returns null if neither popupContainer nor a valid transform is available.
        /// </summary>
        private RectTransform EnsureSlideTarget()
        {
            if (cachedSlideTarget == null)
            {
                // Falls back to the root RectTransform when popupContainer is unassigned; the
                // result is cached for the object's lifetime.
                cachedSlideTarget = popupContainer != null
                    ? popupContainer
                    : GetComponent<RectTransform>();
            }

            if (!restPosCaptured && cachedSlideTarget != null)
            {
                canonicalRestPos = cachedSlideTarget.anchoredPosition;
                restPosCaptured = true;
            }

            return cachedSlideTarget;
        }

        private System.Collections.IEnumerator AnimatePopup()
        {
            // Safeguard: canvasGroup may be null if ValidateReferences() failed
            if (canvasGroup == null)
            {
                yield break;
            }

            // Start with blocksRaycasts disabled (button clicks pass through)
            canvasGroup.blocksRaycasts = false;

            RectTransform slideTarget = EnsureSlideTarget();
            if (slideTarget == null)
            {
                yield break;
            }

            // Use the cached rest position so a fresh hide-state (from a previous Hide()) never poisons this slide
            Vector2 startPos = canonicalRestPos;
            // Hidden position sits slideDistance units above rest; with the default 200 and rest y
            // = -50, the slide starts at y = 150.
            Vector2 hiddenPos = new Vector2(startPos.x, startPos.y + slideDistance);
            slideTarget.anchoredPosition = hiddenPos;

            // Make visible via alpha
            canvasGroup.alpha = 1f;

            // Slide in animation
            float elapsed = 0f;
            while (elapsed < slideInDuration)
            {
                elapsed += Time.deltaTime;
                // Eases in and out; elapsed can overshoot the duration on the last frame, and the
                // snap below covers that.
                float t = Mathf.SmoothStep(0f, 1f, elapsed / slideInDuration);
                slideTarget.anchoredPosition = Vector2.Lerp(hiddenPos, startPos, t);
                yield return null;
            }

            // Guarantees the exact rest position despite the frame-step overshoot.
            slideTarget.anchoredPosition = startPos;

            // Re-enable button clicks now that popup is visible and in position
            canvasGroup.blocksRaycasts = true;

            // Enable swipe-to-dismiss after animation completes
            EnableSwipeToDismiss(slideTarget, startPos);

            // Hold on screen for holdDuration seconds. If HurryCheck reports
            // pending work and we've held at least hurriedHoldDuration,
            // break early.
            float holdElapsed = 0f;
            while (holdElapsed < holdDuration)
            {
                // HurryCheck is only asked once the shortened hold has passed, so with the
                // defaults the popup stays on screen for at least 0.75 s and at most 2 s.
                if (holdElapsed >= hurriedHoldDuration && HurryCheck != null && HurryCheck())
                {
                    break;
                }
                holdElapsed += Time.deltaTime;
                yield return null;
            }

            // Disable swipe while animation is running
            DisableSwipeToDismiss();

            // Block clicks during dismiss animation when popup is sliding off-screen
            canvasGroup.blocksRaycasts = false;

            // Slide out animation
            elapsed = 0f;
            while (elapsed < slideOutDuration)
            {
                elapsed += Time.deltaTime;
                // Linear slide out, unlike the eased slide in; the last frame may overshoot t = 1
                // a little before the object is deactivated.
                float t = elapsed / slideOutDuration;
                slideTarget.anchoredPosition = Vector2.Lerp(startPos, hiddenPos, t);
                yield return null;
            }

            // Hide after animation
            gameObject.SetActive(false);
            currentAnimation = null;

            // Reset position for next show so the next animation starts from the canonical rest position
            slideTarget.anchoredPosition = startPos;

            OnPopupDismissed?.Invoke();
        }

        private void ValidateReferences()
        {
            // Get or add CanvasGroup
            if (canvasGroup == null)
            {
                canvasGroup = GetComponent<CanvasGroup>();
                if (canvasGroup == null)
                {
                    canvasGroup = gameObject.AddComponent<CanvasGroup>();
                }
            }

            // Log missing references
            if (popupContainer == null)
            {
                Log.W("[SeasonPassMilestonePopup] PopupContainer not assigned - slide animation will use root transform.");
            }

            if (milestoneNumberText == null)
            {
                Log.W("[SeasonPassMilestonePopup] MilestoneNumberText not assigned");
            }

            if (popupBackground == null)
            {
                Log.W("[SeasonPassMilestonePopup] PopupBackground not assigned - background will not change based on track type.");
            }
        }
    }
}
