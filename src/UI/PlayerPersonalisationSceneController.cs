using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo;
using LorlaVo.Managers;
using LorlaVo.API;
using LorlaVo.Data;
using LorlaVo.Utilities;
using LorlaVo.Haptics;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controller for the PlayerPersonalisation scene.
    /// Handles player info display, currency displays, and pack opening via gacha system.
    /// </summary>
    public class PlayerPersonalisationSceneController : MonoBehaviour
    {
        [Header("Sub-Controllers")]
        [SerializeField] private AvatarCustomizerController avatarCustomizer;

        [Header("Pack Buttons")]
        [SerializeField] private Button envelopePackButton;
        [SerializeField] private Button holdallPackButton;
        [SerializeField] private Button briefcasePackButton;
        
        [Header("Pack Count Labels (Alert children)")]
        [SerializeField] private TextMeshProUGUI envelopeCountLabel;
        [SerializeField] private TextMeshProUGUI holdallCountLabel;
        [SerializeField] private TextMeshProUGUI briefcaseCountLabel;
        
        [Header("Pack Alert GameObjects (hide when count is 0)")]
        [SerializeField] private GameObject envelopeAlert;
        [SerializeField] private GameObject holdallAlert;
        [SerializeField] private GameObject briefcaseAlert;
        
        [Header("Balance Display")]
        [SerializeField] private TextMeshProUGUI chipBalanceLabel;
        [SerializeField] private TextMeshProUGUI gemBalanceLabel;
        [SerializeField] private TextMeshProUGUI actionPointsLabel;

        [Header("Player Info")]
        [SerializeField] private TextMeshProUGUI playerNameLabel;
        [Tooltip("Button component on the PlayerNameLabel GameObject - tap name to edit")]
        [SerializeField] private Button playerNameButton;

        [Header("Navigation Buttons")]
        [SerializeField] private Button lobbyButton;
        [SerializeField] private Button leaderboardButton;
        [SerializeField] private Button dailyActionButton;
        [SerializeField] private Button storeButton;
        [SerializeField] private Button backButton;

        [Header("Edit Name")]
        [SerializeField] private GameObject editNamePopupPrefab;
        [SerializeField] private Transform popupParent;

        [Header("Pack Reveal Popup")]
        [SerializeField] private GameObject packRevealPopupPrefab;
        
        [Header("Pack Panel Popup (for purchasing packs)")]
        [SerializeField] private GameObject packPanelPopupPrefab;
        
        [Header("Visual")]
        [Tooltip("Applied to pack buttons when user has 0 of that pack type")]
        [SerializeField] private Material grayscaleMaterial;

        // State
        private bool isInitialized;
        
        // ============================================================
        // LIFECYCLE
        // ============================================================

        private void OnEnable()
        {
            // Subscribe to events
            if (EventBus.Instance != null)
            {
                // Subscriptions are paired one-for-one with OnDisable. If EventBus.Instance is
                // null here, no events reach this screen until it is re-enabled.
                EventBus.Instance.OnBalanceUpdated += HandleBalanceUpdated;
                EventBus.Instance.OnGemBalanceUpdated += HandleGemBalanceUpdated;
                EventBus.Instance.OnActionPointsUpdated += HandleActionPointsUpdated;
                EventBus.Instance.OnInventoryUpdated += HandleInventoryUpdated;
                EventBus.Instance.OnPackOpened += HandlePackOpened;
                EventBus.Instance.OnPackOpenFailed += HandlePackOpenFailed;
            }

            if (PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.OnUserDataLoaded.AddListener(HandleUserDataLoaded);
            }

            // Re-enabling after Start: OnDisable removed the button listeners, so set them up again
            if (isInitialized)
            {
                isInitialized = false;
                InitializeScene();
            }
        }

        private void OnDisable()
        {
            // Unsubscribe from events
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnBalanceUpdated -= HandleBalanceUpdated;
                EventBus.Instance.OnGemBalanceUpdated -= HandleGemBalanceUpdated;
                EventBus.Instance.OnActionPointsUpdated -= HandleActionPointsUpdated;
                EventBus.Instance.OnInventoryUpdated -= HandleInventoryUpdated;
                EventBus.Instance.OnPackOpened -= HandlePackOpened;
                EventBus.Instance.OnPackOpenFailed -= HandlePackOpenFailed;
            }

            if (PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.OnUserDataLoaded.RemoveListener(HandleUserDataLoaded);
            }

            // Remove listeners
            if (envelopePackButton != null)
                envelopePackButton.onClick.RemoveAllListeners();
            if (holdallPackButton != null)
                holdallPackButton.onClick.RemoveAllListeners();
            if (briefcasePackButton != null)
                briefcasePackButton.onClick.RemoveAllListeners();
            if (lobbyButton != null)
                lobbyButton.onClick.RemoveAllListeners();
            if (leaderboardButton != null)
                leaderboardButton.onClick.RemoveAllListeners();
            if (dailyActionButton != null)
                dailyActionButton.onClick.RemoveAllListeners();
            if (storeButton != null)
                storeButton.onClick.RemoveAllListeners();
            if (backButton != null)
                backButton.onClick.RemoveAllListeners();
            if (playerNameButton != null)
                playerNameButton.onClick.RemoveAllListeners();
        }

        private void Start()
        {
            InitializeScene();
        }

        /// <summary>
        /// Initialize scene components and button listeners.
        /// </summary>
        private void InitializeScene()
        {
            // Start runs only once per component, so this guard only matters if InitializeScene is
            // called from somewhere else. Without it, every button would get a second listener.
            if (isInitialized)
                return;

            // Set up pack button listeners
            if (envelopePackButton != null)
            {
                envelopePackButton.onClick.AddListener(() => OnPackButtonPressed("envelope"));
            }
            if (holdallPackButton != null)
            {
                holdallPackButton.onClick.AddListener(() => OnPackButtonPressed("holdall"));
            }
            if (briefcasePackButton != null)
            {
                briefcasePackButton.onClick.AddListener(() => OnPackButtonPressed("briefcase"));
            }

            // Set up navigation button listeners
            if (lobbyButton != null)
            {
                lobbyButton.onClick.AddListener(() => NavigateToScene("MainHub"));
            }

            if (leaderboardButton != null)
            {
                leaderboardButton.onClick.AddListener(() => NavigateToScene("LeaderBoardScene"));
            }

            if (dailyActionButton != null)
            {
                dailyActionButton.onClick.AddListener(() => NavigateToScene("DailyAction"));
            }

            if (storeButton != null)
            {
                storeButton.onClick.AddListener(() => NavigateToScene("PurchaseScene"));
            }

            if (backButton != null)
            {
                backButton.onClick.AddListener(() => NavigateToScene("MainHub"));
            }

            // Player name button - tap to edit user name
            if (playerNameButton != null)
            {
                playerNameButton.onClick.AddListener(OnEditNamePressed);
            }

            // Update displays
            UpdateAllDisplays();
            
            // Request inventory to populate pack counts
            RequestInventory();

            // Start powerpump ambient loop
            if (AudioManager.Instance != null)
            {
                // Ambience is restarted only when nothing is playing or a different track is
                // playing. Re-entering the scene with powerpump_ambience already looping leaves it
                // untouched, and any music is stopped before ambience starts.
                if (!AudioManager.Instance.IsAmbiencePlaying() || AudioManager.Instance.GetCurrentAmbienceTrack() != "powerpump_ambience")
                {
                    if (AudioManager.Instance.IsMusicPlaying())
                        AudioManager.Instance.StopMusic(true);
                    AudioManager.Instance.PlayAmbience("powerpump_ambience", true);
                }
            }

            isInitialized = true;
        }

        // ============================================================
        // INVENTORY REQUEST
        // ============================================================

        /// <summary>
        /// Request inventory data from server to populate pack counts.
        /// </summary>
        private void RequestInventory()
        {
            if (InventoryManager.Instance != null)
            {
                InventoryManager.Instance.FetchInventory();
            }
            else
            {
                Log.W("[PlayerPersonalisation] InventoryManager not available");
            }
        }

        // ============================================================
        // DISPLAY UPDATES
        // ============================================================

        /// <summary>
        /// Update all UI displays.
        /// </summary>
        private void UpdateAllDisplays()
        {
            UpdateBalanceDisplays();
            UpdatePlayerNameDisplay();
            UpdatePackDisplays();
        }

        /// <summary>
        /// Update balance displays from PlayerDataManager.
        /// </summary>
        private void UpdateBalanceDisplays()
        {
            if (PlayerDataManager.Instance == null)
                return;

            if (chipBalanceLabel != null)
            {
                chipBalanceLabel.text = UtilitiesManager.FormatNumber(PlayerDataManager.Instance.Balance);
            }

            if (gemBalanceLabel != null)
            {
                gemBalanceLabel.text = UtilitiesManager.FormatNumber(PlayerDataManager.Instance.Gems);
            }

            if (actionPointsLabel != null)
            {
                actionPointsLabel.text = UtilitiesManager.FormatNumber(PlayerDataManager.Instance.ActionPoints);
            }
        }

        /// <summary>
        /// Update player name display from PlayerDataManager.
        /// </summary>
        private void UpdatePlayerNameDisplay()
        {
            if (PlayerDataManager.Instance == null || playerNameLabel == null)
                return;

            string displayName = PlayerDataManager.Instance.DisplayName;
            
            // Fallback if display name is empty
            if (string.IsNullOrEmpty(displayName))
            {
                displayName = "Player";
            }
            
            playerNameLabel.text = displayName;
        }

        /// <summary>
        /// Update the pack count displays on buttons.
        /// Alert GameObjects are always visible, counts are always shown,
        /// buttons are always clickable. Empty pack buttons get grayscale visual.
        /// </summary>
        private void UpdatePackDisplays()
        {
            // Counts default to 0 when InventoryManager is missing, so every button shows 0 and
            // turns grayscale.
            int envelopeCount = 0;
            int holdallCount = 0;
            int briefcaseCount = 0;

            if (InventoryManager.Instance != null)
            {
                var (env, hold, brief) = InventoryManager.Instance.GetAllPackCounts();
                envelopeCount = env;
                holdallCount = hold;
                briefcaseCount = brief;
            }

            // Update count labels - always visible
            if (envelopeCountLabel != null)
                envelopeCountLabel.text = UtilitiesManager.FormatNumber(envelopeCount);
            if (holdallCountLabel != null)
                holdallCountLabel.text = UtilitiesManager.FormatNumber(holdallCount);
            if (briefcaseCountLabel != null)
                briefcaseCountLabel.text = UtilitiesManager.FormatNumber(briefcaseCount);

            // Always show alert GameObjects - never hide
            if (envelopeAlert != null)
                envelopeAlert.SetActive(true);
            if (holdallAlert != null)
                holdallAlert.SetActive(true);
            if (briefcaseAlert != null)
                briefcaseAlert.SetActive(true);

            // Always keep buttons interactable - 0-count buttons open PackPanelPopup
            if (envelopePackButton != null)
            {
                envelopePackButton.interactable = true;
                // A count of zero or less gets the grayscale look; the button still works and
                // leads to the purchase panel.
                SetPackButtonGrayscale(envelopePackButton, envelopeCount <= 0);
            }
            if (holdallPackButton != null)
            {
                holdallPackButton.interactable = true;
                SetPackButtonGrayscale(holdallPackButton, holdallCount <= 0);
            }
            if (briefcasePackButton != null)
            {
                briefcasePackButton.interactable = true;
                SetPackButtonGrayscale(briefcasePackButton, briefcaseCount <= 0);
            }
        }

        // ============================================================
        // EVENT HANDLERS
        // ============================================================

        /// <summary>
        /// Handle balance update from backend.
        /// </summary>
        private void HandleBalanceUpdated(long newBalance)
        {
            // The event carries the new value, so only this label changes, without reading
            // PlayerDataManager again.
            if (chipBalanceLabel != null)
            {
                chipBalanceLabel.text = UtilitiesManager.FormatNumber(newBalance);
            }
        }

        /// <summary>
        /// Handle gem balance update from backend.
        /// </summary>
        private void HandleGemBalanceUpdated(long newGemBalance)
        {
            if (gemBalanceLabel != null)
            {
                gemBalanceLabel.text = UtilitiesManager.FormatNumber(newGemBalance);
            }
        }

        /// <summary>
        /// Handle action points update from backend.
        /// </summary>
        private void HandleActionPointsUpdated(int newActionPoints)
        {
            if (actionPointsLabel != null)
            {
                actionPointsLabel.text = UtilitiesManager.FormatNumber(newActionPoints);
            }
        }

        /// <summary>
        /// Handle user data loaded event.
        /// </summary>
        private void HandleUserDataLoaded(UserData userData)
        {
            UpdateAllDisplays();
        }

        /// <summary>
        /// Handle inventory update from backend.
        /// Updates pack counts in the UI.
        /// </summary>
        /// <param name="inventory">Updated inventory items</param>
        private void HandleInventoryUpdated(List<InventoryItem> inventory)
        {
            UpdatePackDisplays();
        }

        // ============================================================
        // PACK OPENING (GACHA SYSTEM)
        // ============================================================

        /// <summary>
        /// Handle successful pack open - show reveal popup.
        /// </summary>
        /// <param name="instanceId">The opened pack's instance ID</param>
        /// <param name="packType">The pack type (envelope, holdall, briefcase)</param>
        /// <param name="result">Pack open result with rewards</param>
        private void HandlePackOpened(int instanceId, string packType, PackOpenResult result)
        {
            // Refresh pack counts
            UpdatePackDisplays();

            // Show reveal popup with the result
            ShowPackRevealPopup(packType, result);
        }

        /// <summary>
        /// Show the pack reveal popup with rewards.
        /// </summary>
        /// <param name="packType">Pack type for the reveal header</param>
        /// <param name="result">Pack open result with rewards</param>
        private void ShowPackRevealPopup(string packType, PackOpenResult result)
        {
            if (packRevealPopupPrefab == null)
            {
                Log.E("[PlayerPersonalisation] PackRevealPopup prefab not assigned!");
                return;
            }

            // The popup needs a rewards block. A null result and a result with null rewards are
            // both rejected here, before ConvertToPackRewardsData reads result.rewards without a
            // null check.
            if (result?.rewards == null)
            {
                Log.E("[PlayerPersonalisation] No rewards data in pack result!");
                return;
            }

            // Convert PackRewards to PackRewardsData for the popup (includes trade_value)
            PackRewardsData rewardsData = ConvertToPackRewardsData(result);

            // Find popup parent
            Transform parent = popupParent;
            // With no popupParent assigned, the first Canvas FindObjectOfType returns is used. In
            // a scene with several canvases, which one that is is not fixed.
            if (parent == null)
            {
                // Fallback: try to find Canvas directly
                Canvas canvas = FindObjectOfType<Canvas>();
                if (canvas != null)
                {
                    parent = canvas.transform;
                }
                else
                {
                    Log.E("[PlayerPersonalisation] No Canvas found in scene! Cannot display popup.");
                    return;
                }
            }

            // Instantiate popup prefab as child of Canvas
            GameObject popupInstance = Instantiate(packRevealPopupPrefab, parent);
            
            // Ensure the popup renders on top of other UI elements
            popupInstance.transform.SetAsLastSibling();
            
            // Ensure RectTransform is properly set for full-screen overlay
            RectTransform popupRect = popupInstance.GetComponent<RectTransform>();
            // The popup is stretched to fill its parent, with zero offsets and unit scale. The
            // prefab's saved layout would otherwise decide its size and position.
            if (popupRect != null)
            {
                popupRect.anchorMin = Vector2.zero;
                popupRect.anchorMax = Vector2.one;
                popupRect.offsetMin = Vector2.zero;
                popupRect.offsetMax = Vector2.zero;
                popupRect.localScale = Vector3.one;
            }

            // Get controller and initialize
            PackRevealPopupController controller = popupInstance.GetComponent<PackRevealPopupController>();
            if (controller != null)
            {
                // Normalize pack type for display (envelope, holdall, briefcase)
                string normalizedType = packType.Replace("_pack", "");

                // Subscribe to completion event to refresh pack counts
                controller.OnRevealCompleted.AddListener(() =>
                {
                    UpdatePackDisplays();

                    // Refresh customizer item grid to show newly unlocked items
                    if (avatarCustomizer != null)
                    {
                        avatarCustomizer.RefreshItemGrid();
                    }

                    // The popup is destroyed only here, after the reveal completes. If the
                    // controller never raises OnRevealCompleted, the instance stays in the
                    // hierarchy and the pack counts are not refreshed by this listener.
                    Destroy(popupInstance);
                });

                // The instance is activated before RevealRewards, so a prefab saved inactive still
                // shows and the reveal runs on an active object.
                popupInstance.SetActive(true);
                // Passing false is the third argument to RevealRewards; packType has had any
                // "_pack" suffix removed, so "envelope_pack" and "envelope" both reach the popup
                // as "envelope".
                controller.RevealRewards(normalizedType, rewardsData, false);
            }
            else
            {
                Log.E("[PlayerPersonalisation] PackRevealPopupController not found on prefab!");
                // A prefab without PackRevealPopupController is destroyed straight away, so no
                // inert full-screen overlay is left blocking input.
                Destroy(popupInstance);
            }
        }

        /// <summary>
        /// Convert PackOpenResult to PackRewardsData (includes trade_value and flavour_text).
        /// </summary>
        private PackRewardsData ConvertToPackRewardsData(PackOpenResult result)
        {
            // items always starts as an empty list, so the popup never receives a null item list.
            // currency stays unset when the result has no currency.
            PackRewardsData data = new PackRewardsData();
            data.items = new List<AvatarItemData>();

            // Convert currency
            if (result.rewards.currency != null)
            {
                data.currency = new CurrencyData
                {
                    chips = result.rewards.currency.chips,
                    gems = result.rewards.currency.gems
                };
            }

            // Convert items (includes trade_value for sell feature)
            if (result.rewards.items != null)
            {
                // Items are copied in server order, one AvatarItemData per reward. Field names map
                // snake_case to camelCase; flavour_text goes into description and type into
                // category.
                foreach (var item in result.rewards.items)
                {
                    data.items.Add(new AvatarItemData
                    {
                        id = item.id,
                        displayName = item.display_name,
                        category = item.type,
                        rarity = item.rarity,
                        tradeValue = item.trade_value,
                        description = item.flavour_text,
                        isCurrency = item.IsCurrencyBundle,
                        currencyChips = item.currency_chips,
                        currencyFlash = item.currency_flash,
                        bundleTier = item.bundle_tier,
                        serialNumber = item.serial_number ?? 0,
                        totalInCirculation = item.total_in_circulation
                    });
                }
            }

            return data;
        }

        /// <summary>
        /// Handle pack open failure.
        /// </summary>
        /// <param name="instanceId">Pack instance ID that failed</param>
        /// <param name="error">Error message</param>
        private void HandlePackOpenFailed(int instanceId, string error)
        {
            // The failure event does not say which button was tapped, so all pack buttons are
            // refreshed together.
            Log.E($"[PlayerPersonalisation] Pack open failed: ID={instanceId}, Error={error}");
            
            // Re-enable buttons
            UpdatePackDisplays();
        }

        // ============================================================
        // BUTTON HANDLERS
        // ============================================================

        /// <summary>
        /// Handle generic pack button press - starts pack opening flow.
        /// </summary>
        /// <param name="packType">The pack type material to open ("envelope", "holdall", "briefcase")</param>
        private void OnPackButtonPressed(string packType)
        {
            // Play button click sound
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-standard-click2", 1f);
            }
            // The null-conditional means that without HapticsManager only the sound plays.
            HapticsManager.Instance?.TriggerSelectionFeedback();

            // Check if InventoryManager is available
            if (InventoryManager.Instance == null)
            {
                Log.E("[PlayerPersonalisation] InventoryManager not available");
                return;
            }

            // Check if player has pack available - show panel popup to purchase if not
            int packCount = InventoryManager.Instance.GetPackCount(packType);
            // A zero or negative count never starts an open. It shows the purchase panel instead,
            // which is why UpdatePackDisplays keeps empty-pack buttons interactable.
            if (packCount <= 0)
            {
                ShowPackPanelPopup();
                return;
            }

            // Disable buttons during opening to prevent double-taps
            SetPackButtonsInteractable(false);

            // Initiate pack opening by type
            if (!InventoryManager.Instance.OpenPackByType(packType))
            {
                Log.E($"[PlayerPersonalisation] Failed to initiate pack opening for: {packType}");
                UpdatePackDisplays(); // Re-enable buttons
            }
        }

        /// <summary>
        /// Set interactable state of all pack buttons.
        /// </summary>
        /// <param name="interactable">True to enable, false to disable</param>
        private void SetPackButtonsInteractable(bool interactable)
        {
            if (envelopePackButton != null)
                envelopePackButton.interactable = interactable;
            if (holdallPackButton != null)
                holdallPackButton.interactable = interactable;
            if (briefcasePackButton != null)
                briefcasePackButton.interactable = interactable;
        }

        /// <summary>
        /// Show the pack panel popup for purchasing new packs.
        /// Called when user taps a pack button with count = 0.
        /// </summary>
        private void ShowPackPanelPopup()
        {
            if (packPanelPopupPrefab == null)
            {
                Log.E("[PlayerPersonalisation] PackPanelPopup prefab not assigned!");
                return;
            }

            // Find popup parent
            Transform parent = popupParent;
            if (parent == null)
            {
                Canvas canvas = FindObjectOfType<Canvas>();
                if (canvas != null)
                {
                    parent = canvas.transform;
                }
                else
                {
                    Log.E("[PlayerPersonalisation] No Canvas found in scene! Cannot display popup.");
                    return;
                }
            }

            // Instantiate popup prefab as child of Canvas
            GameObject popupInstance = Instantiate(packPanelPopupPrefab, parent);
            
            // Ensure the popup renders on top of other UI elements
            popupInstance.transform.SetAsLastSibling();
            
            // Get controller and subscribe to events
            PackPanelPopupController controller = popupInstance.GetComponent<PackPanelPopupController>();
            if (controller != null)
            {
                // Each panel popup gets its own listener on this handler. This class never removes
                // it; the popup's lifetime bounds it.
                controller.OnPackSelected.AddListener(HandlePackPurchaseSelected);
                controller.Show();
            }
            else
            {
                Log.E("[PlayerPersonalisation] PackPanelPopupController not found on prefab!");
                Destroy(popupInstance);
            }
        }

        /// <summary>
        /// Handle pack purchase confirmation from popup.
        /// Calls InventoryManager to purchase the selected pack.
        /// </summary>
        /// <param name="packType">The pack type to purchase (envelope, holdall, briefcase)</param>
        private void HandlePackPurchaseSelected(string packType)
        {
            if (InventoryManager.Instance == null)
            {
                Log.E("[PlayerPersonalisation] InventoryManager not available for pack purchase");
                return;
            }

            // Disable buttons during purchase
            SetPackButtonsInteractable(false);

            // Purchase pack
            InventoryManager.Instance.PurchasePack(packType);
        }

        /// <summary>
        /// Handle edit name button press - opens popup to edit user name.
        /// </summary>
        private void OnEditNamePressed()
        {
            // Play button click sound
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-standard-click2", 1f);
            }

            if (editNamePopupPrefab == null)
            {
                Log.E("[PlayerPersonalisation] Edit name popup prefab not assigned");
                return;
            }

            // Find popup parent
            Transform parent = popupParent;
            if (parent == null)
            {
                Canvas canvas = FindObjectOfType<Canvas>();
                if (canvas != null)
                {
                    parent = canvas.transform;
                }
            }

            // Instantiate popup prefab
            GameObject popupInstance = Instantiate(editNamePopupPrefab, parent);
            
            // Ensure the popup renders on top of other UI elements
            popupInstance.transform.SetAsLastSibling();
            
            // Get controller and subscribe to events
            EditNamePopup controller = popupInstance.GetComponent<EditNamePopup>();
            if (controller != null)
            {
                // The confirmed handler re-reads DisplayName from PlayerDataManager rather than
                // using the displayName argument, so the label shows whatever the manager holds at
                // that moment.
                controller.OnNameUpdateConfirmed.AddListener(HandleNameUpdateConfirmed);
                controller.OnNameUpdateCancelled.AddListener(HandleNameUpdateCancelled);
            }
            else
            {
                Log.E("[PlayerPersonalisation] EditNamePopup component not found on prefab");
                Destroy(popupInstance);
            }
        }

        /// <summary>
        /// Handle name update confirmation.
        /// </summary>
        private void HandleNameUpdateConfirmed(string firstName, string surname, string nickname, string displayName)
        {
            // Update player name display
            UpdatePlayerNameDisplay();
            
            // Play success sound and haptics
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-standard-click2", 1f);
            }
            HapticsManager.Instance?.TriggerNotification(HapticNotificationType.Success);
        }

        /// <summary>
        /// Handle name update cancellation.
        /// </summary>
        private void HandleNameUpdateCancelled()
        {
            // No action needed on cancel
        }

        /// <summary>
        /// Navigate to a scene.
        /// </summary>
        /// <param name="sceneName">Target scene name</param>
        private void NavigateToScene(string sceneName)
        {
            // Play button click sound
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-standard-click2", 1f);
            }

            // Use scene transition manager
            if (SceneTransitionManager.Instance != null)
            {
                // The second argument is passed as false on every navigation. If
                // SceneTransitionManager is missing, the tap plays its sound and nothing else
                // happens.
                SceneTransitionManager.Instance.LoadScene(sceneName, false);
            }
        }

        // ============================================================
        // PUBLIC METHODS
        // ============================================================

        /// <summary>
        /// Refresh all displays.
        /// Called to force UI update.
        /// </summary>
        public void RefreshDisplays()
        {
            UpdateAllDisplays();
        }

        /// <param name="packInstanceId">The pack instance ID</param>
        public void OpenPackByInstanceId(int packInstanceId)
        {
        }

        // ============================================================
        // HELPER METHODS
        // ============================================================

        /// <summary>
        /// Set grayscale material on a pack button image.
        /// </summary>
        /// <param name="button">The pack button</param>
        /// <param name="grayscale">True to apply grayscale, false to remove</param>
        private void SetPackButtonGrayscale(Button button, bool grayscale)
        {
            // The Image is read from the button's own GameObject. An Image on a child is never
            // tinted.
            Image buttonImage = button.GetComponent<Image>();
            if (buttonImage != null)
            {
                // Setting the material to null returns the Image to UI's default material. If
                // grayscaleMaterial is unassigned, empty packs look the same as full ones.
                buttonImage.material = grayscale ? grayscaleMaterial : null;
            }
        }

        /// <summary>
        /// Get display name for pack type.
        /// </summary>
        /// <param name="packType">Pack type string</param>
        /// <returns>Display name (e.g., "Envelope Pack")</returns>
        private string GetPackDisplayName(string packType)
        {
            // Only the bare type names match. A "_pack"-suffixed value falls through to "Unknown
            // Pack".
            switch (packType)
            {
                case "envelope":
                    return "Envelope Pack";
                case "holdall":
                    return "Holdall Pack";
                case "briefcase":
                    return "Briefcase Pack";
                default:
                    return "Unknown Pack";
            }
        }
    }
}
