using UnityEngine;
using TMPro;
using LorlaVo.API;
using LorlaVo.Managers;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controller for a single leaderboard entry (ranks 5-50).
    /// Displays: rank, username, score, prize + highlight state for current user.
    /// </summary>
    public class LeaderboardItemController : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private UnityEngine.UI.Image backgroundImage;
        [SerializeField] private TextMeshProUGUI rankLabel;
        [SerializeField] private TextMeshProUGUI usernameLabel;
        [SerializeField] private TextMeshProUGUI scoreLabel;
        [SerializeField] private TextMeshProUGUI prizeLabel;
        [SerializeField] private TextMeshProUGUI prizeIcon;  // The icon glyph shown next to prize amount

        [Header("Highlight Colors")]
        [SerializeField] private Color normalColor = new Color(1f, 1f, 1f, 0.1f);            // White tint (crisp display)
        [SerializeField] private Color currentUserColor = new Color(1f, 1f, 0.7f, 0.3f);    // Yellow tint for self (crisp display)

        /// <summary>
        /// Sets up the leaderboard entry display.
        /// </summary>
        public void Setup(int? rank, string username, long score, string prize, bool isCurrentUser)
        {
            // Rank (null shows "--")
            if (rank.HasValue)
            {
                // Requires every label to be assigned; unlike the prize icon and background, these
                // have no null checks.
                rankLabel.text = $"#{rank.Value}";
            }
            else
            {
                rankLabel.text = "--";
            }

            // Username
            usernameLabel.text = username ?? "Unknown Player";

            // Score (formatted with compact notation: 500000 → 500K)
            scoreLabel.text = UtilitiesManager.FormatNumberCompact(score);

            // Prize (format chip amounts, show icon for gems and chips)
            if (!string.IsNullOrEmpty(prize))
            {
                prizeLabel.text = FormatPrizeName(prize);
                // Icon and text are chosen separately: "chips:250" gives the chip glyph with
                // "250", while "briefcase_pack:1" gives "1" with the icon hidden.
                UpdatePrizeIcon(prize);
            }
            else
            {
                prizeLabel.text = "";
                if (prizeIcon != null)
                {
                    prizeIcon.gameObject.SetActive(false);
                }
            }

            // Background highlight
            if (backgroundImage != null)
            {
                backgroundImage.color = isCurrentUser ? currentUserColor : normalColor;
            }
        }

        /// <summary>
        /// Sets the prize icon glyph and visibility based on prize type.
        /// "chips" / "chips:N" → "c", "gems" / "gems:N" → "f", other → hidden
        /// </summary>
        private void UpdatePrizeIcon(string prize)
        {
            if (prizeIcon == null)
            {
                return;
            }

            // Exact or prefix matching, so "chipsbonus" gets no icon but "chips:abc" still shows
            // the chip glyph.
            bool isChipPrize = prize == "chips" || prize.StartsWith("chips:");
            bool isGemPrize = prize == "gems" || prize.StartsWith("gems:");

            if (isChipPrize)
            {
                prizeIcon.text = "c";
                prizeIcon.gameObject.SetActive(true);
            }
            else if (isGemPrize)
            {
                prizeIcon.text = "f";
                prizeIcon.gameObject.SetActive(true);
            }
            else
            {
                prizeIcon.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Formats prize name for UI display.
        /// Handles compound prizes separated by "|" (e.g., "briefcase_pack:1|chips:250").
        /// Examples: "chips:250" → "250", "briefcase_pack" → "", "briefcase_pack:1|chips:250" → "1 + 250"
        /// </summary>
        private string FormatPrizeName(string prize)
        {
            if (string.IsNullOrEmpty(prize))
                return "";

            // Handle compound prizes (e.g., "briefcase_pack:1|chips:250")
            if (prize.Contains("|"))
            {
                // Segments that format to empty are dropped, so "x|chips:250" shows "250" without
                // a stray " + ".
                var segments = prize.Split('|');
                var formattedSegments = new System.Collections.Generic.List<string>();
                
                foreach (var segment in segments)
                {
                    string formatted = FormatSinglePrize(segment);
                    if (!string.IsNullOrEmpty(formatted))
                        formattedSegments.Add(formatted);
                }
                
                return string.Join(" + ", formattedSegments);
            }

            // Single prize (no compound)
            return FormatSinglePrize(prize);
        }

        /// <summary>
        /// Formats a single (non-compound) prize string.
        /// </summary>
        private string FormatSinglePrize(string prize)
        {
            if (string.IsNullOrEmpty(prize))
                return "";

            // Handle quantified prizes (e.g., "chips:250")
            if (prize.Contains(":"))
            {
                var parts = prize.Split(':');
                // Only "type:number" with exactly one colon and an integer amount is shown;
                // "a:b:3" or "chips:2.5" fall through and show nothing.
                if (parts.Length == 2 && int.TryParse(parts[1], out int amount))
                {
                    return UtilitiesManager.FormatNumberCompact(amount);  // Compact notation
                }
            }

            // Handle known prize types (without quantities)
            return prize switch
            {
                "gems" => "",  // Icon-only, no text
                "chips" => "",  // Icon-only, no text
                _ => ""
            };
        }

        /// <summary>
        /// Sets gradient colors for all text components (top to bottom).
        /// </summary>
        public void SetTextGradient(Color bottomColor, Color topColor)
        {
            // TMP gradient: top-left, top-right, bottom-left, bottom-right
            var gradient = new VertexGradient(bottomColor, bottomColor, topColor, topColor);
            
            ApplyGradientToText(rankLabel, gradient);
            ApplyGradientToText(usernameLabel, gradient);
            ApplyGradientToText(scoreLabel, gradient);
            ApplyGradientToText(prizeLabel, gradient);
        }

        /// <summary>
        /// Helper method to apply gradient to a TMP text component.
        /// </summary>
        private void ApplyGradientToText(TextMeshProUGUI textComponent, VertexGradient gradient)
        {
            if (textComponent == null) return;
            
            // The flag must be set for TMP to use colorGradient at all; SetSolidColor clears it
            // again.
            textComponent.enableVertexGradient = true;
            textComponent.colorGradient = gradient;
        }

        /// <summary>
        /// Sets the username and score to a solid color (disables gradient, just sets color).
        /// </summary>
        public void SetNameAndScoreColor(Color color)
        {
            SetSolidColor(usernameLabel, color);
            SetSolidColor(scoreLabel, color);
        }

        /// <summary>
        /// Helper method to set a solid color on a TMP text component.
        /// </summary>
        private void SetSolidColor(TextMeshProUGUI textComponent, Color color)
        {
            if (textComponent == null) return;
            
            textComponent.enableVertexGradient = false;
            textComponent.color = color;
        }
    }
}
