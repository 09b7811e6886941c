using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DG.Tweening;
using LorlaVo.Managers;

namespace LorlaVo.Blackjack.Animation
{
    /// <summary>
    /// Handles button animations and tactile feedback for blackjack UI buttons.
    /// Provides scale and glow effects for better user interaction.
    /// </summary>
    [RequireComponent(typeof(Button))]
    public class BlackjackButtonAnimator : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>
        /// Scales multiply the scale captured in Awake, so 0.92 on a 1.0 button gives 0.92 while
        /// pressed.
        /// </summary>
        [Header("Press Animation")]
        [SerializeField] private float pressScale = 0.92f;
        [SerializeField] private float pressDuration = 0.08f;
        [SerializeField] private float releasePunchStrength = 0.12f;
        [SerializeField] private float releaseDuration = 0.15f;
        [SerializeField] private Ease pressEase = Ease.OutQuad;

        [Header("Hover Animation")]
        [SerializeField] private bool enableHover = true;
        [SerializeField] private float hoverScale = 1.05f;
        [SerializeField] private float hoverDuration = 0.15f;

        [Header("Audio")]
        [SerializeField] private bool playClickSound = true;
        [SerializeField] private string clickSoundKey = "button-click-mk";

        [Header("Visual Feedback")]
        [SerializeField] private bool enableGlow = true;
        [SerializeField] private Image glowImage;
        [SerializeField] private float glowIntensity = 0.3f;

        private Button button;
        private RectTransform rectTransform;
        private Vector3 originalScale;
        private bool isPressed;
        private bool isHovering;

        private void Awake()
        {
            button = GetComponent<Button>();
            rectTransform = GetComponent<RectTransform>();
            // The rest scale is read once here; changing localScale later leaves animations
            // returning to this old value.
            originalScale = rectTransform.localScale;

            // Setup glow if assigned
            if (glowImage != null)
            {
                Color glowColor = glowImage.color;
                // Glow starts fully transparent so only the press fade makes it visible.
                glowColor.a = 0f;
                glowImage.color = glowColor;
            }
        }

        private void OnEnable()
        {
            // Reset to original state when re-enabled (important for pooled/reused panels)
            rectTransform.localScale = originalScale;
        }

        /// <summary>
        /// Called when pointer presses down on button
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            // Non-interactable buttons never set isPressed, so the matching release also skips its
            // animation and sound.
            if (button != null && !button.interactable) return;

