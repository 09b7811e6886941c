using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using LorlaVo.Managers;

namespace LorlaVo.Poker.SNG
{
    /// <summary>
    /// Controls the individual multiplier boxes for the jackpot overlay.
    /// Each box toggles between OFF and ON states to create a spinning/selection effect.
    /// </summary>
    public class MultiplierBoxesController : MonoBehaviour
    {
        [Header("Multiplier Box References")]
        [SerializeField] private Image box2x;
        [SerializeField] private Image box3x;
        [SerializeField] private Image box5x;
        [SerializeField] private Image box10x;
        [SerializeField] private Image box100x;
        [SerializeField] private Image box1000x;
        
        [Header("Off Sprites")]
        [SerializeField] private Sprite sprite2xOff;
        [SerializeField] private Sprite sprite3xOff;
        [SerializeField] private Sprite sprite5xOff;
        [SerializeField] private Sprite sprite10xOff;
        [SerializeField] private Sprite sprite100xOff;
        [SerializeField] private Sprite sprite1000xOff;
        
        [Header("On Sprites")]
        [SerializeField] private Sprite sprite2xOn;
        [SerializeField] private Sprite sprite3xOn;
        [SerializeField] private Sprite sprite5xOn;
        [SerializeField] private Sprite sprite10xOn;
        [SerializeField] private Sprite sprite100xOn;
        [SerializeField] private Sprite sprite1000xOn;
        
        [Header("Animation Settings")]
        [SerializeField] private float spinDuration = 3.0f;
        [SerializeField] private float initialFlashInterval = 0.08f;
        [SerializeField] private float finalFlashInterval = 0.25f;
        [SerializeField] private int finalFlashCount = 3;
        
        [Header("Audio")]
        [SerializeField] private AudioClip boxTickSound;
        
        // Dictionary to map multiplier values to their box Image
        private System.Collections.Generic.Dictionary<int, Image> boxByMultiplier;
        /// <summary>
        /// Keys must match the multipliers array; a value without an entry makes SetBoxState leave
        /// that box's sprite unchanged.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, Sprite> onSpriteByMultiplier;
        private System.Collections.Generic.Dictionary<int, Sprite> offSpriteByMultiplier;
        
        // Coroutine references for cleanup
        private Coroutine currentAnimation;
        /// <summary>
        /// Lets PlaySelectionAnimation and SetBoxState build the maps if they run before Awake.
        /// </summary>
        private bool isInitialized;
        
        // Available multipliers in order
        private readonly int[] multipliers = new int[] { 2, 3, 5, 10, 100, 1000 };
        
        private void Awake()
        {
            InitializeDictionaries();
        }
        
        private void InitializeDictionaries()
        {
            // Map multiplier values to their Image references
            boxByMultiplier = new System.Collections.Generic.Dictionary<int, Image>
            {
                { 2, box2x },
                { 3, box3x },
                { 5, box5x },
                { 10, box10x },
                { 100, box100x },
                { 1000, box1000x }
            };
            
            // Map multiplier values to their ON state sprites
            onSpriteByMultiplier = new System.Collections.Generic.Dictionary<int, Sprite>
            {
                { 2, sprite2xOn },
                { 3, sprite3xOn },
                { 5, sprite5xOn },
                { 10, sprite10xOn },
                { 100, sprite100xOn },
                { 1000, sprite1000xOn }
            };
            
            // Map multiplier values to their OFF state sprites
            offSpriteByMultiplier = new System.Collections.Generic.Dictionary<int, Sprite>
            {
                { 2, sprite2xOff },
                { 3, sprite3xOff },
                { 5, sprite5xOff },
                { 10, sprite10xOff },
                { 100, sprite100xOff },
                { 1000, sprite1000xOff }
            };
            
            // Rebuilding replaces the maps with the currently assigned serialized references.
            isInitialized = true;
        }
        
        /// <summary>
        /// Initiates the selection animation ending on the specified multiplier.
        /// </summary>
        /// <param name="finalMultiplier">The multiplier to land on (2, 3, 5, 10, 100, or 1000)</param>
        public void PlaySelectionAnimation(int finalMultiplier)
        {
            // Guards against a call arriving before Awake has run, e.g. while the object is
            // inactive.
            if (!isInitialized)
            {
                InitializeDictionaries();
            }
            
            // Stop any existing animation
            if (currentAnimation != null)
            {
                // The old coroutine is stopped but may have left a box on; SetAllBoxesOff below
                // clears it.
                StopCoroutine(currentAnimation);
            }
            
            // Start fresh - all boxes off
            SetAllBoxesOff();
            
            // Begin the spinning animation
            currentAnimation = StartCoroutine(SelectionAnimationCoroutine(finalMultiplier));
        }
        
        /// <summary>
        /// Stops any running animation and resets all boxes to OFF state.
        /// </summary>
        public void Reset()
        {
            if (currentAnimation != null)
            {
                StopCoroutine(currentAnimation);
                // Cleared so a later PlaySelectionAnimation does not try to stop a finished
                // coroutine.
                currentAnimation = null;
            }
            // Called from the overlay's HideOverlay, so the boxes never stay lit after the overlay
            // closes.
            SetAllBoxesOff();
        }
        
