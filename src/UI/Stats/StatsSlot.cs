using LorlaVo.API;
using LorlaVo.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.UI.Stats
{
    /// <summary>
    /// One stat box of the personal stats grid: a placeholder icon, a name label,
    /// and a value label. Bound from a StatsPanelController tab payload; draw-only.
    ///
    /// The backend owns the display strings: StatSlot.displayValue (e.g. "52.5%" or "2,847")
    /// and displayAverage (e.g. "47.0%"). This script just draws them. Value cues:
    ///   - collecting (null numeric value) → collectingText ("Collecting data…")
    ///   - plain numbers (hands played, etc.) → compact-formatted via UtilitiesManager.FormatNumberCompact
    ///   - percentages / W:L records / etiquette strings → shown verbatim
    ///
    /// Scene wiring (StatsPanel prefab — program-run mutation):
    ///   - Icon: icon (child Image) — renders the bound sprite; hidden while collecting or
    ///     when the key has no sprite registered.
    ///   - Texts: name_text (stat label), value_text (big bold value/status line).
    ///   - Average: average_text — the "AVG: …" sub-label; hidden while the backend doesn't
    ///     send displayAverage/populationAverage.
    /// </summary>
    public class StatsSlot : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Image icon;
        [SerializeField] private TextMeshProUGUI labelText;
        [SerializeField] private TextMeshProUGUI valueText;
        [Tooltip("The 'AVG: …' population-average sub-label. Hidden when no average is available.")]
        [SerializeField] private TextMeshProUGUI averageText;

        [Header("Copy")]
        [SerializeField] private string collectingText = "Collecting data…";
        [SerializeField] private string averagePrefix = "AVG ";

        /// <summary>Bind a slot. iconSprite may be null (hides the icon).</summary>
        public void Bind(StatSlot slot, Sprite iconSprite)
        {
            if (slot == null)
            {
                Clear();
                return;
            }

            SetIcon(iconSprite);
            // SetLabel also re-activates labels hidden by other panels that reuse this box.
            SetLabel(labelText, slot.label ?? string.Empty);
            SetLabel(valueText, FormatValue(slot));

            // "Collecting data…" is itself the status line — don't repeat it as an AVG.
            string avg = slot.IsCollecting ? null : FormatAverage(slot);
            SetAverage(avg);
        }

        /// <summary>Placeholder state shown while the first fetch is in flight.</summary>
        public void ShowLoading()
        {
            SetIcon(null);
            SetLabel(labelText, string.Empty);
            // The name is blanked and the value shows an ellipsis, so the loading state looks
            // distinct from Clear.
            SetLabel(valueText, "…");
            SetAverage(null);
        }

        public void Clear()
        {
            SetIcon(null);
            if (labelText != null)
            {
                labelText.text = string.Empty;
            }
            if (valueText != null)
            {
                valueText.text = string.Empty;
            }
            SetAverage(null);
        }

        private void SetIcon(Sprite sprite)
        {
            if (icon == null)
            {
                return;
            }

            icon.sprite = sprite;
            // Disabling the Image hides the icon without leaving a blank white box for a null
            // sprite.
            icon.enabled = sprite != null;
        }

        private static void SetLabel(TextMeshProUGUI label, string text)
        {
            if (label == null)
            {
                return;
            }
            // Boxes reused as the "Who you've rejected" panel get their name labels
            // hidden by FriendRequestsPanelController; a later Bind on the same pooled box must
            // put the label back.
            if (!label.gameObject.activeSelf)
            {
                label.gameObject.SetActive(true);
            }
            label.text = text;
        }

        private void SetAverage(string text)
        {
            if (averageText == null)
            {
                return;
            }

            bool show = !string.IsNullOrEmpty(text);
            // Only toggles activity on change to avoid redundant SetActive calls on every bind.
            if (averageText.gameObject.activeSelf != show)
            {
                averageText.gameObject.SetActive(show);
            }
            if (show)
            {
                averageText.text = averagePrefix + text;
            }
        }

        // ===== FORMATTING =====

        /// <summary>
        /// The "AVG: …" sub-label, or null to hide it. The backend owns this too: it can send
        /// displayAverage directly, or just the raw populationAverage which we compact-format
        /// (percentage averages keep their "%").
        /// </summary>
        private string FormatAverage(StatSlot slot)
        {
            if (!string.IsNullOrEmpty(slot.displayAverage))
            {
                return slot.displayAverage;
            }

            if (!slot.populationAverage.HasValue)
            {
                return null;
            }

            double average = slot.populationAverage.Value;
            // The percent sign in displayValue decides the format, e.g. a 47 average with
            // displayValue "52.5%" gives "47%"; 47.25 gives "47.3%".
            bool isPercent = !string.IsNullOrEmpty(slot.displayValue) && slot.displayValue.Contains("%");

            return isPercent
                ? average.ToString("0.#") + "%"
                : UtilitiesManager.FormatNumberCompact(average);
        }

        /// <summary>
        /// The big value/status line. Backend-built strings pass through verbatim (the
        /// UtilitiesManager formatters are for client-side numbers, not these).
        /// </summary>
        private string FormatValue(StatSlot slot)
        {
            if (slot.IsCollecting)
            {
                return collectingText;
            }

            // A plain-number display string — compact-format the raw value instead.
            if (slot.value.HasValue && IsPlainNumber(slot.displayValue))
            {
                // Compact formatting applies only when both the raw value exists and the display
                // string looks like a plain integer, e.g. value 2847 with "2,847".
                return UtilitiesManager.FormatNumberCompact(slot.value.Value);
            }

            // Percentages, records and other strings pass through unchanged; a missing display
            // string shows a dash.
            return slot.displayValue ?? "—";
        }

        // True if s is 1+ digits, optionally with thousands separators / a minus sign
        // (the backend's localized integer form, e.g. "2,847", "-120").
        private static bool IsPlainNumber(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return false;
            }

            foreach (char c in s)
            {
                // Any other character, such as '.', '%' or a space, makes the string not plain, so
                // decimals and percentages keep their backend form.
                if (!char.IsDigit(c) && c != ',' && c != '-')
                {
                    return false;
                }
            }
            return true;
        }
    }
}
