using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Data;
using LorlaVo.Utilities;
using LorlaVo.Managers;

namespace LorlaVo.UI
{
    /// <summary>
    /// Row component for quick-launch game menu.
    /// Displays game icon, name, stakes range, and play button.
    /// Supports unavailable state with "COMING SOON" overlay.
    /// </summary>
    public class GameOptionRow : MonoBehaviour
    {
        [Header("Display Elements")]
        [Tooltip("Icon for the game type")]
        [SerializeField] private Image gameIcon;
        [Tooltip("Game name text")]
        [SerializeField] private TextMeshProUGUI gameNameText;
        [Tooltip("Stakes range text (e.g., '100 - 500')")]
        [SerializeField] private TextMeshProUGUI stakesText;

        [Header("Buttons")]
        [Tooltip("Play button for this game")]
        [SerializeField] private Button playButton;
        [Tooltip("Play button text (for changing to 'COMING SOON')")]
        [SerializeField] private TextMeshProUGUI playButtonText;

        [Header("Unavailable State")]
        [Tooltip("Overlay shown when game is unavailable")]
        [SerializeField] private GameObject unavailableOverlay;

        // Event for when play is clicked
        public UnityEngine.Events.UnityEvent<GameOption> OnPlayClicked = new UnityEngine.Events.UnityEvent<GameOption>();

        private GameOption gameOption;
        private bool isInitialized = false;
        /// <summary>
        /// Set by SetEntryDenied. Entry denial overrides availability: a denied row shows "LOCKED"
        /// even for an unavailable game.
        /// </summary>
        private bool isEntryDenied = false;

        /// <summary>
        /// The listener is added on every enable and removed on every disable, so a row that is
        /// toggled never holds two copies and never fires twice per click.
        /// </summary>
        private void OnEnable()
        {
            if (playButton != null)
            {
                playButton.onClick.AddListener(HandlePlayClicked);
            }
        }

        private void OnDisable()
        {
            if (playButton != null)
            {
                playButton.onClick.RemoveListener(HandlePlayClicked);
            }
        }

        /// <summary>
        /// Initializes the row with game option data
        /// </summary>
        /// <param name="option">Game option configuration</param>
        public void Initialize(GameOption option)
        {
            gameOption = option;
            isInitialized = true;

            UpdateDisplay();
        }

        /// <summary>
        /// Gets the game option associated with this row
        /// </summary>
        /// <returns>The game option configuration</returns>
        public GameOption GetGameOption()
        {
            return gameOption;
        }

        /// <summary>
        /// Updates UI to show entry denied state (user already playing this game)
        /// </summary>
        /// <param name="denied">True if user is already playing this game</param>
        public void SetEntryDenied(bool denied)
        {
            // The flag is stored before the null checks, so a later UpdateDisplay shows the denied
            // state even if this call changed no widget.
            isEntryDenied = denied;

            // Disable play button if denied
            if (playButton != null)
            {
                // Reads gameOption without checking isInitialized, so calling this before
                // Initialize assumes gameOption is already usable.
                playButton.interactable = !denied && gameOption.isAvailable;
            }

            // Update button text if denied
            if (playButtonText != null && denied)
            {
                playButtonText.text = "LOCKED";
            }
            else if (playButtonText != null && isInitialized)
            {
                // Only reached when not denied. Once initialized, "LOCKED" is replaced with the
                // availability text, so un-denying restores "PLAY" or "SOON".
                playButtonText.text = gameOption.isAvailable ? "PLAY" : "SOON";
            }
        }

        // ==================== PRIVATE METHODS ====================

        /// <summary>
        /// Updates the display based on game option data
        /// </summary>
        private void UpdateDisplay()
        {
            // Initialize sets the flag before calling here, so this return only fires when the
            // method is reached some other way.
            if (!isInitialized)
            {
                return;
            }

            // Update game icon
            if (gameIcon != null)
            {
                if (gameOption.gameIcon != null)
                {
                    gameIcon.sprite = gameOption.gameIcon;
                    gameIcon.gameObject.SetActive(true);
                }
                else
                {
                    // With no sprite in the option, the icon object is hidden rather than left
                    // showing a previous row's sprite.
                    gameIcon.gameObject.SetActive(false);
                }
            }

            // Update game name
            if (gameNameText != null)
            {
                gameNameText.text = gameOption.displayName;
            }

            // Update stakes text
            if (stakesText != null)
            {
                stakesText.text = gameOption.GetStakesText();
            }

            // Update availability state
            UpdateAvailabilityState();
        }

        /// <summary>
        /// Updates visual state based on game availability and entry permissions
        /// </summary>
        private void UpdateAvailabilityState()
        {
            // The same rule as SetEntryDenied: the button is interactable only when the game is
            // available and entry is not denied.
            bool canPlay = gameOption.isAvailable && !isEntryDenied;

            // Enable/disable play button
            if (playButton != null)
            {
                playButton.interactable = canPlay;
            }

            // Update play button text
            if (playButtonText != null)
            {
                if (isEntryDenied)
                {
                    playButtonText.text = "LOCKED";
                }
                else
                {
                    playButtonText.text = gameOption.isAvailable ? "PLAY" : "SOON";
                }
            }

            // Show/hide unavailable overlay
            if (unavailableOverlay != null)
            {
                // The overlay follows availability alone. A denied but available game shows
                // "LOCKED" with no overlay.
                unavailableOverlay.SetActive(!gameOption.isAvailable);
            }
        }

        /// <summary>
        /// Called when play button is clicked
        /// </summary>
        private void HandlePlayClicked()
        {
            // The button can be clicked before Initialize has given the row its data, so a click
            // is logged and dropped until then.
            if (!isInitialized)
            {
                LorlaVo.Utilities.Log.W("[GameOptionRow] Play clicked but row not initialized");
                return;
            }

            // These checks repeat the interactable rule, so a click coming from outside the button
            // state still never reports a denied or unavailable game.
            if (isEntryDenied)
            {
                return; // Button shouldn't be clickable, but safety check
            }

            if (!gameOption.isAvailable)
            {
                return; // Unavailable games shouldn't trigger
            }

            // Play click sound
            PlayClickSound();

            // Fire event for GameMenuController to handle
            OnPlayClicked?.Invoke(gameOption);
        }

        /// <summary>
        /// Plays button click sound
        /// </summary>
        private void PlayClickSound()
        {
            // Sound is optional: with no AudioManager instance the click still reports the game.
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-standard-click2.ogg", 1.0f);
            }
        }
    }
}
