using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    /// <summary>
    /// Generic game panel controller for lobby games.
    /// Handles background image, title text, and play button.
    /// Supports both playable games and "coming soon" states.
    /// If isComingSoon is checked, play button is hidden.
    /// </summary>
    public class GamePanelController : MonoBehaviour
    {
        [Header("UI Elements")]
        [SerializeField] private Image backgroundImage;
        [SerializeField] private TextMeshProUGUI titleText;
        [SerializeField] private Button playButton;

        [Header("Game Configuration")]
        [Tooltip("Game type identifier (e.g., 'nl-holdem', 'blackjack', 'plinko')")]
        [SerializeField] private string gameType = "";

        [Tooltip("Is this game coming soon? (disables play button)")]
        [SerializeField] private bool isComingSoon = false;

        /// <summary>
        /// Always the inverse of isComingSoon after SetupGame. The value is stored but not read in
        /// this class.
        /// </summary>
        private bool isAvailable = true;

        [Header("Events")]
        public GamePanelEvent OnPlayPressed = new GamePanelEvent();

        // Background image paths - organized by category
        private const string BACKGROUND_PATH = "Assets by Pages/Lobby/GameBackgroundsJiraFinal/";
        private const string SLOTS_BACKGROUND_PATH = "Assets by Pages/LuckySaddleSlot/JiraFinal/";

        // ==================== UNITY LIFECYCLE ====================

        private void Awake()
        {
            // Validate references
            if (backgroundImage == null)
            {
                Log.E($"[GamePanelController] BackgroundImage not assigned on {gameObject.name}");
            }

            if (titleText == null)
            {
                Log.E($"[GamePanelController] TitleText not assigned on {gameObject.name}");
            }

            if (playButton == null)
            {
                Log.E($"[GamePanelController] PlayButton not assigned on {gameObject.name}");
            }

            // Setup play button listener
            if (playButton != null)
            {
                // Added in Awake and removed only in OnDestroy, so disabling the panel keeps the
                // click wired.
                playButton.onClick.AddListener(HandlePlayPressed);
            }
        }

        /// <summary>
        /// An empty gameType skips setup, leaving the panel for a caller to configure through
        /// SetupGame.
        /// </summary>
        private void Start()
        {
            // Setup happens in Start instead of Awake so values can be set in inspector
            // before configuration runs
            if (!string.IsNullOrEmpty(gameType))
            {
                SetupGame(this.gameType, this.isComingSoon);
            }
        }

        private void OnDestroy()
        {
            // Clean up listener to prevent memory leaks
            if (playButton != null)
            {
                playButton.onClick.RemoveListener(HandlePlayPressed);
            }

            // Also clears listeners that other objects added to OnPlayPressed, so nothing keeps
            // calling into the destroyed panel.
            OnPlayPressed?.RemoveAllListeners();
        }

        // ==================== PUBLIC METHODS ====================

        /// <summary>
        /// Configures the game panel based on the specified game type
        /// </summary>
        /// <param name="gameType">Game type identifier (nl-holdem, mtt, jackpotsng, blackjack, slots, plinko)</param>
        public void SetupGame(string gameType, bool comingSoon = false)
        {
            this.gameType = gameType;
            this.isComingSoon = comingSoon;
            // The state fields are stored before the background check, so GetGameType and
            // IsComingSoon reflect this call even when it stops early.
            this.isAvailable = !comingSoon;

            if (backgroundImage == null)
            {
                Log.E($"[GamePanelController] backgroundImage is NULL on {gameObject.name}!");
                // Returning here also skips the title and button updates, not only the background.
                return;
            }

            // Load and set background image (or coming soon art)
            LoadBackground(gameType, comingSoon);

            // Set title text from game type
            ApplyTitleText(gameType);

            // Hide play button if coming soon
            if (playButton != null)
            {
                // Coming-soon panels hide the button entirely. HandlePlayPressed also refuses them
                // in case it is triggered another way.
                playButton.gameObject.SetActive(!comingSoon);
            }
            else
            {
                Log.W($"[GamePanelController] playButton is NULL on {gameObject.name}");
            }
        }

        /// <summary>
        /// Sets the background sprite directly
        /// </summary>
        public void SetBackgroundSprite(Sprite sprite)
        {
            if (backgroundImage != null && sprite != null)
            {
                backgroundImage.sprite = sprite;
            }
        }

        /// <summary>
        /// Gets the configured game type
        /// </summary>
        public string GetGameType()
        {
            return this.gameType;
        }

        /// <summary>
        /// Checks if this panel is set to coming soon
        /// </summary>
        public bool IsComingSoon()
        {
            return this.isComingSoon;
        }

        // ==================== PRIVATE METHODS ====================

        /// <summary>
        /// Loads the background sprite for the specified game type
        /// </summary>
        private void LoadBackground(string gameType, bool comingSoon)
        {
            if (backgroundImage == null)
            {
                return;
            }

            string filename;
            string folder;

            // If coming soon, use the coming soon background
            if (comingSoon)
            {
                // Coming soon always uses this shared art from the lobby folder, including for
                // slots, whose normal art lives in a different folder.
                filename = "lobby_pl-omaha-comingsoon_180x260";
                folder = BACKGROUND_PATH;
            }
            else
            {
                filename = GetBackgroundFilename(gameType);
                folder = GetBackgroundFolder(gameType);
            }

            if (!string.IsNullOrEmpty(filename))
            {
                string resourcePath = folder + filename;
                // Resources.Load resolves paths relative to a Resources folder, without the file
                // extension. For example "nl-holdem" loads "Assets by
                // Pages/Lobby/GameBackgroundsJiraFinal/lobby_nlpoker_180x260".
                Sprite backgroundSprite = Resources.Load<Sprite>(resourcePath);

                if (backgroundSprite != null)
                {
                    backgroundImage.sprite = backgroundSprite;
                }
                else
                {
                    // A missing sprite leaves the previous background in place rather than
                    // clearing it.
                    Log.W($"[GamePanelController] Background sprite not found: {resourcePath}");
                }
            }
        }

        /// <summary>
        /// Gets the folder path for the specified game type
        /// </summary>
        private string GetBackgroundFolder(string gameType)
        {
            // Only "slots" (in any case) uses the slots folder. Every other type, including
            // unknown ones, uses the lobby folder.
            string normalized = gameType.ToLower();

            if (normalized == "slots")
            {
                return SLOTS_BACKGROUND_PATH;
            }

            return BACKGROUND_PATH;
        }

        /// <summary>
        /// Applies the title text based on game type
        /// </summary>
        private void ApplyTitleText(string gameType)
        {
            if (titleText == null)
            {
                return;
            }

            string titleLabel = GetTitleLabel(gameType);

            if (!string.IsNullOrEmpty(titleLabel))
            {
                titleText.text = titleLabel;
                titleText.gameObject.SetActive(true);
            }
            else
            {
                titleText.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Maps game type to display label
        /// </summary>
        private string GetTitleLabel(string gameType)
        {
            // Matching is case-insensitive, and each poker and SNG type accepts hyphen, underscore
            // or no separator.
            string normalized = gameType.ToLower();

            switch (normalized)
            {
                case "nl-holdem":
                case "nlholdem":
                case "nl_holdem":
                    return "NL HOLD'EM POKER";

                case "pl-holdem":
                case "plholdem":
                case "pl_holdem":
                    return "PL HOLD'EM POKER";

                case "jackpotsng":
                case "jackpot-sng":
                case "jackpot_sng":
                    return "JACKPOT SNG";

                case "mtt":
                    return "MTT";

                case "blackjack":
                    return "BLACKJACK";

                case "plinko":
                    return "PLINKO";

                case "roulette":
                    return "ROULETTE";

                case "powerpump":
                    return "POWER PUMP";

                case "sports":
                    return "SPORTS BETTING";

                case "craps":
                    return "CRAPS";

                case "slots":
                    return "SLOTS";

                default:
                    Log.W($"[GamePanelController] Unknown game type for title: {gameType}");
                    // An unknown type is still shown, upper-cased, so the title is hidden only
                    // when gameType is empty.
                    return gameType.ToUpper();
            }
        }

        /// <summary>
        /// Gets the background filename for the specified game type
        /// </summary>
        private string GetBackgroundFilename(string gameType)
        {
            // The case set must stay in step with GetTitleLabel. A type added only there loads the
            // default poker art and logs a warning.
            string normalized = gameType.ToLower();

            switch (normalized)
            {
                case "nl-holdem":
                case "nlholdem":
                case "nl_holdem":
                // NL and PL hold'em share one background. Only the titles tell them apart.
                case "pl-holdem":
                case "plholdem":
                case "pl_holdem":
                    return "lobby_nlpoker_180x260";

                case "mtt":
                    // mtt, sports and craps reuse the coming-soon art even when they are not
                    // marked coming soon.
                    return "lobby_pl-omaha-comingsoon_180x260";

                case "jackpotsng":
                case "jackpot-sng":
                case "jackpot_sng":
                    return "lobby_jackpotsng";

                case "blackjack":
                    return "lobby_blackjack_180x260";

                case "plinko":
                    return "lobby_boulders_180x260";

                case "roulette":
                    return "lobby_roulette_180x260";

                case "powerpump":
                    return "lobby_powerpump_180x260";

                case "sports":
                    return "lobby_pl-omaha-comingsoon_180x260";

                case "craps":
                    return "lobby_pl-omaha-comingsoon_180x260";

                case "slots":
                    return "lobby_slot-luckysaddles_180x260";

                default:
                    Log.W($"[GamePanelController] Unknown game type: {gameType}");
                    // Unknown types fall back to poker art, so the panel never ends up without a
                    // background.
                    return "lobby_nlpoker_180x260"; // Default fallback
            }
        }

        /// <summary>
        /// Handles play button click
        /// </summary>
        private void HandlePlayPressed()
        {
            // Checks isComingSoon rather than isAvailable. The two are set together in SetupGame.
            if (this.isComingSoon)
            {
                Log.W($"[GamePanelController] Play button pressed for coming soon game '{this.gameType}'");
                return;
            }

            // Play click sound
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-click-mk.ogg", 1.0f);
            }

            // Fire event with game type
            OnPlayPressed?.Invoke(this.gameType);
        }

        // ==================== EVENTS ====================

        [System.Serializable]
        public class GamePanelEvent : UnityEngine.Events.UnityEvent<string> { }
    }
}
