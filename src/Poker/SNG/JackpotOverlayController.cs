/*
 * Plays the sit-and-go start reveal when the socket client reports a starting game. The overlay
 * fades in, and random multiplier values spin with a growing delay while the boxes controller runs
 * its own selection alongside. The reveal then lands on the multiplier from the message, plays
 * sounds and particles, pops the label, counts the prize pool up, holds, and fades out. Initialize
 * must be called first to subscribe to the socket events, and a reconnect message cancels the
 * reveal. The currentAnimation field is shared by every entry point, so only one reveal coroutine
 * runs at a time.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Managers;

namespace LorlaVo.Poker.SNG
{
    /// <summary>
    /// Controls the SNG jackpot unveiling animation overlay.
    /// Displays entry fee, spinning multiplier reveal, and prize pool with celebration effects.
    /// </summary>
    public class JackpotOverlayController : MonoBehaviour
    {
        [Header("Container")]
        [SerializeField] private GameObject overlayContainer;
        [SerializeField] private CanvasGroup canvasGroup;
        
        [Header("Multiplier Display")]
        [SerializeField] private TextMeshProUGUI multiplierLabel;
        [SerializeField] private TextMeshProUGUI multiplierSuffixLabel;
        
        [Header("Prize Display")]
        [SerializeField] private TextMeshProUGUI prizePoolLabel;
        [SerializeField] private TextMeshProUGUI entryFeeLabel;
        
        [Header("Effects")]
        [SerializeField] private Image backgroundGlow;
        [SerializeField] private ParticleSystem celebrationParticles;
        /// <summary>
        /// Each entry gets the same tint as backgroundGlow on every spin step; null entries are
        /// skipped.
        /// </summary>
        [SerializeField] private Image[] multiplierGlowImages;
        
        [Header("Animation Settings")]
        [SerializeField] private float spinDuration = 3.0f;
        [SerializeField] private float holdDuration = 2.0f;
        [SerializeField] private float fadeOutDuration = 0.5f;
        
        [Header("Audio")]
        [SerializeField] private AudioClip spinSound;
        [SerializeField] private AudioClip revealSound;
        [SerializeField] private AudioClip bigWinSound;
        
        [Header("Multiplier Boxes")]
        [SerializeField] private MultiplierBoxesController multiplierBoxesController;
        
        /// <summary>
        /// Kept so OnDestroy can remove the same two listeners that Initialize added.
        /// </summary>
        private SNGWebSocketClient webSocketClient;
        private bool isInitialized;
        /// <summary>
        /// Handle to the running reveal. It is cleared when the reveal ends on its own and in
        /// HideOverlay, and it is used to stop an older reveal before a new one starts.
        /// </summary>
        private Coroutine currentAnimation;
        
        // Available multipliers for spin animation
        private readonly int[] spinMultipliers = new int[] { 2, 3, 5, 10, 100, 1000 };
        
        /// <summary>
        /// Initialize the overlay with a WebSocket client reference.
        /// </summary>
        public void Initialize(SNGWebSocketClient wsClient)
        {
            // A null client is accepted; the overlay then appears only through direct calls to
            // ShowJackpotReveal.
            webSocketClient = wsClient;
            
            if (webSocketClient != null)
            {
                webSocketClient.OnSNGStarting.AddListener(HandleSNGStarting);
                webSocketClient.OnSNGReconnected.AddListener(HandleSNGReconnected);
            }
            
            // Hide overlay by default
            if (overlayContainer != null)
            {
                overlayContainer.SetActive(false);
            }
            
            isInitialized = true;
        }
        
        private void OnDestroy()
        {
            if (webSocketClient != null)
            {
                // Passing the same method groups produces equal delegates, so these calls undo the
                // AddListener calls in Initialize.
                webSocketClient.OnSNGStarting.RemoveListener(HandleSNGStarting);
                webSocketClient.OnSNGReconnected.RemoveListener(HandleSNGReconnected);
            }
            
            if (currentAnimation != null)
            {
                StopCoroutine(currentAnimation);
            }
        }
        
        private void HandleSNGStarting(SNGStartingMessage msg)
        {
            ShowJackpotReveal(msg);
        }

        
        /// <summary>
        /// A reconnect does not replay the reveal; it only cancels and hides whatever is showing.
        /// </summary>
        private void HandleSNGReconnected(SNGReconnectedMessage msg)
        {
            // Hide any ongoing jackpot animation
            HideOverlay();
        }
        
        /// <summary>
        /// Display the jackpot reveal animation.
        /// </summary>
        public void ShowJackpotReveal(SNGStartingMessage msg)
        {
            // Stopping the previous reveal keeps two coroutines from writing the same labels and
            // alpha at once.
            if (currentAnimation != null)
            {
                StopCoroutine(currentAnimation);
            }
            
            currentAnimation = StartCoroutine(JackpotRevealAnimation(
                msg.jackpotMultiplier, 
                msg.prizePool,
                msg.entryFee
            ));
        }
        
        /// <summary>
        /// Hide the overlay immediately.
        /// </summary>
        public void HideOverlay()
        {
            if (currentAnimation != null)
            {
                StopCoroutine(currentAnimation);
                // Cleared so a later call does not try to stop a coroutine that has already been
                // stopped.
                currentAnimation = null;
            }
            
            // Reset multiplier boxes
            if (multiplierBoxesController != null)
            {
                // Stopping this component's coroutine does not stop the boxes controller's own
                // coroutine, so it is reset separately here.
                multiplierBoxesController.Reset();
            }
            
            if (overlayContainer != null)
            {
                // Alpha is left wherever the fade stopped; the next reveal resets it before fading
                // in.
                overlayContainer.SetActive(false);
            }
        }
        
        private IEnumerator JackpotRevealAnimation(int finalMultiplier, int prizePool, int entryFee)
        {
            // Show overlay
            if (overlayContainer != null)
            {
                overlayContainer.SetActive(true);
            }
            
            // Fade in background
            if (canvasGroup != null)
            {
                // Reset before the fade because an interrupted reveal can leave alpha anywhere
                // between 0 and 1.
                canvasGroup.alpha = 0f;
                // Yielding the nested enumerator makes Unity run it to completion, a 0.3-second
                // fade, before the reveal continues.
                yield return FadeCanvasGroup(canvasGroup, 0f, 1f, 0.3f);
            }
            
            // Show entry fee
            if (entryFeeLabel != null)
            {
                entryFeeLabel.text = $"Entry: {FormatChips(entryFee)}";
            }
            
            // Hide prize pool initially
            if (prizePoolLabel != null)
            {
                // Left blank until AnimatePrizePool counts up after the multiplier pop.
                prizePoolLabel.text = "";
            }
            
            // Play spin sound
            PlaySound(spinSound);
            
            // Start multiplier box selection animation
            if (multiplierBoxesController != null)
            {
                // Not awaited: the boxes run in their own coroutine, in parallel with this loop
                // and with their own timing settings.
                multiplierBoxesController.PlaySelectionAnimation(finalMultiplier);
            }
            
            // Spin the multiplier display
            float spinTime = 0f;
            // This is the starting delay in seconds between changes, not a rate; larger values
            // mean slower spinning.
            float spinSpeed = 0.05f; // Initial fast spin speed
            int lastIndex = -1;
            
            while (spinTime < spinDuration)
            {
                // Pick random multiplier to display
                int randomIndex;
                // Re-rolling prevents the same value from showing twice in a row, and the length
                // check stops an endless loop if the array held only one entry.
                do
                {
                    randomIndex = UnityEngine.Random.Range(0, spinMultipliers.Length);
                } while (randomIndex == lastIndex && spinMultipliers.Length > 1);
                lastIndex = randomIndex;
                
                int displayMultiplier = spinMultipliers[randomIndex];
                UpdateMultiplierDisplay(displayMultiplier, false);
                UpdateGlowColor(displayMultiplier);
                
                // Slow down over time
                float normalizedTime = spinTime / spinDuration;
                // The delay rises from 0.05 toward 0.3 along an ease-out curve. For example,
                // halfway through, EaseOutQuad(0.5) is 0.75, giving 0.05 + 0.25 × 0.75 = 0.2375
                // seconds.
                float currentDelay = Mathf.Lerp(spinSpeed, 0.3f, EaseOutQuad(normalizedTime));
                
                yield return new WaitForSeconds(currentDelay);
                // The clock advances by the requested delay rather than by measured frame time.
                spinTime += currentDelay;
            }
            
            // Show final multiplier
            UpdateMultiplierDisplay(finalMultiplier, true);
            // The color comes from the real multiplier, which does not have to be one of the spin
            // values.
            UpdateGlowColor(finalMultiplier);
            // Play sound and particles for big wins
            if (finalMultiplier >= 100)
            {
                // A final multiplier of 100 or 1000 counts as a big win.
                PlaySound(bigWinSound);
            }
            else
            {
                PlaySound(revealSound);
            }
            
            // A cheer is added on top of the clip above, chosen by tier: 100 and up is high, 5 to
            // 99 is mid, and anything below 5 is low. For example, 3 gives the low cheer and 10
            // gives the mid one.
            AudioManager audioManager = AudioManager.Instance;
            if( audioManager != null ) {
                if( finalMultiplier >= 100 ) {
                    audioManager.PlaySFX("sng_high_cheer");
                } else if( finalMultiplier >= 5 ) {
                    audioManager.PlaySFX("sng_mid_cheer");
                } else {
                    audioManager.PlaySFX("sng_low_cheer");
                }
            }
            
            // Play celebration particles
            if (celebrationParticles != null)
            {
                // Nothing in this class stops the particles, including HideOverlay.
                celebrationParticles.Play();
            }
            
            // Pop effect on multiplier
            yield return AnimateMultiplierPop();
            
            // Reveal prize pool
            yield return AnimatePrizePool(prizePool);
            
            // Hold for visibility
            yield return new WaitForSeconds(holdDuration);
            
            // Fade out
            if (canvasGroup != null)
            {
                // If fadeOutDuration is zero or less, the fade loop is skipped and alpha drops to
                // 0 at once.
                yield return FadeCanvasGroup(canvasGroup, 1f, 0f, fadeOutDuration);
            }
            
            // Hide overlay
            if (overlayContainer != null)
            {
                overlayContainer.SetActive(false);
            }
            
            // Cleared here so a later ShowJackpotReveal or HideOverlay does not stop a coroutine
            // that has already finished.
            currentAnimation = null;
        }
        
        private void UpdateMultiplierDisplay(int multiplier, bool isFinal)
        {
            if (multiplierLabel != null)
            {
                // The display text is the formatted number with "x" appended, for example 1000
                // plus "x".
                multiplierLabel.text = UtilitiesManager.FormatNumber(multiplier) + "x";
                
                // Add emphasis for final reveal
                if (isFinal)
                {
                    // AnimateMultiplierPop starts from this scale, so the pop goes from 1.2 to
                    // 1.56 and then settles at 1, not at 1.2.
                    multiplierLabel.transform.localScale = Vector3.one * 1.2f;
                }
                else
                {
                    multiplierLabel.transform.localScale = Vector3.one;
                }
            }
        }
        
        private void UpdateGlowColor(int multiplier)
        {
            Color glowColor = JackpotMultipliers.GetColor(multiplier);
            // Alpha is forced to half whatever color GetColor returns.
            glowColor.a = 0.5f;
            
            if (backgroundGlow != null)
            {
                backgroundGlow.color = glowColor;
            }
            
            if (multiplierGlowImages != null)
            {
                foreach (var glowImage in multiplierGlowImages)
                {
                    if (glowImage != null)
                    {
                        glowImage.color = glowColor;
                    }
                }
            }
        }
        
        private IEnumerator AnimateMultiplierPop()
        {
            if (multiplierLabel == null) yield break;
            
            var labelTransform = multiplierLabel.transform;
            Vector3 originalScale = labelTransform.localScale;
            Vector3 targetScale = originalScale * 1.3f;
            float duration = 0.15f;
            float elapsed = 0f;
            
            // Scale up
            while (elapsed < duration)
            {
                // Elapsed time is added before computing t, so on the last frame t can be slightly
                // above 1; the second phase still starts from targetScale.
                elapsed += Time.deltaTime;
                float t = elapsed / duration;
                labelTransform.localScale = Vector3.Lerp(originalScale, targetScale, EaseOutQuad(t));
                yield return null;
            }
            
            // Scale back down
            elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / duration;
                labelTransform.localScale = Vector3.Lerp(targetScale, Vector3.one, EaseOutQuad(t));
                yield return null;
            }
            
            // Snaps to exactly one, because the eased steps can stop short of the target on the
            // last frame.
            labelTransform.localScale = Vector3.one;
        }
        
        private IEnumerator AnimatePrizePool(int finalAmount)
        {
            if (prizePoolLabel == null) yield break;
            
            float duration = 1.0f;
            float elapsed = 0f;
            int startAmount = 0;
            
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // Clamping keeps the ease input in the 0–1 range on the frame where elapsed passes
                // duration.
                float t = Mathf.Clamp01(elapsed / duration);
                // For example, with a final amount of 1000 and t at 0.5, the ease gives 0.75, so
                // the label shows 750.
                int displayAmount = Mathf.RoundToInt(Mathf.Lerp(startAmount, finalAmount, EaseOutQuad(t)));
                prizePoolLabel.text = $"Prize Pool: {FormatChips(displayAmount)}";
                yield return null;
            }
            
            // The final text is written straight from the int, so the last value shown is exact
            // even though the tween went through float math.
            prizePoolLabel.text = $"Prize Pool: {FormatChips(finalAmount)}";
        }
        
        private IEnumerator FadeCanvasGroup(CanvasGroup cg, float from, float to, float duration)
        {
            float elapsed = 0f;
            
            // A zero duration skips the loop and only sets the end alpha.
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                cg.alpha = Mathf.Lerp(from, to, t);
                yield return null;
            }
            
            cg.alpha = to;
        }
        
        private float EaseOutQuad(float t)
        {
            // Starts fast and ends slow: 0 maps to 0, 0.5 to 0.75, and 1 to 1.
            return 1f - (1f - t) * (1f - t);
        }
        
        private string FormatChips(int amount)
        {
            return UtilitiesManager.FormatNumber(amount);
        }
        
        private void PlaySound(AudioClip clip)
        {
            // The clip is not played directly; only its name is passed to the AudioManager, and
            // nothing plays if there is no manager.
            if (clip == null) return;
            
            // Use AudioManager if available
            var audioManager = Managers.AudioManager.Instance;
            if (audioManager != null)
            {
                audioManager.PlaySFX(clip.name);
            }
        }
    }
}
