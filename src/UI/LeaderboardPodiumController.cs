using UnityEngine;
using TMPro;
using System.Collections.Generic;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controller for leaderboard podium displaying top 3 players.
    /// Manages 3 panels (1st, 2nd, 3rd) with avatar display, username, score, and prize.
    /// </summary>
    public class LeaderboardPodiumController : MonoBehaviour
    {
        [Header("Podium Panels")]
        [SerializeField] private GameObject firstPlacePanel;
        [SerializeField] private GameObject secondPlacePanel;
        [SerializeField] private GameObject thirdPlacePanel;

        [Header("First Place Components")]
        [SerializeField] private AvatarDisplayNode firstPlaceAvatar;
        [SerializeField] private TextMeshProUGUI firstPlaceUsername;
        [SerializeField] private TextMeshProUGUI firstPlaceScore;
        [SerializeField] private TextMeshProUGUI firstPlacePrize;

        [Header("Second Place Components")]
        [SerializeField] private AvatarDisplayNode secondPlaceAvatar;
        [SerializeField] private TextMeshProUGUI secondPlaceUsername;
        [SerializeField] private TextMeshProUGUI secondPlaceScore;
        [SerializeField] private TextMeshProUGUI secondPlacePrize;

        [Header("Third Place Components")]
        [SerializeField] private AvatarDisplayNode thirdPlaceAvatar;
        [SerializeField] private TextMeshProUGUI thirdPlaceUsername;
        [SerializeField] private TextMeshProUGUI thirdPlaceScore;
        [SerializeField] private TextMeshProUGUI thirdPlacePrize;

        // Constants
        private const string ICON_FONT = "Lorlavo-icons SDF";

        /// <summary>
        /// Sets up the podium display with leaderboard data.
        /// </summary>
        public void SetupPodium(List<LeaderboardEntry> topThree)
        {
            // Always show all panels by default
            if (firstPlacePanel != null) firstPlacePanel.SetActive(true);
            if (secondPlacePanel != null) secondPlacePanel.SetActive(true);
            if (thirdPlacePanel != null) thirdPlacePanel.SetActive(true);

            // Handle empty or null list: clear all panels
            if (topThree == null || topThree.Count == 0)
            {
                Log.W("[LeaderboardPodium] No players to display - clearing all panels");
                ClearPanel(firstPlaceAvatar, firstPlaceUsername, firstPlaceScore, firstPlacePrize);
                ClearPanel(secondPlaceAvatar, secondPlaceUsername, secondPlaceScore, secondPlacePrize);
                ClearPanel(thirdPlaceAvatar, thirdPlaceUsername, thirdPlaceScore, thirdPlacePrize);
                return;
            }

            // 設置 1st place 
            if (topThree.Count >= 1)
            {
                // A null entry in the list leaves that panel showing the previous player's data,
                // since SetupPanel returns without clearing it.
                SetupPanel(firstPlaceAvatar, firstPlaceUsername, firstPlaceScore, firstPlacePrize, topThree[0]);
            }
            else
            {
                ClearPanel(firstPlaceAvatar, firstPlaceUsername, firstPlaceScore, firstPlacePrize);
            }

            // 設置 2nd place
            if (topThree.Count >= 2)
            {
                SetupPanel(secondPlaceAvatar, secondPlaceUsername, secondPlaceScore, secondPlacePrize, topThree[1]);
            }
            else
            {
                ClearPanel(secondPlaceAvatar, secondPlaceUsername, secondPlaceScore, secondPlacePrize);
            }

            // 設置 3rd place
            if (topThree.Count >= 3)
            {
                SetupPanel(thirdPlaceAvatar, thirdPlaceUsername, thirdPlaceScore, thirdPlacePrize, topThree[2]);
            }
            else
            {
                ClearPanel(thirdPlaceAvatar, thirdPlaceUsername, thirdPlaceScore, thirdPlacePrize);
            }
        }

        /// <summary>
        /// Clears a panel (resets avatar, text fields).
        /// </summary>
        private void ClearPanel(AvatarDisplayNode avatar, TextMeshProUGUI username, TextMeshProUGUI score, TextMeshProUGUI prize)
        {
            if (avatar != null)
            {
                avatar.ClearDisplay();
            }
            if (username != null)
            {
                username.text = "";
            }
            if (score != null)
            {
                score.text = "";
            }
            if (prize != null)
            {
                prize.text = "";
            }
        }

        /// <summary>
        /// Sets up a single podium panel with entry data.
        /// </summary>
        private void SetupPanel(AvatarDisplayNode avatar, TextMeshProUGUI username, TextMeshProUGUI score, TextMeshProUGUI prize, LeaderboardEntry entry)
        {
            if (entry == null)
            {
                Log.W("[LeaderboardPodium] Null entry passed to SetupPanel");
                return;
            }

            // Display avatar (use avatar_data from API response)
            if (avatar != null && entry.avatarData != null)
            {
                // Without avatar data the avatar display keeps whatever it last showed; only
                // ClearPanel resets it.
                avatar.LoadAvatarFromData(entry.avatarData);
            }
            else if (avatar != null)
            {
                Log.W($"[LeaderboardPodium] No avatar data for user {entry.username}");
            }

            // Display username
            if (username != null)
            {
                username.text = entry.username ?? "Unknown Player";
            }

            // Display score (formatted with compact notation)
            if (score != null)
            {
                // Compact notation, e.g. 500000 shows as 500K.
                score.text = UtilitiesManager.FormatNumberCompact(entry.score);  // Compact notation
            }

            // Display prize (format with icons and proper spacing)
            if (prize != null)
            {
                if (!string.IsNullOrEmpty(entry.prize))
                {
                    prize.text = FormatPrizeName(entry.prize);
                }
                else
                {
                    prize.text = "";
                }
            }
        }

        /// <summary>
        /// Formats prize name for UI display.
        /// Handles compound prizes separated by "|" (e.g., "briefcase_pack:1|chips:250").
        /// Examples: "chips:250" → "[chip_icon] 250", "briefcase_pack:1" → "Briefcase x1", "briefcase_pack:1|chips:250" → "Briefcase x1\n[chip_icon] 250"
        /// </summary>
        private string FormatPrizeName(string prize)
        {
            if (string.IsNullOrEmpty(prize))
                return "";

            // Handle compound prizes (e.g., "briefcase_pack:1|chips:250")
            if (prize.Contains("|"))
            {
                var segments = prize.Split('|');
                var formattedSegments = new System.Collections.Generic.List<string>();
                
                foreach (var segment in segments)
                {
                    string formatted = FormatSinglePrize(segment, singleLine: true);
                    if (!string.IsNullOrEmpty(formatted))
                        formattedSegments.Add(formatted);
                }
                
                // Podium stacks compound prizes one per line, unlike the list rows which join them
                // with " + ".
                return string.Join("\n", formattedSegments);  // Line break separator
            }

            // Single prize (no compound)
            return FormatSinglePrize(prize, singleLine: false);
        }

        /// <summary>
        /// Formats a single (non-compound) prize string.
        /// Handles both old keys (gems, chips, briefcase_pack) and new detailed keys (chips:250, gems:10, briefcase_pack:1).
        /// </summary>
        private string FormatSinglePrize(string prize, bool singleLine)
        {
            if (string.IsNullOrEmpty(prize))
                return "";

            // Icon markup for consistent styling
            const string chipIcon = "<font=\"Lorlavo-icons SDF\">c</font>";
            const string gemIcon = "<font=\"Lorlavo-icons SDF\">f</font>";

            // Handle quantified prizes (e.g., "chips:250", "gems:10", "briefcase_pack:1")
            if (prize.Contains(":"))
            {
                var parts = prize.Split(':');
                // Amounts must fit in an int; a larger value fails TryParse and the prize falls to
                // the amount-less switch below, which also shows nothing for "chips:..." strings.
                if (parts.Length == 2 && int.TryParse(parts[1], out int amount))
                {
                    string type = parts[0];
                    string formattedAmount = UtilitiesManager.FormatNumberCompact(amount);

                    return type switch
                    {
                        "briefcase_pack" => singleLine ? $"Briefcase x{amount}" : $"Briefcase x{amount}",
                        "holdall_pack" => singleLine ? $"Holdall x{amount}" : $"Holdall x{amount}",
                        "envelope_pack" => singleLine ? $"Envelope x{amount}" : $"Envelope x{amount}",
                        "chips" => $"{chipIcon} {formattedAmount}",
                        "gems" => $"{gemIcon} {formattedAmount}",
                        // Unknown type - nothing to show
                        _ => ""
                    };
                }
            }

            // Handle known prize types (without quantities, for backwards compatibility)
            return prize switch
            {
                "briefcase_pack" => singleLine ? "Briefcase x1" : "Briefcase x1",
                "holdall_pack" => singleLine ? "Holdall x1" : "Holdall x1",
                "envelope_pack" => singleLine ? "Envelope x1" : "Envelope x1",
                "gems" => gemIcon,  // Icon-only, no text
                "chips" => chipIcon,  // Icon-only, no text
                _ => ""
            };
        }

        /// <summary>
        /// Updates gradient colors for all text components (top to bottom).
        /// </summary>
        public void UpdateTextGradients(Color bottomColor, Color topColor)
        {
            // TMP gradient: top-left, top-right, bottom-left, bottom-right
            var gradient = new VertexGradient(bottomColor, bottomColor, topColor, topColor);
            
            // Apply to all username, score, and prize text components
            ApplyGradientToText(firstPlaceUsername, gradient);
            ApplyGradientToText(firstPlaceScore, gradient);
            ApplyGradientToText(firstPlacePrize, gradient);
            
            ApplyGradientToText(secondPlaceUsername, gradient);
            ApplyGradientToText(secondPlaceScore, gradient);
            ApplyGradientToText(secondPlacePrize, gradient);
            
            ApplyGradientToText(thirdPlaceUsername, gradient);
            ApplyGradientToText(thirdPlaceScore, gradient);
            ApplyGradientToText(thirdPlacePrize, gradient);
        }

        /// <summary>
        /// Helper method to apply gradient to a TMP text component.
        /// </summary>
        private void ApplyGradientToText(TextMeshProUGUI textComponent, VertexGradient gradient)
        {
            if (textComponent == null) return;
            
            textComponent.enableVertexGradient = true;
            textComponent.colorGradient = gradient;
        }

        /// <summary>
        /// Sets only the username text color (disables gradient, just sets color).
        /// </summary>
        public void SetUsernameColor(Color color)
        {
            // Set color only the username (disable gradient, set color)
            SetSolidColor(firstPlaceUsername, color);
            SetSolidColor(secondPlaceUsername, color);
            SetSolidColor(thirdPlaceUsername, color);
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
