/*
 * Shows a non-negative decimal number as a row of rolling digit slots, with the integer places
 * first and the decimal places after them. Slots come from the inspector array, or, if that array
 * is empty and a font is set, they are created and laid out during Awake. SetValue splits the
 * value into integer and decimal parts and sends each place to its slot. IsAnimating reports
 * whether any slot is still rolling.
 */
using UnityEngine;
using LorlaVo.Utilities;

namespace LorlaVo.PowerPump
{
    /// <summary>
    /// Number display composed of TextRollingDigit slots, each with mask + scroll animation.
    /// Can be configured by dragging pre-placed digit objects into the digitSlots array.
    /// Values are split digit-by-digit left to right.
    /// </summary>
    public class TextRollingNumberDisplay : MonoBehaviour
    {
        [Header("Pre-placed Digit Slots (left to right, integer then decimal)")]
        [Tooltip("Drag TextRollingDigit components here. Total count must equal integerDigits + decimalDigits.")]
        [SerializeField] private TextRollingDigit[] digitSlots;
        
        [Header("Digit Configuration")]
        [SerializeField] private int integerDigits = 3;
        [SerializeField] private int decimalDigits = 2;
        [SerializeField] private bool showLeadingZeros = true;

        [Header("Auto-create Settings (only used if digitSlots is empty)")]
        [SerializeField] private TMPro.TMP_FontAsset font;
        [SerializeField] private float fontSize = 48f;
        [SerializeField] private Color textColor = Color.white;
        [SerializeField] private float digitWidth = 44f;
        [SerializeField] private float digitHeight = 58f;
        [SerializeField] private float digitSpacing = 0f;

        private TextRollingDigit[] allDigits;
        private float currentValue;
        private bool isInitialized;

        private void Awake()
        {
            Initialize();
        }

        private void Initialize()
        {
            // Guards against running twice, since both Awake and SetValue can trigger it.
            if (isInitialized) return;
            isInitialized = true;

            int totalDigits = integerDigits + decimalDigits;

            // Check if digitSlots are assigned
            if (digitSlots != null && digitSlots.Length > 0)
            {
                // Validate: total digits must match
                if (digitSlots.Length != totalDigits)
                {
                    // When the counts disagree, the slot array wins, and the decimal places are
                    // kept at the end.
                    Log.W($"[{nameof(TextRollingNumberDisplay)}] '{gameObject.name}': digitSlots has {digitSlots.Length} elements " +
                             $"but integerDigits({integerDigits}) + decimalDigits({decimalDigits}) = {totalDigits}. " +
                             $"Using slot count ({digitSlots.Length}) as total.");
                    // Recalculate from slot count: assume last 'decimalDigits' are decimal
                    int slotCount = digitSlots.Length;
                    // Example: 4 slots with decimalDigits 2 gives 2 integer places; 1 slot with
                    // decimalDigits 2 gives 0 integer places and 1 decimal place.
                    integerDigits = Mathf.Max(0, slotCount - decimalDigits);
                    if (integerDigits + decimalDigits != slotCount)
                    {
                        decimalDigits = slotCount - integerDigits;
                    }
                }

                // The inspector array is used directly, and auto-creation is skipped.
                allDigits = digitSlots;
                return;
            }

            // Fallback: auto-create digit slots if none assigned
            if (font != null)
            {
                allDigits = new TextRollingDigit[totalDigits];
                // Example: 5 digits of width 44 and spacing 0 give a width of 220, so the first
                // slot centre is at -88 and the rest follow every 44.
                float totalWidth = totalDigits * (digitWidth + digitSpacing) - digitSpacing;

                // Set container size
                GetComponent<RectTransform>().sizeDelta = new Vector2(totalWidth, digitHeight);

                float startX = -totalWidth / 2f + digitWidth / 2f;
                for (int i = 0; i < totalDigits; i++)
                {
                    allDigits[i] = CreateDigitSlot($"TextDigit_{i}", startX);
                    startX += digitWidth + digitSpacing;
                }
            }
            else
            {
                Log.W($"[{nameof(TextRollingNumberDisplay)}] '{gameObject.name}': No digitSlots and no font assigned.");
            }
        }

