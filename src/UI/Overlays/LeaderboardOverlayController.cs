using System.Collections.Generic;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.UI.Overlays
{
    /// <summary>
    /// Controller for the Leaderboard overlay (Daily Action system).
    /// Displays 3 tabs with leaderboards and podium display.
    /// </summary>
    public class LeaderboardOverlayController : BaseOverlayController
    {
        [Header("Theme Color (Daily)")]
        [SerializeField] private Color themeColor = new Color(0.933f, 0.773f, 0.251f);

        [Header("Tab Buttons")]
        [SerializeField] private Button actionPointsTab;
        [SerializeField] private Button pokerTab;
        [SerializeField] private Button casinoTab;

        [Header("Tab Button Sprites")]
        [Tooltip("Sprite for selected tab (daily yellow variant)")]
        [SerializeField] private Sprite tabSelectedSprite;

        [Header("Selected Button Font")]
        [SerializeField] private Material selectedButtonFontMaterial;

        // Text color used together with the selected font material
        private static readonly Color SelectedButtonFontColor = new Color(1f, 0.996f, 0.937f);

        [Header("Podium")]
        [SerializeField] private LeaderboardPodiumController podiumController;

        [Header("Scroll View")]
        [SerializeField] private GameObject leaderboardItemPrefab;
        [SerializeField] private Transform scrollViewContent;

        [Header("Current User Panel")]
        [SerializeField] private TextMeshProUGUI currentUserRankLabel;
        [SerializeField] private TextMeshProUGUI currentUserScoreLabel;
        [SerializeField] private TextMeshProUGUI currentUserPrizeLabel;

        [Header("Loading")]
        [SerializeField] private GameObject loadingIndicator;

        [Header("API Configuration")]
        [SerializeField] private APIConfig apiConfig;

        // Leaderboard API client
        private LeaderboardAPIClient leaderboardAPI;

        // Current leaderboard type
        private string currentLeaderboardType = "poker_winnings";

        // Instantiated list items
        private List<GameObject> instantiatedListItems = new List<GameObject>();

        // Fixed period for DailyActionOverlay
        private const string PERIOD = "daily";

        // Cached normal sprites and font material
        private Sprite tabNormalSprite;
        private Material normalButtonFontMaterial;
        private Color normalButtonFontColor;

        protected override void OnEnable()
        {
            base.OnEnable();

            // Initialize API client first so it's ready for button clicks
            InitializeAPI();

            // Cache default styles (call before SetupTabButtons so normal style is available)
            CacheDefaultStyles();

            // Setup tab button listeners
            SetupTabButtons();

            // Update tab button states to match currentLeaderboardType
            UpdateTabButtonStates();

            // Fetch leaderboard data after tab state is correct
            FetchLeaderboardData();
        }

        protected override void OnDisable()
        {
            // Clear instantiated list items
            ClearListItems();

            // Cleanup tab button listeners
            CleanupTabButtons();

            // Cleanup API client
            CleanupAPI();

            base.OnDisable();
        }

        /// <summary>
        /// Initialize the leaderboard API client.
        /// </summary>
        private void InitializeAPI()
        {
            if (apiConfig == null)
            {
                apiConfig = Resources.Load<APIConfig>("APIConfig");
            }

            if (apiConfig == null)
            {
                Log.E("[LeaderboardOverlay] APIConfig not found!");
                return;
            }

            leaderboardAPI = new LeaderboardAPIClient(apiConfig);
            // The listener is removed in CleanupAPI and the client is dropped, so each enable
            // creates a new client with exactly one listener.
            leaderboardAPI.OnLeaderboardDataReceived.AddListener(HandleLeaderboardDataReceived);
        }

        /// <summary>
        /// Cleanup API client event subscriptions.
        /// </summary>
        private void CleanupAPI()
        {
            if (leaderboardAPI != null)
            {
                leaderboardAPI.OnLeaderboardDataReceived.RemoveListener(HandleLeaderboardDataReceived);
                leaderboardAPI = null;
            }
        }

        /// <summary>
        /// Cache default normal sprites from buttons at runtime.
        /// </summary>
        private void CacheDefaultStyles()
        {
            if (casinoTab != null)
            {
                Image img = casinoTab.GetComponent<Image>();
                if (img != null)
                {
                    tabNormalSprite = img.sprite;
                }
            }

            TextMeshProUGUI text = casinoTab != null ? casinoTab.GetComponentInChildren<TextMeshProUGUI>() : null;
            if (text != null)
            {
                normalButtonFontMaterial = text.fontSharedMaterial;
                normalButtonFontColor = text.color;
            }

            // Disable UIGradient on buttons
            DisableUIGradient(actionPointsTab);
            DisableUIGradient(pokerTab);
            DisableUIGradient(casinoTab);
        }

        /// <summary>
        /// Disable UIGradient component on a button.
        /// </summary>
        private void DisableUIGradient(Button button)
        {
            if (button == null)
                return;

            UIGradient gradient = button.GetComponent<UIGradient>();
            if (gradient != null)
            {
                gradient.enabled = false;
            }
        }

        /// <summary>
        /// Setup tab button click listeners.
        /// </summary>
        private void SetupTabButtons()
        {
            if (actionPointsTab != null)
            {
                actionPointsTab.onClick.AddListener(() => OnTabClicked("action_points"));
            }

            if (pokerTab != null)
            {
                pokerTab.onClick.AddListener(() => OnTabClicked("poker_winnings"));
            }

            if (casinoTab != null)
            {
                casinoTab.onClick.AddListener(() => OnTabClicked("casino_winnings"));
            }
        }

        /// <summary>
        /// Cleanup tab button listeners.
        /// </summary>
        private void CleanupTabButtons()
        {
            if (actionPointsTab != null)
            {
                // RemoveAllListeners also removes any listeners assigned in the Inspector, not
                // only the lambdas added by SetupTabButtons.
                actionPointsTab.onClick.RemoveAllListeners();
            }

            if (pokerTab != null)
            {
                pokerTab.onClick.RemoveAllListeners();
            }

            if (casinoTab != null)
            {
                casinoTab.onClick.RemoveAllListeners();
            }
        }

        /// <summary>
        /// Handle tab button click.
        /// </summary>
        private void OnTabClicked(string leaderboardType)
        {
            // Don't refetch if already showing this type
            if (currentLeaderboardType == leaderboardType)
                return;

            PlayButtonSound("button-standard-click2.ogg");
            currentLeaderboardType = leaderboardType;
            UpdateTabButtonStates();
            FetchLeaderboardData();
        }

        /// <summary>
        /// Update tab button visual states via sprite/material/color.
        /// </summary>
        private void UpdateTabButtonStates()
        {
            SetButtonStyle(actionPointsTab, currentLeaderboardType == "action_points");
            SetButtonStyle(pokerTab, currentLeaderboardType == "poker_winnings");
            SetButtonStyle(casinoTab, currentLeaderboardType == "casino_winnings");
        }

        /// <summary>
        /// Apply selected or normal visual style to a tab button.
        /// </summary>
        private void SetButtonStyle(Button button, bool isSelected)
        {
            if (button == null)
                return;

            // Swap background sprite
            Image img = button.GetComponent<Image>();
            if (img != null)
            {
                Sprite targetSprite = isSelected ? tabSelectedSprite : tabNormalSprite;
                // If no sprite is set for this state, the image keeps both its current sprite and
                // its color.
                if (targetSprite != null)
                {
                    img.sprite = targetSprite;
                    img.color = Color.white;
                }
            }

            // Swap font material and text color
            TextMeshProUGUI text = button.GetComponentInChildren<TextMeshProUGUI>();
            if (text != null)
            {
                if (isSelected && selectedButtonFontMaterial != null)
                {
                    text.fontSharedMaterial = selectedButtonFontMaterial;
                    // Use custom light color for selected text
                    text.color = SelectedButtonFontColor;
                }
                else if (normalButtonFontMaterial != null)
                {
                    text.fontSharedMaterial = normalButtonFontMaterial;
                    // Restore original text color
                    text.color = normalButtonFontColor;
                }
            }
        }

        /// <summary>
        /// Fetch leaderboard data from API.
        /// </summary>
        private void FetchLeaderboardData()
        {
            if (leaderboardAPI == null)
            {
                // The loading indicator is not shown here, so a missing config leaves the overlay
                // empty with no spinner.
                Log.E("[LeaderboardOverlay] API not initialized");
                return;
            }

            // Show loading indicator
            ShowLoading(true);

            // Fetch leaderboard data
            leaderboardAPI.GetLeaderboard(PERIOD, currentLeaderboardType);
        }

        /// <summary>
        /// Callback when leaderboard data is received from API.
        /// Filters to ranked users only and setup podium, list, and current user panel.
        /// </summary>
        private void HandleLeaderboardDataReceived(List<LeaderboardEntry> entries)
        {
            ShowLoading(false);

            // Handle null or empty entries
            if (entries == null || entries.Count == 0)
            {
                Log.W("[LeaderboardOverlay] No leaderboard data received");
                ClearDisplay();
                return;
            }

            // Filter to current user first, then ranked users
            LeaderboardEntry currentUserEntry = entries.Find(e => e.isCurrentUser);
            List<LeaderboardEntry> rankedEntries = new List<LeaderboardEntry>();

            foreach (var entry in entries)
            {
                // Entries with a null rank or a rank of zero or below are left out of the podium
                // and the list. The server order is kept, and no sorting happens here.
                if (entry.rank.HasValue && entry.rank.Value > 0)
                {
                    rankedEntries.Add(entry);
                }
            }

            // Setup podium (top 3)
            if (podiumController != null)
            {
                // GetRange is clamped to the count, so fewer than three ranked entries give a
                // shorter podium list instead of an exception.
                List<LeaderboardEntry> top3 = rankedEntries.GetRange(0, Mathf.Min(3, rankedEntries.Count));
                podiumController.SetupPodium(top3);

                // Apply theme color to podium usernames
                podiumController.SetUsernameColor(themeColor);
            }

            // Setup list (4th place onwards, up to 7 items)
            UpdateLeaderboardList(rankedEntries);

            // Update current user panel
            UpdateCurrentUserPanel(currentUserEntry);
        }

        /// <summary>
        /// Update leaderboard list (4th place onwards).
        /// </summary>
        private void UpdateLeaderboardList(List<LeaderboardEntry> rankedEntries)
        {
            // Clear existing list items
            ClearListItems();

            // Check if we have the required components
            if (scrollViewContent == null || leaderboardItemPrefab == null)
            {
                return;
            }

            // Only show 4th place onwards
            if (rankedEntries.Count <= 3)
            {
                return;
            }

            // Create list items starting from 4th place (index 3), max 7 items
            for (int i = 3; i < rankedEntries.Count && i < 10; i++)
            {
                LeaderboardEntry entry = rankedEntries[i];

                GameObject itemObj = Instantiate(leaderboardItemPrefab, scrollViewContent);
                LeaderboardItemController itemController = itemObj.GetComponent<LeaderboardItemController>();

                if (itemController != null)
                {
                    itemController.Setup(
                        entry.rank,
                        entry.username,
                        entry.score,
                        entry.prize,
                        entry.isCurrentUser
                    );

                    // Apply theme color to username and score
                    itemController.SetNameAndScoreColor(themeColor);
                }

                // The item is tracked even without a controller, so ClearListItems still destroys
                // it.
                instantiatedListItems.Add(itemObj);
            }
        }

        /// <summary>
        /// Clear all instantiated list items.
        /// </summary>
        private void ClearListItems()
        {
            foreach (GameObject item in instantiatedListItems)
            {
                if (item != null)
                {
                    Destroy(item);
                }
            }
            instantiatedListItems.Clear();
        }

        /// <summary>
        /// Update current user panel.
        /// </summary>
        private void UpdateCurrentUserPanel(LeaderboardEntry currentUser)
        {
            // A user entry with no rank shows "Unranked", while an empty response shows "--" from
            // ClearDisplay.
            if (currentUser == null || !currentUser.rank.HasValue)
            {
                if (currentUserRankLabel != null)
                    currentUserRankLabel.text = "Unranked";

                if (currentUserScoreLabel != null)
                    currentUserScoreLabel.text = "0";

                if (currentUserPrizeLabel != null)
                    currentUserPrizeLabel.text = "";

                return;
            }

            // Update rank
            if (currentUserRankLabel != null)
            {
                // Rank zero or negative still reaches this line and is printed as given, because
                // only HasValue is checked above.
                currentUserRankLabel.text = $"#{currentUser.rank.Value}";
            }

            // Update score
            if (currentUserScoreLabel != null)
            {
                currentUserScoreLabel.text = UtilitiesManager.FormatNumber(currentUser.score, 4);
            }

            // Update prize (format if needed)
            if (currentUserPrizeLabel != null)
            {
                if (!string.IsNullOrEmpty(currentUser.prize))
                {
                    currentUserPrizeLabel.text = FormatPrizeName(currentUser.prize);
                }
                else
                {
                    currentUserPrizeLabel.text = "";
                }
            }
        }

        /// <summary>
        /// Clear all leaderboard display.
        /// </summary>
        private void ClearDisplay()
        {
            // Clear podium
            if (podiumController != null)
            {
                podiumController.SetupPodium(new List<LeaderboardEntry>());
            }

            // Clear list
            ClearListItems();

            // Clear current user
            if (currentUserRankLabel != null)
                currentUserRankLabel.text = "--";

            if (currentUserScoreLabel != null)
                currentUserScoreLabel.text = "0";

            if (currentUserPrizeLabel != null)
                currentUserPrizeLabel.text = "";
        }

        /// <summary>
        /// Format prize name for display.
        /// Handles both legacy format ("briefcase_pack") and token format ("chips:50260|briefcase_pack:1").
        /// </summary>
        private string FormatPrizeName(string prize)
        {
            if (string.IsNullOrEmpty(prize))
                return "";

            // Handle multiple prizes (pipe-delimited)
            if (prize.Contains("|"))
            {
                string[] prizeTokens = prize.Split('|');
                List<string> formattedParts = new List<string>();

                foreach (string token in prizeTokens)
                {
                    string formatted = FormatSinglePrize(token);
                    if (!string.IsNullOrEmpty(formatted))
                    {
                        formattedParts.Add(formatted);
                    }
                }

                // Tokens that format to empty, such as unknown types, are dropped. For example,
                // "chips:50260|foo:1" shows only the chips part.
                return string.Join(" + ", formattedParts);
            }

            // Single prize
            return FormatSinglePrize(prize);
        }

        /// <summary>
        /// Format a single prize token to readable text.
        /// </summary>
        private string FormatSinglePrize(string prize)
        {
            if (string.IsNullOrEmpty(prize))
                return "";

            // Check for token format (contains colon)
            if (prize.Contains(":"))
            {
                string[] parts = prize.Split(':');
                // A token like "chips:abc" or "a:b:c" fails this test and falls through to the
                // legacy switch below. That switch matches only exact bare names, so such a token
                // shows as empty.
                if (parts.Length == 2 && int.TryParse(parts[1], out int amount))
                {
                    string tokenType = parts[0];
                    // Pack counts use the raw number, while chips and gems use compact formatting.
                    // The amount is parsed as int, so values above int.MaxValue fail the parse.
                    string formattedNum = UtilitiesManager.FormatNumberCompact(amount);

                    switch (tokenType)
                    {
                        case "briefcase_pack":
                            return $"{amount}x Briefcase Pack";
                        case "holdall_pack":
                            return $"{amount}x Holdall Pack";
                        case "envelope_pack":
                            return $"{amount}x Envelope Pack";
                        case "chips":
                            return $"{formattedNum} Chips";
                        case "gems":
                            // The "gems" token is shown to players as "Flash".
                            return $"{formattedNum} Flash";
                    }
                }
            }

            // Legacy format (backward compatibility)
            switch (prize)
            {
                case "briefcase_pack":
                    return "1x Briefcase Pack";
                case "holdall_pack":
                    return "1x Holdall Pack";
                case "envelope_pack":
                    return "1x Envelope Pack";
                case "gems":
                    return "Flash";
                case "chips":
                    return "Chips";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Show or hide loading indicator.
        /// </summary>
        private void ShowLoading(bool isLoading)
        {
            if (loadingIndicator != null)
            {
                loadingIndicator.SetActive(isLoading);
            }
        }

        protected override void OnOverlayClosed()
        {
        }
    }
}