        /// <summary>
        /// Sets a specific multiplier box to the ON state (for static display).
        /// </summary>
        /// <param name="multiplier">The multiplier to highlight</param>
        public void SetSelectedMultiplier(int multiplier)
        {
            // Shows one box with no animation, but does not stop a running animation, which will
            // keep overwriting the boxes.
            SetAllBoxesOff();
            SetBoxState(multiplier, true);
        }
        
        private IEnumerator SelectionAnimationCoroutine(int finalMultiplier)
        {
            float elapsed = 0f;
            // Starting on a random box means the first loop step turns off a box that was never
            // on, which does no harm.
            int currentHighlightIndex = UnityEngine.Random.Range(0, multipliers.Length);
            
            // Phase 1: Fast spinning through all boxes
            while (elapsed < spinDuration)
            {
                // Calculate current interval (slows down over time)
                float t = elapsed / spinDuration;
                // Interval eases from 0.08s to 0.25s by default; halfway through, EaseOutQuad(0.5)
                // = 0.75 gives 0.08 + 0.75 × 0.17 ≈ 0.21s.
                float currentInterval = Mathf.Lerp(initialFlashInterval, finalFlashInterval, EaseOutQuad(t));
                
                // Turn off current highlighted box
                SetBoxState(multipliers[currentHighlightIndex], false);
                
                // Move to next box (random selection feels more exciting than sequential)
                int nextIndex;
                // The reroll keeps the same box from lighting twice in a row; the length check
                // stops an endless loop with a single box.
                do
                {
                    nextIndex = UnityEngine.Random.Range(0, multipliers.Length);
                } while (nextIndex == currentHighlightIndex && multipliers.Length > 1);
                
                currentHighlightIndex = nextIndex;
                
                // Turn on new highlighted box
                SetBoxState(multipliers[currentHighlightIndex], true);
                
                // Play tick sound
                PlayTickSound();
                
                // Wait before next flash
                yield return new WaitForSeconds(currentInterval);
                
                // Counts requested intervals, not real time, so the loop can overshoot
                // spinDuration by up to one finalFlashInterval.
                elapsed += currentInterval;
            }
            
            // Phase 2: Turn off all boxes
            SetAllBoxesOff();
            
            // Check to confirm this is an allowed multiplier
            if (System.Array.IndexOf(multipliers, finalMultiplier) < 0)
                Utilities.Log.W($"[MultiplierBoxesController] Invalid multiplier: {finalMultiplier}");
            
            // Phase 3: Flash the final multiplier
            for (int i = 0; i < finalFlashCount; i++)
            {
                // An unlisted multiplier only logs a warning; here SetBoxState finds no box and
                // returns, so nothing lights up.
                SetBoxState(finalMultiplier, true);
                PlayTickSound();
                // Each flash takes 0.25 seconds, so the default 3 flashes add 0.75 seconds after
                // the spin.
                yield return new WaitForSeconds(0.15f);
                
                SetBoxState(finalMultiplier, false);
                yield return new WaitForSeconds(0.1f);
            }
            
            // Phase 4: Final ON state
            SetBoxState(finalMultiplier, true);
            PlayTickSound();
            // Cleared only after the last box stays on, which marks the animation as finished.
            currentAnimation = null;
        }
        
        private void SetAllBoxesOff()
        {
            foreach (int multiplier in multipliers)
            {
                SetBoxState(multiplier, false);
            }
        }
        
        private void SetBoxState(int multiplier, bool isOn)
        {
            if (!isInitialized)
            {
                InitializeDictionaries();
            }
            
            // Unknown multipliers and unassigned box images are ignored rather than throwing.
            if (!boxByMultiplier.TryGetValue(multiplier, out Image boxImage) || boxImage == null)
            {
                return;
            }
            
            // Get the appropriate sprite for the requested state
            Sprite targetSprite = isOn 
                ? onSpriteByMultiplier.GetValueOrDefault(multiplier) 
                : offSpriteByMultiplier.GetValueOrDefault(multiplier);
            
            // Assign the sprite to the image
            if (targetSprite != null)
            {
                // A missing sprite leaves the box as it was, so a box without an off sprite can
                // stay lit.
                boxImage.sprite = targetSprite;
            }
        }
        
        private void PlayTickSound()
        {
            if (boxTickSound == null) return;
            
            // Use AudioManager if available
            var audioManager = Managers.AudioManager.Instance;
            if (audioManager != null)
            {
                // The clip asset is used only for its name; the AudioManager looks up the sound by
                // that string, and with no manager nothing plays.
                audioManager.PlaySFX(boxTickSound.name);
            }
        }
        
        /// <summary>
        /// Ease out quad - starts fast, ends slow.
        /// </summary>
        private float EaseOutQuad(float t)
        {
            // Same curve as the overlay's: 0 maps to 0, 0.5 to 0.75, 1 to 1.
            return 1f - (1f - t) * (1f - t);
        }
    }
}
