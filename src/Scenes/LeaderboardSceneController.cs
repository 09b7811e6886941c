using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.UI;

namespace LorlaVo.Scenes
{
    /// <summary>
    /// Controls the Leaderboard Scene UI and behavior
    /// Handles casino/poker toggle, time period selection, and leaderboard rendering
    /// </summary>
    public class LeaderboardSceneController : MonoBehaviour
    {
        [Header("Tab Buttons")]
        [SerializeField] private Button pokerTab;
        [SerializeField] private Button casinoTab;

        // Store the default sprite for normal tab state
        private Sprite tabNormalSprite;

        [Header("Period Buttons")]
        [SerializeField] private Button dailyButton;
        [SerializeField] private Button weeklyButton;
        [SerializeField] private Button seasonalButton;

        [Header("Period Timers/Counters")]
        [SerializeField] private TextMeshProUGUI dailyTimerLabel;
        [SerializeField] private TextMeshProUGUI weeklyDayLabel;
        [SerializeField] private TextMeshProUGUI seasonalDayLabel;

        [Header("Timer Display Objects")]
        [SerializeField] private GameObject watchDisplay;
        [SerializeField] private GameObject calendarDisplay;
        
        [Header("Calendar Display Components")]
        [SerializeField] private TextMeshProUGUI calendarSeasonLabel;
        [SerializeField] private TextMeshProUGUI calendarDayNumber;
        [SerializeField] private TextMeshProUGUI calendarCountdownText;

        [Header("Podium")]
        [SerializeField] private LeaderboardPodiumController podiumController;

        [Header("Scroll View")]
        [SerializeField] private GameObject leaderboardItemPrefab;
        [SerializeField] private Transform scrollViewContent;

        [Header("Current User Panel")]
        [SerializeField] private GameObject currentUserPanel;
        [SerializeField] private TextMeshProUGUI currentUserRankLabel;
        [SerializeField] private TextMeshProUGUI currentUserUsernameLabel;
        [SerializeField] private TextMeshProUGUI currentUserScoreLabel;
        [SerializeField] private TextMeshProUGUI currentUserPrizeLabel;

        [Header("Loading Overlay")]
        [SerializeField] private GameObject loadingOverlay;

        [Header("Navigation Buttons")]
        [SerializeField] private Button burgerButton;
        [SerializeField] private Button backButton;

        [Header("Period Button Sprites")]
        [SerializeField] private Sprite periodButtonNormalSprite;
        [SerializeField] private Sprite periodButtonSelectedSprite;

        [Header("Period Theme Colors")]
        [SerializeField] private Color dailyThemeColor = new Color(238f/255f, 197f/255f, 64f/255f);    // #EEC540
        [SerializeField] private Color weeklyThemeColor = new Color(239f/255f, 88f/255f, 79f/255f);    // #EF584F
        [SerializeField] private Color seasonalThemeColor = new Color(87f/255f, 163f/255f, 172f/255f); // #57A3AC

        [Header("Tab Button Sprites (per-period selected)")]
        [SerializeField] private Sprite tabSelectedDailySprite;
        [SerializeField] private Sprite tabSelectedWeeklySprite;
        [SerializeField] private Sprite tabSelectedSeasonalSprite;

        [Header("Selected Button Font")]
        [SerializeField] private Material selectedButtonFontMaterial;
        private Material normalButtonFontMaterial;
        private Color normalButtonFontColor;

        [Header("Calendar Display Sprites")]
        [SerializeField] private Sprite weeklyCalendarSprite;
        [SerializeField] private Sprite seasonalCalendarSprite;

        private static readonly Color SelectedButtonFontColor = new Color(255f/255f, 254f/255f, 239f/255f); // #FFFEEF

        // Current state
        private string currentLeaderboardType = "poker_winnings";
        private string currentPeriod = "daily";
        private Color currentThemeColor;

        // API
        private LeaderboardAPIClient leaderboardAPI;
        private Coroutine timerCoroutine;

        // Instantiated elements tracking
        private List<GameObject> instantiatedListItems = new List<GameObject>();