        private TextRollingDigit CreateDigitSlot(string name, float xPos)
        {
            GameObject slotGo = new GameObject(name);
            // Passing false keeps local placement, so the anchoredPosition set below is relative
            // to this display.
            slotGo.transform.SetParent(transform, false);

            RectTransform rect = slotGo.AddComponent<RectTransform>();
            rect.sizeDelta = new Vector2(digitWidth, digitHeight);
            rect.anchoredPosition = new Vector2(xPos, 0);

            TextRollingDigit digit = slotGo.AddComponent<TextRollingDigit>();
            digit.Setup(font, fontSize, textColor, digitWidth, digitHeight);
            
            return digit;
        }

        /// <summary>
        /// Set the value to display. Negative values not supported (will use absolute value).
        /// Value is split digit-by-digit left to right.
        /// </summary>
        public void SetValue(float value, bool animate = true)
        {
            // The value is recorded even when no slots exist, so CurrentValue still reports the
            // last request.
            currentValue = value;
            
            // Ensure initialized
            if (!isInitialized) Initialize();
            if (allDigits == null) return;

            // Split into integer and decimal parts
            float absValue = Mathf.Abs(value);
            int intPart = Mathf.FloorToInt(absValue);
            int decPart = 0;
            
            if (decimalDigits > 0)
            {
                // Example with 2 decimal places: 12.34 gives intPart 12 and decPart 34; 2.999
                // gives 99.9, which rounds to 100, so the value carries over to 3.00.
                decPart = Mathf.RoundToInt((absValue - intPart) * Mathf.Pow(10, decimalDigits));
                // Handle overflow (e.g., 0.999 rounding to 1.000)
                int maxDecVal = (int)Mathf.Pow(10, decimalDigits);
                if (decPart >= maxDecVal)
                {
                    decPart = 0;
                    intPart++;
                }
            }

            // Set integer digits (left to right)
            int remainingInt = intPart;
            // Places are filled from the rightmost integer slot leftwards, so digits beyond
            // integerDigits are dropped: 1234 with 3 places shows 234.
            for (int i = integerDigits - 1; i >= 0; i--)
            {
                // Skips indices past the end of the slot array and unassigned slots, while still
                // shifting the value so that later places stay aligned.
                if (i < allDigits.Length && allDigits[i] != null)
                {
                    int digitValue = remainingInt % 10;
                    allDigits[i].SetDigit(digitValue, animate);
                }
                remainingInt /= 10;
            }

            // Set decimal digits (left to right)
            int remainingDec = decPart;
            // The decimal part fills right to left in the same way, and dividing by 10 keeps
            // leading decimal zeros: 0.05 fills as 0 then 5.
            for (int i = integerDigits + decimalDigits - 1; i >= integerDigits; i--)
            {
                if (i < allDigits.Length && allDigits[i] != null)
                {
                    int digitValue = remainingDec % 10;
                    allDigits[i].SetDigit(digitValue, animate);
                }
                remainingDec /= 10;
            }
        }

        /// <summary>
        /// Set color for all digits.
        /// </summary>
        public void SetColor(Color color)
        {
            if (allDigits == null) return;
            foreach (var digit in allDigits)
            {
                if (digit != null) digit.SetColor(color);
            }
        }

        public float CurrentValue => currentValue;

        /// <summary>
        /// True while any single slot is still rolling; false when there are no slots.
        /// </summary>
        public bool IsAnimating
        {
            get
            {
                if (allDigits == null) return false;
                foreach (var digit in allDigits)
                {
                    if (digit != null && digit.IsAnimating) return true;
                }
                return false;
            }
        }
    }
}
