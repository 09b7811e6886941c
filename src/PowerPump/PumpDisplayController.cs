using System.Collections;
using TMPro;
using UnityEngine;

namespace LorlaVo.PowerPump
{
    /// <summary>
    /// Simple component to control a numeric digital display.
    /// Supports: text display (preferred), rolling digit sprites (fallback), or legacy TMP text.
    /// </summary>
    public class PumpDisplayController : MonoBehaviour
    {
        [Header("Text Rolling Display (preferred)")]
        [SerializeField] private TextRollingNumberDisplay textPumpNumberDisplay;

        [Header("Sprite Rolling Display (fallback)")]
        [SerializeField] private RollingNumberDisplay pumpNumberDisplay;

        [Header("Legacy TMP Fallback (optional)")]
        [SerializeField] private TextMeshProUGUI pumpValueLabel;
        
        [Header("Visual Feedback Colors")]
        [SerializeField] private Color normalColor = Color.white;
        [SerializeField] private Color approachingColor = new Color(1f, 0.9f, 0.5f);
        [SerializeField] private Color successColor = new Color(0.4f, 1f, 0.4f);
        [SerializeField] private Color dangerColor = new Color(1f, 0.4f, 0.4f);

        [Header("Animation Settings")]
        [SerializeField] private float defaultSimulatedRate = 35f;
        [SerializeField] private float colorTransitionSpeed = 5f;

        // State
        private float displayedPumpValue;
        private float targetValue;
        private float marginValue;
        private bool isAnimating;
        private float simulatedIncreaseRate;
        private Color currentColor;
        private Color targetColor;
        
        // Display mode
        private bool useTextDisplay;
        private bool useRollingDisplay;

        private void Awake()
        {
            // Initialize simulated rate from serialized values
            simulatedIncreaseRate = defaultSimulatedRate;
            currentColor = normalColor;
            targetColor = normalColor;
            
            // Determine which display mode to use
            useTextDisplay = textPumpNumberDisplay != null;
            // Only one output is driven at a time; a text display wins over a sprite display, and
            // the TMP label is used only when neither is assigned.
            useRollingDisplay = !useTextDisplay && pumpNumberDisplay != null;
        }

        private void Update()
        {
            // Between StartPumping and StopPumping the value grows without bound; nothing here
            // stops it at the target, so the danger colour shows once it passes target + margin.
            if (isAnimating)
            {
                // Smooth animation toward target
                displayedPumpValue += simulatedIncreaseRate * Time.deltaTime;
                
                UpdateDisplay();
            }
            
            // Smooth color transition
            currentColor = Color.Lerp(currentColor, targetColor, colorTransitionSpeed * Time.deltaTime);
            // Runs every frame, even when not animating, so colour keeps easing toward targetColor
            // after StopPumping or PausePumping.
            ApplyColor(currentColor);
        }

        /// <summary>
        /// Sets the target value for comparison coloring.
        /// </summary>
        public void SetTarget(float target, float margin)
        {
            targetValue = target;
            marginValue = margin;
        }

        /// <summary>
        /// Starts animating the pump display (for enabled state).
        /// </summary>
        public void StartPumping()
        {
            displayedPumpValue = 0f;
            isAnimating = true;
            targetColor = normalColor;
            UpdateDisplay();
        }

        /// <summary>
        /// Pauses the pump display animation (for disabled state).
        /// </summary>
        public void PausePumping()
        {
            isAnimating = false;
        }

        /// <summary>
        /// Stops pumping and sets the final value.
        /// </summary>
        public void StopPumping(float actualValue)
        {
            isAnimating = false;
            // The shown value jumps from the simulated count to the real amount, and the digit
            // displays roll to it.
            displayedPumpValue = actualValue;
            
            if (useTextDisplay)
            {
                textPumpNumberDisplay.SetValue(displayedPumpValue, animate: true);
            }
            else if (useRollingDisplay)
            {
                pumpNumberDisplay.SetValue(displayedPumpValue, animate: true);
            }
            else if (pumpValueLabel != null)
            {
                pumpValueLabel.text = displayedPumpValue.ToString("F2");
            }
            
            // Colour is taken from the real value, not from the simulated count reached so far.
            UpdateColorForValue(actualValue);
        }