        /// <summary>
        /// Starts the casino ambience (stopping any music) unless it is already playing,
        /// then initializes the scene and fetches the leaderboard.
        /// </summary>
        private void Start()
        {
            if (AudioManager.Instance != null)
            {
                // Ambience is restarted, and music stopped, only when casino_ambience1 is not
                // already playing. Coming back from a scene that plays it keeps the track going
                // with no fade or restart.
                if (!(AudioManager.Instance.IsAmbiencePlaying() && AudioManager.Instance.GetCurrentAmbienceTrack() == "casino_ambience1"))
                {
                    if (AudioManager.Instance.IsMusicPlaying())
                    {
                        AudioManager.Instance.StopMusic();
                    }
                    AudioManager.Instance.PlayAmbience("casino_ambience1", fadeIn: true);
                }
            }

            // Initialize API client
            InitializeAPIClient();

            // Setup button listeners
            SetupButtonListeners();

            // Store sprites and colors from scene-assigned buttons for future toggle use
            CacheDefaultStyles();

            // Set initial visual state
            SetInitialState();

            // Fetch today's leaderboard
            FetchLeaderboardData();

            // Start timer updates
            StartTimerUpdates();
        }

        /// <summary>
        /// StopCoroutine is not strictly needed on destroy, since Unity stops the coroutines of a
        /// destroyed MonoBehaviour. The listener removal is the step that matters.
        /// </summary>
        private void OnDestroy()
        {
            // Remove event listeners
            if (leaderboardAPI != null)
            {
                leaderboardAPI.OnLeaderboardDataReceived.RemoveListener(HandleLeaderboardDataReceived);
            }

            // Stop timer coroutine
            if (timerCoroutine != null)
            {
                StopCoroutine(timerCoroutine);
            }
        }

        /// <summary>
        /// Initialize API client using APIConfig
        /// </summary>
        private void InitializeAPIClient()
        {
            // Load APIConfig
            var config = Resources.Load<LorlaVo.API.APIConfig>("APIConfig");
            if (config == null)
            {
                Utilities.Log.E("[LeaderboardScene] APIConfig not found in Resources folder!");
                return;
            }

            // Create API client
            leaderboardAPI = new LeaderboardAPIClient(config);
            // The listener is removed in OnDestroy. Without that, a response arriving after the
            // scene unloads would call this destroyed controller.
            leaderboardAPI.OnLeaderboardDataReceived.AddListener(HandleLeaderboardDataReceived);
        }

        /// <summary>
        /// Setup button event listeners
        /// </summary>
        private void SetupButtonListeners()
        {
            // Tab buttons
            if (pokerTab != null)
                pokerTab.onClick.AddListener(() => OnTabClicked("poker_winnings"));
            if (casinoTab != null)
                casinoTab.onClick.AddListener(() => OnTabClicked("casino_winnings"));

            // Period buttons
            if (dailyButton != null)
                dailyButton.onClick.AddListener(() => OnPeriodClicked("daily"));
            if (weeklyButton != null)
                weeklyButton.onClick.AddListener(() => OnPeriodClicked("weekly"));
            if (seasonalButton != null)
                seasonalButton.onClick.AddListener(() => OnPeriodClicked("seasonal"));

            // Navigation buttons
            if (burgerButton != null)
            {
                // Get NavigationHelper from scene and subscribe to its OpenBurgerMenu method
                var navigationHelper = FindObjectOfType<LorlaVo.UI.NavigationHelper>();
                if (navigationHelper != null)
                {
                    burgerButton.onClick.AddListener(navigationHelper.OpenBurgerMenu);
                }
                else
                {
                    Utilities.Log.W("[LeaderboardScene] NavigationHelper not found in scene - burger menu button will not work");
                }
            }
            if (backButton != null)
                backButton.onClick.AddListener(() => NavigateToScene("MainHub"));
        }

