using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.Poker.UI
{
    /// <summary>
    /// Increment-based bet slider controller with preset buttons.
    /// Supports non-linear slider segments with snap-to-increment logic.
    ///
    /// Features:
    /// - Non-linear slider mapping (3 segments: MIN→25%, 25%→50%, 50%→ALL IN)
    /// - Snap-to-increment logic based on stack depth rules
    /// - Validation: Prevents bets below required call amount
    /// - Dynamic preset buttons based on betting round (preflop vs postflop)
    /// - Increment tick labels positioned at correct percentages
    /// </summary>
    public class PokerBetSliderController : MonoBehaviour
    {
        [Header("Slider")]
        [SerializeField]
        private Slider betSlider;

        [Header("Increment Labels (tick marks)")]
        [SerializeField]
        private TextMeshProUGUI increment1Label;

        [SerializeField]
        private TextMeshProUGUI increment2Label;

        [SerializeField]
        private TextMeshProUGUI increment3Label;

        [Header("Preset Buttons")]
        [SerializeField]
        private Button presetButton1;

        [SerializeField]
        private Button presetButton2;

        [SerializeField]
        private Button presetButton3;

        [SerializeField]
        private Button presetButton4;

        [Header("Preset Labels")]
        [SerializeField]
        private TextMeshProUGUI presetLabel1;

        [SerializeField]
        private TextMeshProUGUI presetLabel2;

        [SerializeField]
        private TextMeshProUGUI presetLabel3;

        [SerializeField]
        private TextMeshProUGUI presetLabel4;

        [Header("Handle Amount Display")]
        [SerializeField]
        private TextMeshProUGUI handleAmountLabel;

        // Constants for increment positions
        private const float INCREMENT_1_POS = 0.5f; // 25% of chip range
        private const float INCREMENT_2_POS = 0.75f; // 50% of chip range

        // State
        private long minBet = 0;

        private long maxBet = 0;
        private long currentPotSize = 0;
        private long currentCallAmount = 0; // Call amount on top of which bet/raise displays as "total"
        private long currentFacingBet = 0; // Amount the commitment is up to (for 'Raise to X' button display)
        private long currentValue = 0;
        private long smallBlind = 0;
        private long playerChips = 0; // Player's effective stack
        private long bigBlind = 0; // Big blind for increment calculations
        private long[] presetAmounts = new long[4];
        private bool isPreflop = false;

        // Events
        public event Action<long> OnValueChanged;

        public long CurrentValue => currentValue;

        #region Unity Lifecycle

        private void Awake()
        {
            SetupListeners();
        }

        private void OnDestroy()
        {
            RemoveListeners();
        }

        #endregion Unity Lifecycle

        /// <summary>
        /// Setup UI listeners
        /// </summary>
        private void SetupListeners()
        {
            if (betSlider != null)
            {
                betSlider.onValueChanged.AddListener(OnSliderValueChanged);
            }

            if (presetButton1 != null)
            {
                presetButton1.onClick.AddListener(() => OnPresetButtonClicked(0));
            }

            if (presetButton2 != null)
            {
                presetButton2.onClick.AddListener(() => OnPresetButtonClicked(1));
            }

            if (presetButton3 != null)
            {
                presetButton3.onClick.AddListener(() => OnPresetButtonClicked(2));
            }

            if (presetButton4 != null)
            {
                presetButton4.onClick.AddListener(() => OnPresetButtonClicked(3));
            }
        }

        /// <summary>
        /// Remove UI listeners
        /// </summary>
        private void RemoveListeners()
        {
            if (betSlider != null)
            {
                betSlider.onValueChanged.RemoveListener(OnSliderValueChanged);
            }

            if (presetButton1 != null) presetButton1.onClick.RemoveAllListeners();
            if (presetButton2 != null) presetButton2.onClick.RemoveAllListeners();
            if (presetButton3 != null) presetButton3.onClick.RemoveAllListeners();
            if (presetButton4 != null) presetButton4.onClick.RemoveAllListeners();
        }

        /// <summary>
        /// Set slider limits. Slider is always 0–1 (normalized); chip-value mapping does the work.
        /// min/max are player totals (lower = minimum legal, higher = all-in).
        /// </summary>
        public void SetLimits(long min, long max, long potSize, long tableSmallBlind, long chips,
                              long tableBigBlind, bool preflop, long callAmount = 0, long facingBet = 0)
        {
            if (min > max)
            {
                Log.W($"[PokerBetSliderController] SetLimits received min ({min}) > max ({max}); collapsing min to max.");
                // Collapsing keeps minBet ≤ maxBet, which every Math.Clamp(…, minBet, maxBet)
                // below relies on; Math.Clamp throws when min > max.
                min = max;
            }

            minBet = min;
            maxBet = max;
            currentPotSize = potSize;
            currentCallAmount = Math.Max(0, callAmount);
            currentFacingBet = Math.Max(0, facingBet);
            // Non-positive blinds fall back to 5/10, so snap increments and BB labels never divide
            // by or step by zero.
            smallBlind = tableSmallBlind > 0 ? tableSmallBlind : 5;
            bigBlind = tableBigBlind > 0 ? tableBigBlind : 10;
            // With no stack given, the all-in amount stands in for it so the segment bounds still
            // scale.
            playerChips = chips > 0 ? chips : max;
            isPreflop = preflop;

            // Slider always normalized 0–1; non-linear mapping via chip values
            if (betSlider != null)
            {
                betSlider.minValue = 0f;
                betSlider.maxValue = 1f;
                betSlider.wholeNumbers = false;
            }

            // Labels and presets read the fields set above, so they must come after them. SetValue
            // comes last so the handle uses the final limits.
            UpdateIncrementLabels();
            UpdatePresetButtons();
            // SetValue snaps internally via SnapToIncrement.
            SetValue(min, snapToIncrement: true);
        }

        /// <summary>
        /// Refresh pot-size-dependent visible state (Pot % button enabled).
        /// </summary>
        public void SetPotSize(long potSize)
        {
            currentPotSize = potSize;
            UpdatePresetButtons();
        }

        /// <summary>
        /// Set current slider value
        /// </summary>
        public void SetValue(long value, bool snapToIncrement = true)
        {
            if (snapToIncrement)
            {
                currentValue = SnapToIncrement(value);
            }
            else
            {
                currentValue = Math.Clamp(value, minBet, maxBet);
            }

            // Update slider position without triggering event
            if (betSlider != null)
            {
                float sliderNormalized = ChipValueToSliderPosition(currentValue);
                // Setting the slider without notify avoids re-entering OnSliderValueChanged, which
                // would map and snap a second time. The display is refreshed below instead.
                betSlider.SetValueWithoutNotify(sliderNormalized);
            }

            UpdateDisplay();
        }

        /// <summary>
        /// Convert normalized slider position (0-1) to actual chip value using non-linear mapping.
        /// </summary>
        private long SliderPositionToChipValue(float sliderPos)
        {
            sliderPos = Mathf.Clamp01(sliderPos);

            // Calculate bet increment values in chips
            long incrementValue1 = (long)Math.Round(playerChips * 0.25);
            long incrementValue2 = (long)Math.Round(playerChips * 0.50);
            long incrementValue3 = maxBet; // All-in

            // Ensure increments are within bounds
            long inc1 = Math.Max(incrementValue1, minBet);
            long inc2 = Math.Max(incrementValue2, minBet);
            long inc3 = incrementValue3;

            // Segment 1: MIN BET → inc1 (0% → 50% of slider)
            if (sliderPos <= INCREMENT_1_POS)
            {
                double segmentProgress = sliderPos / INCREMENT_1_POS;
                return (long)Math.Round(minBet + (inc1 - minBet) * segmentProgress);
            }
            // Segment 2: inc1 → inc2 (50% → 75% of slider)
            else if (sliderPos <= INCREMENT_2_POS)
            {
                double segmentProgress = (sliderPos - INCREMENT_1_POS) / (INCREMENT_2_POS - INCREMENT_1_POS);
                return (long)Math.Round(inc1 + (inc2 - inc1) * segmentProgress);
            }
            // Segment 3: inc2 → inc3 (75% → 100% of slider)
            else
            {
                double segmentProgress = (sliderPos - INCREMENT_2_POS) / (1.0f - INCREMENT_2_POS);
                return (long)Math.Round(inc2 + (inc3 - inc2) * segmentProgress);
            }
        }

        /// <summary>
        /// Convert chip value to normalized slider position (0-1) with inverse non-linear mapping.
        /// </summary>
        private float ChipValueToSliderPosition(long chipValue)
        {
            // Out-of-range values are clamped first, so the result stays within 0–1.
            chipValue = Math.Clamp(chipValue, minBet, maxBet);

            // Calculate bet increment values in chips
            long incrementValue1 = (long)Math.Round(playerChips * 0.25);
            long incrementValue2 = (long)Math.Round(playerChips * 0.50);
            long incrementValue3 = maxBet; // All-in

            // Ensure increments are within bounds
            long inc1 = Math.Max(incrementValue1, minBet);
            long inc2 = Math.Max(incrementValue2, minBet);
            long inc3 = incrementValue3;

            // Inverse calculation: chip value → slider position
            if (chipValue <= inc1)
            {
                // A zero-width segment returns its end position instead of dividing by zero. The
                // same rule applies to the two branches below.
                if (inc1 <= minBet) return INCREMENT_1_POS; // Edge case: inc1 == minBet
                double segmentProgress = (double)(chipValue - minBet) / (inc1 - minBet);
                return (float)(INCREMENT_1_POS * segmentProgress);
            }
            else if (chipValue <= inc2)
            {
                if (inc2 <= inc1) return INCREMENT_2_POS; // Edge case: inc2 == inc1
                double segmentProgress = (double)(chipValue - inc1) / (inc2 - inc1);
                return (float)(INCREMENT_1_POS + (INCREMENT_2_POS - INCREMENT_1_POS) * segmentProgress);
            }
            else
            {
                if (inc3 <= inc2) return 1.0f; // Edge case: inc3 == inc2
                double segmentProgress = (double)(chipValue - inc2) / (inc3 - inc2);
                return (float)(INCREMENT_2_POS + (1.0f - INCREMENT_2_POS) * segmentProgress);
            }
        }

        /// <summary>
        /// Get appropriate snap increment value based on bet size and stack depth.
        /// </summary>
        private long GetSnapIncrement(long chipValue)
        {
            // Stack-To-Pot Rules (applied first)
            // <20x BB: Snap to SB only
            if (playerChips < bigBlind * 20)
            {
                // Stacks under 20 BB snap to the small blind everywhere. For example, with BB 10,
                // a stack of 150 uses a 5-chip grid.
                return smallBlind;
            }

            // Calculate segment boundaries
            long incrementValue1 = (long)Math.Round(playerChips * 0.25);
            long incrementValue2 = (long)Math.Round(playerChips * 0.50);
            long inc1 = Math.Max(incrementValue1, minBet);
            long inc2 = Math.Max(incrementValue2, minBet);

            // Determine segment
            if (chipValue <= inc1)
            {
                // <=25% (MIN BET → inc1): Snap to SB
                return smallBlind;
            }
            else if (chipValue <= inc2)
            {
                // 25-50% (inc1 → inc2): Snap to BB
                return bigBlind;
            }
            else
            {
                // >50%: Snap to 2BB grid
                return bigBlind * 2;
            }
        }

        /// <summary>
        /// Snap value to the nearest appropriate increment with guaranteed grid alignment.
        /// </summary>
        private long SnapToIncrement(long value)
        {
            // Special case: If commitment would reach ≥100% of stack, snap to maxBet (all-in)
            if (value >= maxBet)
            {
                // The all-in check runs first, so when min equals max the result is max.
                return maxBet;
            }

            // Special case: If at or below minimum, return minimum
            if (value <= minBet)
            {
                return minBet;
            }

            long increment = GetSnapIncrement(value);
            if (increment <= 0)
            {
                return Math.Clamp(value, minBet, maxBet);
            }

            // The value rounds to the nearest grid multiple, then is clamped. For example,
            // increment 20 and value 534 give 26.7 → 27 → 540. Math.Round rounds halves to even,
            // so 530 gives 520.
            double quotient = (double)value / increment;
            long snapped = (long)Math.Round(quotient) * increment;
            long result = Math.Clamp(snapped, minBet, maxBet);

            return result;
        }

        /// <summary>
        /// Called when slider value changes — inverse map slider position to chip value and snap.
        /// </summary>
        private void OnSliderValueChanged(float sliderPosition)
        {
            // Inverse map linear slider position to actual chip value
            long rawValue = SliderPositionToChipValue(sliderPosition);

            // Then snap to increment
            long newValue = SnapToIncrement(rawValue);
            // Haptics fire only when the snapped amount changes, not on every drag movement.
            if (newValue != currentValue)
            {
                HapticsManager.Instance?.TriggerSelectionFeedback();
            }
            currentValue = newValue;

            UpdateDisplay();
        }

        /// <summary>
        /// Called when preset button is clicked.
        /// </summary>
        private void OnPresetButtonClicked(int index)
        {
            if (index < 0 || index >= presetAmounts.Length)
                return;

            // Preset amounts also pass through snapping, so the chosen amount can land on the grid
            // rather than exactly on the preset.
            SetValue(presetAmounts[index], snapToIncrement: true);
        }

        /// <summary>
        /// Update increment segment labels (tick marks) with calculated chip values.
        /// </summary>
        private void UpdateIncrementLabels()
        {
            // Calculate actual chip values for each increment
            long inc1 = (long)Math.Round(playerChips * 0.25);
            long inc2 = (long)Math.Round(playerChips * 0.50);

            if (increment1Label != null)
            {
                increment1Label.text = FormatChips(Math.Max(inc1, minBet));
            }

            if (increment2Label != null)
            {
                increment2Label.text = FormatChips(Math.Max(inc2, minBet));
            }

            if (increment3Label != null)
            {
                increment3Label.text = "ALL IN";
            }
        }

        /// <summary>
        /// Update preset buttons based on betting round and pot size.
        /// Updated presets per design spec:
        /// - Preflop: 2.5BB / 3BB / 4BB / ALL IN (relative to big blind, not pot)
        /// - Postflop: 1/2 / 3/4 / POT / ALL IN (percentage of pot)
        /// </summary>
        private void UpdatePresetButtons()
        {
            if (isPreflop)
            {
                // Preflop, a facing bet above the BB means someone has raised, so presets scale
                // that bet. For example, facing 30 gives 75, 90 and 120, which show as 8BB, 9BB
                // and 12BB with a BB of 10.
                if (currentFacingBet > bigBlind)
                {
                    // Scenario 2: Someone has bet — raise sizing based on ACTUAL bet size
                    // Raise commonly scales with bet: 2.5x initial bet is standard
                    // So preset labels should show: 2.5x, 3x, 4x of the actual bet amount
                    presetAmounts[0] = Math.Clamp((long)Math.Round(currentFacingBet * 2.5), minBet, maxBet);
                    presetAmounts[1] = Math.Clamp(currentFacingBet * 3, minBet, maxBet);
                    presetAmounts[2] = Math.Clamp(currentFacingBet * 4, minBet, maxBet);
                    presetAmounts[3] = maxBet; // ALL IN
                    SetPresetLabel(presetLabel1, FormatBBLabel(presetAmounts[0]));
                    SetPresetLabel(presetLabel2, FormatBBLabel(presetAmounts[1]));
                    SetPresetLabel(presetLabel3, FormatBBLabel(presetAmounts[2]));
                    SetPresetLabel(presetLabel4, "ALL IN");
                }
                else
                {
                    // Scenario 1: You're in Preflop and choose to bet - multiples of BB
                    presetAmounts[0] = Math.Clamp((long)(bigBlind * 2.5), minBet, maxBet);
                    presetAmounts[1] = Math.Clamp(bigBlind * 3, minBet, maxBet);
                    presetAmounts[2] = Math.Clamp(bigBlind * 4, minBet, maxBet);
                    presetAmounts[3] = maxBet; // ALL IN
                    SetPresetLabel(presetLabel1, "2.5BB");
                    SetPresetLabel(presetLabel2, "3BB");
                    SetPresetLabel(presetLabel3, "4BB");
                    SetPresetLabel(presetLabel4, "ALL IN");
                }
            }
            else
            {
                // Post-flop: Percentage-based presets
                long totalPotIncludingCall = currentPotSize + currentCallAmount;
                // Post-flop sizes add the call to the pot first, then put the call on top. For
                // example, with pot 100 and call 20, the total is 120, giving 80 for 1/2, 110 for
                // 3/4 and 140 for POT.
                long halfPot = currentCallAmount + (long)(totalPotIncludingCall * 0.50);
                long threeQuarterPot = currentCallAmount + (long)(totalPotIncludingCall * 0.75);
                long fullPot = currentCallAmount + totalPotIncludingCall;

                presetAmounts[0] = Math.Clamp(Math.Max(halfPot, minBet), minBet, maxBet); // 1/2: 50% of pot
                presetAmounts[1] = Math.Clamp(Math.Max(threeQuarterPot, minBet), minBet, maxBet); // 3/4: 75% of pot
                presetAmounts[2] = Math.Clamp(Math.Max(fullPot, minBet), minBet, maxBet); // POT: 100% of pot
                presetAmounts[3] = maxBet; // ALL IN: Full stack

                SetPresetLabel(presetLabel1, "1/2");
                SetPresetLabel(presetLabel2, "3/4");
                SetPresetLabel(presetLabel3, "POT");
                SetPresetLabel(presetLabel4, "ALL IN");
            }

            // Enable/disable preset buttons (disable if amount is below minimum or equals ALL IN)
            SetPresetInteractable(presetButton1, presetAmounts[0] >= minBet && presetAmounts[0] != presetAmounts[3]);
            SetPresetInteractable(presetButton2, presetAmounts[1] >= minBet && presetAmounts[1] != presetAmounts[3]);
            SetPresetInteractable(presetButton3, presetAmounts[2] >= minBet && presetAmounts[2] != presetAmounts[3]);
            SetPresetInteractable(presetButton4, true); // ALL IN always enabled
        }

        private void UpdateDisplay()
        {
            string displayValue = FormatChips(currentValue);

            // Update handle amount label
            if (handleAmountLabel != null)
            {
                handleAmountLabel.text = displayValue;
            }

            OnValueChanged?.Invoke(currentValue);
        }

        private void SetPresetLabel(TextMeshProUGUI label, string text)
        {
            if (label != null)
            {
                label.text = text;
            }
        }

        private void SetPresetInteractable(Button button, bool interactable)
        {
            if (button != null)
            {
                button.interactable = interactable;
            }
        }

        private string FormatChips(long chips)
        {
            return UtilitiesManager.FormatNumber(chips, 4);
        }

        private string FormatBBLabel(long chipAmount)
        {
            // bigBlind is always positive after SetLimits, so this division is defined.
            double bbProportion = (double)chipAmount / bigBlind;
            return $"{(long)Math.Round(bbProportion)}BB";
        }
    }
}
