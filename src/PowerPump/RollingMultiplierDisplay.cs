using UnityEngine;
using TMPro;

namespace LorlaVo.PowerPump
{
    /// <summary>
    /// Displays a multiplier value (e.g., "13x", "45x", "08x") using two RollingDigit components
    /// and one TMP label for the "x" suffix.
    /// </summary>
    public class RollingMultiplierDisplay : MonoBehaviour
    {
        [Header("Sprite Assets")]
        [SerializeField] private Sprite digitStripSprite;
        [SerializeField] private Sprite digitBackgroundSprite;
        [SerializeField] private TMP_FontAsset suffixFont;

        [Header("Layout")]
        [SerializeField] private float digitWidth = 32f;
        [SerializeField] private float digitHeight = 44f;
        [SerializeField] private float digitSpacing = 4f;

        [Header("Suffix Label")]
        [SerializeField] private float suffixSpacing = 4f;
        [SerializeField] private float suffixFontSize = 28f;
        [SerializeField] private Color suffixColor = Color.white;

        /// <summary>
        /// Built by code with the serialized sprites; assets must be assigned before Awake, because
        /// Setup runs only once.
        /// </summary>
        private RollingDigit tensDigit;
        private RollingDigit onesDigit;
        private TextMeshProUGUI suffixLabel;
        private bool isInitialized;
        private int currentValue;

        private void Awake()
        {
            BuildDisplay();
        }

        private void BuildDisplay()
        {
            if (isInitialized) return;
            // The flag is set first, so a call during setup cannot build a second set of children.
            isInitialized = true;

            // Layout: [TensDigit][OnesDigit][xLabel]
            // Total width = 2 * (digitWidth + digitSpacing) + suffixSpacing + suffixFontSize
            float totalWidth = 2f * (digitWidth + digitSpacing) + suffixSpacing + suffixFontSize;

            // Set root RectTransform size
            RectTransform rootRect = GetComponent<RectTransform>();
            // With the defaults the width is 2*(32+4)+4+28 = 104 and the height is 44.
            rootRect.sizeDelta = new Vector2(totalWidth, digitHeight);

            // Calculate starting X position (leftmost edge)
            float startX = -(totalWidth / 2f) + (digitWidth / 2f);

            // Create tens digit (leftmost)
            tensDigit = CreateDigitSlot("TensDigit", startX);

            // Create ones digit
            startX += digitWidth + digitSpacing;
            // The ones centre is one digit width plus spacing to the right of the tens centre: -36
            // + 36 = 0 with the defaults.
            onesDigit = CreateDigitSlot("OnesDigit", startX);

            // Create "x" suffix label
            startX += digitWidth / 2f + suffixSpacing;
            GameObject suffixObj = new GameObject("SuffixX");
            suffixObj.transform.SetParent(transform, false);
            suffixLabel = suffixObj.AddComponent<TextMeshProUGUI>();
            suffixLabel.text = "x";
            suffixLabel.fontSize = suffixFontSize;
            suffixLabel.color = suffixColor;
            suffixLabel.alignment = TextAlignmentOptions.MidlineLeft;
            suffixLabel.enableWordWrapping = false;

            if (suffixFont != null)
            {
                suffixLabel.font = suffixFont;
            }

            RectTransform suffixRect = suffixObj.GetComponent<RectTransform>();
            suffixRect.sizeDelta = new Vector2(suffixFontSize, digitHeight);
            // The suffix is as wide as the font size and placed just after the ones digit's right
            // edge plus suffixSpacing.
            suffixRect.anchoredPosition = new Vector2(startX + suffixFontSize / 2f, 0);
        }

        private RollingDigit CreateDigitSlot(string name, float xPos)
        {
            GameObject digitObj = new GameObject(name);
            digitObj.transform.SetParent(transform, false);

            RectTransform rect = digitObj.AddComponent<RectTransform>();
            rect.sizeDelta = new Vector2(digitWidth, digitHeight);
            rect.anchoredPosition = new Vector2(xPos, 0);

            RollingDigit digit = digitObj.AddComponent<RollingDigit>();
            digit.Setup(digitStripSprite, digitBackgroundSprite, digitWidth, digitHeight);
            return digit;
        }

        /// <summary>
        /// Sets the displayed value (0-99). The value is split into tens and ones digits
        /// which animate independently. Values >= 100 are clamped to 99.
        /// </summary>
        public void SetValue(int value, bool animate = true)
        {
            if (!isInitialized)
                BuildDisplay();

            // Negatives show as 00 and anything above 99 shows as 99; 13 splits into 1 and 3.
            currentValue = Mathf.Clamp(value, 0, 99);

            int tens = currentValue / 10;
            int ones = currentValue % 10;

            tensDigit.SetDigit(tens, animate);
            onesDigit.SetDigit(ones, animate);
        }

        /// <summary>
        /// Resets both digit slots to zero without animation.
        /// </summary>
        public void SetBlank()
        {
            if (!isInitialized)
                BuildDisplay();

            // Unlike SetValue, currentValue is left untouched here.
            tensDigit.SetDigit(0, false);
            onesDigit.SetDigit(0, false);
        }

        /// <summary>
        /// Sets the color tint of both digit slots.
        /// </summary>
        public void SetColor(Color color)
        {
            // A call before Awake does nothing, since the digits do not exist yet.
            if (tensDigit != null) tensDigit.SetColor(color);
            if (onesDigit != null) onesDigit.SetColor(color);
        }

        public int CurrentValue => currentValue;
    }
}
