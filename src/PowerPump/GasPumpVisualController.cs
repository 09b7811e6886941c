/*
 * Drives the pump's on-screen feedback: while pumping, Update pulses the glow alpha, jitters the
 * nozzle around its rest position and fires light haptics on a timer. Win and lose effects run as
 * one tracked coroutine that plays particles, sets the glow target and punches or shakes the pump
 * body. The glow is shared state: the pumping code and the result coroutines only write
 * targetGlowColor, and UpdateGlowColor eases currentGlowColor toward it every frame. Awake must
 * capture the nozzle rest position before StopPumping or Reset can restore it, and each result
 * effect stops pumping first so the pulse no longer overwrites its glow target.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using LorlaVo.Haptics;
using LorlaVo.Managers;

namespace LorlaVo.PowerPump
{
    /// <summary>
    /// Controls the gas pump visual animations and effects.
    /// Handles pump animation, glow effects, and particle systems.
    /// </summary>
    public class GasPumpVisualController : MonoBehaviour
    {
        [Header("Pump Components")]
        [SerializeField] private Image pumpBodyImage;
        [SerializeField] private Image nozzleImage;
        [SerializeField] private Image hoseImage;
        [SerializeField] private RectTransform nozzleTransform;

        [Header("Glow Effects")]
        [SerializeField] private Image glowOverlay;
        /// <summary>
        /// Candidate values for targetGlowColor; while pumping, only the RGB of pumpingGlowColor is
        /// kept, because its alpha is replaced by the pulse.
        /// </summary>
        [SerializeField] private Color idleGlowColor = new Color(0.3f, 0.8f, 1f, 0.2f);
        [SerializeField] private Color pumpingGlowColor = new Color(0.3f, 1f, 0.5f, 0.6f);
        [SerializeField] private Color winGlowColor = new Color(0.2f, 1f, 0.3f, 0.8f);
        [SerializeField] private Color loseGlowColor = new Color(1f, 0.2f, 0.2f, 0.8f);

        [Header("Particle Systems")]
        [SerializeField] private ParticleSystem pumpingParticles;
        [SerializeField] private ParticleSystem winParticles;
        [SerializeField] private ParticleSystem loseParticles;

        [Header("Animation Settings")]
        [SerializeField] private float glowPulseSpeed = 2f;
        [SerializeField] private float nozzleShakeIntensity = 2f;
        [SerializeField] private float nozzleShakeSpeed = 20f;
        [SerializeField] private float glowTransitionSpeed = 5f;

        [Header("Haptics")]
        [SerializeField] private float hapticInterval = 0.3f; // How often to trigger haptics while pumping

        // State
        private bool isPumping;
        private float glowPulseTime;
        private float hapticTimer;
        /// <summary>
        /// Local position captured in Awake; every shake offset is added to it and every reset
        /// returns the nozzle to it.
        /// </summary>
        private Vector3 nozzleOriginalPosition;
        /// <summary>
        /// Glow actually shown; it chases targetGlowColor a fraction at a time in UpdateGlowColor
        /// instead of jumping.
        /// </summary>
        private Color currentGlowColor;
        private Color targetGlowColor;
        /// <summary>
        /// Handle of the running win or lose coroutine, kept so that a new result effect or Reset
        /// can stop it.
        /// </summary>
        private Coroutine resultAnimCoroutine;

        private void Awake()
        {
            if (nozzleTransform != null)
            {
                nozzleOriginalPosition = nozzleTransform.localPosition;
            }
            currentGlowColor = idleGlowColor;
            targetGlowColor = idleGlowColor;
        }

        private void Update()
        {
            // The glow update below runs even when not pumping, so result colours and the return
            // to idle still fade in smoothly.
            if (isPumping)
            {
                UpdatePumpingAnimation();
            }

            UpdateGlowColor();
        }

        /// <summary>
        /// Start the pumping animation.
        /// </summary>
        public void StartPumping()
        {
            isPumping = true;
            // Restarting the phase at zero makes the pulse begin at its midpoint: sin(0) = 0 gives
            // pulse 0.5 and alpha 0.55.
            glowPulseTime = 0f;
            hapticTimer = 0f;
            targetGlowColor = pumpingGlowColor;

            if (pumpingParticles != null)
            {
                pumpingParticles.Play();
            }
        }

        /// <summary>
        /// Stop the pumping animation.
        /// </summary>
        public void StopPumping()
        {
            isPumping = false;

            if (pumpingParticles != null)
            {
                pumpingParticles.Stop();
            }

            // Reset nozzle position
            if (nozzleTransform != null)
            {
                nozzleTransform.localPosition = nozzleOriginalPosition;
            }
        }

        /// <summary>
        /// Play win effect animation.
        /// </summary>
        public void PlayWinEffect(float duration = 2f)
        {
            // Stopping first clears isPumping; otherwise Update would keep overwriting
            // targetGlowColor with the pumping pulse and hide the win colour.
            StopPumping();

            // Only one result effect runs at a time; a new call cancels the old one before
            // starting.
            if (resultAnimCoroutine != null) StopCoroutine(resultAnimCoroutine);
            resultAnimCoroutine = StartCoroutine(WinEffectCoroutine(duration));
        }

        /// <summary>
        /// Play lose effect animation.
        /// </summary>
        public void PlayLoseEffect(float duration = 2f)
        {
            StopPumping();

            if (resultAnimCoroutine != null) StopCoroutine(resultAnimCoroutine);
            resultAnimCoroutine = StartCoroutine(LoseEffectCoroutine(duration));
        }

        /// <summary>
        /// Reset to idle state.
        /// </summary>
        public void Reset()
        {
            isPumping = false;
            glowPulseTime = 0f;
            targetGlowColor = idleGlowColor;
            // Both colours are set and the overlay is written directly, so the idle look appears
            // at once instead of fading in.
            currentGlowColor = idleGlowColor;

            if (resultAnimCoroutine != null)
            {
                StopCoroutine(resultAnimCoroutine);
                resultAnimCoroutine = null;
            }

            StopAllParticles();

            if (nozzleTransform != null)
            {
                nozzleTransform.localPosition = nozzleOriginalPosition;
            }

            if (glowOverlay != null)
            {
                glowOverlay.color = idleGlowColor;
            }
        }

        /// <summary>
        /// Set pump color/style.
        /// </summary>
        public void SetPumpColor(Color color)
        {
            if (pumpBodyImage != null)
            {
                pumpBodyImage.color = color;
            }
        }

        #region Private Methods

        private void UpdatePumpingAnimation()
        {
            // Trigger haptics periodically while pumping
            hapticTimer += Time.deltaTime;
            // Example with the default 0.3 s interval: the first Light haptic fires on the first
            // frame where the accumulated time reaches 0.3.
            if (hapticTimer >= hapticInterval)
            {
                hapticTimer = 0f;
                // With no HapticsManager instance the call is skipped and the animation carries
                // on.
                HapticsManager.Instance?.TriggerHaptic(HapticIntensity.Light);
            }

            // Update glow pulse
            glowPulseTime += Time.deltaTime * glowPulseSpeed;
            // Maps the sine into 0..1 with a period of 1 / glowPulseSpeed seconds (0.5 s at the
            // default 2); at glowPulseTime 0.25, sin(π/2) = 1 gives pulse 1.
            float pulse = (Mathf.Sin(glowPulseTime * Mathf.PI * 2f) + 1f) * 0.5f;

            Color pulseColor = pumpingGlowColor;
            // The alpha swings between 0.3 and 0.8; the 0.6 alpha of pumpingGlowColor itself is
            // ignored here.
            pulseColor.a = Mathf.Lerp(0.3f, 0.8f, pulse);
            targetGlowColor = pulseColor;

            // Nozzle shake
            if (nozzleTransform != null)
            {
                // The shake is driven by Time.time, not the pulse phase; Y runs at 1.3× the
                // frequency and half the amplitude of X, so with the defaults the nozzle moves
                // within ±2 on X and ±1 on Y.
                float shakeX = Mathf.Sin(Time.time * nozzleShakeSpeed) * nozzleShakeIntensity;
                float shakeY = Mathf.Cos(Time.time * nozzleShakeSpeed * 1.3f) * nozzleShakeIntensity * 0.5f;
                nozzleTransform.localPosition = nozzleOriginalPosition + new Vector3(shakeX, shakeY, 0f);
            }
        }

        private void UpdateGlowColor()
        {
            if (glowOverlay == null) return;

            // Easing with t = glowTransitionSpeed × deltaTime: at 60 fps and speed 5, t ≈ 0.083,
            // so each frame closes about 8% of the remaining gap. Color.Lerp clamps t, so a long
            // frame jumps straight to the target.
            currentGlowColor = Color.Lerp(
                currentGlowColor,
                targetGlowColor,
                glowTransitionSpeed * Time.deltaTime
            );
            glowOverlay.color = currentGlowColor;
        }

        private IEnumerator WinEffectCoroutine(float duration)
        {
            // Start win particles
            if (winParticles != null)
            {
                winParticles.Play();
            }

            // Flash glow
            targetGlowColor = winGlowColor;

            // Scale punch on pump
            yield return StartCoroutine(ScalePunchCoroutine(pumpBodyImage?.transform, 1.1f, 0.3f));

            // Wait for remaining duration
            yield return new WaitForSeconds(duration - 0.3f);

            // Stop particles and reset
            if (winParticles != null)
            {
                winParticles.Stop();
            }

            targetGlowColor = idleGlowColor;
            // A null handle lets the next result effect or Reset skip StopCoroutine on a finished
            // routine.
            resultAnimCoroutine = null; // clear handle so future StopCoroutine is safe
        }

        private IEnumerator LoseEffectCoroutine(float duration)
        {
            // Start lose particles
            if (loseParticles != null)
            {
                loseParticles.Play();
            }

            // Flash red
            targetGlowColor = loseGlowColor;

            // Shake pump
            yield return StartCoroutine(ShakeCoroutine(pumpBodyImage?.transform, 5f, 0.5f));

            // Wait for remaining duration
            yield return new WaitForSeconds(duration - 0.5f);

            // Stop particles and reset
            if (loseParticles != null)
            {
                loseParticles.Stop();
            }

            targetGlowColor = idleGlowColor;
            resultAnimCoroutine = null; // clear handle so future StopCoroutine is safe
        }

        /// <summary>
        /// Grows the target to `scale` times its size over the first half of `duration`, then
        /// shrinks it back over the second half. With 1.1 and 0.3 s, it reaches 1.1× at 0.15 s and
        /// is back at 1× at 0.3 s. Without a target it ends at once.
        /// </summary>
        private IEnumerator ScalePunchCoroutine(Transform target, float scale, float duration)
        {
            if (target == null) yield break;

            Vector3 originalScale = target.localScale;
            Vector3 targetScale = originalScale * scale;

            // Scale up
            float elapsed = 0f;
            float halfDuration = duration * 0.5f;

            while (elapsed < halfDuration)
            {
                elapsed += Time.deltaTime;
                // On the last frame t can exceed 1; Vector3.Lerp clamps it, so the scale never
                // overshoots.
                float t = elapsed / halfDuration;
                target.localScale = Vector3.Lerp(originalScale, targetScale, t);
                yield return null;
            }

            // Scale back down
            elapsed = 0f;
            while (elapsed < halfDuration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / halfDuration;
                target.localScale = Vector3.Lerp(targetScale, originalScale, t);
                yield return null;
            }

            // Snaps back exactly, so frame-time rounding cannot leave a small residual scale.
            target.localScale = originalScale;
        }

        /// <summary>
        /// Each frame it offsets the target by a fresh random amount, scaled by a linear decay from
        /// 1 toward 0. With intensity 5 over 0.5 s, at 0.25 s the decay is 0.5 and offsets fall
        /// within ±2.5.
        /// </summary>
        private IEnumerator ShakeCoroutine(Transform target, float intensity, float duration)
        {
            if (target == null) yield break;

            Vector3 originalPosition = target.localPosition;
            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float decay = 1f - (elapsed / duration);
                float shakeX = Random.Range(-intensity, intensity) * decay;
                float shakeY = Random.Range(-intensity, intensity) * decay;

                target.localPosition = originalPosition + new Vector3(shakeX, shakeY, 0f);
                yield return null;
            }

            // Restores the exact position captured at the start.
            target.localPosition = originalPosition;
        }

        private void StopAllParticles()
        {
            if (pumpingParticles != null) pumpingParticles.Stop();
            if (winParticles != null) winParticles.Stop();
            if (loseParticles != null) loseParticles.Stop();
        }

        #endregion

        /// <summary>
        /// Enable/disable visual controller.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            // Reset runs before disabling because disabling a MonoBehaviour stops Update but not
            // its coroutines; Reset stops the result coroutine and writes the idle glow directly.
            if (!enabled)
            {
                Reset();
            }

            this.enabled = enabled;
        }
    }
}
