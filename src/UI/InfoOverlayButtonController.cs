using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controls info button that instantiates InfoOverlay prefab on demand.
    /// Automatically adds button click listener and handles play click sound.
    /// Implements singleton pattern to ensure only one InfoOverlay instance exists at a time.
    /// </summary>
    [RequireComponent(typeof(Button))]
    public class InfoOverlayButtonController : MonoBehaviour
    {
        [Header("Overlay Configuration")]
        [Tooltip("InfoOverlay prefab to instantiate when button is clicked")]
        [SerializeField] private GameObject infoOverlayPrefab;
        
        [Tooltip("Starting tab index (0-10: Poker, Blackjack, Roulette, Plinko, PowerPump, Slots, Character, TheBook, DailyAction, Leaderboard, Store)")]
        [SerializeField] private int defaultTabIndex = 0;
        
        [Header("Audio")]
        [SerializeField] private string clickSFX = "button-standard-click2.ogg"; 
        
        private Button button;
        
        // Static reference to track the currently active info overlay instance
        private static GameObject activeInfoOverlayInstance;
        
        private void Awake()
        {
            // Get reference to button component (required by RequireComponent)
            button = GetComponent<Button>();
            
            // Validate prefab is assigned
            if (infoOverlayPrefab == null)
            {
                Log.E($"InfoOverlayButtonController on {gameObject.name}: infoOverlayPrefab is not assigned!");
            }
        }
        
        private void OnEnable()
        {
            // Add button click listener when GameObject is enabled
            if (button != null)
            {
                // Paired with the removal in OnDisable so repeated enabling never stacks click
                // handlers.
                button.onClick.AddListener(OnButtonClicked);
            }
        }
        
        private void OnDisable()
        {
            // Remove button click listener when GameObject is disabled
            if (button != null)
            {
                button.onClick.RemoveListener(OnButtonClicked);
            }
        }
        
        /// <summary>
        /// Handles button click event - plays sound and shows overlay.
        /// </summary>
        private void OnButtonClicked()
        {
            // Track info button press (fire-and-forget telemetry)
            TrackInfoButtonPressed();
            
            // Play click sound first (before instantiating, so sound always plays)
            PlayClickSound();
            
            // Then instantiate and show the info overlay
            ShowInfoOverlay();
        }

        /// <summary>
        /// TELEMETRY: record info-button presses so we can see which screens
        /// users are orienting to (and whether OpenToTab jumps at them).
        /// </summary>
        private void TrackInfoButtonPressed()
        {
            AmplitudeManager analytics = AmplitudeManager.Instance;
            if (analytics == null) return;

            analytics.TrackEvent("info_button_pressed", new System.Collections.Generic.Dictionary<string, object>
            {
                { "scene", SceneManager.GetActiveScene().name },
                { "default_tab_index", defaultTabIndex }
            });
        }
        
        /// <summary>
        /// Instantiates the info overlay prefab.
        /// Sets the starting tab to the specified default tab index.
        /// Only creates if it's not already active (singleton pattern).
        /// </summary>
        private void ShowInfoOverlay()
        {
            if (infoOverlayPrefab == null)
            {
                Log.E("InfoOverlayButtonController: Cannot show overlay - prefab not assigned!");
                return;
            }
            
            // Singleton check: only create if there's no active instance
            if (activeInfoOverlayInstance != null)
            {
                return; // Overlay already exists, don't create another
            }
            
            // Instantiate the InfoOverlay prefab
            GameObject overlayInstance = Instantiate(infoOverlayPrefab);
            activeInfoOverlayInstance = overlayInstance;
            
            // Get InfoOverlayController and set default tab
            if (defaultTabIndex > 0)
            {
                InfoOverlayController overlayController = overlayInstance.GetComponent<InfoOverlayController>();
                if (overlayController != null)
                {
                    // OpenToTab handles setting the tab AND making the controller visible
                    overlayController.OpenToTab(defaultTabIndex);
                }
            }
        }
        
        /// <summary>
        /// Plays the click sound effect using AudioManager.
        /// </summary>
        private void PlayClickSound()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX(clickSFX, 1f);
            }
        }
        
        /// <summary>
        /// Public method to manually trigger the overlay (useful for programmatic activation).
        /// </summary>
        public void ShowOverlay()
        {
            ShowInfoOverlay();
        }
    }
}
