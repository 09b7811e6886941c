using UnityEngine;
using UnityEngine.UI;
using System.Collections;

namespace LorlaVo.Poker.UI.Seats {
/// <summary>
/// Winner sign animation: flicker on, steady glow, then a fade, after which the object deactivates
/// itself.
/// </summary>
public class SeatWinSignController : MonoBehaviour 
{
    [Header("Sprites")]
    [SerializeField] private Sprite neonOnSprite;
    [SerializeField] private Sprite neonOffSprite;
    
    // Component cache (private fields - no header needed)
    private Image signImage;
    private CanvasGroup canvasGroup;
    
    [Header("Timing")]
    [SerializeField] private float totalDisplayDuration = 3f;      // Total time before fade
    [SerializeField] private float initialFlickerDuration = 0.8f;  // Fast power-on flickering
    [SerializeField] private float steadyGlowDuration = 1.4f;      // Solid glow display
    [SerializeField] private float fadeOutDuration = 0.8f;         // Final fade out
    
    private Coroutine activeAnimation;
    
    /// <summary>
    /// Lazy initialization of components cache.
    /// This ensures GetComponent<Image>() works even if called before Awake().
    /// </summary>
    private void EnsureInitialized()
    {
        // Only the Image is checked, so an object without one repeats the lookup on every Play.
        if (signImage != null) return; // Already initialized
        
        signImage = GetComponent<Image>();
        canvasGroup = GetComponent<CanvasGroup>();
        
        // Add CanvasGroup if missing (critical for fade to work)
        if (canvasGroup == null)
        {
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }
    }
    
    /// <summary>
    /// Start the winner sign neon animation.
    /// </summary>
    public void Play()
    {
        // Activated first because StartCoroutine fails on an inactive GameObject.
        gameObject.SetActive(true);
        
        // Lazy init in case called before Awake
        EnsureInitialized();
        
        // Safety check - if signImage is still null, we can't animate
        if (signImage == null)
        {
            return;
        }
        
        // Kill any existing animation first
        if (activeAnimation != null)
        {
            StopCoroutine(activeAnimation);
        }
        
        canvasGroup.alpha = 1;
        activeAnimation = StartCoroutine(NeonSignAnimation());
    }
    
    /// <summary>
    /// Hide immediately without animation.
    /// </summary>
    public void Hide()
    {
        if (activeAnimation != null)
        {
            StopCoroutine(activeAnimation);
            activeAnimation = null;
        }
        // Deactivating also stops every coroutine on this object, and canvas alpha is left
        // wherever it stopped; Play resets it to 1.
        gameObject.SetActive(false);
    }
    
    /// <summary>
    /// Realistic neon sign animation: Initial toggle rapid flickering → Solid ON (no more wobbles) → Fade out.
    /// </summary>
    private IEnumerator NeonSignAnimation()
    {
        float flickerElapsed = 0.0f;
        float flickerInterval = 0.06f; // Fast power-on flickering
        
        // Phase 1: Initial rapid flickering (simulating neon power-on)
        bool isOn = false;
        
        while (flickerElapsed < initialFlickerDuration)
        {
            // Toggle between on and off
            isOn = !isOn;
            signImage.sprite = isOn ? neonOnSprite : neonOffSprite;
            
            // Slightly different alpha for on/off states
            canvasGroup.alpha = isOn ? 1f : 0.6f;
            
            // Decrease interval over time (flicker gets faster then stops)
            float progress = flickerElapsed / initialFlickerDuration;
            // The wait shrinks from 0.12 s to 0.03 s, so the toggles speed up until the flicker
            // phase ends.
            float currentInterval = Mathf.Lerp(flickerInterval * 2f, flickerInterval * 0.5f, progress);
            
            yield return new WaitForSeconds(currentInterval);
            // Elapsed time grows by the requested wait rather than by real time, so this phase can
            // run slightly longer than initialFlickerDuration.
            flickerElapsed += currentInterval;
        }
        
        // Phase 2: Solid ON state - NO MORE WOBBLES
        signImage.sprite = neonOnSprite;
        canvasGroup.alpha = 1f;
        
        float glowElapsed = 0f;
        
        // Hold the solid ON state with subtle glow pulse
        while (glowElapsed < steadyGlowDuration)
        {
            glowElapsed += Time.deltaTime;
            
            // Subtle neon glow pulse (very gentle, like real neon gas)
            float glowPulse = 0.92f + 0.08f * Mathf.Sin(glowElapsed * 6f);
            canvasGroup.alpha = glowPulse;
            
            yield return null;
        }
        
        // Phase 3: Fade out with quick flickers toward the end (neon dying)
        float fadeElapsed = 0f;
        
        while (fadeElapsed < fadeOutDuration)
        {
            fadeElapsed += Time.deltaTime;
            float progress = fadeElapsed / fadeOutDuration;
            
            // Main fade
            canvasGroup.alpha = 1f - progress;
            
            // Quick flickers toward the end (last 70% of fade) - simulating neon dying
            if (progress > 0.3f && UnityEngine.Random.value < 0.15f)
            {
                signImage.sprite = neonOffSprite;
            }
            else
            {
                signImage.sprite = neonOnSprite;
            }
            
            yield return null;
        }
        
        // Ensure fully hidden
        canvasGroup.alpha = 0;
        gameObject.SetActive(false);
        activeAnimation = null;
    }
}
}
