using UnityEngine;
using LorlaVo.Utilities;

namespace LorlaVo.PowerPump
{
    /// <summary>
    /// A multi-digit rolling number display (e.g., "XXX.XX") composed of individual RollingDigit slots.
    /// Supports inspector-placed slot references OR fully programmatic construction.
    /// </summary>
    public class RollingNumberDisplay : MonoBehaviour
    {
        [Header("Digit Configuration")]
        [SerializeField] private int integerDigits = 3;
        [SerializeField] private int decimalDigits = 2;
        /// <summary>
        /// Not read anywhere; leading zeros are always shown.
        /// </summary>
        [SerializeField] private bool showLeadingZeros = true;
        [SerializeField] private float digitWidth = 44f;
        [SerializeField] private float digitHeight = 58f;

        [Header("Pre-placed Digit Slots (left to right, integer then decimal)")]
        [Tooltip("Drag RollingDigit components here. Total count must equal integerDigits + decimalDigits.")]
        [SerializeField] private RollingDigit[] digitSlots;

        [Header("Auto-create Settings (only used if digitSlots is empty)")]
        [SerializeField] private Sprite digitStripSprite;
        [SerializeField] private Sprite digitBackgroundSprite;
        [SerializeField] private float digitSpacing = 0f;

        // Resolved operational array (built in Awake or Initialize)
        private RollingDigit[] allDigits;

        private float currentValue;
        private bool isInitialized;

        private void Awake()
        {
            Initialize();
        }

        private void Initialize()
        {
            if (isInitialized) return;

            isInitialized = true;

            int totalDigits = integerDigits + decimalDigits;

            // If inspector slots were provided, use them
            if (digitSlots != null && digitSlots.Length > 0)
            {
                if (digitSlots.Length != totalDigits)
                {
                    // The configured split is overridden by the slot count; the decimal count is
                    // kept when it fits and the rest become integer slots.
                    Log.W($"[RollingNumberDisplay] '{gameObject.name}': digitSlots has {digitSlots.Length} elements " +
                        $"but integerDigits({integerDigits}) + decimalDigits({decimalDigits}) = {totalDigits}. " +
                        $"Using slot count ({digitSlots.Length}) as total.");
                    // Recalculate integer/decimal split based on actual slot count
                    int actualTotal = digitSlots.Length;
                    // If decimalDigits still fits, keep it; otherwise treat last portion as decimal
                    integerDigits = Mathf.Max(0, actualTotal - decimalDigits);
                    // Only when there are fewer slots than decimalDigits: then integerDigits is 0
                    // and every slot becomes decimal.
                    if (integerDigits + decimalDigits != actualTotal)
                    {
                        decimalDigits = actualTotal - integerDigits;
                    }
                }
                allDigits = digitSlots;
            }
            else
            {
                // Programmatic construction fallback
                allDigits = new RollingDigit[totalDigits];

                // Calculate total width from digits and spacing
                float displayWidth = totalDigits * (digitWidth + digitSpacing) - digitSpacing;

                // Set root RectTransform
                RectTransform rootRect = GetComponent<RectTransform>();
                rootRect.sizeDelta = new Vector2(displayWidth, digitHeight);

                // Center digits symmetrically
                float centerOffset = -displayWidth / 2f;
                // The first digit is centred half a digit in from the left edge.
                float startX = centerOffset + digitWidth / 2f;

                for (int i = 0; i < totalDigits; i++)
                {
                    allDigits[i] = CreateDigitSlot($"Digit_{i}", startX);
                    startX += digitWidth + digitSpacing;
                }
            }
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
        /// Sets the displayed value. Animates digits that changed.
        /// </summary>
        public void SetValue(float value, bool animate = true)
        {
            currentValue = value;

            // Auto-Initialize if not already done (e.g. Awake was skipped or component added at runtime)
            if (!isInitialized)
            {
                Initialize();
            }

            if (allDigits == null)
            {
                Log.E($"[RollingNumberDisplay] '{gameObject.name}': allDigits is null! Cannot set value {value}");
                return;
            }

            // The sign is dropped; -3.5 shows the same as 3.5.
            float absValue = Mathf.Abs(value);
            int intPart = Mathf.FloorToInt(absValue);
            int decimalPart = 0;

            if (decimalDigits > 0)
            {
                // With 2 decimals, 12.345 gives a fraction of about 0.345, times 100 rounds to 35;
                // float error can shift the last digit.
                decimalPart = Mathf.RoundToInt((absValue - intPart) * Mathf.Pow(10, decimalDigits));
                // Handle rollover (e.g. 999.995 -> 1000.00)
                int maxDecimal = (int)Mathf.Pow(10, decimalDigits);
                // Rounding can reach 100 (e.g. 999.995), so the carry moves into the integer part.
                if (decimalPart >= maxDecimal)
                {
                    decimalPart = 0;
                    intPart += 1;
                }
            }

            // Decompose integer part into individual digit values
            // Extract digits from least-significant to most-significant
            int tempValue = intPart;
            // Digits above the slot count are dropped: 1234 on three slots shows 234.
            for (int i = integerDigits - 1; i >= 0; i--)
            {
                int digitValue = tempValue % 10;
                tempValue /= 10;
                allDigits[i].SetDigit(digitValue, animate);
            }

            // Decompose decimal part into individual digit values
            // Extract digits from least-significant to most-significant
            tempValue = decimalPart;
            for (int i = integerDigits + decimalDigits - 1; i >= integerDigits; i--)
            {
                int digitValue = tempValue % 10;
                tempValue /= 10;
                allDigits[i].SetDigit(digitValue, animate);
            }
        }

        /// <summary>
        /// Sets color tint on all digits (e.g., for green feedback).
        /// </summary>
        public void SetColor(Color color)
        {
            if (allDigits == null) return;
            foreach (var digit in allDigits)
            {
                if (digit != null)
                    digit.SetColor(color);
            }
        }

        /// <summary>
        /// Returns the current displayed value.
        /// </summary>
        public float CurrentValue => currentValue;

        /// <summary>
        /// Returns true if any digit is currently animating.
        /// </summary>
        public bool IsAnimating
        {
            get
            {
                if (allDigits == null) return false;
                foreach (var digit in allDigits)
                {
                    if (digit != null && digit.IsAnimating)
                        return true;
                }
                return false;
            }
        }
    }
}
