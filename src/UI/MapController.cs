using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections.Generic;
using LorlaVo.Data;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controls the map overlay, location selection, and navigation
    /// Manages location buttons, info panel, and scene transitions
    /// </summary>
    public class MapController : MonoBehaviour
    {
        [Header("Map Content")]
        [Tooltip("Container for location buttons (will be scrollable in future)")]
        [SerializeField] private RectTransform mapContent;

        [Tooltip("ScrollRect for map scrolling (optional, for future expansion)")]
        [SerializeField] private ScrollRect mapScrollRect;

        [Header("Info Panel")]
        [Tooltip("The info panel overlay (initially hidden)")]
        [SerializeField] private GameObject infoPanelOverlay;

        [Tooltip("Controller for the info panel")]
        [SerializeField] private LocationInfoPanel infoPanelController;

        [Header("Close Button / Games Toggle")]
        [Tooltip("Button to toggle between map view and games view")]
        [SerializeField] private Button closeMapButton;

        [Header("Games View Elements")]
        [Tooltip("The map display RawImage to dim when showing games")]
        [SerializeField] private RawImage mapDisplayImage;

        [Tooltip("Opacity of map when games are shown (0-1)")]
        [SerializeField] private float mapDimmedOpacity = 0.3f;

        [Tooltip("Map scroll controller to disable when showing games")]
        [SerializeField] private MapScrollController mapScrollController;

        [Tooltip("Poker button to show/hide")]
        [SerializeField] private GameObject pokerButton;

        [Tooltip("Table games button to show/hide")]
        [SerializeField] private GameObject tableGamesButton;

        [Tooltip("Game panels scroll view to show/hide")]
        [SerializeField] private GameObject gamePanelsScrollView;

        [Header("Icon Toggle")]
        [Tooltip("Button to toggle game icons visibility on the map")]
        [SerializeField] private Button toggleIconsButton;

        [Tooltip("Should icons be visible by default when map opens?")]
        [SerializeField] private bool iconsVisibleByDefault = true;

        [Tooltip("Container holding all MapLocationMarker components (in TilemapWorld)")]
        [SerializeField] private Transform locationMarkersContainer;

        [Header("Location Configuration")]
        [Tooltip("List of all available map locations")]
        [SerializeField] private List<MapLocationData> locationDataList = new List<MapLocationData>();

        [Header("Prefabs")]
        [Tooltip("Prefab for location buttons")]
        [SerializeField] private GameObject locationButtonPrefab;

        // Events fired when location is selected
        public UnityEvent<MapLocationData> OnLocationSelected = new UnityEvent<MapLocationData>();
        public UnityEvent<MapLocationData> OnLocationEntered = new UnityEvent<MapLocationData>();

        // Events for map lifecycle
        public UnityEvent OnMapClosed = new UnityEvent();

        // Private tracking
        private List<MapLocationButton> locationButtons = new List<MapLocationButton>();
        private List<MapLocationMarker> locationMarkers = new List<MapLocationMarker>();
        private bool areIconsVisible = true;
        private MapLocationData currentSelectedLocation;
        private bool isInfoPanelOpen = false;
        private bool isGamesViewActive = false;
        private float mapOriginalOpacity = 1f;

        /// <summary>
        /// Warnings only; each later use null-checks its own reference.
        /// </summary>
        private void Awake()
        {
            ValidateReferences();
        }

        private void OnEnable()
        {
            // Subscribe to info panel events
            if (infoPanelController != null)
            {
                // Listeners are added on enable and removed on disable so toggling the object
                // never stacks duplicate handlers.
                infoPanelController.OnPlayButtonClicked.AddListener(HandlePlayButtonClicked);
                infoPanelController.OnGameSelected.AddListener(HandleGameSelected);
                infoPanelController.OnCloseButtonClicked.AddListener(HandleInfoPanelClosed);
            }

            // Subscribe to close button
            if (closeMapButton != null)
            {
                closeMapButton.onClick.AddListener(CloseMap);
            }

            // Subscribe to toggle icons button
            if (toggleIconsButton != null)
            {
                toggleIconsButton.onClick.AddListener(ToggleIcons);
            }
        }

        private void OnDisable()
        {
            // Unsubscribe from events
            if (infoPanelController != null)
            {
                infoPanelController.OnPlayButtonClicked.RemoveListener(HandlePlayButtonClicked);
                infoPanelController.OnGameSelected.RemoveListener(HandleGameSelected);
                infoPanelController.OnCloseButtonClicked.RemoveListener(HandleInfoPanelClosed);
            }

            if (closeMapButton != null)
            {
                closeMapButton.onClick.RemoveListener(CloseMap);
            }

            if (toggleIconsButton != null)
            {
                toggleIconsButton.onClick.RemoveListener(ToggleIcons);
            }
        }

        /// <summary>
        /// Initialize the map when scene loads
        /// </summary>
        private void Start()
        {
            // Runs in Start rather than Awake so buttons and markers found below have finished
            // their own Awake.
            InitializeMap();
        }

        /// <summary>
        /// Validate all required references
        /// </summary>
        private void ValidateReferences()
        {
            if (mapContent == null)
            { Log.W($"[MapController] MapContent reference not assigned");
                    }

            if (infoPanelOverlay == null)
            { Log.W($"[MapController] InfoPanelOverlay reference not assigned");
                    }

            if (infoPanelController == null)
            { Log.W($"[MapController] InfoPanelController reference not assigned");
            }
        }

        /// <summary>
        /// Initialize map state and location buttons
        /// </summary>
        private void InitializeMap()
        {
            // Ensure info panel is hidden at start
            if (infoPanelOverlay != null)
            {
                infoPanelOverlay.SetActive(false);
            }

            // Store original map opacity
            if (mapDisplayImage != null)
            {
                // Read once here; SetGamesViewElements writes alpha later, so reading it
                // afterwards would capture the dimmed value.
                mapOriginalOpacity = mapDisplayImage.color.a;
            }

            // Start with games view active
            isGamesViewActive = true;
            // The map opens in games view: dimmed, with pan and zoom disabled.
            SetGamesViewElements(true);

            // Spawn location buttons if prefab is assigned
            if (locationButtonPrefab != null && locationDataList.Count > 0)
            {
                // Spawning and finding are exclusive: with a prefab and data, buttons already in
                // the hierarchy are not wired.
                SpawnLocationButtons();
            }
            else
            {
                // Fallback: find existing buttons in scene
                FindExistingLocationButtons();
            }

            // Find all location markers in the scene
            FindLocationMarkers();

            // Initialize icons visibility
            areIconsVisible = iconsVisibleByDefault;
            // Applied after FindLocationMarkers, since it only reaches markers already in the
            // list.
            SetAllIconsVisible(areIconsVisible);
        }

        /// <summary>
        /// Find all MapLocationMarker components in the scene
        /// </summary>
        private void FindLocationMarkers()
        {
            // Cleared so repeated calls do not list a marker twice.
            locationMarkers.Clear();

            if (locationMarkersContainer != null)
            {
                // Get from provided container
                MapLocationMarker[] markers = locationMarkersContainer.GetComponentsInChildren<MapLocationMarker>(true);
                locationMarkers.AddRange(markers);
            }
            else
            {
                // Fallback: find anywhere in scene
                MapLocationMarker[] markers = FindObjectsOfType<MapLocationMarker>(true);
                locationMarkers.AddRange(markers);

                if (markers.Length > 0)
                {
                    Log.W($"[MapController] LocationMarkersContainer not assigned, found markers via FindObjectsOfType");
                }
            }
        }

        /// <summary>
        /// Dynamically spawn location buttons from data list
        /// </summary>
        private void SpawnLocationButtons()
        {
            foreach (var locationData in locationDataList)
            {
                if (locationData == null)
                {
                    continue;
                }

                // A null mapContent parents the button at the scene root.
                GameObject buttonObj = Instantiate(locationButtonPrefab, mapContent);
                MapLocationButton locationButton = buttonObj.GetComponent<MapLocationButton>();

                if (locationButton != null)
                {
                    locationButton.Initialize(locationData);
                    locationButton.OnButtonClicked.AddListener(HandleLocationButtonClicked);
                    // Only buttons carrying MapLocationButton are tracked; others stay spawned but
                    // unwired.
                    locationButtons.Add(locationButton);

                    // Position button on map
                    if (locationData.mapPosition != Vector2.zero)
                    {
                        // Vector2.zero means unset here, so a location placed exactly at the
                        // origin keeps the prefab's position.
                        RectTransform buttonRect = buttonObj.GetComponent<RectTransform>();
                        buttonRect.anchoredPosition = locationData.mapPosition;
                    }
                }
                else
                {
                    Log.E($"[MapController] LocationButtonPrefab missing MapLocationButton component");
                }
            }
        }

        /// <summary>
        /// Find existing location buttons in scene (alternative to spawning)
        /// </summary>
        private void FindExistingLocationButtons()
        {
            // Includes inactive children; each button is wired once, so calling this twice would
            // double its click handler.
            MapLocationButton[] buttons = GetComponentsInChildren<MapLocationButton>(true);

            foreach (var button in buttons)
            {
                button.OnButtonClicked.AddListener(HandleLocationButtonClicked);
                locationButtons.Add(button);
            }
        }

        private void HandleLocationButtonClicked(MapLocationData locationData)
        {
            if (locationData == null)
            {
                Log.E($"[MapController] Location button clicked but data is null");
                            return;
                        }

            // Play location button click sound
            PlayClickSound();

            // Stored before the panel opens because Play reads currentSelectedLocation. A location
            // opened from MapClickHandler goes straight to ShowInfoPanel, which stores the
            // selection itself.
            currentSelectedLocation = locationData;
            OnLocationSelected?.Invoke(locationData);

            ShowInfoPanel(locationData);
        }

        /// <summary>
        /// Show info panel for a location (triggered by MapClickHandler)
        /// </summary>
        public void ShowInfoPanel(MapLocationData locationData)
        {
            if (infoPanelOverlay == null || infoPanelController == null)
            {
                Log.E($"[MapController] Info panel references not set");
                        return;
            }

            // Data is set before the overlay activates so the panel never shows stale content for
            // a frame.
            currentSelectedLocation = locationData;
            infoPanelController.SetLocationData(locationData);
            infoPanelOverlay.SetActive(true);
            isInfoPanelOpen = true;
        }

        /// <summary>
        /// Hide info panel
        /// </summary>
        public void HideInfoPanel()
        {
            if (infoPanelOverlay != null)
            {
                infoPanelOverlay.SetActive(false);
            }
            isInfoPanelOpen = false;
            // Clearing the selection means Play after closing logs an error instead of loading the
            // last location.
            currentSelectedLocation = null;
        }

        private void HandlePlayButtonClicked()
        {
            if (currentSelectedLocation == null)
            {
                Log.E($"[MapController] Play clicked but no location selected");
                        return;
                    }

            // Fire event
            OnLocationEntered?.Invoke(currentSelectedLocation);

            // Navigate to location/game
            NavigateToLocation(currentSelectedLocation);
        }

        private void HandleInfoPanelClosed()
        {
            HideInfoPanel();
        }

        private void HandleGameSelected(GameOption gameOption)
        {
            NavigateToGame(gameOption);
        }

        /// <summary>
        /// Navigate to a location (load scene)
        /// </summary>
        private void NavigateToLocation(MapLocationData locationData)
        {
            // Unavailable locations stay clickable for info but never load a scene.
            if (!locationData.isAvailable)
            {
                return;
            }

            // Store location/game data for scene to access
            if (GameDataManager.Instance != null && !string.IsNullOrEmpty(locationData.tableId))
            {
                // Table id and stakes are stored together only when a table id exists; otherwise
                // the previous values stay. Stakes are stored as "min-max", e.g. 10-500.
                GameDataManager.Instance.SetData("selected_table_id", locationData.tableId);
                GameDataManager.Instance.SetData("selected_stakes", $"{locationData.minBet}-{locationData.maxBet}");
            }

            // Load the target scene
            if (SceneTransitionManager.Instance != null)
            {
                string sceneToLoad = locationData.targetScene;

                // If no explicit scene set, use game type to determine
                if (string.IsNullOrEmpty(sceneToLoad))
                {
                    sceneToLoad = GetSceneForGameType(locationData.gameType);
                }

                SceneTransitionManager.Instance.LoadScene(sceneToLoad, true);
            }
        }

        /// <summary>
        /// Navigate to a specific game
        /// </summary>
        private void NavigateToGame(GameOption gameOption)
        {
            if (!gameOption.isAvailable)
            {
                return;
            }

            // Store game selection
            if (GameDataManager.Instance != null)
            {
                // Unlike locations, stakes and game type are always written, so a game with no
                // table id keeps an earlier table id next to its own stakes.
                if (!string.IsNullOrEmpty(gameOption.tableId))
                {
                    GameDataManager.Instance.SetData("selected_table_id", gameOption.tableId);
                }
                GameDataManager.Instance.SetData("selected_stakes", $"{gameOption.minBet}-{gameOption.maxBet}");
                // Stored as the enum name, e.g. "Poker", for the target scene to read back.
                GameDataManager.Instance.SetData("selected_game_type", gameOption.gameType.ToString());
            }

            // Load the game scene
            if (SceneTransitionManager.Instance != null)
            {
                string sceneToLoad = gameOption.targetScene;

                if (string.IsNullOrEmpty(sceneToLoad))
                {
                    sceneToLoad = GetSceneForGameType(gameOption.gameType);
                }

                SceneTransitionManager.Instance.LoadScene(sceneToLoad, true);
            }
        }

        /// <summary>
        /// Get scene name for a specific game type
        /// </summary>
        private string GetSceneForGameType(GameType gameType)
        {
            switch (gameType)
            {
                case GameType.Blackjack:
                    // Fallback names used only when targetScene is empty; they must match scenes
                    // in the build settings.
                    return "BlackjackScene";

                case GameType.Poker:
                    return "PokerScene";

                case GameType.Plinko:
                    return "PlinkoScene";

                case GameType.Slots:
                    return "SlotMachineScene";

                default:
                    Log.W($"[MapController] No scene mapped for game type: {gameType}");
                    // Unmapped game types load the hub instead of failing.
                    return "MainHub";
            }
        }

        /// <summary>
        /// Toggle between map view and games view
        /// </summary>
        public void CloseMap()
        {
            PlayClickSound();

            // The panel is closed before toggling so it never remains over a view it does not
            // belong to.
            if (isInfoPanelOpen)
            {
                // If info panel is open, close it first
                HideInfoPanel();
            }

            isGamesViewActive = !isGamesViewActive;
            SetGamesViewElements(isGamesViewActive);

            // If going back to map view, fire the closed event
            if (!isGamesViewActive)
            {
                // Fires only when entering map view, not when returning to games.
                OnMapClosed?.Invoke();
            }
        }

        /// <summary>
        /// Toggle visibility of games panel elements and adjust map appearance
        /// </summary>
        private void SetGamesViewElements(bool showGames)
        {
            // Adjust map appearance
            if (mapDisplayImage != null)
            {
                Color imageColor = mapDisplayImage.color;
                // Dimmed opacity is absolute, not a multiple of the original alpha.
                imageColor.a = showGames ? mapDimmedOpacity : mapOriginalOpacity;
                mapDisplayImage.color = imageColor;
            }

            // Disable map pan/zoom controls when showing games
            if (mapScrollController != null)
            {
                // Pan and zoom are on only in map view, so dragging over the game list does not
                // move the map.
                mapScrollController.enabled = !showGames; // Disable controls when showing games
            }
            else
            {
                Log.W($"[MapController] MapScrollController reference is not assigned!");
            }

            // Toggle game UI visibility
            if (pokerButton != null)
            {
                pokerButton.SetActive(showGames);
            }

            if (tableGamesButton != null)
            {
                tableGamesButton.SetActive(showGames);
            }

            if (gamePanelsScrollView != null)
            {
                gamePanelsScrollView.SetActive(showGames);
            }
        }

        /// <summary>
        /// Show the map with games element visible by default
        /// </summary>
        public void ShowMap()
        {
            gameObject.SetActive(true);

            // Hide info panel if it was open
            HideInfoPanel();

            // Start with games view by default
            isGamesViewActive = true;
            // Resets to games view on every show, discarding whatever view was last active.
            SetGamesViewElements(true);
        }

        /// <summary>
        /// Check if currently viewing games (for close button behavior)
        /// </summary>
        public bool IsGamesViewActive => isGamesViewActive;

        /// <summary>
        /// Toggle all location icons visibility
        /// </summary>
        public void ToggleIcons()
        {
            PlayClickSound();
            areIconsVisible = !areIconsVisible;
            // The flag and the markers stay in step only through this method and InitializeMap.
            SetAllIconsVisible(areIconsVisible);
        }

        /// <summary>
        /// Set visibility of all location icons
        /// </summary>
        public void SetAllIconsVisible(bool visible)
        {
            foreach (var marker in locationMarkers)
            {
                if (marker != null)
                {
                    // Destroyed markers compare equal to null in Unity and are skipped.
                    marker.SetIconsVisible(visible);
                }
            }
        }

        /// <summary>
        /// Get whether icons are currently visible
        /// </summary>
        public bool AreIconsVisible()
        {
            return areIconsVisible;
        }

        /// <summary>
        /// Play the location button click sound
        /// </summary>
        private void PlayClickSound()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-standard-click2.ogg", 1f);
            }
        }

        /// <summary>
        /// Add a location button dynamically (for map expansion)
        /// </summary>
        public void AddLocation(MapLocationData locationData)
        {
            if (locationData == null)
            {
                return;
            }

            // Added even if no button can be spawned, so the data list can hold entries without
            // buttons.
            locationDataList.Add(locationData);

            // Spawn if we have prefab
            if (locationButtonPrefab != null && mapContent != null)
            {
                // Unlike SpawnLocationButtons, no mapPosition is applied, so the button keeps the
                // prefab's position.
                GameObject buttonObj = Instantiate(locationButtonPrefab, mapContent);
                MapLocationButton locationButton = buttonObj.GetComponent<MapLocationButton>();

                if (locationButton != null)
                {
                    locationButton.Initialize(locationData);
                    locationButton.OnButtonClicked.AddListener(HandleLocationButtonClicked);
                    locationButtons.Add(locationButton);
                }
            }
        }

        /// <summary>
        /// Get current selected location
        /// </summary>
        public MapLocationData GetCurrentSelection()
        {
            return currentSelectedLocation;
        }

        /// <summary>
        /// Check if info panel is open
        /// </summary>
        public bool IsInfoPanelOpen()
        {
            return isInfoPanelOpen;
        }
    }
}