        /// <summary>
        /// Store sprites, fonts, and colors from the scene-assigned buttons before any toggling occurs.
        /// Colors are read from child TMP text labels the same way SetButtonStyle does, so stored values match.
        /// Also disables UIGradient on tab buttons that have one.
        /// </summary>
        private void CacheDefaultStyles()
        {
            // Cache tab button normal sprite
            if (pokerTab != null)
            {
                var img = pokerTab.GetComponent<Image>();
                if (img != null)
                {
                    tabNormalSprite = img.sprite;
                }
            }

            // Cache the unselected button font material and color from the first child TMP label found
            var tabLabel = pokerTab != null ? pokerTab.GetComponentInChildren<TextMeshProUGUI>() : null;
            if (tabLabel != null)
            {
                normalButtonFontMaterial = tabLabel.fontSharedMaterial;
                normalButtonFontColor = tabLabel.color;
            }
            else if (dailyButton != null)
            {
                var periodLabel = dailyButton.GetComponentInChildren<TextMeshProUGUI>();
                if (periodLabel != null)
                {
                    normalButtonFontMaterial = periodLabel.fontSharedMaterial;
                    normalButtonFontColor = periodLabel.color;
                }
            }

            // Disable UIGradient on tab buttons so it cannot override our text colors
            DisableUIGradient(pokerTab);
            DisableUIGradient(casinoTab);
        }

        /// <summary>
        /// Disable the UIGradient component on a button if one exists.
        /// </summary>
        private void DisableUIGradient(Button button)
        {
            // Buttons left unassigned in the Inspector are skipped.
            if (button == null) return;
            var gradient = button.GetComponent<UIGradient>();
            if (gradient != null)
            {
                gradient.enabled = false;
            }
        }

        /// <summary>
        /// Set initial UI state on scene load
        /// </summary>
        private void SetInitialState()
        {
            UpdatePeriodButtonStates();
            UpdateTimerDisplayVisibility();
            ApplyPeriodTheming();

            // Hide loading overlay initially
            if (loadingOverlay != null)
                loadingOverlay.SetActive(false);
        }

        /// <summary>
        /// Handle tab button click
        /// </summary>
        private void OnTabClicked(string leaderboardType)
        {
            // Re-clicking the active tab or period returns early, which avoids a refetch and a
            // click sound.
            if (currentLeaderboardType == leaderboardType)
                return;

            AudioManager.Instance?.PlaySFX("button-click-mk.ogg");

            currentLeaderboardType = leaderboardType;

            // Theming re-runs on a tab change so the newly selected tab gets the per-period
            // selected sprite.
            ApplyPeriodTheming();
            FetchLeaderboardData();
        }

        /// <summary>
        /// Handle period button click
        /// </summary>
        private void OnPeriodClicked(string period)
        {
            if (currentPeriod == period)
                return;

            AudioManager.Instance?.PlaySFX("button-click-mk.ogg");

            currentPeriod = period;

            UpdatePeriodButtonStates();
            UpdateTimerDisplayVisibility();
            ApplyPeriodTheming();
            FetchLeaderboardData();
        }

        /// <summary>
        /// Update period button visual states based on current selection
        /// </summary>
        private void UpdatePeriodButtonStates()
        {
            // The selected or normal sprite is passed in per button. A null sprite keeps the image
            // unchanged but still restyles the label.
            SetButtonStyle(dailyButton, currentPeriod == "daily" ? periodButtonSelectedSprite : periodButtonNormalSprite, currentPeriod == "daily");
            SetButtonStyle(weeklyButton, currentPeriod == "weekly" ? periodButtonSelectedSprite : periodButtonNormalSprite, currentPeriod == "weekly");
            SetButtonStyle(seasonalButton, currentPeriod == "seasonal" ? periodButtonSelectedSprite : periodButtonNormalSprite, currentPeriod == "seasonal");
        }

        /// <summary>
        /// Update tab button visual states based on current tab and period.
        /// Tab sprite uses the period-specific selected sprite for the selected tab.
        /// </summary>
        private void UpdateTabButtonStates()
        {
            Sprite selectedSprite = GetSelectedTabSprite();
            SetButtonStyle(pokerTab, currentLeaderboardType == "poker_winnings" ? selectedSprite : tabNormalSprite, currentLeaderboardType == "poker_winnings");
            SetButtonStyle(casinoTab, currentLeaderboardType == "casino_winnings" ? selectedSprite : tabNormalSprite, currentLeaderboardType == "casino_winnings");
        }

