using UnityEngine;
using UnityEngine.UI;
using LorlaVo.Managers;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controls the InfoOverlayPanel which displays game rules and information
    /// Handles opening/closing and tab switching
    /// </summary>
    public class InfoOverlayController : MonoBehaviour
    {
      
        /// <summary>
        /// Tab buttons, content panels and tab names are matched by index, so all three arrays must
        /// list tabs in the same order.
        /// </summary>
        [Header("UI References - Buttons")]
        [SerializeField] private Button closeButton;
        [SerializeField] private Button darkOverlayButton;

        [Header("UI References - Tab System")]
        [SerializeField] private Button[] tabButtons;
        [SerializeField] private GameObject[] contentPanels;
        [SerializeField] private TabScrollController tabScrollController;

        [Header("Tab Names (for analytics)")]
        [SerializeField] private string[] tabNames = new string[]
        {
            "Poker", "Blackjack", "Roulette", "Plinko", "PowerPump",
            "Slots", "Character", "TheBook", "DailyAction", "Leaderboard", "Store"
        };

        [Header("Audio")]
        [SerializeField] private string tabClickSFX = "button-standard-click2.ogg";
        [SerializeField] private string closeClickSFX = "button-standard-click2.ogg";

        private int currentTabIndex = 0;

        /// <summary>
        /// Runs on every enable, so each re-enable reselects the scene's default tab and reports
        /// another open event.
        /// </summary>
        private void OnEnable()
        {
            SubscribeToEvents();

            // Initialize tab scroll controller with actual button array (after Inspector serialization)
            if (tabScrollController != null)
            {
                // This has to run before SetActiveTab, because EnsureTabVisible does nothing until
                // the scroll controller has its buttons.
                tabScrollController.Initialize(tabButtons);
            }

            // Universal scene-aware persistence: Determine default tab based on scene
            int defaultTab = GetDefaultTabForCurrentScene();
            SetActiveTab(defaultTab);

            // Track overlay opened
            if (EventBus.Instance != null)
            {
                string tabName = GetTabName(defaultTab);
                EventBus.Instance.TriggerInfoOverlayOpened(tabName);
            }
        }

        private void OnDisable()
        {
            UnsubscribeFromEvents();
        }

        private void SubscribeToEvents()
        {
            if (closeButton != null)
            {
                closeButton.onClick.AddListener(OnCloseButtonClicked);
            }

            if (darkOverlayButton != null)
            {
                darkOverlayButton.onClick.AddListener(OnDarkOverlayClicked);
            }

            // Subscribe to tab buttons
            for (int i = 0; i < tabButtons.Length; i++)
            {
                if (tabButtons[i] != null)
                {
                    int tabIndex = i; // Capture for closure
                    // A copy of i is taken for each loop pass so every lambda keeps its own index
                    // instead of sharing the loop variable.
                    tabButtons[i].onClick.AddListener(() => OnTabButtonClicked(tabIndex));
                }
            }
        }

        private void UnsubscribeFromEvents()
        {
            if (closeButton != null)
            {
                closeButton.onClick.RemoveListener(OnCloseButtonClicked);
            }

            if (darkOverlayButton != null)
            {
                darkOverlayButton.onClick.RemoveListener(OnDarkOverlayClicked);
            }

            for (int i = 0; i < tabButtons.Length; i++)
            {
                if (tabButtons[i] != null)
                {
                    // The tab lambdas are anonymous and cannot be removed one by one, so all
                    // listeners on these buttons are removed, including any added elsewhere.
                    tabButtons[i].onClick.RemoveAllListeners();
                }
            }
        }

        /// <summary>
        /// Handle tab button click
        /// </summary>
        private void OnTabButtonClicked(int tabIndex)
        {
            if (tabIndex < 0 || tabIndex >= tabButtons.Length)
            {
                return;
            }

            PlayTabClickSound();

            // Set active tab
            SetActiveTab(tabIndex);

            // Track tab view
            if (EventBus.Instance != null)
            {
                string tabName = GetTabName(tabIndex);
                // A tab switch is reported through the same open event as the first open, carrying
                // the newly selected tab name.
                EventBus.Instance.TriggerInfoOverlayOpened(tabName);
            }
        }

        /// <summary>
        /// Get tab name for analytics
        /// </summary>
        private string GetTabName(int tabIndex)
        {
            if (tabIndex >= 0 && tabIndex < tabNames.Length)
            {
                return tabNames[tabIndex];
            }
            // Example: index 12 with eleven names gives "Tab12".
            return $"Tab{tabIndex}";
        }

        /// <summary>
        /// Get default tab index for current scene (universal scene-aware persistence)
        /// </summary>
        private int GetDefaultTabForCurrentScene()
        {
            // These cases must match the scene names exactly; any other scene falls back to tab 0.
            string sceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

            // Map scene names to tab indices
            // Tab order: 0=Poker, 1=Blackjack, 2=Roulette, 3=Plinko, 4=PowerPump, 5=Slots, 6=Character, 7=TheBook, 8=DailyAction, 9=Leaderboard, 10=Store
            switch (sceneName)
            {
                case "PokerScene":
                case "SNGScene":
                    return 0; // Poker & Strategy (default), SNG uses same Poker tab
                case "BlackjackScene":
                    return 1; // Blackjack & Sidebet
                case "RouletteScene":
                    return 2; // Roulette
                case "PlinkoScene":
                    return 3; // Plinko
                case "PowerPumpScene":
                    return 4; // Power Pump
                case "SlotMachineScene":
                    return 5; // Slots
                case "PlayerPersonalisationScene":
                    return 6; // Character
                case "SeasonPass":
                    return 7; // The Book
                case "DailyAction":
                    return 8; // Daily Action
                case "LeaderBoardScene":
                    return 9; // Leaderboard
                case "PurchaseScene":
                    return 10; // Store
                default:
                    return 0; // Default fallback
            }
        }

        /// <summary>
        /// Set active tab and update content visibility + button states
        /// </summary>
        private void SetActiveTab(int tabIndex)
        {
            // This bound uses contentPanels while the callers check tabButtons, so an index only
            // works if both arrays reach it.
            if (tabIndex < 0 || tabIndex >= contentPanels.Length)
            {
                return;
            }

            currentTabIndex = tabIndex;

            // Ensure the active tab is always visible in the scrolling window
            if (tabScrollController != null)
            {
                // The window is scrolled before the panels are toggled, so the highlighted tab is
                // never hidden behind the arrows.
                tabScrollController.EnsureTabVisible(tabIndex);
            }

            // Show only the active content panel
            for (int i = 0; i < contentPanels.Length; i++)
            {
                if (contentPanels[i] != null)
                {
                    contentPanels[i].SetActive(i == currentTabIndex);
                }
            }

            // Update all tab button states
            UpdateTabButtonStates();
        }

        /// <summary>
        /// Update visual state of all tab buttons (active vs inactive)
        /// </summary>
        private void UpdateTabButtonStates()
        {
            for (int i = 0; i < tabButtons.Length; i++)
            {
                if (tabButtons[i] != null)
                {
                    // Buttons without an InfoTabButton still switch content but get no active
                    // styling.
                    InfoTabButton buttonComponent = tabButtons[i].GetComponent<InfoTabButton>();
                    if (buttonComponent != null)
                    {
                        buttonComponent.SetActiveState(i == currentTabIndex);
                    }
                }
            }
        }

        private void OnCloseButtonClicked()
        {
            PlayCloseSound();
            CloseOverlay();
        }

        private void OnDarkOverlayClicked()
        {
            PlayCloseSound();
            CloseOverlay();
        }

        /// <summary>
        /// Opens the overlay and sets the initial tab (call this externally)
        /// </summary>
        /// <param name="tabIndex">The index of the tab to show</param>
        public void OpenToTab(int tabIndex)
        {
            // Unlike OnEnable, this neither plays a sound nor scrolls the window separately;
            // SetActiveTab does the scrolling.
            if (tabIndex < 0 || tabIndex >= tabButtons.Length)
            {
                return;
            }

            // Set active tab
            SetActiveTab(tabIndex);

            // Track overlay opened
            if (EventBus.Instance != null)
            {
                string tabName = GetTabName(tabIndex);
                EventBus.Instance.TriggerInfoOverlayOpened(tabName);
            }
        }

        /// <summary>
        /// Closes the InfoOverlay by destroying the gameobject
        /// </summary>
        public void CloseOverlay()
        {
            // Track overlay closed
            if (EventBus.Instance != null)
            {
                // The close event is raised before Destroy, while this object still exists;
                // Destroy itself only takes effect at the end of the frame.
                EventBus.Instance.TriggerInfoOverlayClosed();
            }

            // Destroy the gameobject immediately - no animation
            Destroy(gameObject);
        }

        private void PlayTabClickSound()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX(tabClickSFX, 1.0f);
            }
        }

        private void PlayCloseSound()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX(closeClickSFX, 1.0f);
            }
        }

        private void Update()
        {
            // Handle escape key to close overlay
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape closes without playing the close sound, unlike the two close buttons.
                CloseOverlay();
            }
        }
    }
}