            isPressed = true;
            PlayPressAnimation();
        }

        /// <summary>
        /// Called when pointer releases from button
        /// </summary>
        public void OnPointerUp(PointerEventData eventData)
        {
            // A release without a recorded press is ignored, e.g. after OnPointerExit cleared
            // isPressed.
            if (!isPressed) return;

            isPressed = false;
            PlayReleaseAnimation();

            // Play click sound
            if (playClickSound && AudioManager.Instance != null)
            {
                // This plays the literal key, not clickSoundKey, so editing that field has no
                // effect.
                AudioManager.Instance.PlaySFX("button-click-mk");
            }
        }

        /// <summary>
        /// Called when pointer enters button area (desktop)
        /// </summary>
        public void OnPointerEnter()
        {
            if (!enableHover) return;
            if (button != null && !button.interactable) return;

            isHovering = true;
            PlayHoverEnterAnimation();
        }

        /// <summary>
        /// Called when pointer exits button area (desktop)
        /// </summary>
        public void OnPointerExit()
        {
            if (!enableHover) return;

            isHovering = false;
            // Leaving the button cancels the press, so lifting the pointer afterwards gives no
            // click feedback.
            isPressed = false;

            PlayHoverExitAnimation();
        }

        /// <summary>
        /// Play press animation (scale down)
        /// </summary>
        private void PlayPressAnimation()
        {
            // Kill any existing tweens on this object
            rectTransform.DOKill();

            // Scale down with easing
            rectTransform.DOScale(originalScale * pressScale, pressDuration)
                .SetEase(pressEase);

            // Glow intensify
            if (enableGlow && glowImage != null)
            {
                glowImage.DOKill();
                glowImage.DOFade(glowIntensity, pressDuration);
            }
        }

        /// <summary>
        /// Play release animation (punch back to normal)
        /// </summary>
        private void PlayReleaseAnimation()
        {
            // Kill any existing tweens on this object
            rectTransform.DOKill();

            // Reset to original scale first to prevent accumulation
            rectTransform.localScale = originalScale;

            // Punch scale creates a bounce effect (deterministic)
            rectTransform.DOPunchScale(
                Vector3.one * releasePunchStrength,
                releaseDuration,
                vibrato: 6,
                elasticity: 0.5f
            );

            // Glow fade
            if (enableGlow && glowImage != null)
            {
                glowImage.DOKill();
                // The glow fades over twice the release time, e.g. 0.3 s with the default 0.15 s.
                glowImage.DOFade(0f, releaseDuration * 2f);
            }
        }

        /// <summary>
        /// Play hover enter animation (slight scale up)
        /// </summary>
        private void PlayHoverEnterAnimation()
        {
            rectTransform.DOKill();

            rectTransform.DOScale(originalScale * hoverScale, hoverDuration)
                .SetEase(Ease.OutQuad);
        }

        /// <summary>
        /// Play hover exit animation (return to normal)
        /// </summary>
        private void PlayHoverExitAnimation()
        {
            rectTransform.DOKill();

            rectTransform.DOScale(originalScale, hoverDuration)
                .SetEase(Ease.OutQuad);
        }

        /// <summary>
        /// Manually trigger a button click animation (for programmatic clicks)
        /// </summary>
        public void TriggerClickAnimation()
        {
            // Kill any existing tweens
            rectTransform.DOKill();

            // Reset to original scale first
            rectTransform.localScale = originalScale;

            // Simple punch animation
            rectTransform.DOPunchScale(
                Vector3.one * releasePunchStrength,
                releaseDuration,
                vibrato: 6,
                elasticity: 0.5f
            );

            if (playClickSound && AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-click-mk");
            }
        }

        /// <summary>
        /// Play a "call attention" pulse animation
        /// </summary>
        public void PlayAttentionPulse(int loopCount = 2)
        {
            rectTransform.DOKill();

            // Reset to original scale first
            rectTransform.localScale = originalScale;

            // Create looping pulse sequence
            Sequence pulseSequence = DOTween.Sequence();
            pulseSequence.Append(rectTransform.DOScale(originalScale * 1.1f, 0.2f).SetEase(Ease.OutQuad));
            pulseSequence.Append(rectTransform.DOScale(originalScale, 0.2f).SetEase(Ease.InQuad));
            pulseSequence.SetLoops(loopCount);
        }

        /// <summary>
        /// Shake animation for invalid/error states
        /// </summary>
        public void PlayErrorShake()
        {
            rectTransform.DOKill();

            // The shake moves position, not scale; the completion handler resets scale only, and a
            // shake killed early never runs it.
            rectTransform.DOShakePosition(0.3f, 8f, 15, 90f)
                .OnComplete(() => rectTransform.localScale = originalScale);
        }

        private void OnDisable()
        {
            // Clean up tweens
            if (rectTransform != null)
            {
                // Tweens are killed on disable so none keep running on a hidden button.
                rectTransform.DOKill();
            }

            if (glowImage != null)
            {
                glowImage.DOKill();
            }
        }

        private void OnDestroy()
        {
            // Prevent DOTween errors on destroyed objects
            if (rectTransform != null)
            {
                // Kills tweens so none keep targeting components of a destroyed object.
                rectTransform.DOKill();
            }

            if (glowImage != null)
            {
                glowImage.DOKill();
            }
        }
    }
}