        /// <summary>
        /// Apply sprite and font color to a button's image and text component.
        /// When selected: swaps in selected font material and sets the selected color.
        /// When unselected: restores normal font material and original color.
        /// </summary>
        private void SetButtonStyle(Button button, Sprite sprite, bool isSelected)
        {
            if (button == null)
                return;

            // Swap sprite on the button's Image
            var img = button.GetComponent<Image>();
            // A missing sprite leaves the current sprite in place. Setting the colour to white
            // clears any tint, so the sprite shows in its own colours.
            if (img != null && sprite != null)
            {
                img.sprite = sprite;
                img.color = Color.white;
            }

            // Swap font material and color on child TMP text label
            var buttonLabel = button.GetComponentInChildren<TextMeshProUGUI>();
            if (buttonLabel != null)
            {
                // If selectedButtonFontMaterial is unassigned, a selected button falls through and
                // gets the normal style. It then looks unselected apart from its sprite.
                if (isSelected && selectedButtonFontMaterial != null)
                {
                    buttonLabel.fontSharedMaterial = selectedButtonFontMaterial;
                    buttonLabel.color = SelectedButtonFontColor;
                }
                else if (normalButtonFontMaterial != null)
                {
                    buttonLabel.fontSharedMaterial = normalButtonFontMaterial;
                    buttonLabel.color = normalButtonFontColor;
                }
            }
        }

        /// <summary>
        /// Get the appropriate selected tab sprite based on current period.
        /// </summary>
        private Sprite GetSelectedTabSprite()
        {
            // An unknown period falls back to the daily visuals. The period strings are matched
            // exactly and are also sent to the API.
            return currentPeriod switch
            {
                "daily" => tabSelectedDailySprite,
                "weekly" => tabSelectedWeeklySprite,
                "seasonal" => tabSelectedSeasonalSprite,
                _ => tabSelectedDailySprite
            };
        }

        /// <summary>
        /// Get the theme color for the current period.
        /// </summary>
        private Color GetThemeColor()
        {
            return currentPeriod switch
            {
                "daily" => dailyThemeColor,
                "weekly" => weeklyThemeColor,
                "seasonal" => seasonalThemeColor,
                _ => dailyThemeColor
            };
        }

        /// <summary>
        /// Apply the current period's theme color to tab buttons, podium usernames,
        /// and list item usernames/scores.
        /// </summary>
        private void ApplyPeriodTheming()
        {
            currentThemeColor = GetThemeColor();

            // Update tab button sprites (per-period selected sprite replaces gradient color)
            UpdateTabButtonStates();

            // Update podium username colors immediately (podium stays visible while data fetches)
            if (podiumController != null)
            {
                podiumController.SetUsernameColor(currentThemeColor);
            }

            // Update existing list item username/score colors
            UpdateListItemColors();
        }

        /// <summary>
        /// Disable gradient and set an explicit color on a TMP label.
        /// </summary>
        private void ApplyColorToLabel(TextMeshProUGUI label, Color color)
        {
            if (label == null) return;

            // With vertex gradient on, TMP would tint the label and the flat colour would not show
            // as set.
            label.enableVertexGradient = false;
            label.color = color;
        }

        /// <summary>
        /// Update username and score colors on all instantiated list item controllers
        /// </summary>
        private void UpdateListItemColors()
        {
            foreach (var item in instantiatedListItems)
            {
                if (item != null)
                {
                    var itemController = item.GetComponent<LeaderboardItemController>();
                    if (itemController != null)
                    {
                        itemController.SetNameAndScoreColor(currentThemeColor);
                    }
                }
            }
        }

