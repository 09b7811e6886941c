using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace LorlaVo.PowerPump
{
    /// <summary>
    /// A single rolling digit display using TextMeshProUGUI children stacked vertically,
    /// clipped by RectMask2D. Animates by moving a DigitStrip RectTransform.
    /// Used as a replacement for sprite-based RollingDigit in text UI mode.
    /// </summary>
    public class TextRollingDigit : MonoBehaviour
    {
        /// <summary>
        /// Font asset for text labels (required for Setup).
        /// </summary>
        [Header("Font Settings (for Inspector setup)")]
        [SerializeField] private TMP_FontAsset font;
        [SerializeField] private float fontSize = 48f;
        [SerializeField] private Color textColor = Color.white;

        [Header("Animation")]
        [SerializeField] private float animationDuration = 0.3f;
        [SerializeField] private AnimationCurve easeCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

        // Components created in Setup()
        private RectTransform digitStripRect;
        /// <summary>
        /// Created in Setup; null until then, which SetColor checks.
        /// </summary>
        private TextMeshProUGUI[] digitLabels; // [0-9] children, top to bottom

        // State
        private float digitHeight;
        private int currentDigit;

        // Animation state
        private float animStartY;
        private float animTargetY;
        private float animElapsed;
        private bool isAnimatingRoll;

        /// <summary>
        /// Tracks whether Setup() has been called.
        /// </summary>
        private bool isSetUp;

        /// <summary>
        /// Without a font here nothing is built until Setup is called; SetDigit and SetColor are
        /// no-ops until then.
        /// </summary>
        private void Awake()
        {
            // Auto-call Setup if font is assigned in inspector
            if (!isSetUp && font != null)
            {
                RectTransform rect = GetComponent<RectTransform>();
                // The current RectTransform size is used as the cell size.
                Setup(font, fontSize, textColor, rect.sizeDelta.x, rect.sizeDelta.y);
            }
        }

        /// <summary>
        /// Sets up the rolling digit with text labels.
        /// Creates a DigitMask (RectMask2D) containing a DigitStrip with 10 TMP children (digits 0-9).
        /// </summary>
        /// <param name="setupFont">Font asset for TMP labels</param>
        /// <param name="setupFontSize">Font size in pixels</param>
        /// <param name="setupColor">Text color</param>
        /// <param name="width">Width of the digit display area in pixels</param>
        /// <param name="height">Height of the digit display area in pixels</param>
        public void Setup(TMP_FontAsset setupFont, float setupFontSize, Color setupColor, float width, float height)
        {
            // Only the first call counts; later fonts, sizes and colours are ignored.
            if (isSetUp)
            {
                return;
            }

            isSetUp = true;
            digitHeight = height;

            // Set root RectTransform size
            RectTransform rootRect = GetComponent<RectTransform>();
            rootRect.sizeDelta = new Vector2(width, height);

            // =====================================================
            // DigitMask with RectMask2D
            // =====================================================
            GameObject maskObj = new GameObject("DigitMask");
            maskObj.transform.SetParent(transform, false);
            RectTransform maskRect = maskObj.AddComponent<RectTransform>();
            maskRect.anchorMin = Vector2.zero;
            maskRect.anchorMax = Vector2.one;
            maskRect.sizeDelta = Vector2.zero;
            maskRect.anchoredPosition = Vector2.zero;
            maskObj.AddComponent<RectMask2D>();

            // =====================================================
            // DigitStrip with width, height*10
            // =====================================================
            GameObject stripObj = new GameObject("DigitStrip");
            stripObj.transform.SetParent(maskObj.transform, false);

            digitStripRect = stripObj.AddComponent<RectTransform>();
            digitStripRect.anchorMin = new Vector2(0.5f, 1f);
            digitStripRect.anchorMax = new Vector2(0.5f, 1f);
            digitStripRect.pivot = new Vector2(0.5f, 1f);
            // Ten cells with digit 0 at the top; the mask shows one cell-sized window.
            digitStripRect.sizeDelta = new Vector2(width, height * 10);
            digitStripRect.anchoredPosition = Vector2.zero;

            // =====================================================
            // Create 10 TMP_Text children (digits 0-9)
            // Each child is height apart, stacked top to bottom
            // Digit 0 at top (y=0), digit 9 at bottom (y=-9*height)
            // =====================================================
            digitLabels = new TextMeshProUGUI[10];
            for (int i = 0; i < 10; i++)
            {
                GameObject labelObj = new GameObject($"Digit_{i}");
                labelObj.transform.SetParent(stripObj.transform, false);

                TextMeshProUGUI label = labelObj.AddComponent<TextMeshProUGUI>();
                label.text = i.ToString();
                label.font = setupFont;
                label.fontSize = setupFontSize;
                label.color = setupColor;
                label.alignment = TextAlignmentOptions.Center;
                label.enableWordWrapping = false;
                // Overflow lets a glyph larger than the cell draw outside it; the mask still clips
                // it to the window.
                label.overflowMode = TextOverflowModes.Overflow;
                // Labels do not block clicks meant for UI underneath.
                label.raycastTarget = false;

                RectTransform labelRect = labelObj.GetComponent<RectTransform>();
                labelRect.anchorMin = new Vector2(0f, 1f);
                labelRect.anchorMax = new Vector2(1f, 1f);
                labelRect.pivot = new Vector2(0.5f, 1f);
                labelRect.sizeDelta = new Vector2(0f, height);

                // Digit 0 at top (y=0), digit 9 at bottom (y=-9*height)
                labelRect.anchoredPosition = new Vector2(0f, -i * height);

                digitLabels[i] = label;
            }

            currentDigit = 0;
        }

        /// <summary>
        /// Sets the displayed digit (0-9) with optional roll animation.
        /// Animates the strip position by moving anchoredPosition.y.
        /// </summary>
        public void SetDigit(int digit, bool animate = true)
        {
            // The digit is clamped before the setup check, so out-of-range input never indexes
            // past the strip.
            digit = Mathf.Clamp(digit, 0, 9);

            if (!isSetUp)
            {
                return;
            }

            // A roll in progress is redirected rather than skipped.
            if (digit == currentDigit && !isAnimatingRoll) return;

            // Raising the strip by digit * height brings that label into the top window.
            float targetY = digit * digitHeight;

            if (digitStripRect == null)
            {
                return;
            }

            if (animate)
            {
                // Starting from the live position keeps an interrupted roll continuous.
                animStartY = digitStripRect.anchoredPosition.y;
                animTargetY = targetY;
                animElapsed = 0f;
                isAnimatingRoll = true;
            }
            else
            {
                digitStripRect.anchoredPosition = new Vector2(0f, targetY);
                isAnimatingRoll = false;
            }

            currentDigit = digit;
        }

        /// <summary>
        /// Sets the color tint of the digit labels for feedback (e.g., green when correct).
        /// </summary>
        public void SetColor(Color color)
        {
            // SetColor overwrites the colour given to Setup on all ten labels.
            if (digitLabels == null) return;

            for (int i = 0; i < digitLabels.Length; i++)
            {
                if (digitLabels[i] != null)
                {
                    digitLabels[i].color = color;
                }
            }
        }

        /// <summary>
        /// Returns true if the digit is currently animating to a new value.
        /// </summary>
        public bool IsAnimating => isAnimatingRoll;

        private void Update()
        {
            if (!isAnimatingRoll || digitStripRect == null) return;

            animElapsed += Time.deltaTime;
            // Clamp01 also covers a zero or negative duration, so the roll ends on its first
            // frame.
            float t = Mathf.Clamp01(animElapsed / animationDuration);

            // Apply ease curve for spring-like roll animation
            float easedT = easeCurve.Evaluate(t);

            float currentY = Mathf.Lerp(animStartY, animTargetY, easedT);
            digitStripRect.anchoredPosition = new Vector2(0f, currentY);

            if (t >= 1f)
            {
                isAnimatingRoll = false;
            }
        }
    }
}
