using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using LorlaVo.Managers;
using LorlaVo.Data;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    /// <summary>
    /// Grid cell component for character avatar customization.
    /// Uses Grid.png assets (400×400 with solid background) for grid display.
    /// Displays item images, rarity backgrounds, borders, and quantity indicators.
    /// </summary>
    public class ItemCardGridCell : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private Image background;                   // Grid box background (rarity color fill)
        [SerializeField] private Transform itemHolder;               // Container for item image
        [SerializeField] private Image itemImage;                    // Actual item sprite (loads from AvatarLoader)
        [SerializeField] private Image border;                       // Rarity border overlay (colored frame)
        [SerializeField] private GameObject quantityBadge;           // Quantity indicator ("character_item-amount_black16px")
        [SerializeField] private TextMeshProUGUI quantityLabel;      // Quantity text (e.g., "4286")
        [SerializeField] private TextMeshProUGUI itemNameLabel;      // Item display name (e.g., "Baseball Cap")

        [Header("Button (for clicking)")]
        [SerializeField] private Button itemButton;                  // Cell click handler

        // Private state
        private AvatarPartsDatabase.AvatarPartData currentItemData;
        private bool isEquipped;
        private int currentQuantity;

        // Cached badge sprites (loaded once on first ShowQuantityBadge call)
        private static Sprite defaultBadgeSprite;
        private static Sprite equippedBadgeSprite;
        private static bool badgeSpritesLoaded = false;

        /// <summary>
        /// Event fired when user clicks this grid cell.
        /// Parameters: (aspect: string, itemId: string)
        /// </summary>
        public event Action<string, string> OnItemClicked;

        // Folder identity for local JiraFinal assets
        private const string JIRA_BASE = "Assets by Pages/Character Inventory/JiraFinal";

        /// <summary>
        /// Returns the folder name for an aspect.
        /// </summary>
        private static string GetFolderName(string category)
        {
            switch (category)
            {
                case "facial_hair":        return "facialhair";
                case "mouth_accessories":  return "mouthaccessories";
                case "ear_accessories":    return "earaccessories";
                case "neck_below_collar":  return "neckbelowcollar";
                case "neck_above_collar":  return "neckabovecollar";
                case "face_injuries":      return "faceinjuries";
                case "face_paint":         return "facepaint";
                default:                   return category;
            }
        }

        private void Awake()
        {
            // Ensure item image starts hidden - will be shown when sprite loads
            if (itemImage != null)
            {
                // Alpha 0 keeps the Image laid out but invisible until a sprite arrives;
                // LoadGridImage sets it back to white.
                itemImage.color = new Color(1f, 1f, 1f, 0f);
            }

            // Wire up button click
            if (itemButton != null)
            {
                itemButton.onClick.AddListener(OnCellClicked);
            }
            else
            {
                Log.W("[ItemCardGridCell] No Button component assigned! Cell won't be clickable.");
            }
        }

        private void OnDestroy()
        {
            // Clean up button listener to prevent memory leaks
            if (itemButton != null)
            {
                // Pairs with the AddListener in Awake so the button holds no delegate to this
                // destroyed cell.
                itemButton.onClick.RemoveListener(OnCellClicked);
            }
        }

        /// <summary>
        /// Sets up this grid cell with item data and display state.
        /// Called by CharacterMenuManager when populating grid.
        /// Uses Grid.png assets for consistent 400×400 sizing with all aspect types.
        /// </summary>
        /// <param name="data">Item data from AvatarPartsDatabase</param>
        /// <param name="equipped">Whether this item is currently equipped</param>
        /// <param name="quantity">How many copies owned</param>
        public void Setup(AvatarPartsDatabase.AvatarPartData data, bool equipped, int quantity)
        {
            // Null data leaves the previous item's state and visuals untouched, and clicks keep
            // reporting the previous item.
            if (data == null)
            {
                Log.E("[ItemCardGridCell] Setup called with null data!");
                return;
            }

            // Store item data
            currentItemData = data;
            isEquipped = equipped;
            currentQuantity = quantity;

            // Set item name
            if (itemNameLabel != null)
            {
                itemNameLabel.text = data.displayName;
            }

            // Load and display grid background (colored, matches rarity)
            SetGridBackground(data.rarity);

            // Load and display rarity border
            SetGridBorder(data.rarity);

            // Load item image with Grid.png support
            LoadGridImage(data.type, data.id);

            // Update quantity display
            UpdateQuantityDisplay();
        }

        /// <summary>
        /// Updates the equipped state of this cell.
        /// Called when currently worn item changes without rebuilding entire grid.
        /// </summary>
        /// <param name="equipped">True if this item is now equipped</param>
        public void UpdateEquippedState(bool equipped)
        {
            isEquipped = equipped;
            UpdateQuantityDisplay();
        }

        /// <summary>
        /// Updates the quantity display (e.g., after selling items).
        /// </summary>
        /// <param name="quantity">New quantity value</param>
        public void UpdateQuantity(int quantity)
        {
            currentQuantity = quantity;
            UpdateQuantityDisplay();
        }

        /// <summary>
        /// Sets the grid background color based on item rarity.
        /// Background is a full-size colored background (400×400).
        /// Uses the same folder structure as border.
        /// </summary>
        /// <param name="rarity">Item rarity: basic, commonblue, commonred, uncommonbrown, uncommongreen, rare, ultrarare</param>
        private void SetGridBackground(string rarity)
        {
            if (background == null) return;

            // Lower-casing makes rarity keys match regardless of case; any unrecognised key falls
            // back to the Basic folder, so a typo shows a Basic frame instead of failing. A null
            // rarity throws here, before any sprite is touched.
            string bgPath = GridBoxAssets.GetBackgroundPath(rarity.ToLower());
            Sprite bgSprite = Resources.Load<Sprite>(bgPath);

            if (bgSprite != null)
            {
                background.sprite = bgSprite;
            }
            else
            {
                Log.W($"[ItemCardGridCell] Failed to load background sprite: {bgPath}");
            }
        }

        /// <summary>
        /// Sets the grid border based on item rarity.
        /// Border is an overlay frame that matches the rarity color.
        /// </summary>
        /// <param name="rarity">Item rarity: basic, commonblue, commonred, uncommonbrown, uncommongreen, rare, ultrarare</param>
        private void SetGridBorder(string rarity)
        {
            if (border == null) return;

            // Same lower-casing as the background so both always resolve to the same rarity
            // folder; unknown keys fall back to the green Basic border.
            string borderPath = GridBoxAssets.GetBorderPath(rarity.ToLower());
            Sprite borderSprite = Resources.Load<Sprite>(borderPath);

            if (borderSprite != null)
            {
                border.sprite = borderSprite;
            }
            else
            {
                Log.W($"[ItemCardGridCell] Failed to load border sprite: {borderPath}");
            }
        }

        /// <summary>
        /// Loads the grid-sized item image (Grid.png assets, 400×400).
        /// Falls back to regular sprite if Grid.png doesn't exist.
        /// </summary>
        private void LoadGridImage(string category, string itemId)
        {
            if (itemImage == null)
            {
                Log.W("[ItemCardGridCell] itemImage is null, cannot load image!");
                return;
            }

            // Only the listed multi-word aspects map to a folder name without underscores; every
            // other aspect is used as its own folder name unchanged.
            string aspectFolder = GetFolderName(category);

            // Load the actual image via AvatarLoader
            AvatarLoader.Instance.LoadAvatarPart(aspectFolder, $"{itemId}Grid", (gridSprite) =>
            {
                if (gridSprite != null)
                {
                    // The cell may be destroyed while the load is in flight; the destroyed-object
                    // check on a Unity reference reports it as null, so this guard stops writes to
                    // a dead Image.
                    if (itemImage == null)
                    {
                        Log.E("[ItemCardGridCell] itemImage became null during async load!");
                        return;
                    }
                    itemImage.sprite = gridSprite;
                    // Restores full alpha; Awake starts the image transparent so an empty cell
                    // never flashes a stale or default sprite before loading finishes.
                    itemImage.color = Color.white;
                    itemImage.enabled = true;
                }
                else
                {
                    // Fallback to regular sprite if Grid doesn't exist
                    AvatarLoader.Instance.LoadAvatarPart(aspectFolder, itemId, (regularSprite) =>
                    {
                        if (regularSprite != null)
                        {
                            if (itemImage == null)
                            {
                                Log.E("[ItemCardGridCell] itemImage became null during fallback load!");
                                return;
                            }
                            itemImage.sprite = regularSprite;
                            itemImage.color = Color.white;
                            itemImage.enabled = true;
                        }
                        else
                        {
                            Log.W($"[ItemCardGridCell] Failed to load any image for {aspectFolder}/{itemId}");
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Ensures the badge sprites are loaded (cached for all grid cells).
        /// </summary>
        private static void EnsureBadgeSpritesLoaded()
        {
            // Static cache shared by every cell; the flag is set even if a load returned null, so
            // a missing badge asset is not retried and that state just keeps the previous sprite.
            if (badgeSpritesLoaded) return;

            // Black badge for default (owned only)
            const string BADGE_PATH_BLACK = JIRA_BASE + "/character_item-amount_black16px";
            defaultBadgeSprite = Resources.Load<Sprite>(BADGE_PATH_BLACK);

            // Red badge for equipped items
            const string BADGE_PATH_RED = JIRA_BASE + "/character_item-amount_red16px";
            equippedBadgeSprite = Resources.Load<Sprite>(BADGE_PATH_RED);

            badgeSpritesLoaded = true;
        }

        /// <summary>
        /// Updates the quantity badge visibility and label text.
        /// Shows badge if quantity > 1 OR if item is equipped.
        /// Uses the red badge sprite (equipped) or black badge sprite (default), tinted white.
        /// </summary>
        private void UpdateQuantityDisplay()
        {
            if (quantityBadge == null || quantityLabel == null) return;

            EnsureBadgeSpritesLoaded();

            // A single unequipped item shows no badge; an equipped item always shows one, even
            // with quantity 1 or 0.
            bool shouldShowBadge = currentQuantity > 1 || isEquipped;
            quantityBadge.SetActive(shouldShowBadge);

            if (shouldShowBadge)
            {
                // Four is passed as the width limit to FormatNumber, e.g. the label shows "4286"
                // for 4286 owned.
                quantityLabel.text = UtilitiesManager.FormatNumber(currentQuantity, 4);

                // Keep badge color WHITE (background)
                Image badgeImage = quantityBadge.GetComponent<Image>();
                if (badgeImage != null)
                {
                    // Swap sprite based on state: red for equipped, black for default
                    Sprite targetSprite = isEquipped ? equippedBadgeSprite : defaultBadgeSprite;
                    // If the badge sprite failed to load, the Image keeps whatever sprite and
                    // colour it had.
                    if (targetSprite != null)
                    {
                        badgeImage.sprite = targetSprite;
                        badgeImage.color = Color.white; // Always white background
                    }
                }
            }
        }

        /// <summary>
        /// Called when user clicks this item cell.
        /// Fires OnItemClicked event to notify parent UI (e.g., CharacterMenuManager).
        /// </summary>
        private void OnCellClicked()
        {
            if (currentItemData == null)
            {
                Log.W("[ItemCardGridCell] Cell clicked but no item data set!");
                return;
            }

            // The event carries the item's type and id, not the folder name, so listeners receive
            // the database keys.
            OnItemClicked?.Invoke(currentItemData.type, currentItemData.id);

            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-standard-click2", 1f);
            }
            HapticsManager.Instance?.TriggerSelectionFeedback();
        }

        [Header("Configuration")]
        [SerializeField] private bool usePixelPerfectFiltering = true;  // Use point filtering for pixel art

        // GridBoxAssets - Handle file path structure (Backgrounds + Borders)
        private static class GridBoxAssets
        {
            // Returns the full resource path for a background sprite based on rarity
            public static string GetBackgroundPath(string rarity)
            {
                string rarityFolder = GetRarityFolder(rarity);
                return $"{JIRA_BASE}/{rarityFolder}/item-frame_bkgd";
            }

            // Returns the full resource path for a border sprite based on rarity
            public static string GetBorderPath(string rarity)
            {
                // Border file names differ per rarity, so they are spelled out here instead of
                // derived from GetRarityFolder like the background path.
                switch (rarity)
                {
                    case "basic":        return $"{JIRA_BASE}/Basic/item-frame_rarity-green";
                    case "commonblue":   return $"{JIRA_BASE}/CommonBlue/item-frame_rarity-light-blue";
                    case "commonred":    return $"{JIRA_BASE}/CommonRed/item-frame_rarity-red";
                    case "uncommonbrown": return $"{JIRA_BASE}/UncommonBrown/item-frame_rarity-brown";
                    case "uncommongreen": return $"{JIRA_BASE}/UncommonGreen/item-frame_rarity-darkgreen";
                    case "rare":         return $"{JIRA_BASE}/Rare/item-frame_rarity-black";
                    case "ultrarare":    return $"{JIRA_BASE}/UltraRare/item-frame_rarity-shiny";
                    default:             return $"{JIRA_BASE}/Basic/item-frame_rarity-green";
                }
            }

            // Shared helper: Map database rarity keys to folder names
            private static string GetRarityFolder(string rarity)
            {
                switch (rarity)
                {
                    case "basic":        return "Basic";
                    case "commonblue":   return "CommonBlue";
                    case "commonred":    return "CommonRed";
                    case "uncommonbrown": return "UncommonBrown";
                    case "uncommongreen": return "UncommonGreen";
                    case "rare":         return "Rare";
                    case "ultrarare":    return "UltraRare";
                    default:             return "Basic";
                }
            }
        }
    }
}