        /// <summary>
        /// Toggle visibility between watch (daily) and calendar (weekly/seasonal) displays.
        /// Also swaps the calendar background sprite for weekly vs seasonal.
        /// </summary>
        private void UpdateTimerDisplayVisibility()
        {
            bool isDaily = currentPeriod == "daily";

            if (watchDisplay != null)
                watchDisplay.SetActive(isDaily);

            if (calendarDisplay != null)
                calendarDisplay.SetActive(!isDaily);

            // Swap calendar background sprite based on period
            if (!isDaily && calendarDisplay != null)
            {
                var calendarImg = calendarDisplay.GetComponent<Image>();
                if (calendarImg != null)
                {
                    if (currentPeriod == "weekly" && weeklyCalendarSprite != null)
                    {
                        calendarImg.sprite = weeklyCalendarSprite;
                    }
                    else if (currentPeriod == "seasonal" && seasonalCalendarSprite != null)
                    {
                        calendarImg.sprite = seasonalCalendarSprite;
                    }
                }
            }

            // Update calendar display when switching to it
            if (!isDaily)
            {
                // Fills the calendar straight away on a switch, so it does not show stale or
                // default text until the next one-second tick.
                UpdateCalendarDisplay(DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Fetch leaderboard data from API
        /// </summary>
        private void FetchLeaderboardData()
        {
            // Show loading overlay
            if (loadingOverlay != null)
                loadingOverlay.SetActive(true);

            // Fetch data from API
            if (leaderboardAPI != null)
            {
                // The response comes back through OnLeaderboardDataReceived, not as a return
                // value. The overlay stays up until HandleLeaderboardDataReceived runs.
                leaderboardAPI.GetLeaderboard(currentPeriod, currentLeaderboardType);
            }
            else
            {
                Utilities.Log.E("[LeaderboardScene] API client not initialized!");
                // Hides the overlay again so a missing APIConfig does not block the screen for
                // good.
                if (loadingOverlay != null)
                    loadingOverlay.SetActive(false);
            }
        }

        /// <summary>
        /// Handle leaderboard data received from API
        /// </summary>
        private void HandleLeaderboardDataReceived(List<LeaderboardEntry> entries)
        {
            // Hide loading overlay
            if (loadingOverlay != null)
                loadingOverlay.SetActive(false);

            // Both null and empty clear every view and report rank 0, so stale rows from the
            // previous tab or period are not left behind.
            if (entries == null || entries.Count == 0)
            {
                Utilities.Log.W("[LeaderboardScene] No leaderboard data received");
                ClearLeaderboard();
                AmplitudeManager.Instance?.TrackLeaderboardViewed(currentLeaderboardType, currentPeriod, 0);
                return;
            }

            // Log the data received for debugging
            Utilities.Log.D($"[LeaderboardScene] Received {entries.Count} leaderboard entries");
            foreach (var entry in entries)
            {
                Utilities.Log.D($"[LeaderboardScene] Entry: Rank={entry.rank}, Username={entry.username}, Score={entry.score}, Prize={entry.prize}");
            }

            // Structure the data: separate current user's entry, filter out non-ranked entries
            var currentUserEntry = entries.Find(e => e.isCurrentUser);
            // A missing current-user entry, or one with no rank, is tracked as rank 0.
            int userRank = currentUserEntry?.rank ?? 0;

            AmplitudeManager.Instance?.TrackLeaderboardViewed(currentLeaderboardType, currentPeriod, userRank);
            var rankedEntries = new List<LeaderboardEntry>();
            foreach (var entry in entries)
            {
                // Entries with no rank, or a rank of 0 or less, are kept off the podium and out of
                // the list. The current user can still appear in the panel. Order is taken as
                // received, not sorted by rank.
                if (entry.rank.HasValue && entry.rank.Value > 0)
                {
                    rankedEntries.Add(entry);
                }
            }

            // Update podium with top 3 ranked entries
            UpdatePodium(rankedEntries);

            // Update scroll view with remaining entries (ranked 4+)
            UpdateLeaderboardList(rankedEntries);

            // Update current user panel from isCurrentUser entry
            UpdateCurrentUserPanel(currentUserEntry);
        }

        /// <summary>
        /// Clear all leaderboard displays and show empty state for every element
        /// </summary>
        private void ClearLeaderboard()
        {
            // Clear podium — setup with empty list causes all pillars and usernames to auto-hide
            if (podiumController != null)
            {
                // An empty list, not null, is passed so SetupPodium runs its normal path and hides
                // every slot.
                podiumController.SetupPodium(new List<LeaderboardEntry>());
            }

            // Clear instantiated list items
            foreach (var item in instantiatedListItems)
            {
                Destroy(item);
            }
            instantiatedListItems.Clear();

            // Clear current user panel
            if (currentUserPanel != null)
                currentUserPanel.SetActive(false);
        }

        /// <summary>
        /// Update podium with top 3 entries
        /// </summary>
        private void UpdatePodium(List<LeaderboardEntry> leaderboard)
        {
            if (podiumController == null)
            {
                Utilities.Log.W("[LeaderboardScene] Podium controller not assigned!");
                return;
            }

            // Get top 3 entries explicitly
            var top3Entries = leaderboard.GetRange(0, Mathf.Min(3, leaderboard.Count));

            // Setup podium with top 3 - controller will handle slot assignment
            podiumController.SetupPodium(top3Entries);

            // Apply period theme color to podium usernames
            podiumController.SetUsernameColor(currentThemeColor);
        }

        /// <summary>
        /// Update scroll view with leaderboard list (starting from rank 4)
        /// </summary>
        private void UpdateLeaderboardList(List<LeaderboardEntry> leaderboard)
        {
            if (scrollViewContent == null)
            {
                Utilities.Log.W("[LeaderboardScene] Scroll view content not assigned!");
                return;
            }

            if (leaderboardItemPrefab == null)
            {
                Utilities.Log.W("[LeaderboardScene] Leaderboard item prefab not assigned!");
                return;
            }

            // Clear existing items
            foreach (var item in instantiatedListItems)
            {
                Destroy(item);
            }
            instantiatedListItems.Clear();

            // Instantiate list items for rank 4+
            if (leaderboard.Count > 3)
            {
                // Index 3 onward, that is everything after the three podium entries, whatever
                // their actual rank numbers.
                for (int i = 3; i < leaderboard.Count; i++)
                {
                    var entry = leaderboard[i];

                    // Instantiate prefab
                    var listItem = Instantiate(leaderboardItemPrefab, scrollViewContent);

                    // Get controller and setup
                    var itemController = listItem.GetComponent<LeaderboardItemController>();
                    if (itemController != null)
                    {
                        itemController.Setup(
                            entry.rank,
                            entry.username,
                            entry.score,
                            entry.prize,
                            entry.isCurrentUser
                        );

                        // Apply period theme color to username and score
                        itemController.SetNameAndScoreColor(currentThemeColor);
                    }
                    else
                    {
                        Utilities.Log.E("[LeaderboardScene] LeaderboardItemController not found on prefab!");
                    }

                    // Added even without a controller, so the next refresh still destroys it.
                    instantiatedListItems.Add(listItem);
                }
            }
        }

        /// <summary>
        /// Update current user panel
        /// </summary>
        private void UpdateCurrentUserPanel(LeaderboardEntry currentUser)
        {
            if (currentUserPanel == null)
            {
                Utilities.Log.W("[LeaderboardScene] Current user panel not assigned!");
                return;
            }

            // A current-user entry with no rank shows as "Unranked" with the stored display name,
            // score 0 and no prize. Its own score is not used. The panel is shown in both cases.
            if (currentUser == null || !currentUser.rank.HasValue)
            {
                // User has no rank (not in leaderboard)
                currentUserPanel.SetActive(true);

                if (currentUserRankLabel != null)
                    currentUserRankLabel.text = "Unranked";

                if (currentUserUsernameLabel != null && PlayerDataManager.Instance != null)
                    currentUserUsernameLabel.text = PlayerDataManager.Instance.DisplayName;

                if (currentUserScoreLabel != null)
                    currentUserScoreLabel.text = "0";

                if (currentUserPrizeLabel != null)
                    currentUserPrizeLabel.text = "";
            }
            else
            {
                currentUserPanel.SetActive(true);

                if (currentUserRankLabel != null)
                    currentUserRankLabel.text = $"#{currentUser.rank}";

                if (currentUserUsernameLabel != null)
                    currentUserUsernameLabel.text = currentUser.username;

                if (currentUserScoreLabel != null)
                    currentUserScoreLabel.text = $"{UtilitiesManager.FormatNumberCompact(currentUser.score)}";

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
        }

        /// <summary>
        /// Start timer update coroutine
        /// </summary>
        private void StartTimerUpdates()
        {
            // The handle is kept only so OnDestroy can stop it. Start runs once, so only one timer
            // runs.
            timerCoroutine = StartCoroutine(UpdateTimersCoroutine());
        }

        /// <summary>
        /// Update period timers every second
        /// </summary>
        private IEnumerator UpdateTimersCoroutine()
        {
            while (true)
            {
                UpdateTimerDisplays();
                // WaitForSeconds uses scaled time. With Time.timeScale at 0 the labels stop
                // updating.
                yield return new WaitForSeconds(1f);
            }
        }

        /// <summary>
        /// Update timer displays using UTC time
        /// </summary>
        private void UpdateTimerDisplays()
        {
            DateTime nowUTC = DateTime.UtcNow;

            // Update daily timer (countdown to midnight UTC)
            if (dailyTimerLabel != null)
            {
                // Counts down to the next UTC midnight, not local midnight. That holds only if the
                // daily period rolls over at UTC midnight.
                DateTime tomorrowMidnightUTC = nowUTC.Date.AddDays(1);
                TimeSpan timeUntilMidnight = tomorrowMidnightUTC - nowUTC;
                // Only the Hours and Minutes parts are shown. The span is always under a day, so
                // the hour field stays below 24 and seconds are dropped. At 21:30:45 UTC this
                // shows "02:29".
                dailyTimerLabel.text = $"{timeUntilMidnight.Hours:D2}:{timeUntilMidnight.Minutes:D2}";
            }

            // Update weekly timer (day number of week)
            if (weeklyDayLabel != null)
            {
                // DayOfWeek has Sunday as 0. This label remaps it to make Monday 1 and Sunday 7.
                int dayOfWeek = (int)nowUTC.DayOfWeek;
                if (dayOfWeek == 0) dayOfWeek = 7; // Sunday should be 7, not 0
                weeklyDayLabel.text = UtilitiesManager.FormatNumber(dayOfWeek);
            }

            // Update seasonal timer (day number of month)
            if (seasonalDayLabel != null)
            {
                int dayOfMonth = nowUTC.Day;
                seasonalDayLabel.text = UtilitiesManager.FormatNumber(dayOfMonth);
            }

            // Update calendar display (for weekly/seasonal)
            UpdateCalendarDisplay(nowUTC);
        }

        /// <summary>
        /// Update calendar display based on current period
        /// </summary>
        private void UpdateCalendarDisplay(DateTime now)
        {
            if (currentPeriod == "weekly")
            {
                // Weekly calendar
                if (calendarSeasonLabel != null)
                    calendarSeasonLabel.text = "Week";
                
                if (calendarDayNumber != null)
                {
                    // This uses a different numbering from weeklyDayLabel above: Sunday is 1 and
                    // Saturday is 7. On a Sunday the two labels show 7 and 1.
                    int dayOfWeek = (int)now.DayOfWeek + 1; // 1=Sunday, 7=Saturday
                    calendarDayNumber.text = dayOfWeek.ToString();
                }
                
                if (calendarCountdownText != null)
                {
                    int dayOfWeek = (int)now.DayOfWeek; // 0=Sunday, 1=Monday, ...
                    // Counts down to Saturday, Sunday-based. Saturday gives 0 and Sunday gives 6.
                    // The clamp never fires, because DayOfWeek is at most 6. The text is always
                    // plural, even for 1.
                    int daysRemaining = 6 - dayOfWeek; // Days until Saturday
                    if (daysRemaining < 0) daysRemaining = 0;
                    calendarCountdownText.text = $"{daysRemaining} days to go";
                }
            }
            else if (currentPeriod == "seasonal")
            {
                // Seasonal calendar
                if (calendarSeasonLabel != null)
                {
                    // Get season name from SeasonPassManager
                    string seasonName = SeasonPassManager.Instance?.SeasonName;
                    calendarSeasonLabel.text = !string.IsNullOrEmpty(seasonName) ? seasonName : "Season";
                }
                
                if (calendarDayNumber != null)
                {
                    // Get current day of season
                    int seasonDay = SeasonPassManager.Instance?.SeasonCurrentDay ?? 1;
                    calendarDayNumber.text = seasonDay.ToString();
                }
                
                if (calendarCountdownText != null)
                {
                    // Get days remaining in season
                    DateTime seasonEndDate = SeasonPassManager.Instance?.SeasonEndDate ?? DateTime.MinValue;
                    // The season end date is compared with UTC now. If SeasonEndDate is not UTC,
                    // the countdown is off by the local offset.
                    if (seasonEndDate > DateTime.UtcNow)
                    {
                        TimeSpan timeRemaining = seasonEndDate - DateTime.UtcNow;
                        // TimeSpan.Days truncates. Twenty hours left shows "0 days to go", and 1
                        // day 23 hours shows "1 day to go".
                        int daysRemaining = timeRemaining.Days;
                        calendarCountdownText.text = daysRemaining == 1 ? "1 day to go" : $"{daysRemaining} days to go";
                    }
                    else
                    {
                        calendarCountdownText.text = "Season Ended";
                    }
                }
            }
        }

        /// <summary>
        /// Format prize name for display
        /// Handles: "reward_id:amount", "reward_id|chips:amount", "chips:amount", or special keywords
        /// </summary>
        private string FormatPrizeName(string prize)
        {
            if (string.IsNullOrEmpty(prize))
                return "";

            // Parse "|" separated items: "key1:value1|key2:value2"
            if (prize.Contains("|"))
            {
                // "chips:500|gems:10" becomes "<chips> Chips + <gems> Flash". Any part that
                // formats to "" is left out, so the result can be "" if no part is known.
                string[] parts = prize.Split('|');
                List<string> formattedParts = new List<string>();

                foreach (var part in parts)
                {
                    string formatted = FormatSinglePrize(part);
                    if (!string.IsNullOrEmpty(formatted))
                    {
                        formattedParts.Add(formatted);
                    }
                }

                // With no parts formatted, Join returns "". The prize label is then blank and
                // shows no stray separators.
                return string.Join(" + ", formattedParts);
            }

            // Try parsing as "key:value" format
            return FormatSinglePrize(prize);
        }

        /// <summary>
        /// Format a single prize item for display
        /// </summary>
        private string FormatSinglePrize(string prize)
        {
            if (string.IsNullOrEmpty(prize))
                return "";

            // Handle "key:value" format
            if (prize.Contains(":"))
            {
                // Splitting on ':' has to give exactly two parts. "chips:1:2" has three, so it
                // skips this block and ends in the keyword switch, which returns "" for it.
                string[] parts = prize.Split(':');
                if (parts.Length == 2)
                {
                    string key = parts[0];
                    // A non-integer amount skips the typed formats, so "chips:abc" returns "" and
                    // not "Chips". Only an exact bare keyword reaches the default-amount branch
                    // below.
                    if (int.TryParse(parts[1], out int amount))
                    {
                        // Only chips and gems use the compact amount. Pack counts print the raw
                        // integer, so "briefcase_pack:2" gives "2x Briefcase Pack".
                        string amountFormatted = UtilitiesManager.FormatNumberCompact(amount);

                        // A key that is not listed drops out of this switch. The full "key:value"
                        // string then never matches the keyword switch below, so it returns "".
                        switch (key)
                        {
                            case "briefcase_pack":
                                return $"{amount}x Briefcase Pack";
                            case "holdall_pack":
                                return $"{amount}x Holdall Pack";
                            case "envelope_pack":
                                return $"{amount}x Envelope Pack";
                            case "chips":
                                return $"{amountFormatted} Chips";
                            case "gems":
                                // The "gems" key is shown to the player as "Flash". Search for the
                                // label, not the key, when tracing this text in the UI.
                                return $"{amountFormatted} Flash";
                        }
                    }
                }
            }

            // Fallback: special keywords, otherwise nothing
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
        /// Navigate to a scene with fade transition
        /// </summary>
        private void NavigateToScene(string sceneName)
        {
            // Use SceneTransitionManager for consistent transitions
            SceneTransitionManager.Instance?.LoadScene(sceneName);
        }
    }
}
