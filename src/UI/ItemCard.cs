/*
 * Shows one avatar part as a trading card and turns its two buttons into events for whoever holds
 * the card. Setup stores the part record, loads rarity-specific card art from Resources, fills the
 * name, description and trade value, and asks the avatar loader for the item picture, which
 * arrives later through a callback. Context setters called after Setup change the button labels
 * and trade button, and their flags carry over between Setup calls. Ultrarare cards without season
 * art cycle their background through a coroutine backed by a sprite cache shared by every card.
 * Button presses raise OnItemAdded or OnItemTraded, then play a click sound and haptic feedback.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Data;
using LorlaVo.Managers;

namespace LorlaVo.UI
{
    /// <summary>
    /// Component for one card; the same instance can be set up again with another part, so each
    /// styling step sets both branches (enable and disable, start and stop) rather than relying on
    /// a fresh prefab.
    /// </summary>
    public class ItemCard : MonoBehaviour
    {
        // ═══════════════════════════════════════════════════════════════════════════
        // CONFIGURATION
        // ═══════════════════════════════════════════════════════════════════════════
        [Header("Configuration")]
        [SerializeField] private bool usePixelPerfectFiltering = true;

        // ═══════════════════════════════════════════════════════════════════════════
        // BACKGROUND ELEMENTS
        // ═══════════════════════════════════════════════════════════════════════════
        [Header("Background Elements")]
        [SerializeField] private Image cardBackground;           // Rarity background sprite
        [SerializeField] private Image foregroundShadow;         // Shadow overlay
        [SerializeField] private Image foreground;               // Cardback overlay
        [SerializeField] private GameObject cardBack;            // Parent containing background+foreground+shadow

        // ═══════════════════════════════════════════════════════════════════════════
        // RARITY INDICATOR (Top Left)
        // ═══════════════════════════════════════════════════════════════════════════
        [Header("Rarity Indicator")]
        [SerializeField] private Image itemDot;                  // Background circle
        [SerializeField] private TextMeshProUGUI rarityDotLabel; // Letter: B, C, UC, R, UR

        // ═══════════════════════════════════════════════════════════════════════════
        // ITEM INFO
        // ═══════════════════════════════════════════════════════════════════════════
        [Header("Item Info")]
        [SerializeField] private TextMeshProUGUI itemNameText;   // Item name
        [SerializeField] private Transform itemHolder;           // Container for item icon
        [SerializeField] private Image itemImage;                // Item sprite

        // ═══════════════════════════════════════════════════════════════════════════
        // RARITY BOX (Bottom Left) - Shows value/worth
        // ═══════════════════════════════════════════════════════════════════════════
        [Header("Rarity Box")]
        [SerializeField] private GameObject rarityBox;           // Entire box GameObject
        [SerializeField] private Image rarityBoxBackground;      // Box background
        [SerializeField] private TextMeshProUGUI rarityValue;    // Rarity number
        [SerializeField] private TextMeshProUGUI tradeValue;     // Trade value number
        [SerializeField] private TextMeshProUGUI tradeIcon;      // Trade currency icon

        // ═══════════════════════════════════════════════════════════════════════════
        // BUTTONS
        // ═══════════════════════════════════════════════════════════════════════════
        [Header("Buttons")]
        [SerializeField] private Button addButton;               // Add/wear button
        [SerializeField] private TextMeshProUGUI addButtonLabel; // "WEAR" / "REMOVE" / "KEEP"
        [SerializeField] private Button tradeButton;             // Trade button
        [SerializeField] private TextMeshProUGUI tradeButtonLabel; // Trade button text

        // ═══════════════════════════════════════════════════════════════════════════
        // DESCRIPTION
        // ═══════════════════════════════════════════════════════════════════════════
        [Header("Description")]
        [SerializeField] private Image itemDescriptionBorder;    // Description box background (188x82)
        [SerializeField] private TextMeshProUGUI descriptionText; // Flavour text

        // ═══════════════════════════════════════════════════════════════════════════
        // SEASON MARKER (Optional indicator)
        // ═══════════════════════════════════════════════════════════════════════════
        [Header("Season")]
        [Tooltip("Shown only on season-2 items.")]
        [SerializeField] private GameObject seasonMarker;        // Season 2 indicator (optional)

        // ═══════════════════════════════════════════════════════════════════════════
        // SERIAL NUMBER (Optional - for tracking item ownership)
        // ═══════════════════════════════════════════════════════════════════════════
        [Header("Serial Number")]
        [SerializeField] private TextMeshProUGUI serialNumberLabel; // Serial number display e.g. "1234 / 5000" (optional)

        /// <summary>
        /// Last record passed to a non-null Setup; SetupRarityStyling reads its season and the
        /// trade handler reads its trade value, so it stays null until the first successful Setup.
        /// </summary>
        private AvatarPartsDatabase.AvatarPartData itemData;
        /// <summary>
        /// Set to true by SetAvatarCustomizerContext and set back to false nowhere in this class,
        /// so a card that has been in customizer context keeps the WEAR/REMOVE labels through later
        /// Setup calls.
        /// </summary>
        private bool isFromAvatarCustomizer = false;
        private bool isItemEquipped = false;
        private int currentQuantity = 1;

        /// <summary>
        /// Raised with no arguments when the add button is pressed, before the click sound and
        /// haptics.
        /// </summary>
        public event System.Action OnItemAdded;
        /// <summary>
        /// Carries the trade value of the current record; not raised at all if no record has been
        /// set.
        /// </summary>
        public event System.Action<long> OnItemTraded;

        // ═══════════════════════════════════════════════════════════════════════════
        // ANIMATION STATE
        // ═══════════════════════════════════════════════════════════════════════════
        private Coroutine ultrarareAnimationCoroutine;
        /// <summary>
        /// Index of the background frame last shown by the animation coroutine, reset to 0 each
        /// time the coroutine starts.
        /// </summary>
        private int currentAnimationFrame = 0;
        /// <summary>
        /// Root Resources folder for all rarity art; each rarity adds its own subfolder under it.
        /// </summary>
        private const string JIRA_BASE = "Assets by Pages/Character Inventory/JiraFinal";

        // Cached PNG frames for ultrarare background animation
        private static readonly string[] ULTRARARE_BG_FRAMES = new string[]
        {
            JIRA_BASE + "/UltraRare/trading-card-shiny_sec1",
            JIRA_BASE + "/UltraRare/trading-card-shiny_sec2",
            JIRA_BASE + "/UltraRare/trading-card-shiny_sec3",
            JIRA_BASE + "/UltraRare/trading-card-shiny_sec4",
            JIRA_BASE + "/UltraRare/trading-card-shiny_sec5",
            JIRA_BASE + "/UltraRare/trading-card-shiny_sec6",
        };
        /// <summary>
        /// Static, so the ultrarare frames are loaded once and shared by every card instance; it
        /// stays null until the first animation starts.
        /// </summary>
        private static Sprite[] cachedUltrarareFrames;

        // ═══════════════════════════════════════════════════════════════════════════
        // RARITY ASSET HELPERS
        // ═══════════════════════════════════════════════════════════════════════════

        private static class RarityAssets
        {
            /// <summary>
            /// Maps a lowercase rarity key to its art subfolder and file prefix, e.g. "rare" gives
            /// ("Rare", "tc-black"), which SetupRarityStyling turns into paths such as
            /// Rare/tc-black_back-texture-230x320. Any unknown key, including a mixed-case one,
            /// falls back to the Basic art.
            /// </summary>
            public static (string folder, string prefix) GetRarityConfig(string rarity)
            {
                switch (rarity)
                {
                    case "basic": return ("Basic", "tc-lightgreen");
                    case "commonblue": return ("CommonBlue", "tc-blue");
                    case "commonred": return ("CommonRed", "tc-red");
                    case "uncommonbrown": return ("UncommonBrown", "tc-brown");
                    case "uncommongreen": return ("UncommonGreen", "tc-darkgreen");
                    case "rare": return ("Rare", "tc-black");
                    case "ultrarare": return ("UltraRare", "tc-shiny");
                    default: return ("Basic", "tc-lightgreen");
                }
            }
        }

        // Map category to Jira folder name
        private static string GetFolderName(string category)
        {
            // Strips underscores only for the listed categories, e.g. "facial_hair" becomes
            // "facialhair"; any other category, including an unknown one, passes through unchanged
            // as the folder name.
            switch (category)
            {
                case "facial_hair": return "facialhair";
                case "mouth_accessories": return "mouthaccessories";
                case "ear_accessories": return "earaccessories";
                case "neck_below_collar": return "neckbelowcollar";
                case "neck_above_collar": return "neckabovecollar";
                case "face_injuries": return "faceinjuries";
                case "face_paint": return "facepaint";
                default: return category;
            }
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // UNITY LIFECYCLE
        // ═══════════════════════════════════════════════════════════════════════════

        private void Awake()
        {
            // Listeners are added once per component lifetime here and removed in OnDestroy, so
            // reusing the card through repeated Setup calls never stacks duplicate handlers.
            if (addButton != null)
            {
                addButton.onClick.AddListener(OnAddButtonPressed);
            }
            if (tradeButton != null)
            {
                tradeButton.onClick.AddListener(OnTradeButtonPressed);
            }
        }

        /// <summary>
        /// Start runs once, after Awake and before the first frame, so a ShowCardBack call made
        /// right after the card is instantiated is undone here.
        /// </summary>
        private void Start()
        {

            // Warn if ItemCardController is also on this GameObject (causes conflicts)
            if (GetComponent<ItemCardController>() != null)
            {
                Utilities.Log.W("[ItemCard] Both ItemCard and ItemCardController are on the same GameObject! This causes conflicts. Remove ItemCardController for PlayerPersonalisation context.");
            }

            // Ensure card back is hidden by default
            HideCardBack();
        }

        /// <summary>
        /// Clearing the stored handle matters as well as stopping: re-enabling the card does not
        /// restart the animation, only a later Setup of an ultrarare item does.
        /// </summary>
        private void OnDisable()
        {
            // Reset animation state when disabled (for object pool safety)
            StopUltrarareAnimation();
        }

        /// <summary>
        /// Stops the animation and detaches the exact handlers added in Awake.
        /// </summary>
        private void OnDestroy()
        {
            StopUltrarareAnimation();

            if (addButton != null)
            {
                addButton.onClick.RemoveListener(OnAddButtonPressed);
            }
            if (tradeButton != null)
            {
                tradeButton.onClick.RemoveListener(OnTradeButtonPressed);
            }
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // PUBLIC SETUP METHODS
        // ═══════════════════════════════════════════════════════════════════════════

        public void Setup(AvatarPartsDatabase.AvatarPartData data)
        {
            // Null data leaves every field and visual as the previous Setup left them.
            if (data == null)
            {
                Utilities.Log.E("[ItemCard] Setup called with null data!");
                return;
            }

            // Must be assigned before SetupRarityStyling, which reads the season from this field
            // to choose between season art and rarity art.
            itemData = data;

            // Setup rarity styling (dot + background)
            SetupRarityStyling(data.rarity);

            // Set item name
            if (itemNameText != null)
            {
                itemNameText.text = data.displayName;
            }

            // Load item image
            LoadItemImage(data.type, data.id);

            // Set rarity box values
            if (rarityValue != null)
            {
                // The rarity number is hidden on every Setup; this class never shows it again.
                rarityValue.gameObject.SetActive(false);
            }

            if (tradeValue != null)
            {
                // Trade value goes through FormatNumber; the button decision below uses the raw
                // value, so zero or negative values show a number but offer no trade.
                tradeValue.text = FormatNumber(data.tradeValue);
            }

            // Set description text
            if (descriptionText != null)
            {
                descriptionText.text = data.flavourText;
            }

            // Serial number display - hidden by default, can be enabled via SetSerialNumber()
            HideSerialNumber();

            // A card is not tradable if it is basic or worth nothing. Otherwise the button is
            // shown again, so a reused card that was hidden becomes tradable.
            if (data.rarity.ToLower() == "basic" || data.tradeValue <= 0)
            {
                SetTradeButtonVisible(false);
            }
            else
            {
                SetTradeButtonVisible(true);
            }

            UpdateAddButtonText();
            // Runs last, after UpdateAddButtonText, so a label set earlier by SetSelectionContext
            // is already overwritten by then; selection context has to be applied after Setup.
            Season2CardArt.ApplySeasonMarker(seasonMarker, data.season);
        }

        /// <summary>
        /// Switches the add button to WEAR/REMOVE labels from now on; it can be called before or
        /// after Setup, because Setup keeps these flags.
        /// </summary>
        public void SetAvatarCustomizerContext(bool isEquipped)
        {
            isFromAvatarCustomizer = true;
            isItemEquipped = isEquipped;
            UpdateAddButtonText();
        }

        /// <summary>
        /// Only changes the label if customizer context was set before; otherwise the label stays
        /// KEEP.
        /// </summary>
        public void UpdateEquippedState(bool isEquipped)
        {
            isItemEquipped = isEquipped;
            UpdateAddButtonText();
        }

        public void SetQuantity(int qty)
        {
            currentQuantity = qty;
        }

        /// <summary>
        /// Card back visibility is independent of Setup, which neither shows nor hides it.
        /// </summary>
        public void HideCardBack()
        {
            if (cardBack != null)
            {
                cardBack.SetActive(false);
            }
        }

        public void ShowCardBack()
        {
            if (cardBack != null)
            {
                cardBack.SetActive(true);
            }
        }


        /// <summary>
        /// This hides the trade button until a later Setup of a tradable item shows it again. A
        /// null buttonText throws at ToUpper.
        /// </summary>
        public void SetSelectionContext(string buttonText = "Select")
        {
            // Hides the trade button without touching the add button's click handler, which still
            // raises OnItemAdded.
            if (tradeButton != null)
                tradeButton.gameObject.SetActive(false);

            if (addButtonLabel != null)
                addButtonLabel.text = buttonText.ToUpper();
        }

        /// <summary>
        /// Thin wrapper that Setup also uses; any later Setup recomputes visibility and overrides a
        /// value set here.
        /// </summary>
        public void SetTradeButtonVisible(bool visible)
        {
            if (tradeButton != null)
                tradeButton.gameObject.SetActive(visible);
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // SERIAL NUMBER METHODS
        // ═══════════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Displays serial number for limited distribution items.
        /// Format: "1234 / 5000" (serial number / total distributed).
        /// </summary>
        /// <param name="serialNumber">This item's serial number (1, 2, 3...)</param>
        /// <param name="totalDistributed">Total number distributed</param>
        public void SetSerialNumber(int serialNumber, int totalDistributed)
        {
            // Without a label assigned, nothing happens, including no hiding.
            if (serialNumberLabel == null) return;

            // Only show if item has been distributed (serialNumber > 0)
            if (serialNumber > 0 && totalDistributed > 0)
            {
                // Example: serialNumber 1234 and totalDistributed 5000 are each formatted and
                // joined as "<serial> / <max>"; a zero or negative value in either argument hides
                // the label instead.
                string serial = UtilitiesManager.FormatNumberWithCommas(serialNumber);
                string max = UtilitiesManager.FormatNumberWithCommas(totalDistributed);
                serialNumberLabel.text = $"{serial} / {max}";
                serialNumberLabel.gameObject.SetActive(true);
            }
            else
            {
                serialNumberLabel.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Hides the serial number display.
        /// </summary>
        public void HideSerialNumber()
        {
            if (serialNumberLabel != null)
            {
                serialNumberLabel.gameObject.SetActive(false);
            }
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // RARITY STYLING
        // ═══════════════════════════════════════════════════════════════════════════

        private void SetupRarityStyling(string rarity)
        {
            // Lowercased once here and passed on, so the key switches and the ultrarare checks
            // below all compare lowercase keys.
            string rarityLower = rarity.ToLower();
            var (folder, prefix) = RarityAssets.GetRarityConfig(rarityLower);

            string basePath = JIRA_BASE + "/" + folder;
            // With season art, only the background and description box come from Season2CardArt;
            // the foreground, shadow, rarity box and dot still come from the rarity folder.
            bool usesSeasonCardArt = itemData != null && Season2CardArt.UsesSeasonCardArt(itemData.season);

            // Background - with animation for ultrarare (per-frame cardBackground, static parts for others)
            if (cardBackground != null)
            {
                // Season art wins over the ultrarare animation, so a season ultrarare card shows a
                // static background.
                if (usesSeasonCardArt)
                {
                    StopUltrarareAnimation();
                    SetSprite(cardBackground, Season2CardArt.GetCardBackgroundPath(rarityLower));
                }
                else if (rarityLower == "ultrarare")
                {
                    // Sets frame 0 immediately so the card is not blank while the frames load; the
                    // coroutine then takes over the same Image.
                    SetSprite(cardBackground, ULTRARARE_BG_FRAMES[0]);
                    StartUltrarareAnimation();
                }
                else
                {
                    // For any rarity other than ultrarare, a previous animation is stopped so a
                    // card reused from ultrarare to a lower rarity keeps this sprite.
                    StopUltrarareAnimation();
                    SetSprite(cardBackground, basePath + "/" + prefix + "_back-texture-230x320");
                }
            }

            // Foreground (Cardback) - ultrarare uses black
            if (foreground != null)
            {
                // Ultrarare uses the black cardback from its own folder; every other rarity uses
                // the beige one.
                if (rarityLower == "ultrarare")
                {
                    SetSprite(foreground, basePath + "/" + prefix + "_black-cardback-206x296");
                }
                else
                {
                    SetSprite(foreground, basePath + "/" + prefix + "_beige-cardback-206x296");
                }
            }

            // Shadow - hide for ultrarare (shiny cards don't need shadow)
            if (foregroundShadow != null)
            {
                // The shadow is re-enabled for non-ultrarare rarities because a reused card may
                // have had it disabled by an earlier ultrarare Setup.
                if (rarityLower == "ultrarare")
                {
                    foregroundShadow.enabled = false;
                }
                else
                {
                    foregroundShadow.enabled = true;
                    SetSprite(foregroundShadow, basePath + "/" + prefix + "_shadow-cardback-206x296");
                }
            }

            // Rarity box background
            if (rarityBoxBackground != null)
            {
                // Only the background sprite is set here; the rarity box GameObject itself is
                // never shown or hidden by this class.
                SetSprite(rarityBoxBackground, basePath + "/" + prefix + "_rarityboxes-188x20");
            }

            // Description border
            if (itemDescriptionBorder != null)
            {
                // Season art and rarity art both feed the same border Image, so the size is forced
                // afterwards to keep one fixed box size whichever sprite is used.
                string descriptionPath = usesSeasonCardArt
                    ? Season2CardArt.GetDescriptionBoxPath(rarityLower)
                    : basePath + "/" + prefix + "_descriptionboxes-188x82";
                SetSprite(itemDescriptionBorder, descriptionPath);
                // Applied on every Setup, overriding any size from the prefab or from the loaded
                // sprite.
                itemDescriptionBorder.rectTransform.sizeDelta = new Vector2(188, 82);
            }

            // Rarity dot background
            if (itemDot != null)
            {
                // For rarity "rare" this loads Rare/tc-black_circle-30x30 under the base folder.
                SetSprite(itemDot, basePath + "/" + prefix + "_circle-30x30");
            }

            // Rarity dot label text
            UpdateRarityDotLabel(rarityLower);

            // Text colors per rarity (light text on ultrarare)
            ApplyRarityTextStyling(rarityLower);
        }

        /// <summary>
        /// Sets the short rarity code and one text colour shared by the dot, trade value, trade
        /// icon and serial label; the rarity value gets the colour too, even though Setup hides it.
        /// </summary>
        private void UpdateRarityDotLabel(string rarity)
        {
            if (rarityDotLabel == null)
            {
                return;
            }

            // Lowercases again so the method gives the same result if called with mixed case;
            // unknown keys show "B", matching the Basic art fallback.
            string rarityLower = rarity.ToLower();
            switch (rarityLower)
            {
                case "basic":
                    rarityDotLabel.text = "B";
                    break;
                case "commonblue":
                case "commonred":
                    rarityDotLabel.text = "C";
                    break;
                case "uncommonbrown":
                case "uncommongreen":
                    rarityDotLabel.text = "UC";
                    break;
                case "rare":
                    rarityDotLabel.text = "R";
                    break;
                case "ultrarare":
                    rarityDotLabel.text = "UR";
                    break;
                default:
                    rarityDotLabel.text = "B";
                    break;
            }

            Color color;
            // Two fixed colours: one for ultrarare, one for all other rarities.
            string colorHex = rarityLower == "ultrarare" ? "#130F21" : "#FFFEEF";
            if (ColorUtility.TryParseHtmlString(colorHex, out color))
            {
                rarityDotLabel.color = color;
                if (rarityValue != null)
                {
                    rarityValue.color = color;
                }
                if (tradeValue != null)
                {
                    tradeValue.color = color;
                }
                if (tradeIcon != null)
                {
                    tradeIcon.color = color;
                }
                if (serialNumberLabel != null)
                {
                    serialNumberLabel.color = color;
                }
            }
        }

        /// <summary>
        /// Colours the name and description text. It compares the key exactly, so it expects the
        /// lowercased key SetupRarityStyling passes.
        /// </summary>
        private void ApplyRarityTextStyling(string rarity)
        {
            Color nameColor, descColor;
            if (rarity == "ultrarare")
            {
                // If the hex string failed to parse, the colour falls back to white.
                nameColor = ColorUtility.TryParseHtmlString("#FEFDEE", out Color wc) ? wc : Color.white;
                descColor = ColorUtility.TryParseHtmlString("#FEFDEE", out Color wc2) ? wc2 : Color.white;
            }
            else
            {
                // Fixed name colour built from 0-255 channel values divided by 255.
                nameColor = new Color(0f, 69f / 255f, 66f / 255f, 1f);
                descColor = Color.black;
            }

            if (itemNameText != null)
            {
                itemNameText.color = nameColor;
            }
            if (descriptionText != null)
            {
                descriptionText.color = descColor;
            }
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // ULTRARARE ANIMATION (per-frame cardBackground only, static parts unchanged)
        // ═══════════════════════════════════════════════════════════════════════════

        private void StartUltrarareAnimation()
        {
            // Stopping first guarantees at most one animation coroutine per card even if Setup
            // runs twice on ultrarare items.
            StopUltrarareAnimation();
            ultrarareAnimationCoroutine = StartCoroutine(UltrarareAnimationCoroutine());
        }

        private void StopUltrarareAnimation()
        {
            // Only the handle this card stored is stopped, so other cards' animations are
            // unaffected.
            if (ultrarareAnimationCoroutine != null)
            {
                StopCoroutine(ultrarareAnimationCoroutine);
                ultrarareAnimationCoroutine = null;
            }
        }

        /// <summary>
        /// Loads all frames on first use and returns the same array afterwards; a frame that failed
        /// to load stays null in the cache and is skipped by the coroutine.
        /// </summary>
        private static Sprite[] GetUltrarareFrames()
        {
            if (cachedUltrarareFrames == null)
            {
                cachedUltrarareFrames = new Sprite[ULTRARARE_BG_FRAMES.Length];
                for (int i = 0; i < ULTRARARE_BG_FRAMES.Length; i++)
                {
                    cachedUltrarareFrames[i] = Resources.Load<Sprite>(ULTRARARE_BG_FRAMES[i]);
                }
            }
            return cachedUltrarareFrames;
        }

        /// <summary>
        /// Loops until stopped, advancing one frame every 0.3 seconds; one WaitForSeconds instance
        /// is reused for every wait.
        /// </summary>
        private System.Collections.IEnumerator UltrarareAnimationCoroutine()
        {
            // The first loop pass runs as soon as StartCoroutine is called, moving straight to
            // index 1, so frame 0 next appears when the cycle wraps: with six frames, indices go
            // 1,2,3,4,5,0,1 and so on.
            currentAnimationFrame = 0;

            Sprite[] frames = GetUltrarareFrames();
            WaitForSeconds frameWait = new WaitForSeconds(0.3f);
            while (true)
            {
                // Modulo keeps the index within the array, e.g. (5 + 1) % 6 = 0.
                currentAnimationFrame = (currentAnimationFrame + 1) % frames.Length;
                if (cardBackground != null && frames[currentAnimationFrame] != null)
                {
                    cardBackground.sprite = frames[currentAnimationFrame];
                    cardBackground.color = Color.white;
                }
                yield return frameWait;
            }
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // ASSET LOADING
        // ═══════════════════════════════════════════════════════════════════════════

        private void LoadItemImage(string category, string itemId)
        {
            // Without an image target the loader is never called, so nothing else here depends on
            // this step.
            if (itemImage == null)
            {
                Utilities.Log.W($"[ItemCard] itemImage is null, cannot load image!");
                return;
            }

            // Making the image fully transparent hides the previous item's sprite until a new one
            // arrives; if both loads fail it stays invisible.
            itemImage.color = new Color(1f, 1f, 1f, 0f);
            string folderName = GetFolderName(category);
            // First tries a card-specific variant named with the id plus "Card", e.g. "hat01Card"
            // in the mapped folder.
            AvatarLoader.Instance.LoadAvatarPart(folderName, itemId + "Card", (cardSprite) =>
            {
                if (cardSprite != null)
                {
                    itemImage.sprite = cardSprite;
                    itemImage.color = Color.white;
                }
                else
                {
                    // Fallback to the plain part sprite with the bare id, requested only after the
                    // card variant comes back null.
                    AvatarLoader.Instance.LoadAvatarPart(folderName, itemId, (regularSprite) =>
                    {
                        if (regularSprite != null)
                        {
                            itemImage.sprite = regularSprite;
                            itemImage.color = Color.white;
                        }
                        else
                        {
                            Utilities.Log.W($"[ItemCard] Failed to load any image for {folderName}/{itemId}");
                        }
                    });
                }
            });
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // BUTTON HANDLERS
        // ═══════════════════════════════════════════════════════════════════════════

        private void UpdateAddButtonText()
        {
            // The KEEP label applies to every card whose customizer flag is still false.
            if (addButtonLabel == null)
            {
                return;
            }

            if (isFromAvatarCustomizer)
            {
                addButtonLabel.text = isItemEquipped ? "REMOVE" : "WEAR";
                return;
            }
            
            addButtonLabel.text = "KEEP";
        }

        /// <summary>
        /// Raises OnItemAdded whatever the label says (WEAR, REMOVE, KEEP or a selection text);
        /// subscribers have to interpret the context themselves.
        /// </summary>
        private void OnAddButtonPressed()
        {
            // Invoke event first, before feedback
            OnItemAdded?.Invoke();

            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-standard-click2");
            }
            
            // Play selection feedback when card is equipped/toggled
            HapticsManager.Instance?.TriggerSelectionFeedback();
        }

        private void OnTradeButtonPressed()
        {
            // Guard for presses before any successful Setup.
            if (itemData == null) return;

            // Passes the raw stored trade value, not the formatted text shown on the card.
            OnItemTraded?.Invoke(itemData.tradeValue);

            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-standard-click2");
            }

            // Play selection feedback when card is traded
            HapticsManager.Instance?.TriggerSelectionFeedback();
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // UTILITIES
        // ═══════════════════════════════════════════════════════════════════════════

        private void SetSprite(Image image, string resourcePath)
        {
            if (image == null)
            {
                return;
            }

            // Loads synchronously from Resources using the path as given, with no extension.
            Sprite sprite = Resources.Load<Sprite>(resourcePath);
            if (sprite != null)
            {
                image.sprite = sprite;
                image.color = Color.white;  // Ensure visible
            }
            else
            {
                // On failure the Image keeps whatever sprite it had, so a reused card can still
                // show the previous rarity's art for that part.
                Utilities.Log.W($"[ItemCard] Failed to load sprite: {resourcePath}");
            }
        }

        /// <summary>
        /// Delegates to UtilitiesManager.FormatNumber with 4 as its second argument; the result is
        /// only used for display.
        /// </summary>
        private string FormatNumber(long number)
        {
            return UtilitiesManager.FormatNumber(number, 4);
        }
    }
}
