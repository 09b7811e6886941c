using LorlaVo.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LorlaVo.UI
{
    /// <summary>
    /// Handles interactive watch tap to play a green gradient overlay
    /// effect on the watch face.
    /// Supports two modes:
    /// 1. With separate overlay image (cleaner, keeps original watch intact)
    /// 2. Uses existing watchFaceImage gradient component (tints the watch)
    /// </summary>
    public class WatchInteractionController : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        [Header("Gradient Color")]
        [Tooltip("Gradient color (green from design: #72CF06)")]
        [SerializeField] private Color gradientColor = new Color(0.447f, 0.812f, 0.024f);

        [Header("Watch Face")]
        [Tooltip("The Image component for the watch face that will receive the gradient effect")]
        [SerializeField] private Image watchFaceImage;

        [Tooltip("Optional: Separate gradient overlay image (if you want to keep original watch face)")]
        [SerializeField] private Image gradientOverlayImage;

        [Header("Animation Settings")]
        [Tooltip("How long the gradient effect stays visible")]
        [SerializeField] private float effectDuration = 2f;

        [Tooltip("How quickly the gradient fades in/out")]
        [SerializeField] private float fadeDuration = 0.3f;

        [Header("Audio")]
        [Tooltip("Sound to play when watch is pressed")]
        [SerializeField] private string pressSoundName = "button-click-mk.ogg";

        private UIGradient watchGradient;
        private Coroutine effectCoroutine;
        private Color originalWatchColor;
        private bool isEffectActive = false;

        private void Awake()
        {
            // Initialize watch face gradient if using that mode
            if (watchFaceImage != null)
            {
                // The original colour is captured once here and restored by the tint fallback and
                // by ResetWatchAppearance.
                watchGradient = watchFaceImage.GetComponent<UIGradient>();
                originalWatchColor = watchFaceImage.color;
            }

            // Initialize gradient overlay if using separate image
            if (gradientOverlayImage != null)
            {
                // Start hidden
                var overlayColor = gradientOverlayImage.color;
                // Hides the overlay before the first tap while keeping its RGB, since only alpha
                // is animated later.
                overlayColor.a = 0f;
                gradientOverlayImage.color = overlayColor;

                var overlayGradient = gradientOverlayImage.GetComponent<UIGradient>();
                if (overlayGradient == null)
                {
                    // Adds the gradient at runtime so the overlay works even when the component
                    // was not placed in the editor.
                    overlayGradient = gradientOverlayImage.gameObject.AddComponent<UIGradient>();
                }

                // Set green gradient from transparent to opaque
                var startColor = gradientColor;
                startColor.a = 0f;
                var endColor = gradientColor;
                endColor.a = 1f;
                // Colour runs from transparent to full green across the width; the fade then
                // scales the whole image alpha on top.
                overlayGradient.SetGradient(startColor, endColor, UIGradient.GradientDirection.Horizontal);
            }
        }

        private void OnDisable()
        {
            if (effectCoroutine != null)
            {
                StopCoroutine(effectCoroutine);
                effectCoroutine = null;
            }
            ResetWatchAppearance();
            // Clearing the flag here matters because the stopped coroutine never reaches its own
            // reset lines.
            isEffectActive = false;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            TriggerGradientEffect();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            // Effect continues until completion even after release
        }

        /// <summary>
        /// Manually trigger the gradient effect (can be called by other scripts)
        /// </summary>
        public void TriggerGradientEffect()
        {
            if (isEffectActive)
            {
                // While one effect runs, further taps are ignored entirely, including the sound.
                return; // Prevent overlapping animations
            }

            // Play sound
            if (AudioManager.Instance != null && !string.IsNullOrEmpty(pressSoundName))
            {
                AudioManager.Instance.PlaySFX(pressSoundName);
            }

            // Stop any existing effect
            if (effectCoroutine != null)
            {
                // isEffectActive is false at this point, so this only clears a handle left over
                // from a stopped run.
                StopCoroutine(effectCoroutine);
            }

            // Start new effect
            effectCoroutine = StartCoroutine(GradientEffectCoroutine());
        }

        private System.Collections.IEnumerator GradientEffectCoroutine()
        {
            isEffectActive = true;

            // The overlay takes priority; the watch face is only tinted when no overlay is
            // assigned.
            if (gradientOverlayImage != null)
            {
                // Mode 1: Use separate overlay image (fade in and out)
                yield return OverlayFadeCoroutine();
            }
            else if (watchFaceImage != null)
            {
                // Mode 2: Tint watch face using existing gradient
                yield return WatchFaceColorCoroutine();
            }

            // Reached only on normal completion; OnDisable covers the interrupted case.
            isEffectActive = false;
            effectCoroutine = null;
        }

        private System.Collections.IEnumerator OverlayFadeCoroutine()
        {
            // Fade in quickly
            yield return FadeOverlay(0f, 1f, fadeDuration);

            // Hold for effect duration
            yield return new WaitForSeconds(effectDuration);

            // Fade out
            yield return FadeOverlay(1f, 0f, fadeDuration);
        }

        private System.Collections.IEnumerator FadeOverlay(float startAlpha, float endAlpha, float duration)
        {
            float elapsed = 0f;
            // Copies the current colour once so the RGB stays fixed and only alpha changes each
            // frame.
            var overlayColor = gradientOverlayImage.color;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);

                overlayColor.a = Mathf.Lerp(startAlpha, endAlpha, t);
                gradientOverlayImage.color = overlayColor;

                yield return null;
            }

            overlayColor.a = endAlpha;
            gradientOverlayImage.color = overlayColor;
        }

        private System.Collections.IEnumerator WatchFaceColorCoroutine()
        {
            // Use gradient if available, otherwise simple color tint
            if (watchGradient != null)
            {
                // Set up gradient: start transparent, end with green
                var transparentGreen = gradientColor;
                transparentGreen.a = 0f;
                var opaqueGreen = gradientColor;
                opaqueGreen.a = 1f;

                watchGradient.SetGradient(transparentGreen, opaqueGreen, UIGradient.GradientDirection.Horizontal);
                // The gradient stays off between effects and is switched on only for the hold
                // period, with no fade.
                watchGradient.enabled = true;

                // Hold for effect duration
                yield return new WaitForSeconds(effectDuration);

                // Disable gradient to restore original appearance
                watchGradient.enabled = false;
            }
            else
            {
                // Simple color tint fallback
                yield return TintWatchFace(originalWatchColor, gradientColor, fadeDuration);
                yield return new WaitForSeconds(effectDuration);
                yield return TintWatchFace(gradientColor, originalWatchColor, fadeDuration);
            }
        }

        private System.Collections.IEnumerator TintWatchFace(Color startColor, Color endColor, float duration)
        {
            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // Clamping keeps t at 1 on the last frame, so the lerp never overshoots the end
                // colour.
                float t = Mathf.Clamp01(elapsed / duration);

                watchFaceImage.color = Color.Lerp(startColor, endColor, t);
                yield return null;
            }

            watchFaceImage.color = endColor;
        }

        private void ResetWatchAppearance()
        {
            if (gradientOverlayImage != null)
            {
                var overlayColor = gradientOverlayImage.color;
                overlayColor.a = 0f;
                gradientOverlayImage.color = overlayColor;
            }

            if (watchFaceImage != null)
            {
                // Restores both modes at once, since either could have been running when the
                // object was disabled.
                watchFaceImage.color = originalWatchColor;

                if (watchGradient != null)
                {
                    watchGradient.enabled = false;
                }
            }
        }
    }
}
