/*
 * Shows the details of one selected map location and reports the player's choice through its
 * UnityEvents. SetLocationData checks the location's entry rules first and stores the verdict and
 * message in shared fields. It then fills the header, icon and description, and picks one of two
 * layouts: a spawned list of game rows, or the single-game stakes, type and play button. The entry
 * verdict must be set before the list is built, because each row reads it as it is spawned. Show
 * and Hide run one scale-and-fade coroutine at a time, and Hide ends by deactivating the object,
 * which triggers OnDisable and removes the button listeners.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Data;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using System.Collections.Generic;

namespace LorlaVo.UI
{
    /// <summary>
    /// Panel that displays information about a selected map location.
    /// Shows location name, icon, description, stakes, and PLAY button.
    /// Attached to LocationInfoPanel prefab.
    /// </summary>
    public class LocationInfoPanel : MonoBehaviour
    {
        // ============================================================
        // UI REFERENCES - Structure
        // ============================================================

        [Header("Panel Structure")]
        [Tooltip("Background overlay that dims the map (click to close)")]
        [SerializeField] private Button backgroundOverlay;

        /// <summary>
        /// Optional: when it is unassigned, the show and hide animations skip the scaling and only
        /// fade the CanvasGroup.
        /// </summary>
        [Tooltip("The main panel container")]
        [SerializeField] private RectTransform panelContainer;

        // ============================================================
        // HEADER
        // ============================================================

        [Header("Header Section")]
        [Tooltip("Location name text")]
        [SerializeField] private TextMeshProUGUI locationNameText;

        /// <summary>
        /// Gets infoPanelIcon or, failing that, mapButtonImage, and is hidden when the location has
        /// neither sprite.
        /// </summary>
        [Tooltip("Location icon/thumbnail")]
        [SerializeField] private Image locationIcon;

        /// <summary>
        /// Shares HandleCloseButtonClicked with the background overlay, so both raise
        /// OnCloseButtonClicked.
        /// </summary>
        [Tooltip("Close button (X)")]
        [SerializeField] private Button closeButton;

        // ============================================================
        // CONTENT SECTION
        // ============================================================

        [Header("Content Section")]
        [Tooltip("Location description text")]
        [SerializeField] private TextMeshProUGUI descriptionText;

        /// <summary>
        /// Filled from MapLocationData.GetStakesText in single-game mode and hidden in multi-game
        /// mode.
        /// </summary>
        [Tooltip("Stakes/bet range text")]
        [SerializeField] private TextMeshProUGUI stakesText;

        /// <summary>
        /// Only toggled on or off alongside stakesText; its text is never written here.
        /// </summary>
        [Tooltip("Stakes label (e.g., 'Stakes:')")]
        [SerializeField] private TextMeshProUGUI stakesLabel;

        /// <summary>
        /// Only hidden here, in multi-game setup; single-game setup does not change its active
        /// state.
        /// </summary>
        [Tooltip("Game type icon (optional)")]
        [SerializeField] private Image gameTypeIcon;

        /// <summary>
        /// Receives the name from GetGameTypeDisplayName, which falls back to "Casino" for unlisted
        /// types.
        /// </summary>
        [Tooltip("Game type label (e.g., 'Blackjack')")]
        [SerializeField] private TextMeshProUGUI gameTypeText;

        // ============================================================
        // GAME LIST SECTION (for multi-game locations)
        // ============================================================

        [Header("Game List Section")]
        [Tooltip("Container for spawned game option rows")]
        [SerializeField] private Transform gameListContainer;

        /// <summary>
        /// Each instance must carry a GameOptionRow component; an instance without one is logged
        /// and destroyed straight away.
        /// </summary>
        [Tooltip("Prefab for game option row UI")]
        [SerializeField] private GameObject gameOptionRowPrefab;

        // ============================================================
        // SINGLE GAME ACTION
        // ============================================================

        [Header("Single Game Action Section (Legacy)")]
        [Tooltip("Play/Enter button (used when location has single game)")]
        [SerializeField] private Button playButton;

        /// <summary>
        /// Set to "PLAY" or "COMING SOON" depending on the location's isAvailable flag.
        /// </summary>
        [Tooltip("Play button text")]
        [SerializeField] private TextMeshProUGUI playButtonText;

        /// <summary>
        /// Shown only in single-game mode when the location is unavailable; multi-game setup always
        /// hides it.
        /// </summary>
        [Tooltip("Coming Soon message container")]
        [SerializeField] private GameObject comingSoonContainer;

        /// <summary>
        /// Receives the location's unavailableMessage, and only when comingSoonContainer is
        /// assigned.
        /// </summary>
        [Tooltip("Coming Soon message text")]
        [SerializeField] private TextMeshProUGUI comingSoonText;

        // ============================================================
        // SINGLE GAME INFO (shown when not multi-game)
        // ============================================================

        [Header("Single Game Info (Legacy)")]
        [Tooltip("Container for single-game stakes/type info (hidden when multi-game)")]
        [SerializeField] private GameObject singleGameInfoContainer;

        // ============================================================
        // ENTRY REQUIREMENTS (for locations with entry rules)
        // ============================================================

        [Header("Entry Requirements")]
        [Tooltip("Container for entry requirements message (shown when player doesn't meet requirements)")]
        [SerializeField] private GameObject entryRequirementsContainer;

        /// <summary>
        /// Shows the validator's message whenever the location has rules, met or not; the text is
        /// cleared when there are none.
        /// </summary>
        [Tooltip("Text displaying entry requirements that aren't met")]
        [SerializeField] private TextMeshProUGUI entryRequirementsText;

        /// <summary>
        /// Applied to entryRequirementsText according to canEnterLocation; only used when the
        /// location has rules.
        /// </summary>
        [Header("Entry Requirements Colors")]
        [Tooltip("Color when requirements are met")]
        [SerializeField] private Color requirementsMetColor = new Color(0.2f, 0.8f, 0.2f, 1f);

        /// <summary>
        /// Assigned once per SetLocationData call.
        /// </summary>
        [Tooltip("Color when requirements are not met (flashes)")]
        [SerializeField] private Color requirementsNotMetColor = new Color(0.9f, 0.2f, 0.2f, 1f);

        /// <summary>
        /// Handed to EntryRulesValidator.Validate together with the location's entry rules.
        /// </summary>
        [Tooltip("Reference to AvatarPartsDatabase for rarity lookup")]
        [SerializeField] private AvatarPartsDatabase avatarPartsDatabase;

        // ============================================================
        // ANIMATION
        // ============================================================

        [Header("Animation Settings")]
        [Tooltip("Duration of panel show/hide animation")]
        [SerializeField] private float animationDuration = 0.25f;

        /// <summary>
        /// Scale factor at the start of Show and the end of Hide: with 0.8 the panel grows from 80%
        /// to full size while fading in.
        /// </summary>
        [Tooltip("Scale when panel is hidden")]
        [SerializeField] private float hiddenScale = 0.8f;

        // ============================================================
        // EVENTS
        // ============================================================

        /// <summary>
        /// Fired when the play button is clicked (single game mode).
        /// </summary>
        public UnityEngine.Events.UnityEvent OnPlayButtonClicked = new UnityEngine.Events.UnityEvent();

        /// <summary>
        /// Fired when a game option's play button is clicked (multi-game mode).
        /// </summary>
        public UnityEngine.Events.UnityEvent<GameOption> OnGameSelected = new UnityEngine.Events.UnityEvent<GameOption>();

        /// <summary>
        /// Fired when the close button is clicked.
        /// </summary>
        public UnityEngine.Events.UnityEvent OnCloseButtonClicked = new UnityEngine.Events.UnityEvent();

        // ============================================================
        // RUNTIME STATE
        // ============================================================

        private MapLocationData currentLocationData;
        /// <summary>
        /// Fetched or added in Awake; both animations drive its alpha, so it must exist before Show
        /// or Hide runs.
        /// </summary>
        private CanvasGroup canvasGroup;
        /// <summary>
        /// Show and Hide stop this before starting their own coroutine, so two animations never
        /// write scale and alpha in the same frame.
        /// </summary>
        private Coroutine animationCoroutine;
        /// <summary>
        /// Rows this panel instantiated and subscribed to; ClearGameList unsubscribes and destroys
        /// them and then empties the list.
        /// </summary>
        private List<GameOptionRow> spawnedGameRows = new List<GameOptionRow>();
        /// <summary>
        /// Reset to null by every SetLocationData call and set only when a row's play button fires,
        /// so it never refers to an earlier location's game.
        /// </summary>
        private GameOption? selectedGameOption;
        /// <summary>
        /// True unless the entry rules validation failed; it gates the single play button and marks
        /// spawned rows as denied.
        /// </summary>
        private bool canEnterLocation = true;
        /// <summary>
        /// Holds the validator's message for UpdateEntryRequirementsDisplay, which runs later in
        /// the same SetLocationData call.
        /// </summary>
        private string entryRequirementsMessage = "";

        // ============================================================
        // LIFECYCLE
        // ============================================================

        private void Awake()
        {
            // Get or add CanvasGroup for fade animations
            canvasGroup = GetComponent<CanvasGroup>();
            // The animations write canvasGroup.alpha without a null check, so the component is
            // added when the prefab lacks one.
            if (canvasGroup == null)
            {
                canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }

            // Only the name text and play button are checked, and only as warnings; every other
            // reference is null-checked where it is used.
            ValidateReferences();
        }

        /// <summary>
        /// Listeners are added on each enable and removed in OnDisable; the pairing keeps a
        /// Hide/Show cycle from registering a handler twice.
        /// </summary>
        private void OnEnable()
        {
            if (playButton != null)
                playButton.onClick.AddListener(HandlePlayButtonClicked);

            if (closeButton != null)
                closeButton.onClick.AddListener(HandleCloseButtonClicked);

            // Clicking the dimmed overlay behind the panel takes the same path as the X button.
            if (backgroundOverlay != null)
                backgroundOverlay.onClick.AddListener(HandleCloseButtonClicked);
        }

        /// <summary>
        /// Runs when Hide's coroutine deactivates the object, so a hidden panel holds no button
        /// listeners.
        /// </summary>
        private void OnDisable()
        {
            if (playButton != null)
                playButton.onClick.RemoveListener(HandlePlayButtonClicked);

            if (closeButton != null)
                closeButton.onClick.RemoveListener(HandleCloseButtonClicked);

            if (backgroundOverlay != null)
                backgroundOverlay.onClick.RemoveListener(HandleCloseButtonClicked);
        }

        private void ValidateReferences()
        {
            if (locationNameText == null)
                Log.W("[LocationInfoPanel] LocationNameText not assigned");

            if (playButton == null)
                Log.W("[LocationInfoPanel] PlayButton not assigned");
        }

        // ============================================================
        // PUBLIC API - Displaying Location Info
        // ============================================================

        /// <summary>
        /// Display information for a location.
        /// </summary>
        public void SetLocationData(MapLocationData locationData)
        {
            // A null argument leaves the earlier location, selection and layout untouched.
            if (locationData == null)
            {
                Log.E("[LocationInfoPanel] SetLocationData called with null data");
                return;
            }

            currentLocationData = locationData;
            // Clearing here means GetSelectedGameOption returns null until a row of the new
            // location is clicked.
            selectedGameOption = null;

            // Check entry requirements
            canEnterLocation = true;
            // Both fields are reset before validation so a location without rules never inherits a
            // denial from the previous one.
            entryRequirementsMessage = "";
            if (locationData.entryRules.HasRules)
            {
                // The validator returns whether the requirements are met plus a message, which is
                // shown in both cases.
                var (meetsRequirements, message) = Utilities.EntryRulesValidator.Validate(
                    locationData.entryRules,
                    avatarPartsDatabase
                );
                canEnterLocation = meetsRequirements;
                entryRequirementsMessage = message;
            }

            // Update entry requirements display
            UpdateEntryRequirementsDisplay();

            // Update header
            if (locationNameText != null)
                locationNameText.text = locationData.displayName;

            // Update icon - prefer infoPanelIcon, fallback to mapButtonImage
            if (locationIcon != null && locationData.infoPanelIcon != null)
            {
                locationIcon.sprite = locationData.infoPanelIcon;
                // Re-activated explicitly because an earlier location without any sprite may have
                // hidden the icon.
                locationIcon.gameObject.SetActive(true);
            }
            else if (locationIcon != null)
            {
                // Try mapButtonImage as fallback
                if (locationData.mapButtonImage != null)
                {
                    locationIcon.sprite = locationData.mapButtonImage;
                    locationIcon.gameObject.SetActive(true);
                }
                else
                {
                    // Neither infoPanelIcon nor mapButtonImage is set, so the icon is hidden
                    // rather than showing a stale sprite.
                    locationIcon.gameObject.SetActive(false);
                }
            }

            // Update description
            if (descriptionText != null)
            {
                descriptionText.text = locationData.description;
                // A null or empty description hides the text object instead of leaving an empty
                // gap.
                descriptionText.gameObject.SetActive(!string.IsNullOrEmpty(locationData.description));
            }

            // Handle multi-game vs single-game display
            if (locationData.HasMultipleGames)
            {
                // The game list takes over from the single play button; HasMultipleGames decides
                // which layout is used.
                SetupMultiGameMode(locationData);
            }
            else
            {
                // Single-game mode shows no entry denial on the play button; the click handler
                // checks isAvailable and the entry requirements.
                SetupSingleGameMode(locationData);
            }
        }

        /// <summary>
        /// Get the currently selected game option (if any).
        /// </summary>
        public GameOption? GetSelectedGameOption()
        {
            // Null until a multi-game row's play button is clicked after the last SetLocationData
            // call.
            return selectedGameOption;
        }

        /// <summary>
        /// Get the current location data.
        /// </summary>
        public MapLocationData GetCurrentLocationData()
        {
            // May be null if SetLocationData has never received a non-null location.
            return currentLocationData;
        }

        // ============================================================
        // MULTI-GAME MODE
        // ============================================================

        private void SetupMultiGameMode(MapLocationData locationData)
        {
            // Hide single-game elements
            if (singleGameInfoContainer != null)
                singleGameInfoContainer.SetActive(false);

            // Each single-game element is hidden on its own, since any of them may sit outside
            // singleGameInfoContainer.
            if (stakesText != null)
                stakesText.gameObject.SetActive(false);

            if (stakesLabel != null)
                stakesLabel.gameObject.SetActive(false);

            if (gameTypeText != null)
                gameTypeText.gameObject.SetActive(false);

            if (gameTypeIcon != null)
                gameTypeIcon.gameObject.SetActive(false);

            // Hide single-game play button (availability handled per-game)
            if (playButton != null)
                playButton.gameObject.SetActive(false);

            // Single-game availability messages do not apply here; each row reflects its own game.
            if (comingSoonContainer != null)
                comingSoonContainer.SetActive(false);

            // Show game list
            if (gameListContainer != null)
                gameListContainer.gameObject.SetActive(true);

            // Populate game list
            PopulateGameList(locationData.availableGames);
        }

        // ============================================================
        // SINGLE-GAME MODE (LEGACY)
        // ============================================================

        private void SetupSingleGameMode(MapLocationData locationData)
        {
            // Clear any existing game list
            ClearGameList();

            // Hide game list container
            if (gameListContainer != null)
                gameListContainer.gameObject.SetActive(false);

            // Show single-game info container
            if (singleGameInfoContainer != null)
                singleGameInfoContainer.SetActive(true);

            // Show stakes
            if (stakesText != null)
            {
                stakesText.gameObject.SetActive(true);
                // Rewritten on every call so switching from another location never leaves its
                // stakes visible.
                stakesText.text = locationData.GetStakesText();
            }

            if (stakesLabel != null)
                stakesLabel.gameObject.SetActive(true);

            // Show game type
            if (gameTypeText != null)
            {
                gameTypeText.gameObject.SetActive(true);
                // The enum value is mapped through the switch below rather than printed directly.
                gameTypeText.text = GetGameTypeDisplayName(locationData.gameType);
            }

            // Update availability display
            UpdateAvailabilityDisplay(locationData.isAvailable, locationData.unavailableMessage);
        }

        // ============================================================
        // GAME LIST MANAGEMENT
        // ============================================================

        private void PopulateGameList(List<GameOption> games)
        {
            // Rows from the previous location are removed first, so repeated SetLocationData calls
            // never stack up rows.
            ClearGameList();

            // Without a container or prefab the list stays empty, and no play action is reachable
            // in multi-game mode.
            if (gameListContainer == null || gameOptionRowPrefab == null)
            {
                Log.W("[LocationInfoPanel] Cannot populate game list - container or prefab not assigned");
                return;
            }

            foreach (var game in games)
            {
                // Each row is parented to the container, so its layout groups, if any, arrange the
                // rows in list order.
                var rowObj = Instantiate(gameOptionRowPrefab, gameListContainer);
                var row = rowObj.GetComponent<GameOptionRow>();

                if (row != null)
                {
                    // The row is initialized before the entry denial is applied, so the denial is
                    // applied on top of the row's own game settings.
                    row.Initialize(game);

                    // Disable rows if player doesn't meet entry requirements
                    if (!canEnterLocation)
                    {
                        // The whole-location verdict is pushed to every row, because row clicks
                        // are not re-checked in HandleGameRowPlayClicked.
                        row.SetEntryDenied(true);
                    }

                    // The same handler serves every row; the row passes its GameOption, which
                    // identifies the chosen game.
                    row.OnPlayClicked.AddListener(HandleGameRowPlayClicked);
                    spawnedGameRows.Add(row);
                }
                else
                {
                    Log.E("[LocationInfoPanel] GameOptionRowPrefab missing GameOptionRow component");
                    // The stray instance is destroyed and not tracked, so it never shows up as an
                    // empty row.
                    Destroy(rowObj);
                }
            }
        }

        private void ClearGameList()
        {
            foreach (var row in spawnedGameRows)
            {
                // Unity's null check also catches rows destroyed elsewhere, which are skipped
                // rather than touched.
                if (row != null)
                {
                    row.OnPlayClicked.RemoveListener(HandleGameRowPlayClicked);
                    // Destroy takes effect at the end of the frame, but the list is emptied at
                    // once, so new rows never mix with old ones.
                    Destroy(row.gameObject);
                }
            }
            spawnedGameRows.Clear();
        }

        private void HandleGameRowPlayClicked(GameOption gameOption)
        {
            // Stored before the event fires so listeners can read it back through
            // GetSelectedGameOption.
            selectedGameOption = gameOption;
            OnGameSelected?.Invoke(gameOption);
        }

        // ============================================================
        // AVAILABILITY DISPLAY
        // ============================================================

        private void UpdateAvailabilityDisplay(bool isAvailable, string unavailableMessage)
        {
            // Only the single-game path calls this; the multi-game path hides the play button
            // instead.
            if (isAvailable)
            {
                // Show play button enabled
                if (playButton != null)
                {
                    playButton.gameObject.SetActive(true);
                    // Re-enabled explicitly because an unavailable location shown earlier may have
                    // left the button non-interactable.
                    playButton.interactable = true;
                }

                if (playButtonText != null)
                    playButtonText.text = "PLAY";

                // Hide coming soon
                if (comingSoonContainer != null)
                    comingSoonContainer.SetActive(false);
            }
            else
            {
                // Show play button disabled
                if (playButton != null)
                {
                    playButton.gameObject.SetActive(true);
                    // The button stays visible but cannot be clicked; HandlePlayButtonClicked
                    // still checks isAvailable as a second guard.
                    playButton.interactable = false;
                }

                if (playButtonText != null)
                    playButtonText.text = "COMING SOON";

                // Show coming soon message
                if (comingSoonContainer != null)
                {
                    // The message text is only written when the container is assigned, even if
                    // comingSoonText exists.
                    comingSoonContainer.SetActive(true);

                    if (comingSoonText != null)
                        comingSoonText.text = unavailableMessage;
                }
            }
        }

        // ============================================================
        // ENTRY REQUIREMENTS DISPLAY
        // ============================================================

        private void UpdateEntryRequirementsDisplay()
        {
            // Recomputed from the stored location rather than passed in, so the call must follow
            // the assignment of currentLocationData.
            bool hasRules = currentLocationData != null && currentLocationData.entryRules.HasRules;

            // Show/hide the container
            if (entryRequirementsContainer != null)
            {
                // The container is shown whenever rules exist, whether they pass or fail, and
                // hidden otherwise.
                entryRequirementsContainer.SetActive(hasRules);
            }

            if (entryRequirementsText != null && hasRules)
            {
                // Shows the message produced by the validator in SetLocationData.
                entryRequirementsText.text = entryRequirementsMessage;

                // Color based on whether requirements are met
                if (canEnterLocation)
                {
                    entryRequirementsText.color = requirementsMetColor;
                }
                else
                {
                    entryRequirementsText.color = requirementsNotMetColor;
                }
            }
            else if (entryRequirementsText != null)
            {
                // Cleared so a location without rules never shows the previous location's
                // requirements.
                entryRequirementsText.text = "";
            }
        }

        // ============================================================
        // HELPERS
        // ============================================================

        private string GetGameTypeDisplayName(GameType gameType)
        {
            // Maps each listed GameType to its label, e.g. GameType.Roulette gives "Roulette".
            switch (gameType)
            {
                case GameType.Blackjack: return "Blackjack";
                case GameType.Poker: return "Poker";
                case GameType.Plinko: return "Plinko";
                case GameType.Roulette: return "Roulette";
                case GameType.Slots: return "Slots";
                case GameType.Craps: return "Craps";
                // Any enum value without a case, including ones added later, is shown as "Casino".
                default: return "Casino";
            }
        }

        // ============================================================
        // BUTTON CALLBACKS
        // ============================================================

        private void HandlePlayButtonClicked()
        {
            // Guards clicks that arrive before any successful SetLocationData call.
            if (currentLocationData == null)
            {
                Log.W("[LocationInfoPanel] Play clicked but no location data");
                return;
            }

            // An unavailable location gives no event and no click sound, even though the button is
            // also non-interactable.
            if (!currentLocationData.isAvailable)
            {
                // Location is not available, don't trigger
                return;
            }

            // Entry rules that are not met block the play event just as in multi-game rows.
            if (!canEnterLocation)
            {
                // Silent return: the requirements text shown by UpdateEntryRequirementsDisplay
                // already explains the denial.
                return;
            }

            // The sound plays only once every check has passed, right before listeners are told.
            PlayClickSound();
            OnPlayButtonClicked?.Invoke();
        }

        private void HandleCloseButtonClicked()
        {
            // Sound comes first, so it is requested before any listener reacts to the close, for
            // example by hiding or destroying the panel.
            PlayClickSound();
            OnCloseButtonClicked?.Invoke();
        }

        // ============================================================
        // ANIMATIONS
        // ============================================================

        /// <summary>
        /// Animate panel showing with scale and fade.
        /// </summary>
        public void Show()
        {
            // The object is activated first because a coroutine cannot start on an inactive
            // GameObject; this also fires OnEnable and attaches the button listeners.
            gameObject.SetActive(true);

            if (animationCoroutine != null)
                StopCoroutine(animationCoroutine);

            // The new coroutine replaces the stored handle, so a later Hide stops this one.
            animationCoroutine = StartCoroutine(AnimateShow());
        }

        /// <summary>
        /// Animate panel hiding with scale and fade.
        /// </summary>
        public void Hide()
        {
            if (animationCoroutine != null)
                StopCoroutine(animationCoroutine);

            // Hide does not activate the object, so it relies on the panel already being active.
            animationCoroutine = StartCoroutine(AnimateHide());
        }

        private System.Collections.IEnumerator AnimateShow()
        {
            // Start state
            if (panelContainer != null)
                panelContainer.localScale = Vector3.one * hiddenScale;

            // The panel starts fully transparent, and at hiddenScale if a container is set,
            // whatever state an interrupted Hide left it in.
            canvasGroup.alpha = 0f;

            // Animate over duration
            float elapsed = 0f;
            // A zero or negative duration skips the loop and jumps straight to the final state set
            // below.
            while (elapsed < animationDuration)
            {
                elapsed += Time.deltaTime;
                // Elapsed time can overshoot on the last frame, e.g. 0.26 of 0.25 gives t 1.04;
                // Vector3.Lerp clamps it, and the final assignments below reset alpha and scale
                // exactly.
                float t = elapsed / animationDuration;

                // Ease out cubic
                t = 1f - Mathf.Pow(1f - t, 3f);

                // Fade in
                canvasGroup.alpha = t;

                // Scale up
                if (panelContainer != null)
                    panelContainer.localScale = Vector3.Lerp(Vector3.one * hiddenScale, Vector3.one, t);

                // One step per frame, so the animation runs on scaled deltaTime and follows
                // Time.timeScale.
                yield return null;
            }

            // End state
            canvasGroup.alpha = 1f;
            // The exact end values are set because the last loop step rarely lands on t = 1.
            if (panelContainer != null)
                panelContainer.localScale = Vector3.one;
        }

        /// <summary>
        /// Mirrors AnimateShow with a cubic ease-in: at half the duration t becomes 0.125, giving
        /// alpha 0.875 and scale 1 - 0.2 * 0.125 = 0.975 when hiddenScale is 0.8.
        /// </summary>
        private System.Collections.IEnumerator AnimateHide()
        {
            float elapsed = 0f;
            while (elapsed < animationDuration)
            {
                elapsed += Time.deltaTime;
                // Like AnimateShow, t can overshoot 1 on the last frame; the end state below
                // settles the final values.
                float t = elapsed / animationDuration;

                // Ease in cubic
                t = t * t * t;

                // Fade out
                canvasGroup.alpha = 1f - t;

                // Scale down
                if (panelContainer != null)
                    panelContainer.localScale = Vector3.Lerp(Vector3.one, Vector3.one * hiddenScale, t);

                // Control returns each frame, which lets a Show call stop this coroutine before
                // the panel is deactivated.
                yield return null;
            }

            // Hide game object
            canvasGroup.alpha = 0f;
            // Deactivating stops this object's coroutines and runs OnDisable, so the button
            // listeners are removed until the next Show.
            gameObject.SetActive(false);
        }

        // ============================================================
        // AUDIO
        // ============================================================

        private void PlayClickSound()
        {
            // Skipped quietly when no AudioManager instance exists, so clicks still work without
            // audio.
            if (AudioManager.Instance != null)
            {
                // Played at full volume through the shared AudioManager for the play and close
                // buttons alike.
                AudioManager.Instance.PlaySFX("button-standard-click2.ogg", 1.0f);
            }
        }
    }
}
