/*
 * Runs the welcome-scene step where the player tries on starter avatar items, watches a live
 * preview and saves the result before the next scene loads. Start calls Initialize, which creates
 * the API client with the stored token, loads equipment from PlayerDataManager or a default, and
 * fades a black overlay out; the preview and the grid of starter items are built only when that
 * fade ends. Tapping a grid cell opens a single item card overlay whose add action toggles that
 * item in currentAvatarEquipment, which the preview, the grid marks and the analytics event all
 * read. Next sends the equipment and owned parts to the server, and the success and failure
 * callbacks both move on to WelcomeScene3.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.Collections.Generic;
using LorlaVo.Data;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using LorlaVo.API;
using LorlaVo.Storage;

namespace LorlaVo.UI
{
    public class WelcomeSceneAvatarSelectionController : MonoBehaviour
    {
        [Header("Left Panel - Name & Avatar")]
        [SerializeField] private TextMeshProUGUI nameReminderText;
        /// <summary>
        /// Receives the whole equipment dictionary each time UpdateAvatarPreview runs, after the
        /// fade and after every equip toggle.
        /// </summary>
        [SerializeField] private AvatarDisplayNode avatarPreview;
        
        [Header("Right Panel - Title & Grid")]
        [SerializeField] private TextMeshProUGUI titleText;
        [SerializeField] private TextMeshProUGUI subtitleText;
        /// <summary>
        /// Parent of the instantiated grid cells; PopulateItemGrid logs an error and builds nothing
        /// if this is unassigned.
        /// </summary>
        [SerializeField] private Transform itemGridContainer;
        
        [Header("Prefabs")]
        [SerializeField] private GameObject itemCardGridCellPrefab;
        /// <summary>
        /// Instantiated once per tap under overlayCardParent, and the previous card is destroyed
        /// first.
        /// </summary>
        [SerializeField] private GameObject itemCardPrefab;
        
        [Header("Overlay")]
        [SerializeField] private GameObject overlayBackground;
        [SerializeField] private Transform overlayCardParent;
        [SerializeField] private Button overlayCloseButton;
        
        [Header("Navigation")]
        [SerializeField] private Button nextButton;
        
        [Header("Fade Settings")]
        [SerializeField] private Image blackOverlay;
        /// <summary>
        /// Fade length in seconds; a value of zero or less skips the loop, so the overlay is
        /// cleared as soon as the coroutine starts.
        /// </summary>
        [SerializeField] private float fadeInDuration = 0.5f;
        
        [Header("Data")]
        [SerializeField] private AvatarPartsDatabase avatarPartsDatabase;
        
        [Header("API Config")]
        [SerializeField] private APIConfig apiConfig;

        [Header("Skip Intro")]
        [SerializeField] private Button skipIntroButton;
        /// <summary>
        /// Instantiated with no parent on each skip tap.
        /// </summary>
        [SerializeField] private GameObject skipIntroOverlayPrefab;
        
        // Starter items that come with the welcome scene preview avatar
        private static readonly string[] STARTER_ITEMS = new string[]
        {
            "S1char1",
            "S1char3",
            "S2character1",
            "S2character2",
            "S2character3",
            "S2character4",
            "S1clothinglayer1_1",
            "S1clothinglayer1_12",
            "S1clothinglayer1_13",
            "S1clothinglayer2_4",
            "S1hair1",
            "S1sunglasses5"
        };
        
        /// <summary>
        /// Fallback equipment keyed by category, matching the part data's type field; it is only
        /// copied, so every fallback starts from these three entries.
        /// </summary>
        private static readonly Dictionary<string, string> DEFAULT_AVATAR = new Dictionary<string, string>
        {
            { "character", "S1char1" },
            { "hair", "S1hair1" },
            { "clothinglayer1", "S1clothinglayer1_1" }
        };
        
        // Current avatar equipment state
        private Dictionary<string, string> currentAvatarEquipment = new Dictionary<string, string>();
        
        /// <summary>
        /// At most one overlay card exists; DestroyOverlayCard sets this to null after destroying
        /// it.
        /// </summary>
        private GameObject currentOverlayCard;
        /// <summary>
        /// Keyed by item id so UpdateGridCellEquippedStates can look up each cell's part data
        /// again; only cells with an ItemCardGridCell component are recorded.
        /// </summary>
        private Dictionary<string, ItemCardGridCell> gridCellMap = new Dictionary<string, ItemCardGridCell>();
        
        /// <summary>
        /// Stays null when apiConfig is unassigned, and SaveAvatarAndNavigate then moves on without
        /// saving.
        /// </summary>
        private AvatarAPIClient avatarAPIClient;
        
        void Start()
        {
            Initialize();
        }
        
        void OnEnable()
        {
            if (nextButton != null)
            {
                nextButton.onClick.AddListener(OnNextButtonClicked);
            }
            
            if (overlayBackground != null)
            {
                // If the backdrop has no Button, one is added with no visual transition, so the
                // dim layer does not tint when pressed.
                Button bgButton = overlayBackground.GetComponent<Button>();
                if (bgButton == null)
                {
                    bgButton = overlayBackground.AddComponent<Button>();
                    bgButton.transition = UnityEngine.UI.Selectable.Transition.None;
                }
                bgButton.onClick.AddListener(HideOverlayCard);
            }
            
            if (overlayCloseButton != null)
            {
                overlayCloseButton.onClick.AddListener(HideOverlayCard);
            }

            if (skipIntroButton != null)
            {
                skipIntroButton.onClick.AddListener(OnSkipIntroClicked);
            }

            // On the first enable this is still null because Unity calls OnEnable before Start, so
            // the first registration happens in Initialize instead.
            if (avatarAPIClient != null)
            {
                avatarAPIClient.OnUpdateAvatarSuccess.AddListener(OnAvatarSaveSuccess);
                avatarAPIClient.OnUpdateAvatarFailed.AddListener(OnAvatarSaveFailed);
            }
        }
        
        void OnDisable()
        {
            if (nextButton != null)
            {
                nextButton.onClick.RemoveListener(OnNextButtonClicked);
            }
            
            if (overlayBackground != null)
            {
                Button bgButton = overlayBackground.GetComponent<Button>();
                if (bgButton != null)
                {
                    bgButton.onClick.RemoveListener(HideOverlayCard);
                }
            }
            
            if (overlayCloseButton != null)
            {
                overlayCloseButton.onClick.RemoveListener(HideOverlayCard);
            }

            if (skipIntroButton != null)
            {
                skipIntroButton.onClick.RemoveListener(OnSkipIntroClicked);
            }
            
            // The save callbacks are cleared here; they are added in Initialize when the client
            // is created, and again in OnEnable when the controller is re-enabled.
            if (avatarAPIClient != null)
            {
                // RemoveAllListeners clears every listener on these events, not only the two
                // handlers added by this controller.
                avatarAPIClient.OnUpdateAvatarSuccess.RemoveAllListeners();
                avatarAPIClient.OnUpdateAvatarFailed.RemoveAllListeners();
            }
        }
        
        void OnDestroy()
        {
            // Grid cells are unsubscribed and destroyed, and any open overlay card is destroyed
            // with them.
            ClearGridCells();
            DestroyOverlayCard();
        }
        
        private void Initialize()
        {
            if (apiConfig != null)
            {
                avatarAPIClient = new AvatarAPIClient(apiConfig);
                // Only the first element of the tuple returned by LoadAuthTokens is given to the
                // client as its user token.
                string token = SecureStorage.LoadAuthTokens().Item1;
                avatarAPIClient.UserToken = token;
                
                avatarAPIClient.OnUpdateAvatarSuccess.AddListener(OnAvatarSaveSuccess);
                avatarAPIClient.OnUpdateAvatarFailed.AddListener(OnAvatarSaveFailed);
            }
            else
            {
                Log.E("[WelcomeAvatarSelection] APIConfig not assigned!");
            }
            
            // The equipment must be set before the fade ends, because OnFadeComplete draws the
            // preview and marks the grid cells from it.
            InitializeAvatarEquipment();
            SetupNameReminderText();
            
            // The default texts apply only when a label is empty, so text already set on the
            // component in the scene wins.
            if (titleText != null && string.IsNullOrEmpty(titleText.text))
            {
                titleText.text = "Now You'll Need A New Identity";
            }
            
            if (subtitleText != null && string.IsNullOrEmpty(subtitleText.text))
            {
                subtitleText.text = "A new look will really help you blend in around here. Tap any item to see details and equip it.";
            }
            
            if (overlayBackground != null)
            {
                overlayBackground.SetActive(false);
            }
            
            if (blackOverlay != null)
            {
                // The overlay starts fully opaque; raycastTarget is off so it does not catch taps
                // while it fades.
                blackOverlay.color = Color.black;
                blackOverlay.raycastTarget = false;
            }
            
            StartCoroutine(FadeInFromBlack());
        }
        
        private void InitializeAvatarEquipment()
        {
            if (PlayerDataManager.Instance != null)
            {
                var savedAvatar = PlayerDataManager.Instance.GetAvatarData();
                // An empty saved dictionary counts as none and falls back to the default; the
                // saved data is copied, so toggles here change only the local copy.
                if (savedAvatar != null && savedAvatar.Count > 0)
                {
                    currentAvatarEquipment = new Dictionary<string, string>(savedAvatar);
                }
                else
                {
                    currentAvatarEquipment = new Dictionary<string, string>(DEFAULT_AVATAR);
                }
            }
            else
            {
                currentAvatarEquipment = new Dictionary<string, string>(DEFAULT_AVATAR);
            }
        }

        private void SetupNameReminderText()
        {
            if (nameReminderText == null) return;
            
            // The generic line is used when the manager is missing or the name is null or empty.
            string displayName = "";
            
            if (PlayerDataManager.Instance != null)
            {
                displayName = PlayerDataManager.Instance.DisplayName;
            }
            
            if (!string.IsNullOrEmpty(displayName))
            {
                nameReminderText.text = $"Remember, your name is now {displayName}!";
            }
            else
            {
                nameReminderText.text = "Remember your new identity!";
            }
        }
        
        private System.Collections.IEnumerator FadeInFromBlack()
        {
            // With no overlay, the preview and grid are built at once.
            if (blackOverlay == null)
            {
                OnFadeComplete();
                yield break;
            }
            
            float elapsed = 0f;
            while (elapsed < fadeInDuration)
            {
                elapsed += Time.deltaTime;
                // Example: with fadeInDuration 0.5 and 0.2 s elapsed, alpha is 0.4 and the
                // overlay's alpha is 0.6; the clamp keeps the last frame from going past fully
                // transparent.
                float alpha = Mathf.Clamp01(elapsed / fadeInDuration);
                float inverseAlpha = Mathf.Lerp(1f, 0f, alpha);
                blackOverlay.color = new Color(0f, 0f, 0f, inverseAlpha);
                yield return null;
            }
            
            // The loop can exit with a small alpha left over, so the color is set to exactly
            // transparent before the overlay object is deactivated.
            blackOverlay.color = new Color(0f, 0f, 0f, 0f);
            blackOverlay.gameObject.SetActive(false);
            
            OnFadeComplete();
        }
        
        private void OnFadeComplete()
        {
            UpdateAvatarPreview();
            PopulateItemGrid();
        }
        
        private void UpdateAvatarPreview()
        {
            if (avatarPreview == null)
            {
                Log.W("[WelcomeAvatarSelection] AvatarPreview not assigned!");
                return;
            }
            
            avatarPreview.UpdateAvatar(currentAvatarEquipment);
        }
        
        private void PopulateItemGrid()
        {
            if (itemCardGridCellPrefab == null)
            {
                Log.E("[WelcomeAvatarSelection] ItemCardGridCell prefab not assigned!");
                return;
            }
            
            if (itemGridContainer == null)
            {
                Log.E("[WelcomeAvatarSelection] ItemGridContainer not assigned!");
                return;
            }
            
            if (avatarPartsDatabase == null)
            {
                Log.E("[WelcomeAvatarSelection] AvatarPartsDatabase not assigned!");
                return;
            }
            
            // Clearing first means a second call rebuilds the grid rather than adding a second set
            // of cells.
            ClearGridCells();
            
            // Cells appear in STARTER_ITEMS order; any id missing from the database is logged and
            // skipped.
            foreach (string itemId in STARTER_ITEMS)
            {
                var partData = avatarPartsDatabase.GetPartData(itemId);
                if (partData == null)
                {
                    Log.W($"[WelcomeAvatarSelection] Item not found in database: {itemId}");
                    continue;
                }
                
                GameObject cellObj = Instantiate(itemCardGridCellPrefab, itemGridContainer);
                var gridCell = cellObj.GetComponent<ItemCardGridCell>();
                
                if (gridCell != null)
                {
                    // partData.type is the category key into currentAvatarEquipment; for example,
                    // S1hair1 shows as equipped when the "hair" entry equals "S1hair1".
                    bool isEquipped = IsItemEquipped(partData.type, itemId);
                    gridCell.Setup(partData, isEquipped, quantity: 1);
                    
                    gridCell.OnItemClicked += OnGridCellClicked;
                    
                    // The cell is wired in two ways: its OnItemClicked event and the Button
                    // listener added by EnsureCellClickable both call OnGridCellClicked.
                    EnsureCellClickable(cellObj, partData.type, itemId);
                    
                    gridCellMap[itemId] = gridCell;
                }
            }
        }
        
        private void ClearGridCells()
        {
            foreach (var cell in gridCellMap.Values)
            {
                if (cell != null)
                {
                    // The event is unsubscribed before Destroy; the Button listener goes away with
                    // the destroyed object.
                    cell.OnItemClicked -= OnGridCellClicked;
                    Destroy(cell.gameObject);
                }
            }
            gridCellMap.Clear();
        }
        
        private bool IsItemEquipped(string category, string itemId)
        {
            // Example: with {"hair":"S1hair1"}, ("hair","S1hair1") returns true,
            // ("hair","S1sunglasses5") returns false, and a category with no entry returns false.
            return currentAvatarEquipment.TryGetValue(category, out string equipped) && equipped == itemId;
        }
        
        private void EnsureCellClickable(GameObject cellObj, string category, string itemId)
        {
            // A cell with no Button or Image gets both; the added Image is fully transparent but
            // is made a raycast target, so the whole cell area takes taps.
            var button = cellObj.GetComponent<Button>();
            if (button == null)
            {
                button = cellObj.AddComponent<Button>();
                button.transition = UnityEngine.UI.Selectable.Transition.None;
            }
            
            var image = cellObj.GetComponent<UnityEngine.UI.Image>();
            if (image == null)
            {
                image = cellObj.AddComponent<UnityEngine.UI.Image>();
                image.color = new Color(1f, 1f, 1f, 0f);
            }
            
            image.raycastTarget = true;
            
            string capturedCategory = category;
            string capturedItemId = itemId;
            button.onClick.AddListener(() => OnGridCellClicked(capturedCategory, capturedItemId));
        }
        
        private void OnGridCellClicked(string category, string itemId)
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-standard-click2", 1.0f);
            }
            HapticsManager.Instance?.TriggerSelectionFeedback();
            
            // The category comes from the cell and is used again to decide the card's equipped
            // state and the equip action.
            ShowItemCardOverlay(category, itemId);
        }
        
        private void ShowItemCardOverlay(string category, string itemId)
        {
            if (itemCardPrefab == null)
            {
                Log.E("[WelcomeAvatarSelection] ItemCard prefab not assigned!");
                return;
            }
            
            if (overlayCardParent == null)
            {
                Log.E("[WelcomeAvatarSelection] OverlayCardParent not assigned!");
                return;
            }
            
            // The part data is looked up again by id; a null database or an unknown id logs an
            // error and opens nothing.
            var itemData = avatarPartsDatabase?.GetPartData(itemId);
            if (itemData == null)
            {
                Log.E($"[WelcomeAvatarSelection] Item data not found: {itemId}");
                return;
            }
            
            // Any open card is replaced, so only one overlay shows at a time.
            DestroyOverlayCard();
            
            currentOverlayCard = Instantiate(itemCardPrefab, overlayCardParent);
            var itemCard = currentOverlayCard.GetComponent<ItemCard>();
            
            if (itemCard != null)
            {
                itemCard.Setup(itemData);
                itemCard.HideCardBack();
                
                bool isEquipped = IsItemEquipped(category, itemId);
                // The card is told whether the item is already equipped, and its trade button is
                // hidden in this context.
                itemCard.SetAvatarCustomizerContext(isEquipped);
                itemCard.SetTradeButtonVisible(false);
                
                // The lambda keeps this tap's category and item id; it is never unsubscribed
                // because the card is destroyed with DestroyOverlayCard.
                itemCard.OnItemAdded += () => OnItemEquipPressed(category, itemId);
            }
            
            // Called after instantiation because it checks the new card's own Image.
            EnsureOverlayClickthrough();
            
            if (overlayBackground != null)
            {
                overlayBackground.SetActive(true);
            }
        }
        
        private void EnsureOverlayClickthrough()
        {
            if (overlayCardParent != null)
            {
                // Raycasts are turned off on the card parent's Image and CanvasGroup so that taps
                // outside the card reach overlayBackground's close button.
                var parentImage = overlayCardParent.GetComponent<UnityEngine.UI.Image>();
                if (parentImage != null)
                {
                    parentImage.raycastTarget = false;
                }
                
                var parentCanvasGroup = overlayCardParent.GetComponent<CanvasGroup>();
                if (parentCanvasGroup != null)
                {
                    parentCanvasGroup.blocksRaycasts = false;
                }
            }
            
            if (currentOverlayCard != null)
            {
                var cardImage = currentOverlayCard.GetComponent<UnityEngine.UI.Image>();
                if (cardImage != null)
                {
                    // A card image with alpha below 0.1 or with no sprite stops catching taps; for
                    // example, an alpha of 0.05 lets taps pass to the backdrop.
                    if (cardImage.color.a < 0.1f || cardImage.sprite == null)
                    {
                        cardImage.raycastTarget = false;
                    }
                }
            }
        }
        
        /// <summary>
        /// Shared by the backdrop, the close button and the end of OnItemEquipPressed, so each of
        /// them plays the click sound.
        /// </summary>
        private void HideOverlayCard()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("short-click1", 1.0f);
            }
            HapticsManager.Instance?.TriggerSelectionFeedback();
            
            if (overlayBackground != null)
            {
                overlayBackground.SetActive(false);
            }
            
            DestroyOverlayCard();
        }
        
        private void DestroyOverlayCard()
        {
            if (currentOverlayCard != null)
            {
                Destroy(currentOverlayCard);
                currentOverlayCard = null;
            }
        }
        
        private void OnItemEquipPressed(string category, string itemId)
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-click-mk", 1.0f);
            }
            HapticsManager.Instance?.TriggerSelectionFeedback();
            
            // Pressing the card's add action toggles the item: an equipped item is removed and any
            // other item is equipped in its category.
            if (IsItemEquipped(category, itemId))
            {
                // The character slot can never be emptied, so pressing the equipped character
                // returns early and leaves the overlay open.
                if (category == "character")
                {
                    return;
                }
                // Example: pressing S1hair1 while "hair" is S1hair1 removes the hair entry, and
                // the preview draws no hair.
                currentAvatarEquipment.Remove(category);
            }
            else
            {
                // Switching character drops any face and body entries; for example,
                // {character:S1char1, face, hair:S1hair1} with S1char3 becomes {character:S1char3,
                // hair:S1hair1}.
                if (category == "character")
                {
                    currentAvatarEquipment.Remove("face");
                    currentAvatarEquipment.Remove("body");
                }
                // Assigning by category replaces any other item in that slot, so the grid marks
                // must all be recomputed next.
                currentAvatarEquipment[category] = itemId;
            }
            
            // Order: the preview is redrawn, then every cell's mark is recomputed, because
            // equipping one item can unequip another, and only then does the overlay close.
            UpdateAvatarPreview();
            UpdateGridCellEquippedStates();
            HideOverlayCard();
        }
        
        private void UpdateGridCellEquippedStates()
        {
            foreach (var kvp in gridCellMap)
            {
                string itemId = kvp.Key;
                var gridCell = kvp.Value;
                
                if (gridCell == null) continue;
                
                var partData = avatarPartsDatabase?.GetPartData(itemId);
                if (partData != null)
                {
                    bool isEquipped = IsItemEquipped(partData.type, itemId);
                    gridCell.UpdateEquippedState(isEquipped);
                }
            }
        }
        
        private void OnNextButtonClicked()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-click-mk", 1.0f);
            }
            HapticsManager.Instance?.TriggerSelectionFeedback();
            
            if (nextButton != null)
            {
                // The button is disabled before the save starts, so further taps cannot send
                // another request while this one is pending.
                nextButton.interactable = false;
            }
            
            SaveAvatarAndNavigate();
        }
        
        private void SaveAvatarAndNavigate()
        {
            Dictionary<string, int> ownedParts = new Dictionary<string, int>();
            
            if (PlayerDataManager.Instance != null)
            {
                ownedParts = PlayerDataManager.Instance.GetOwnedAvatarParts();
            }
            
            // When no owned parts are known, every starter item is sent as owned with a quantity
            // of 1.
            if (ownedParts == null || ownedParts.Count == 0)
            {
                ownedParts = new Dictionary<string, int>();
                foreach (string itemId in STARTER_ITEMS)
                {
                    ownedParts[itemId] = 1;
                }
            }
            
            if (avatarAPIClient != null)
            {
                // Navigation waits for OnAvatarSaveSuccess or OnAvatarSaveFailed, both registered
                // on this client.
                avatarAPIClient.UpdateAvatar(currentAvatarEquipment, ownedParts);
            }
            else
            {
                Log.E("[WelcomeAvatarSelection] AvatarAPIClient not initialized!");
                NavigateToNextScene();
            }
        }
        
        private void OnAvatarSaveSuccess(Dictionary<string, string> avatarData, Dictionary<string, int> ownedParts)
        {
            if (PlayerDataManager.Instance != null)
            {
                // The data returned by the server is stored locally before the scene changes.
                PlayerDataManager.Instance.UpdateAvatarData(avatarData);
                PlayerDataManager.Instance.UpdateOwnedAvatarParts(ownedParts);
            }
            
            NavigateToNextScene();
        }
        
        private void OnAvatarSaveFailed(string errorMessage)
        {
            Log.E($"[WelcomeAvatarSelection] Failed to save avatar: {errorMessage}");
            // The welcome flow moves on even after a failed save; the equipment is then not
            // written to PlayerDataManager.
            NavigateToNextScene();
        }
        
        private void OnSkipIntroClicked()
        {
            AudioManager.Instance?.PlaySFX("button-click-mk.ogg", 1.0f);
            LorlaVo.Managers.HapticsManager.Instance?.TriggerSelectionFeedback();
            // Execute is called on the new instance's SkipIntroController with "avatar" and
            // SkipDestination.Poker; if the component is missing, the instance is created but
            // nothing is called.
            if (skipIntroOverlayPrefab != null)
                Instantiate(skipIntroOverlayPrefab).GetComponent<SkipIntroController>()?.Execute("avatar", SkipDestination.Poker);
        }

        private void NavigateToNextScene()
        {
            // Step 3 is reported before the scene load is requested, using the equipment as it
            // stands at that moment.
            TrackWelcomeStepCompleted(3, "avatar_selection");
            
            if (SceneTransitionManager.Instance != null)
            {
                SceneTransitionManager.Instance.LoadScene("WelcomeScene3", false);
            }
            else
            {
                // Without a SceneTransitionManager the step is still tracked, but the scene stays
                // where it is.
                Log.E("[WelcomeAvatarSelection] SceneTransitionManager not found!");
            }
        }
        
        private void TrackWelcomeStepCompleted(int stepNumber, string stepName)
        {
            // Example: {character:S1char1, hair:S1hair1} gives items_equipped 2, avatar_character
            // S1char1 and avatar_hair S1hair1.
            var eventParams = new Dictionary<string, object>
            {
                { "step_number", stepNumber },
                { "step_name", stepName },
                { "items_equipped", currentAvatarEquipment.Count }
            };
            
            foreach (var kvp in currentAvatarEquipment)
            {
                eventParams[$"avatar_{kvp.Key}"] = kvp.Value;
            }
            
            // No event is sent when AmplitudeManager has no instance.
            AmplitudeManager.Instance?.TrackEvent("welcome_step_completed", eventParams);
        }
    }
}
