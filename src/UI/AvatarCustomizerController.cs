using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using LorlaVo.API;
using LorlaVo.Data;
using LorlaVo.Storage;
using LorlaVo.Utilities;
using LorlaVo.Managers;
using LorlaVo.Haptics;
using TMPro;
using Newtonsoft.Json;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controls the Avatar Customizer panel in the locker scene.
    /// Displays owned items, allows equipping/unequipping, and saves to server.
    /// </summary>
    public class AvatarCustomizerController : MonoBehaviour
    {
        [Header("Avatar Preview")]
        [SerializeField] private AvatarDisplayNode avatarPreview;

        [Header("Item Grid")]
        [SerializeField] private Transform itemGridContainer;
        [SerializeField] private ScrollRect itemScrollRect;
        [SerializeField] private GameObject itemCardGridCellPrefab;

        [Header("Item Card Overlay")]
        [SerializeField] private GameObject overlayBackground;
        [SerializeField] private Transform overlayCardParent;
        [SerializeField] private GameObject itemCardPrefab;

        [Header("Category Filter Buttons")]
        [SerializeField] private UnityEngine.UI.Button allItemsButton;
        [SerializeField] private UnityEngine.UI.Button faceButton;
        [SerializeField] private UnityEngine.UI.Button bodyButton;
        [SerializeField] private UnityEngine.UI.Button clothesButton;
        [SerializeField] private UnityEngine.UI.Button accessoriesButton;
        [SerializeField] private UnityEngine.UI.Button miscButton;

        // Selected-state look (Inspector): filter button active variant art/text.
        // Defaults captured from the button's own Image/TMP at start so the deselected
        // look can be restored when another filter becomes active.
        [Header("Filter Button Selected State")]
        [Tooltip("Sprite for selected filter button (button_grey-80x32_state1.png)")]
        [SerializeField] private Sprite selectedFilterSprite;

        [Tooltip("Font material for selected filter button label (Handjet-Bold Atlas Material_Shadow)")]
        [SerializeField] private Material selectedFilterFontMaterial;

        private static readonly Color selectedFilterTextColor = new Color(1f, 0.99607843f, 0.9372549f, 1f);

        private Sprite defaultFilterSprite;
        private Material defaultFilterFontMaterial;
        private Color defaultFilterTextColor;


        [Header("Sort Options")]
        [SerializeField] private TMP_Dropdown sortDropdown;

        [Header("Action Buttons")]
        [SerializeField] private UnityEngine.UI.Button confirmButton;
        [SerializeField] private UnityEngine.UI.Button clearButton;
        [SerializeField] private UnityEngine.UI.Button randomizeButton;

        [Header("Database")]
        [SerializeField] private AvatarPartsDatabase avatarPartsDatabase;

        [Header("API Config")]
        [SerializeField] private APIConfig apiConfig;

        // State
        private Dictionary<string, string> selectedAvatarParts = new Dictionary<string, string>();
        private Dictionary<string, int> ownedAvatarParts = new Dictionary<string, int>();
        private List<AvatarPartsDatabase.AvatarPartData> allOwnedItems = new List<AvatarPartsDatabase.AvatarPartData>();
        private Dictionary<string, (int serialNumber, int totalMinted)> itemSerialNumbers = new Dictionary<string, (int serialNumber, int totalMinted)>();
        private string activeFilter = "all";
        private SortOption activeSortOption = SortOption.None;

        // Currently shown overlay card (for dynamic updates)
        private ItemCard currentOverlayCard;

        // API client
        private AvatarAPIClient avatarAPI;

        // Tracks the most recent avatar action so analytics reflect the user's intent
        // (equip / unequip / clear / randomize) instead of a generic "updated"
        private string pendingAvatarAction = "equip";
        private int pendingPartsChanged = 0;

        // Bandana item that occupies the mouth_accessories slot
        private const string BANDANA_ITEM_ID = "S1neckabovecollar1";

        // Category filter mappings
        private readonly Dictionary<string, string[]> CATEGORY_FILTERS = new Dictionary<string, string[]>
        {
            { "all", new string[] { } }, // Empty = show all
            { "face", new string[] { "facial_hair", "mouth_accessories", "hair", "face_injuries", "face_paint", "mask" } }, // Face button includes hair
            { "body", new string[] { "character", "fullbody" } }, // Body button includes character
            { "clothes", new string[] { "clothinglayer1", "clothinglayer2", "clothinglayer3", "neck_above_collar" } },
            { "accessories", new string[] { "neck_below_collar", "neck_brace", "sunglasses", "ear_accessories" } },
            { "misc", new string[] { "hat", "waist" } }
        };

        // Auth API client (for refreshing user data from server)
        private AuthAPIClient authAPI;

        #region Lifecycle

        private void OnEnable()
        {
            // Subscribe to PlayerDataManager events if available
            if (PlayerDataManager.Instance != null)
            {
                // If PlayerDataManager has no instance yet on enable, this panel never subscribes
                // and will miss the data-loaded refresh.
                PlayerDataManager.Instance.OnUserDataLoaded.AddListener(HandleUserDataLoaded);
            }

            // Start only runs once, so listeners removed in OnDisable are added again here
            if (avatarAPI != null)
            {
                RestoreListeners();
            }
        }

        /// <summary>
        /// Re-add the API, button, dropdown and overlay listeners removed in OnDisable
        /// </summary>
        private void RestoreListeners()
        {
            avatarAPI.OnUpdateAvatarSuccess.AddListener(HandleAvatarUpdateSuccess);
            avatarAPI.OnUpdateAvatarFailed.AddListener(HandleAvatarUpdateFailed);

            if (allItemsButton != null) allItemsButton.onClick.AddListener(() => SetFilter("all"));
            if (faceButton != null) faceButton.onClick.AddListener(() => SetFilter("face"));
            if (bodyButton != null) bodyButton.onClick.AddListener(() => SetFilter("body"));
            if (clothesButton != null) clothesButton.onClick.AddListener(() => SetFilter("clothes"));
            if (accessoriesButton != null) accessoriesButton.onClick.AddListener(() => SetFilter("accessories"));
            if (miscButton != null) miscButton.onClick.AddListener(() => SetFilter("misc"));

            if (confirmButton != null) confirmButton.onClick.AddListener(OnConfirmPressed);
            if (clearButton != null) clearButton.onClick.AddListener(OnClearPressed);
            if (randomizeButton != null) randomizeButton.onClick.AddListener(OnRandomizePressed);

            if (sortDropdown != null) sortDropdown.onValueChanged.AddListener(OnSortOptionChanged);

            if (overlayBackground != null)
            {
                var overlayButton = overlayBackground.GetComponent<Button>();
                if (overlayButton != null) overlayButton.onClick.AddListener(HideOverlayCard);
            }
        }

        private void OnDisable()
        {
            // Unsubscribe from PlayerDataManager events
            if (PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.OnUserDataLoaded.RemoveListener(HandleUserDataLoaded);
            }

            // Cleanup refreshed-user-data listener (set up by RefreshUserDataFromServer)
            if (authAPI != null)
            {
                authAPI.OnUserDataReceived.RemoveListener(HandleRefreshedUserData);
            }

            // Cleanup sort dropdown
            if (sortDropdown != null)
            {
                sortDropdown.onValueChanged.RemoveListener(OnSortOptionChanged);
            }

            // Cleanup avatar API listeners (prevents leak if GameObject re-enabled)
            if (avatarAPI != null)
            {
                // RemoveAllListeners also drops listeners added to these events by any other owner
                // of avatarAPI.
                avatarAPI.OnUpdateAvatarSuccess.RemoveAllListeners();
                avatarAPI.OnUpdateAvatarFailed.RemoveAllListeners();
            }

            // Cleanup filter button listeners
            if (allItemsButton != null) allItemsButton.onClick.RemoveAllListeners();
            if (faceButton != null) faceButton.onClick.RemoveAllListeners();
            if (bodyButton != null) bodyButton.onClick.RemoveAllListeners();
            if (clothesButton != null) clothesButton.onClick.RemoveAllListeners();
            if (accessoriesButton != null) accessoriesButton.onClick.RemoveAllListeners();
            if (miscButton != null) miscButton.onClick.RemoveAllListeners();

            // Cleanup action button listeners
            if (confirmButton != null) confirmButton.onClick.RemoveAllListeners();
            if (clearButton != null) clearButton.onClick.RemoveAllListeners();
            if (randomizeButton != null) randomizeButton.onClick.RemoveAllListeners();

            // Cleanup overlay background listener
            if (overlayBackground != null)
            {
                var overlayButton = overlayBackground.GetComponent<Button>();
                if (overlayButton != null) overlayButton.onClick.RemoveAllListeners();
            }
        }

        private void Start()
        {
            InitializeAvatarCustomizer();
        }

        /// <summary>
        /// Set up API client, buttons and dropdown, then populate the owned items grid
        /// </summary>
        private void InitializeAvatarCustomizer()
        {
            // Initialize API client
            avatarAPI = new AvatarAPIClient(apiConfig);
            // The token is read once here. A token refreshed later does not reach this client.
            var (authTok, _, _) = SecureStorage.LoadAuthTokens();
            if (!string.IsNullOrEmpty(authTok))
            {
                avatarAPI.UserToken = authTok;
            }
            else
            {
                Log.W("[AvatarCustomizer] No auth token found - API calls will fail");
            }

            // Subscribe to avatar update events
            avatarAPI.OnUpdateAvatarSuccess.AddListener(HandleAvatarUpdateSuccess);
            avatarAPI.OnUpdateAvatarFailed.AddListener(HandleAvatarUpdateFailed);

            // Capture default Image/TMP state from the Inspector-assigned buttons so the
            // deselected look can be restored without depending on a ColorBlock state.
            CaptureDefaultFilterButtonVisuals();
            if (selectedFilterSprite == null)
            {
                Log.W("[AvatarCustomizer] selectedFilterSprite is not assigned in Inspector — filter button selected state will render without its background sprite.");
            }

            // Wire up filter buttons
            if (allItemsButton != null)
            {
                // Explicit transition = None prevents Selectable from re-applying the
                // ColorBlock on click (which would fight our Image.sprite swap).
                allItemsButton.transition = UnityEngine.UI.Selectable.Transition.None;
                allItemsButton.onClick.AddListener(() => SetFilter("all"));
            }
            if (faceButton != null)
            {
                faceButton.transition = UnityEngine.UI.Selectable.Transition.None;
                faceButton.onClick.AddListener(() => SetFilter("face"));
            }
            if (bodyButton != null)
            {
                bodyButton.transition = UnityEngine.UI.Selectable.Transition.None;
                bodyButton.onClick.AddListener(() => SetFilter("body"));
            }
            if (clothesButton != null)
            {
                clothesButton.transition = UnityEngine.UI.Selectable.Transition.None;
                clothesButton.onClick.AddListener(() => SetFilter("clothes"));
            }
            if (accessoriesButton != null)
            {
                accessoriesButton.transition = UnityEngine.UI.Selectable.Transition.None;
                accessoriesButton.onClick.AddListener(() => SetFilter("accessories"));
            }
            if (miscButton != null)
            {
                miscButton.transition = UnityEngine.UI.Selectable.Transition.None;
                miscButton.onClick.AddListener(() => SetFilter("misc"));
            }

            // Wire up action buttons
            if (confirmButton != null)
            {
                confirmButton.onClick.AddListener(OnConfirmPressed);
            }

            if (clearButton != null)
            {
                clearButton.onClick.AddListener(OnClearPressed);
            }

            if (randomizeButton != null)
            {
                randomizeButton.onClick.AddListener(OnRandomizePressed);
            }

            // Initialize sort dropdown
            InitializeSortDropdown();

            // Initialize overlay system
            if (overlayBackground != null)
            {
                // Add button component if not already present
                var overlayButton = overlayBackground.GetComponent<Button>();
                if (overlayButton == null)
                {
                    overlayButton = overlayBackground.AddComponent<Button>();
                }

                overlayButton.onClick.AddListener(HideOverlayCard);
            }

            // Load current avatar data
            LoadPlayerAvatarData();

            // Load owned items
            LoadOwnedItems();

            // Load item grid
            PopulateItemGrid();

            // Create invisible face toggle zone on avatar display overlay
            CreateFaceToggleZone();

            // Fetch serial numbers for Tier-1+ items
            StartCoroutine(FetchUserAvatarItemsWithSerialNumbers());

            // Fetch fresh user data from server to ensure owned items are up-to-date
            RefreshUserDataFromServer();
        }

        /// <summary>
        /// Fetch fresh user data from the server to refresh avatar_parts_owned and avatar_data.
        /// This ensures the customizer shows current data even if PlayerDataManager cache is stale.
        /// </summary>
        private void RefreshUserDataFromServer()
        {
            if (apiConfig == null)
            {
                return;
            }

            var (token, refToken, _) = SecureStorage.LoadAuthTokens();
            if (string.IsNullOrEmpty(token))
            {
                return;
            }

            // Create an AuthAPIClient to make the request
            if (authAPI == null)
            {
                authAPI = new AuthAPIClient(apiConfig);
            }

            // Set up listener for the response (avoid duplicates)
            authAPI.OnUserDataReceived.RemoveListener(HandleRefreshedUserData);
            authAPI.OnUserDataReceived.AddListener(HandleRefreshedUserData);

            // Configure tokens
            authAPI.UserToken = token;
            authAPI.RefreshToken = refToken;

            authAPI.GetUserData();
        }

        /// <summary>
        /// Handle refreshed user data from server
        /// </summary>
        private void HandleRefreshedUserData(UserData userData)
        {
            if (userData != null && PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.UpdatePlayerData(userData);
            }
        }

        /// <summary>
        /// Load current avatar data
        /// </summary>
        private void LoadPlayerAvatarData()
        {
            if (PlayerDataManager.Instance == null)
            {
                return;
            }

            var avatarData = PlayerDataManager.Instance.GetAvatarData();
            // An empty or missing avatar keeps the current local selection and preview instead of
            // clearing them.
            if (avatarData != null && avatarData.Count > 0)
            {
                // A copy is taken so that later local edits do not write into the manager's map.
                selectedAvatarParts = new Dictionary<string, string>(avatarData);

                if (avatarPreview != null)
                {
                    avatarPreview.LoadAvatarFromData(avatarData);
                }
            }
        }

        /// <summary>
        /// Load owned items from player data
        /// </summary>
        private void LoadOwnedItems()
        {
            if (PlayerDataManager.Instance == null)
            {
                Log.W("[AvatarCustomizer] PlayerDataManager is null - cannot load owned items");
                return;
            }

            ownedAvatarParts.Clear();
            allOwnedItems.Clear();

            var ownedData = PlayerDataManager.Instance.GetOwnedAvatarParts();

            if (ownedData == null || ownedData.Count == 0)
            {
                Log.W("[AvatarCustomizer] No owned avatar parts found - user has no items");
                return;
            }

            // Populate ownedAvatarParts dictionary
            foreach (var kvp in ownedData)
            {
                string itemId = kvp.Key;
                int quantity = kvp.Value;

                // Entries with a zero or negative quantity are skipped, so an item traded down to
                // 0 disappears from the grid.
                if (quantity > 0)
                {
                    // This dereferences avatarPartsDatabase without a null check. The database
                    // must be assigned in the Inspector.
                    var itemData = avatarPartsDatabase.GetPartData(itemId);
                    if (itemData != null)
                    {
                        // Filter out face and body items - these are only for head/body decor previews
                        if (itemData.type == "face" || itemData.type == "body")
                        {
                            continue; // Don't add to grid
                        }

                        ownedAvatarParts[itemId] = quantity;
                        allOwnedItems.Add(itemData);
                    }
                    else
                    {
                        Log.W($"[AvatarCustomizer] Item {itemId} not found in database");
                    }
                }
            }
        }

        /// <summary>
        /// Fetch serial numbers for user's Tier-1+ avatar items
        /// </summary>
        private System.Collections.IEnumerator FetchUserAvatarItemsWithSerialNumbers()
        {
            // This runs without checking apiConfig, unlike RefreshUserDataFromServer. A missing
            // config throws when the coroutine starts.
            string url = apiConfig.GetEndpoint("/season-pass/user/avatar-items");

            using (var request = UnityEngine.Networking.UnityWebRequest.Get(url))
            {
                // Apply standard headers (App-Version, X-Client-Build, etc.)
                BaseAPIClient.ApplyStandardHeaders(request);

                var (token, _, _) = SecureStorage.LoadAuthTokens();
                if (!string.IsNullOrEmpty(token))
                {
                    // Without a token the request still goes out, just with no Authorization
                    // header.
                    request.SetRequestHeader("Authorization", $"Bearer {token}");
                }

                yield return request.SendWebRequest();

                if (request.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    var json = request.downloadHandler.text;
                    var response = JsonConvert.DeserializeObject<UserAvatarItemsResponse>(json);

                    if (response != null && response.success && response.items != null)
                    {
                        // The old serials are cleared only after a well-formed success reply. A
                        // failed or malformed fetch keeps the previous values.
                        itemSerialNumbers.Clear();

                        foreach (var item in response.items)
                        {
                            // Only store first occurrence per item_id (in case user owns multiple copies)
                            if (!itemSerialNumbers.ContainsKey(item.item_id))
                            {
                                itemSerialNumbers[item.item_id] = (item.serial_number, item.total_ever_distributed);
                            }
                        }
                    }
                }
                else
                {
                    Log.W($"[AvatarCustomizer] Failed to fetch serial numbers: {request.error}");
                }
            }
        }

        /// <summary>
        /// Handle user data loaded event - refresh avatar customizer with new data
        /// </summary>
        private void HandleUserDataLoaded(UserData userData)
        {
            // The avatar is reloaded before the owned items and then the grid, so the equipped
            // highlights match the fresh selection.
            LoadPlayerAvatarData();
            LoadOwnedItems();
            PopulateItemGrid();

            // Also fetch serial numbers (may have been loaded after panel opened)
            StartCoroutine(FetchUserAvatarItemsWithSerialNumbers());
        }

        /// <summary>
        /// Refresh item grid
        /// </summary>
        private void PopulateItemGrid()
        {
            ClearItemGrid();

            var filteredItems = GetFilteredItems();

            // Apply sorting
            filteredItems = SortItems(filteredItems);

            foreach (var item in filteredItems)
            {
                SpawnGridCell(item);
            }

            // Scroll to top after populating grid
            if (itemScrollRect != null)
            {
                // A vertical normalized position of 1 is the top in ScrollRect.
                itemScrollRect.verticalNormalizedPosition = 1f;
            }
        }

        /// <summary>
        /// Clear all grid cells
        /// </summary>
        private void ClearItemGrid()
        {
            if (itemGridContainer == null) return;

            foreach (Transform child in itemGridContainer)
            {
                // Destroy is deferred to the end of the frame, so the old cells still count as
                // children until then.
                Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// Spawn grid cell for item
        /// </summary>
        private void SpawnGridCell(AvatarPartsDatabase.AvatarPartData item)
        {
            if (itemCardGridCellPrefab == null || itemGridContainer == null)
            {
                return;
            }

            var gridCellGO = Instantiate(itemCardGridCellPrefab, itemGridContainer);
            var gridCell = gridCellGO.GetComponent<ItemCardGridCell>();

            if (gridCell != null)
            {
                // Check if equipped in selected parts
                bool isEquipped = selectedAvatarParts.ContainsKey(item.type) &&
                                 selectedAvatarParts[item.type] == item.id;

                // Get quantity from owned parts
                int quantity = ownedAvatarParts.ContainsKey(item.id) ? ownedAvatarParts[item.id] : 0;

                gridCell.Setup(item, isEquipped, quantity);
                // The handler is attached to a freshly instantiated cell, and the cell is
                // destroyed on the next rebuild.
                gridCell.OnItemClicked += ShowItemCardOverlay;
            }
        }

        /// <summary>
        /// Get filtered items based on active filter
        /// </summary>
        private List<AvatarPartsDatabase.AvatarPartData> GetFilteredItems()
        {
            // If "all" filter active, return all owned items (pre-filtered to exclude face/body)
            if (activeFilter == "all" || !CATEGORY_FILTERS.ContainsKey(activeFilter))
            {
                return allOwnedItems;
            }

            // Filter by category type
            string[] allowedCategories = CATEGORY_FILTERS[activeFilter];
            // This matches item.type against the category's type names with exact, case-sensitive
            // comparison.
            return allOwnedItems.Where(item => allowedCategories.Contains(item.type)).ToList();
        }

        #endregion

        #region Sorting

        public enum SortOption
        {
            None,
            RarityHighToLow,
            TradeValueHighToLow,
            ItemType
        }

        /// <summary>
        /// Initialize sort dropdown with options
        /// </summary>
        private void InitializeSortDropdown()
        {
            if (sortDropdown == null)
            {
                Log.W("[AvatarCustomizer] Sort dropdown not assigned");
                return;
            }

            // Clear existing options and add new ones
            sortDropdown.ClearOptions();
            var sortOptions = new System.Collections.Generic.List<string>
            {
                "Default",
                "Rarity",
                "Value",
                "Type"
            };
            sortDropdown.AddOptions(sortOptions);
            sortDropdown.value = 0; // Default selection
            sortDropdown.RefreshShownValue();

            // Listen for changes
            sortDropdown.onValueChanged.AddListener(OnSortOptionChanged);
        }

        /// <summary>
        /// Handle sort option change
        /// </summary>
        private void OnSortOptionChanged(int selectedIndex)
        {
            // The cast relies on the dropdown options being added in the same order as the
            // SortOption members: index 0 Default = None, 1 Rarity, 2 Value, 3 Type. Reordering
            // either list changes which sort a label picks.
            activeSortOption = (SortOption)selectedIndex;
            PopulateItemGrid();

            // Play UI sound
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-standard-click2", 1.0f);
            }
        }

        /// <summary>
        /// Sort items based on active sort option
        /// </summary>
        private System.Collections.Generic.List<AvatarPartsDatabase.AvatarPartData> SortItems(
            System.Collections.Generic.List<AvatarPartsDatabase.AvatarPartData> items)
        {
            // A null or empty list is returned unchanged.
            if (items == null || items.Count == 0)
            {
                return items;
            }

            switch (activeSortOption)
            {
                case SortOption.RarityHighToLow:
                    // Sort by rarity tier: UltraRare > Rare > UncommonGreen > UncommonBrown > CommonRed > CommonBlue > Basic
                    return items.OrderByDescending(item => GetRarityTierOrder(item.rarity)).ToList();

                case SortOption.TradeValueHighToLow:
                    // Sort by trade value (gem amount if user traded it in)
                    return items.OrderByDescending(item => item.tradeValue).ToList();

                case SortOption.ItemType:
                    // Sort by item type first, then by item name (alphabetical)
                    return items.OrderBy(item => item.type).ThenBy(item => item.displayName).ToList();

                case SortOption.None:
                default:
                    // No sorting, return as-is
                    return items;
            }
        }

        /// <summary>
        /// Get numeric order for rarity tier (higher = more important)
        /// </summary>
        private static int GetRarityTierOrder(string rarity)
        {
            // ToLower makes the match ignore case, and a null rarity falls through to the default.
            switch (rarity?.ToLower())
            {
                case "ultrarare": return 6;
                case "rare": return 5;
                case "uncommongreen": return 4;
                case "uncommonbrown": return 3;
                case "commonred": return 2;
                case "commonblue": return 1;
                case "basic": return 0;
                default: return 0;
            }
        }

        #endregion

        #region Category Filters

        /// <summary>
        /// Set active category filter
        /// </summary>
        private void SetFilter(string filterName)
        {
            if (!CATEGORY_FILTERS.ContainsKey(filterName))
            {
                Log.W($"[AvatarCustomizer] Unknown filter: {filterName}");
                return;
            }

            // If clicking the active filter, switch to "all"
            if (activeFilter == filterName && filterName != "all")
            {
                activeFilter = "all";
            }
            else
            {
                activeFilter = filterName;
            }

            // Update button visuals
            UpdateFilterButtonVisuals();

            // Re-populate grid with filtered items
            PopulateItemGrid();

            // Trigger selection haptic feedback
            HapticsManager.Instance?.TriggerSelectionFeedback();
        }

        /// <summary>
        /// Update selected/default visuals on the five category filter buttons. Selection toggles
        /// Image.sprite + TextMeshProUGUI.fontSharedMaterial + text color between the assigned
        /// selected values and the defaults captured at Start().
        ///
        /// Setting the sprite directly is unaffected by ColorBlock writes from
        /// Selectable state transitions.
        ///
        /// All five show the default state when the "all" filter is active.
        /// </summary>
        private void UpdateFilterButtonVisuals()
        {
            // Reset every category button to default first.
            SetFilterButtonState(faceButton, false);
            SetFilterButtonState(bodyButton, false);
            SetFilterButtonState(clothesButton, false);
            SetFilterButtonState(accessoriesButton, false);
            SetFilterButtonState(miscButton, false);

            // Highlight active filter (if not "all").
            if (activeFilter != "all")
            {
                var activeButton = GetButtonForFilter(activeFilter);
                if (activeButton != null)
                {
                    SetFilterButtonState(activeButton, true);
                }
            }
        }

        /// <summary>
        /// Get button component for filter name
        /// </summary>
        private UnityEngine.UI.Button GetButtonForFilter(string filterName)
        {
            switch (filterName)
            {
                case "all": return allItemsButton;
                case "face": return faceButton;
                case "body": return bodyButton;
                case "clothes": return clothesButton;
                case "accessories": return accessoriesButton;
                case "misc": return miscButton;
                default: return null;
            }
        }

        /// <summary>
        /// Capture default Sprite + Color + Material from the actual filter button instances
        /// so the deselected (default) state can be restored without depending on
        /// a ColorBlock set up in the Inspector. Called once at Start().
        /// </summary>
        private void CaptureDefaultFilterButtonVisuals()
        {
            // Use whichever button is wired in the Inspector — all five should share
            // the same default art/text. Falls back to checking each remaining slot.
            var seed = faceButton ?? bodyButton ?? clothesButton ?? accessoriesButton ?? miscButton;
            if (seed == null) return;

            var image = seed.GetComponent<Image>();
            if (image != null)
            {
                defaultFilterSprite = image.sprite;
            }

            var tmp = seed.GetComponentInChildren<TextMeshProUGUI>();
            if (tmp != null)
            {
                defaultFilterFontMaterial = tmp.fontSharedMaterial;
                defaultFilterTextColor = tmp.color;
            }
        }

        /// <summary>
        /// Apply selected (assigned sprite, label font material and text color) or default
        /// (values captured at Start) visuals to a category filter button.
        /// </summary>
        private void SetFilterButtonState(UnityEngine.UI.Button button, bool isSelected)
        {
            if (button == null) return;

            var image = button.GetComponent<Image>();
            if (image != null)
            {
                // If selectedFilterSprite is unassigned, the selected button's image sprite is set
                // to null.
                image.sprite = isSelected ? selectedFilterSprite : defaultFilterSprite;
            }

            var tmp = button.GetComponentInChildren<TextMeshProUGUI>();
            if (tmp != null)
            {
                if (isSelected)
                {
                    if (selectedFilterFontMaterial != null)
                    {
                        tmp.fontSharedMaterial = selectedFilterFontMaterial;
                    }
                    tmp.color = selectedFilterTextColor;
                }
                else
                {
                    // The default material is restored unconditionally, unlike the selected path,
                    // which skips a null selected material.
                    tmp.fontSharedMaterial = defaultFilterFontMaterial;
                    tmp.color = defaultFilterTextColor;
                }
            }
        }

        #endregion

        #region Item Card Overlay

        /// <summary>
        /// Show ItemCard overlay when grid cell is clicked
        /// </summary>
        private void ShowItemCardOverlay(string category, string itemId)
        {
            // Hide any existing overlay
            HideOverlayCard();

            // Get item data from database
            var item = avatarPartsDatabase.GetPartData(itemId);
            if (item == null)
            {
                Log.E($"[AvatarCustomizer] Item data not found: {itemId}");
                return;
            }

            // Show background
            if (overlayBackground != null)
            {
                overlayBackground.SetActive(true);
            }

            // Create ItemCard in overlay parent
            if (itemCardPrefab != null && overlayCardParent != null)
            {
                GameObject cardGO = Instantiate(itemCardPrefab, overlayCardParent);
                currentOverlayCard = cardGO.GetComponent<ItemCard>();

                if (currentOverlayCard != null)
                {
                    // Check equipped state
                    bool isEquipped = selectedAvatarParts.ContainsKey(category) &&
                                     selectedAvatarParts[category] == itemId;

                    // Get quantity
                    int quantity = ownedAvatarParts.ContainsKey(itemId) ? ownedAvatarParts[itemId] : 0;

                    // Setup card
                    currentOverlayCard.Setup(item);
                    currentOverlayCard.SetAvatarCustomizerContext(isEquipped);
                    currentOverlayCard.SetQuantity(quantity);

                    // Set serial number if available
                    if (itemSerialNumbers.TryGetValue(itemId, out var serialInfo))
                    {
                        currentOverlayCard.SetSerialNumber(serialInfo.serialNumber, serialInfo.totalMinted);
                    }

                    // Wire up overlay card action buttons
                    currentOverlayCard.OnItemAdded += () => OnOverlayCardAddPressed(category, itemId);
                    // The gem amount passed by the card is not used here. The amount actually
                    // credited arrives later through HandleTradeSuccess.
                    currentOverlayCard.OnItemTraded += (gemsAmount) => OnOverlayCardTradePressed(category, itemId);
                }
            }
        }

        /// <summary>
        /// Hide ItemCard overlay
        /// </summary>
        private void HideOverlayCard()
        {
            // Destroy current overlay card
            if (currentOverlayCard != null)
            {
                Destroy(currentOverlayCard.gameObject);
                currentOverlayCard = null;
            }

            // Hide background
            if (overlayBackground != null)
            {
                overlayBackground.SetActive(false);
            }
        }

        /// <summary>
        /// Handle Add/Remove from overlay card
        /// </summary>
        private void OnOverlayCardAddPressed(string category, string itemId)
        {
            // Check if currently equipped
            bool isEquipped = selectedAvatarParts.ContainsKey(category) &&
                             selectedAvatarParts[category] == itemId;

            if (isEquipped)
            {
                UnequipItem(category);
            }
            else
            {
                EquipItem(category, itemId);
            }

            // Update UI after equip/unequip
            bool newEquippedState = selectedAvatarParts.ContainsKey(category) &&
                                   selectedAvatarParts[category] == itemId;

            if (currentOverlayCard != null)
            {
                currentOverlayCard.UpdateEquippedState(newEquippedState);
            }

            PopulateItemGrid();
        }

        /// <summary>
        /// Handle Trade In from overlay card
        /// </summary>
        private void OnOverlayCardTradePressed(string category, string itemId)
        {
            // Handle unequip if in slot
            if (selectedAvatarParts.ContainsKey(category) && selectedAvatarParts[category] == itemId)
            {
                UnequipItem(category);
            }

            // Close overlay before API call
            HideOverlayCard();

            // Setup one-off API listeners for trade
            if (avatarAPI != null)
            {
                // These listeners are added for every trade and removed only in the success or
                // failure handlers. Until one of those runs, starting another trade adds a second
                // copy of each handler.
                avatarAPI.OnTradeSuccess.AddListener(HandleTradeSuccess);
                avatarAPI.OnTradeFailed.AddListener(HandleTradeFailed);

                avatarAPI.TradeItem(itemId);
            }
        }

        #endregion

        #region Equip/Unequip (Optimistic)

        /// <summary>
        /// Optimistic equip: update local state → record pending action → save to server
        /// </summary>
        private void EquipItem(string category, string itemId)
        {
            // Item-specific part conflicts: bandana occupies the mouth_accessories slot
            if (itemId == BANDANA_ITEM_ID && selectedAvatarParts.ContainsKey("mouth_accessories"))
            {
                selectedAvatarParts.Remove("mouth_accessories");
            }

            // Equipping a character clears the face and body slots.
            if (category == "character")
            {
                selectedAvatarParts.Remove("face");
                selectedAvatarParts.Remove("body");
            }

            // Update local state
            selectedAvatarParts[category] = itemId;

            // Update preview
            if (avatarPreview != null)
            {
                var avatarData = new Dictionary<string, string>(selectedAvatarParts);
                avatarPreview.UpdateAvatar(avatarData);
            }

            // Track intent for the avatar-update callback
            pendingAvatarAction = "equip";
            pendingPartsChanged = 1;

            // Haptics
            HapticsManager.Instance?.TriggerSelectionFeedback();

            // Optimistic save
            SaveAvatarToServer();
        }

        /// <summary>
        /// Optimistic unequip: remove from local state → record pending action → save to server
        /// </summary>
        private void UnequipItem(string category)
        {
            // The character slot cannot be emptied from the card. Only Clear or Randomize removes
            // it.
            if (category == "character")
            {
                return;
            }

            if (selectedAvatarParts.ContainsKey(category))
            {
                selectedAvatarParts.Remove(category);
            }

            // Update preview
            if (avatarPreview != null)
            {
                var avatarData = new Dictionary<string, string>(selectedAvatarParts);
                avatarPreview.UpdateAvatar(avatarData);
            }

            // Track intent for the avatar-update callback
            pendingAvatarAction = "unequip";
            pendingPartsChanged = 1;

            // Haptics
            HapticsManager.Instance?.TriggerSelectionFeedback();

            // Optimistic save
            SaveAvatarToServer();
        }

        #endregion

        #region Face Toggle

        /// <summary>
        /// Toggle face visibility by flipping the face_hidden flag in the selected parts,
        /// then update the preview node and save the avatar to the server.
        /// </summary>
        public void ToggleFaceHidden()
        {
            bool wasHidden;
            // Remove returns true only when face_hidden was present, so that branch shows the face
            // again; otherwise the flag is added with the literal value "true". After the flip,
            // wasHidden holds the new state rather than the previous one, despite its name.
            if (selectedAvatarParts.Remove("face_hidden"))
            {
                wasHidden = false;
            }
            else
            {
                selectedAvatarParts["face_hidden"] = "true";
                wasHidden = true;
            }

            // Update preview node
            if (avatarPreview != null)
            {
                var avatarData = new Dictionary<string, string>(selectedAvatarParts);
                avatarPreview.UpdateAvatar(avatarData);
            }

            // The action names follow the new state: "face_hide" when the flag was just added,
            // "face_show" when it was just removed.
            pendingAvatarAction = wasHidden ? "face_hide" : "face_show";
            pendingPartsChanged = 1;

            HapticsManager.Instance?.TriggerSelectionFeedback();
            SaveAvatarToServer();
        }

        /// <summary>
        /// Create a child gameObject on the avatar display with a RectTransform matching the face
        /// element's rect. This transparent hitbox sits on top at runtime, making the face
        /// tappable to toggle hidden. Also attach the AvatarFaceToggleZone component and wire its
        /// callback to ToggleFaceHidden.
        /// </summary>
        private void CreateFaceToggleZone()
        {
            if (avatarPreview == null)
            {
                return;
            }

            var faceRt = avatarPreview.FaceRectTransform;
            if (faceRt == null)
            {
                Log.W("[AvatarCustomizer] No face rect on preview - face toggle zone not created");
                return;
            }

            // Child GO with identical rect transform, on top, with the toggle component.
            var zoneGO = new GameObject("FaceToggleZone", typeof(RectTransform));
            var zoneRt = zoneGO.GetComponent<RectTransform>();
            zoneRt.SetParent(avatarPreview.transform, false);
            // Being the last sibling puts the hit zone on top of the preview, so it receives the
            // taps.
            zoneRt.SetAsLastSibling();
            // The zone uses centred anchors and pivot, then copies the face rect's size and
            // world-space centre. It matches the face only for the layout at creation time and
            // does not follow later resizes.
            zoneRt.anchorMin = new Vector2(0.5f, 0.5f);
            zoneRt.anchorMax = new Vector2(0.5f, 0.5f);
            zoneRt.pivot = new Vector2(0.5f, 0.5f);
            zoneRt.sizeDelta = faceRt.rect.size;
            zoneRt.position = faceRt.TransformPoint(faceRt.rect.center);

            var component = zoneGO.AddComponent<AvatarFaceToggleZone>();
            component.Initialize(() => ToggleFaceHidden());
        }
        private void OnConfirmPressed()
        {
            // Save avatar to server
            SaveAvatarToServer();
        }

        private void OnClearPressed()
        {
            // Counted before Clear so analytics get the number of slots that were filled. This
            // count includes a face_hidden flag if one was set.
            int partsCleared = selectedAvatarParts.Count;

            selectedAvatarParts.Clear();
            if (avatarPreview != null)
            {
                // ClearDisplay is used instead of UpdateAvatar with an empty map to blank the
                // preview.
                avatarPreview.ClearDisplay();
            }

            pendingAvatarAction = "clear";
            pendingPartsChanged = partsCleared;

            // Save empty avatar to server
            SaveAvatarToServer();

            PopulateItemGrid();
        }

        /// <summary>
        /// Randomize avatar by selecting one random owned item per active category
        /// </summary>
        private void OnRandomizePressed()
        {
            // Keep the character, face and body slots, which the owned grid list cannot refill
            var keptParts = new Dictionary<string, string>();
            foreach (string slot in new[] { "character", "face", "body" })
            {
                if (selectedAvatarParts.TryGetValue(slot, out string keptId)) keptParts[slot] = keptId;
            }

            // Clear current selections
            selectedAvatarParts.Clear();
            foreach (var kept in keptParts) selectedAvatarParts[kept.Key] = kept.Value;

            // Full owned data, including the face and body items left out of the grid list
            var ownedData = PlayerDataManager.Instance != null ? PlayerDataManager.Instance.GetOwnedAvatarParts() : null;

            // Define which categories to randomize
            string[] randomizableCategories = new string[] { "face", "hair", "body", "clothinglayer1" };

            foreach (string category in randomizableCategories)
            {
                bool isFaceOrBody = category == "face" || category == "body";

                // A kept character takes the place of face and body, as in EquipItem
                if (isFaceOrBody && selectedAvatarParts.ContainsKey("character")) continue;

                var ownedInCategory = allOwnedItems.Where(item => item.type == category).ToList();
                if (isFaceOrBody && ownedData != null && avatarPartsDatabase != null)
                {
                    ownedInCategory = ownedData.Where(kvp => kvp.Value > 0)
                        .Select(kvp => avatarPartsDatabase.GetPartData(kvp.Key))
                        .Where(part => part != null && part.type == category)
                        .ToList();
                }
                if (ownedInCategory.Count > 0)
                {
                    // Random.Range with int arguments excludes the max value, so the index is
                    // always in the range 0..Count-1. For example, with 3 items the index is 0, 1
                    // or 2.
                    int randomIndex = UnityEngine.Random.Range(0, ownedInCategory.Count);
                    selectedAvatarParts[category] = ownedInCategory[randomIndex].id;
                }
            }

            // Update preview
            if (avatarPreview != null)
            {
                // Unlike equip, unequip and the face toggle, the live map is passed directly here
                // instead of a copy.
                avatarPreview.UpdateAvatar(selectedAvatarParts);
            }

            pendingAvatarAction = "randomize";
            pendingPartsChanged = selectedAvatarParts.Count;

            // Haptic feedback
            HapticsManager.Instance?.TriggerHaptic(HapticIntensity.Medium);

            // Save to server
            SaveAvatarToServer();

            PopulateItemGrid();
        }

        /// <summary>
        /// Save avatar to server
        /// </summary>
        private void SaveAvatarToServer()
        {
            if (avatarAPI == null)
            {
                Log.E("[AvatarCustomizer] AvatarAPI is null - cannot save");
                return;
            }

            // The whole selection map is sent each time, along with the owned map, not just the
            // slot that changed. An empty selection after Clear is sent as-is.
            avatarAPI.UpdateAvatar(selectedAvatarParts, ownedAvatarParts);
        }

        /// <summary>
        /// Handle successful avatar update — update the player data cache and track analytics.
        /// The local selection and preview are kept as they are.
        /// </summary>
        private void HandleAvatarUpdateSuccess(Dictionary<string, string> avatarData, Dictionary<string, int> ownedParts)
        {
            HapticsManager.Instance?.TriggerNotification(HapticNotificationType.Success);

            if (PlayerDataManager.Instance != null)
            {
                // The success path writes the server's returned avatar map into the cache but
                // leaves selectedAvatarParts and the preview unchanged. A failure leaves the local
                // selection ahead of the server.
                PlayerDataManager.Instance.UpdateAvatarData(avatarData);
            }

            // If the server returns no owned map, the count falls back to the grid list. That list
            // excludes face and body items, so the number can be smaller than the server's count.
            AmplitudeManager.Instance?.TrackAvatarCustomized(
                pendingPartsChanged,
                avatarData,
                ownedParts?.Count ?? allOwnedItems.Count,
                pendingAvatarAction
            );

            // Reset to the defaults so a later save without an explicit action (for example
            // Confirm) is reported as "equip" with 0 parts changed.
            pendingAvatarAction = "equip";
            pendingPartsChanged = 0;
        }

        /// <summary>
        /// Handle failed avatar update - log error and give error haptic feedback.
        /// </summary>
        private void HandleAvatarUpdateFailed(string errorMessage)
        {
            Log.E($"[AvatarCustomizer] Avatar save failed: {errorMessage}");
            HapticsManager.Instance?.TriggerNotification(HapticNotificationType.Error);
        }

        /// <summary>
        /// Handle successful trade - update gems/owned items and refresh grid
        /// </summary>
        private void HandleTradeSuccess(long gemsReceived, long newGemBalance, int remainingQty, Dictionary<string, int> newOwnedParts)
        {
            // Success haptic
            HapticsManager.Instance?.TriggerNotification(HapticNotificationType.Success);

            // Update local owned parts from the fresh server state
            if (newOwnedParts != null)
            {
                // The server's owned map replaces the local one. LoadOwnedItems below then
                // rebuilds the local maps from PlayerDataManager, so the grid reflects the updated
                // cache.
                ownedAvatarParts = new Dictionary<string, int>(newOwnedParts);
            }

            // Update PlayerDataManager cache
            if (PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.UpdateGems(newGemBalance);
                if (newOwnedParts != null)
                {
                    PlayerDataManager.Instance.UpdateOwnedAvatarParts(newOwnedParts);
                }
            }

            // Refresh grid
            LoadOwnedItems();
            PopulateItemGrid();

            // Remove listeners
            avatarAPI.OnTradeSuccess.RemoveListener(HandleTradeSuccess);
            avatarAPI.OnTradeFailed.RemoveListener(HandleTradeFailed);
        }

        /// <summary>
        /// Handle trade failure - item should stay, just log error
        /// </summary>
        private void HandleTradeFailed(string errorMessage)
        {
            Log.E($"[AvatarCustomizer] Trade failed: {errorMessage}");
            HapticsManager.Instance?.TriggerNotification(HapticNotificationType.Error);

            // Remove listeners
            avatarAPI.OnTradeSuccess.RemoveListener(HandleTradeSuccess);
            avatarAPI.OnTradeFailed.RemoveListener(HandleTradeFailed);
        }

        /// <summary>
        /// Refresh the item grid (useful when called from parent panel)
        /// </summary>
        public void RefreshItemGrid()
        {
            LoadOwnedItems();
            PopulateItemGrid();
        }

        #endregion

        #region Data Models

        [System.Serializable]
        private class UserAvatarItemsResponse
        {
            public bool success;
            public List<UserAvatarItemData> items;
        }

        [System.Serializable]
        private class UserAvatarItemData
        {
            public int id;
            public int user_id;
            public string item_id;
            public int serial_number;
            public int total_in_circulation;
            public int total_ever_distributed;
            public string acquired_date;
            public string source;
        }

        #endregion
    }
}