        /// <summary>
        /// Resets the pump display to zero.
        /// </summary>
        public void Reset()
        {
            displayedPumpValue = 0f;
            isAnimating = false;
            targetColor = normalColor;
            // Setting currentColor as well skips the fade, so the display is normal-coloured at
            // once.
            currentColor = normalColor;
            
            if (useTextDisplay)
            {
                textPumpNumberDisplay.SetValue(0f, animate: false);
                textPumpNumberDisplay.SetColor(normalColor);
            }
            else if (useRollingDisplay)
            {
                pumpNumberDisplay.SetValue(0f, animate: false);
                pumpNumberDisplay.SetColor(normalColor);
            }
            else if (pumpValueLabel != null)
            {
                pumpValueLabel.text = "0.00";
                pumpValueLabel.color = normalColor;
            }
        }

        /// <summary>
        /// Sets the simulated pumping rate (if not using a real pump).
        /// </summary>
        public void SetSimulatedRate(float rate)
        {
            simulatedIncreaseRate = rate;
        }

        /// <summary>
        /// Sets a random simulated rate within the specified range.
        /// </summary>
        public void RandomizeSimulatedRate(float minRate = 20f, float maxRate = 50f)
        {
            // Random.Range with floats treats both ends as inclusive; if min is above max the
            // values come back reversed.
            simulatedIncreaseRate = Random.Range(minRate, maxRate);
        }

        private void UpdateDisplay()
        {
            if (useTextDisplay)
            {
                // Text display: update without animation (continuous increase)
                textPumpNumberDisplay.SetValue(displayedPumpValue, animate: false);
            }
            else if (useRollingDisplay)
            {
                // Sprite rolling display: update without animation (continuous increase)
                pumpNumberDisplay.SetValue(displayedPumpValue, animate: false);
            }
            else if (pumpValueLabel != null)
            {
                // Legacy TMP text display
                pumpValueLabel.text = displayedPumpValue.ToString("F2");
            }
            
            UpdateColorForValue(displayedPumpValue);
        }

        private void UpdateColorForValue(float value)
        {
            // Calculate color based on proximity to target
            float minTarget = targetValue - marginValue;
            float maxTarget = targetValue + marginValue;
            // Approaching starts at half the target: with target 100 and margin 5, 50 to 94.99 is
            // approaching, 95 to 105 is success, above 105 is danger.
            float approachStart = targetValue * 0.5f;
            
            // Success is checked first, so when the margin is wide enough that minTarget falls
            // below half the target, success wins over approaching.
            if (value >= minTarget && value <= maxTarget)
            {
                // In target range - success color
                targetColor = successColor;
            }
            else if (value > maxTarget)
            {
                // Overfilling - danger color
                targetColor = dangerColor;
            }
            else if (value >= approachStart)
            {
                // Approaching target - warning color
                targetColor = approachingColor;
            }
            else
            {
                // Normal filling
                targetColor = normalColor;
            }
        }

        private void ApplyColor(Color color)
        {
            if (useTextDisplay)
            {
                textPumpNumberDisplay.SetColor(color);
            }
            else if (useRollingDisplay)
            {
                pumpNumberDisplay.SetColor(color);
            }
            else if (pumpValueLabel != null)
            {
                pumpValueLabel.color = color;
            }
        }

        /// <summary>
        /// Flashes the display with a specific color (e.g., for tool power up).
        /// </summary>
        public void Flash(Color flashColor, float duration = 0.5f)
        {
            // Coroutines are not cancelled here, so a second Flash that overlaps the first can
            // restore the first flash colour as the original.
            StartCoroutine(FlashCoroutine(flashColor, duration));
        }

        private IEnumerator FlashCoroutine(Color flashColor, float duration)
        {
            // Update lerps on from the flash colour each frame, so unless the target equals the
            // flash colour, the flash fades rather than holding for the full duration.
            Color originalColor = currentColor;
            currentColor = flashColor;
            ApplyColor(flashColor);
            
            yield return new WaitForSeconds(duration);
            
            // This restores the colour captured before the flash and ignores any targetColor
            // change made meanwhile; Update then eases back toward targetColor.
            currentColor = originalColor;
            ApplyColor(originalColor);
        }

        /// <summary>
        /// Gets the current displayed value.
        /// </summary>
        public float GetDisplayedValue()
        {
            return displayedPumpValue;
        }

        /// <summary>
        /// Returns true if currently animating.
        /// </summary>
        public bool IsAnimating => isAnimating;
    }
}
