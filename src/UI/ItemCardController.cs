using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using Newtonsoft.Json;
using LorlaVo.Data;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using Log = LorlaVo.Utilities.Log;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controls individual item card display in the inventory preview.
    /// Shows item icon, name, rarity, trade value, etc.
    /// </summary>
    public class ItemCardController : MonoBehaviour
    {
        #region Inspector References
        
        [Header("Item Display")]
        [SerializeField] private Image itemIcon;
        [SerializeField] private Image rarityBackground;
        [SerializeField] private Image rarityBoxBackground;
        [SerializeField] private Image itemDot;
        [SerializeField] private TMP_Text rarityDotLabel;
        [SerializeField] private TMP_Text rarityValueLabel;
        [SerializeField] private TMP_Text itemNameLabel;

        [Header("Card Back (for reveal animation)")]
        [SerializeField] private GameObject cardBack;
        [SerializeField] private Image cardBackImage;
        [SerializeField] private CanvasGroup cardBackCanvasGroup;

        [Header("Trade Display")]
        [SerializeField] private TMP_Text tradeValueLabel;
        [SerializeField] private TMP_Text tradeIcon;

        [Header("Serial Number")]
        [SerializeField] private TMP_Text serialNumberLabel;

        [Header("Description")]
        [SerializeField] private Image itemDescriptionBorder;
        [SerializeField] private TMP_Text descriptionText;

        [Header("Season")]
        [Tooltip("Shown only on season-2 items. Leave unassigned for cards that don't need it.")]
        [SerializeField] private GameObject seasonMarker;

        [Header("Buttons")]
        [SerializeField] private Button addButton;
        [SerializeField] private Button tradeButton;

        [Header("Events")]
        public UnityEvent OnItemAdded;
        public UnityEvent<long> OnItemTraded;
        
        #endregion
        
        #region Properties
        
        public AvatarItemData ItemData { get; private set; }
        private AvatarItemData deferredItemData;

        private CanvasGroup contentCanvasGroup;
        
        #endregion
        
        #region Private Fields
        
        // JIRA graphics base path
        private const string JIRA_BASE = "Assets by Pages/Character Inventory/JiraFinal";
        
        // Animation state tracking
        private Coroutine ultrarareAnimationCoroutine;
        private int currentAnimationFrame = 0;

        private static readonly string[] ULTRARARE_BG_FRAMES = new string[]
        {
            JIRA_BASE + "/UltraRare/trading-card-shiny_sec1",
            JIRA_BASE + "/UltraRare/trading-card-shiny_sec2",
            JIRA_BASE + "/UltraRare/trading-card-shiny_sec3",
            JIRA_BASE + "/UltraRare/trading-card-shiny_sec4",
            JIRA_BASE + "/UltraRare/trading-card-shiny_sec5",
            JIRA_BASE + "/UltraRare/trading-card-shiny_sec6"
        };

        // Load the 6 ultrarare frames once and share them across every ultrarare card.
        private static Sprite[] cachedUltrarareFrames;

        // All per-rarity JIRA assets share the same config: subfolder + file prefix
        private static (string folder, string prefix) GetRarityConfig(string rarity) => rarity switch
        {
            "basic"       => ("Basic",       "tc-lightgreen"),
            "commonblue"  => ("CommonBlue",   "tc-blue"),
            "commonred"   => ("CommonRed",    "tc-red"),
            "uncommonbrown"  => ("UncommonBrown", "tc-brown"),
            "uncommongreen"  => ("UncommonGreen", "tc-darkgreen"),
            "rare"        => ("Rare",         "tc-black"),
            "ultrarare"   => ("UltraRare",    "tc-shiny"),
            _             => ("Basic",        "tc-lightgreen")
        };

        #endregion
        
        #region Unity Lifecycle
        
        /// <summary>
        /// The card starts hidden. When a card back and its CanvasGroup are both assigned, the back
        /// covers the content; otherwise the whole card's CanvasGroup is faded to 0 until Setup
        /// reveals it.
        /// </summary>
        void Awake()
        {
            // Hide all content initially until Setup is called with proper data
            // This prevents flash of generic content when animation clones the item
            HideContentUntilSetup();

            // Card back covers the content while we wait for setup to complete
            if (cardBack != null && cardBackCanvasGroup != null)
            {
                cardBack.SetActive(true);
                cardBackCanvasGroup.alpha = 1f;
                cardBackCanvasGroup.blocksRaycasts = true;
            }
            else
            {
                // No dedicated card back assigned — fall back to fading whole content
                // CanvasGroup is optional on the prefab; add it when needed.
                contentCanvasGroup = GetComponent<CanvasGroup>();
                if (contentCanvasGroup == null)
                {
                    // Added at runtime so the fade-in reveal path always has a CanvasGroup to
                    // drive.
                    contentCanvasGroup = gameObject.AddComponent<CanvasGroup>();
                }
                contentCanvasGroup.alpha = 0f;
            }

            // Public events may be null when the component is added from code rather than
            // serialized. Creating them here lets listeners be attached before any button press.
            if (OnItemAdded == null)
            {
                OnItemAdded = new UnityEvent();
            }
            if (OnItemTraded == null)
            {
                OnItemTraded = new UnityEvent<long>();
            }

            if (addButton != null)
            {
                addButton.onClick.AddListener(OnAddButtonPressed);

                // Uppercase ADD button text
                TMP_Text btnText = addButton.GetComponentInChildren<TMP_Text>();
                // This uppercases whatever label text the prefab holds, once, at Awake.
                if (btnText != null) btnText.text = btnText.text.ToUpper();
            }

            if (tradeButton != null)
            {
                tradeButton.onClick.AddListener(OnTradeButtonPressed);
            }
        }

        /// <summary>
        /// Unity stops coroutines on disable anyway. Clearing the handle here keeps
        /// StopUltrarareAnimation from acting on a dead coroutine later.
        /// </summary>
        void OnDisable()
        {
            // Stop animations when GameObject is disabled
            StopUltrarareAnimation();
        }
        
        void OnDestroy()
        {
            // Stop animations before destroying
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
        
        #endregion
        
        #region Public Methods
        
        /// <summary>
        /// Setup this card with item data and load appropriate sprites.
        /// </summary>
        public void Setup(AvatarItemData itemData)
        {
            if (itemData == null)
            {
                Log.E("[ItemCard] Cannot setup with null itemData!");
                return;
            }
            
            ItemData = itemData;
            
            // For animated items: keep card back visible until spin is complete
            // For non-animated items: reveal content and card back together
            if (deferredItemData == null)
            {
                // Not an animated item - reveal everything together
                if (cardBack != null)
                {
                    cardBack.SetActive(false);
                }
                if (contentCanvasGroup != null)
                {
                    contentCanvasGroup.alpha = 1f;
                }
            }
            
            // Set item name
            if (itemNameLabel != null)
            {
                itemNameLabel.text = itemData.displayName;
            }
            
            // Load rarity background
            if (rarityBackground != null)
            {
                LoadRarityBackground(itemData.rarity, Season2CardArt.UsesSeasonCardArt(itemData.season));
            }
            
            // Set rarity dot label
            UpdateRarityDotLabel(itemData.rarity);
            
            // Apply shared rarity box + dot sprites
            LoadRarityBoxAndDot(itemData.rarity);
            
            // Hide the small rarity value label; we use the trade value block instead
            if (rarityValueLabel != null)
            {
                rarityValueLabel.gameObject.SetActive(false);
            }

            // Set trade value label (stylized number)
            if (tradeValueLabel != null)
            {
                tradeValueLabel.text = UtilitiesManager.FormatNumber(itemData.tradeValue);
            }
            
            // Set serial number
            if (serialNumberLabel != null)
            {
                if (itemData.HasSerialNumber)
                {
                    // Format with commas: "1,274 / 10,000"
                    string serialFormatted = UtilitiesManager.FormatNumberWithCommas(itemData.serialNumber);
                    string totalFormatted = UtilitiesManager.FormatNumberWithCommas(itemData.totalInCirculation);
                    serialNumberLabel.text = $"{serialFormatted} / {totalFormatted}";
                    serialNumberLabel.gameObject.SetActive(true);
                }
                else
                {
                    serialNumberLabel.gameObject.SetActive(false);
                }
            }
            
            // Set description
            if (descriptionText != null)
            {
                descriptionText.text = itemData.description ?? "Item description here";
            }

            // Load description box border based on rarity
            if (itemDescriptionBorder != null)
            {
                // Lowercased but not trimmed, unlike the background and box paths. A rarity with
                // surrounding spaces therefore gets Basic description art.
                string rarity = itemData.rarity?.ToLower() ?? "basic";
                string folder;
                string prefix;
                if (Season2CardArt.UsesSeasonCardArt(itemData.season))
                {
                    string spritePath = Season2CardArt.GetDescriptionBoxPath(rarity);
                    Sprite boxSprite = Resources.Load<Sprite>(spritePath);
                    if (boxSprite != null)
                    {
                        itemDescriptionBorder.sprite = boxSprite;
                        itemDescriptionBorder.color = Color.white;
                    }
                    // Size is forced to 188x82 even when the sprite is missing, so the layout
                    // stays fixed regardless of which art loaded.
                    itemDescriptionBorder.rectTransform.sizeDelta = new Vector2(188f, 82f);
                }
                else
                {
                    (folder, prefix) = GetRarityConfig(rarity);
                    string spritePath = $"{JIRA_BASE}/{folder}/{prefix}_descriptionboxes-188x82";
                    Sprite boxSprite = Resources.Load<Sprite>(spritePath);
                    if (boxSprite != null)
                    {
                        itemDescriptionBorder.sprite = boxSprite;
                        itemDescriptionBorder.color = Color.white;
                    }
                    itemDescriptionBorder.rectTransform.sizeDelta = new Vector2(188f, 82f);
                }
            }
            
            // Load item icon
            // Currency bundles credit chips + flash instead of an item;
            // check for them before the plain currency branch since both carry currency fields.
            if (itemData.IsCurrencyBundle)
            {
                // IsCurrencyBundle covers both plain currency and bundles. A card counts as a real
                // bundle when its category says so or when it carries both chips and flash;
                // anything else falls to the single-currency branch.
                if (itemData.category == "currency_bundle" || (itemData.currencyChips > 0 && itemData.currencyFlash > 0))
                {
                    LoadCurrencyBundleIcon(itemData);
                    if (itemNameLabel != null)
                    {
                        // Capitalises only the first letter of the tier, e.g. "gold" becomes "Gold
                        // Bundle"; an empty or null tier gives "Currency Bundle".
                        string tierName = !string.IsNullOrEmpty(itemData.bundleTier)
                            ? char.ToUpper(itemData.bundleTier[0]) + itemData.bundleTier.Substring(1)
                            : "Currency";
                        itemNameLabel.text = $"{tierName} Bundle";
                    }
                    if (tradeValueLabel != null)
                    {
                        string chipsText = UtilitiesManager.FormatNumber(itemData.currencyChips);
                        string flashText = UtilitiesManager.FormatNumber(itemData.currencyFlash);
                        tradeValueLabel.text = $"{chipsText} + {flashText}";
                    }
                    if (descriptionText != null)
                    {
                        // A null description gets a computed summary. An empty string is kept as
                        // is, so it shows nothing.
                        descriptionText.text = itemData.description
                            ?? $"{UtilitiesManager.FormatNumber(itemData.currencyChips)} Chips + {UtilitiesManager.FormatNumber(itemData.currencyFlash)} Flash";
                    }
                }
                else
                {
                    LoadCurrencyIcon(itemData);
                    if (itemNameLabel != null)
                    {
                        itemNameLabel.text = $"{UtilitiesManager.FormatNumber(itemData.currencyAmount)} {itemData.displayName}";
                    }
                    if (tradeValueLabel != null)
                    {
                        tradeValueLabel.text = UtilitiesManager.FormatNumber(itemData.currencyAmount);
                    }
                }

                // Currency cards cannot be traded or kept
                SetTradeButtonVisible(false);
                SetKeepButtonVisible(false);

                // Currency cards never show a serial number
                if (serialNumberLabel != null) serialNumberLabel.gameObject.SetActive(false);
            }
            else
            {
                LoadItemIcon(itemData);
            }

            // Reveal content now that all sprites and text are in place
            ShowContentAfterSetup();

            // Runs after ShowContentAfterSetup, because that call reactivates every child and
            // would otherwise turn the season marker back on for items that should not show it.
            Season2CardArt.ApplySeasonMarker(seasonMarker, itemData.season);
        }
        
        /// <summary>
        /// Show or hide the trade button.
        /// </summary>
        public void SetTradeButtonVisible(bool visible)
        {
            if (tradeButton != null)
                tradeButton.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Show or hide the KEEP (add to inventory) button.
        /// </summary>
        public void SetKeepButtonVisible(bool visible)
        {
            if (addButton != null)
                addButton.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Show card back with rarity-colored or sprite background.
        /// </summary>
        public void ShowCardBack(string rarity)
        {
            if (cardBack != null && cardBackCanvasGroup != null)
            {
                cardBack.SetActive(true);
                cardBackCanvasGroup.alpha = 1f;

                // Load card back image sprite (all rarities use the same card back)
                if (cardBackImage != null)
                {
                    Sprite cardBackSprite = Resources.Load<Sprite>("Assets by Pages/Character Inventory/Season2/ps-cardback-green_230x320");

                    if (cardBackSprite != null)
                    {
                        cardBackImage.sprite = cardBackSprite;
                        cardBackImage.color = Color.white;
                    }
                    else
                    {
                        Log.E("[ItemCard] Card back sprite NOT FOUND: Assets by Pages/Character Inventory/Season2/ps-cardback-green_230x320");
                        // A missing card back sprite falls back to a flat rarity colour. This
                        // reuses GetRarityColor, which throws on a null rarity.
                        cardBackImage.color = GetRarityColor(rarity);
                    }
                }
            }
        }
        
        /// <summary>
        /// Get the card back's CanvasGroup for external control.
        /// </summary>
        public CanvasGroup GetCardBackCanvasGroup()
        {
            // Callers get whichever group drives the reveal. This is the card back when one
            // exists, otherwise the content fade group created in Awake.
            if (cardBackCanvasGroup != null)
                return cardBackCanvasGroup;
            return contentCanvasGroup;
        }
        
        /// <summary>
        /// Check if this card should use fade-in reveal (no dedicated card back).
        /// </summary>
        public bool UsesFadeInReveal()
        {
            return cardBackCanvasGroup == null;
        }

        /// <summary>
        /// True when this card has a dedicated card-back overlay that is currently shown.
        /// </summary>
        public bool HasVisibleCardBack()
        {
            // alpha above 0.5 counts as shown, so a back mid-fade past halfway still reports
            // visible.
            return cardBack != null
                && cardBack.activeSelf
                && cardBackCanvasGroup != null
                && cardBackCanvasGroup.alpha > 0.5f;
        }
        
        /// <summary>
        /// Set the item data without immediately displaying it (for animation system).
        /// Call CompleteSetup() after animation finishes to actually load the sprites.
        /// </summary>
        public void DeferSetup(AvatarItemData itemData)
        {
            // Also sets ItemData immediately so a trade press before the reveal still reports the
            // right value.
            deferredItemData = itemData;
            ItemData = itemData;
        }
        
        /// <summary>
        /// Complete the deferred setup by loading all sprites.
        /// Used after animation to avoid showing content during spin.
        /// </summary>
        public void CompleteSetup()
        {
            // Does nothing if DeferSetup was never called.
            if (deferredItemData != null)
            {
                Setup(deferredItemData);
            }
        }
        
        /// <summary>
        /// Exposes the UI components used during the spin animation.
        /// </summary>
        public struct SpinUIReferences
        {
            public TMP_Text ItemNameLabel;
            public TMP_Text RarityDotLabel;
            public TMP_Text RarityValueLabel;
            public TMP_Text TradeValueLabel;
            public Image RarityBackground;
            public Image RarityBoxBackground;
            public Image ItemDot;
            public Image ItemDescriptionBorder;
            public Image ItemIcon;
        }

        /// <summary>
        /// Get the UI components used during the spin animation.
        /// </summary>
        public SpinUIReferences GetSpinUIReferences()
        {
            return new SpinUIReferences
            {
                ItemNameLabel = itemNameLabel,
                RarityDotLabel = rarityDotLabel,
                RarityValueLabel = rarityValueLabel,
                TradeValueLabel = tradeValueLabel,
                RarityBackground = rarityBackground,
                RarityBoxBackground = rarityBoxBackground,
                ItemDot = itemDot,
                ItemDescriptionBorder = itemDescriptionBorder,
                ItemIcon = itemIcon
            };
        }

        /// <summary>
        /// Prepare the card for the spin animation: show all child GameObjects except the card
        /// back, make the item icon transparent and hide buttons, season marker, description
        /// and serial number.
        /// </summary>
        public void ShowSpinMode()
        {
            // Reactivates everything but the back, including labels Setup may have hidden. The
            // calls below then re-hide what must not show during the spin.
            foreach (Transform child in transform)
            {
                if (cardBack != null && child.gameObject == cardBack.gameObject) continue;
                child.gameObject.SetActive(true);
            }

            if (itemIcon != null)
                itemIcon.color = new Color(1, 1, 1, 0f);

            // Hide action buttons, current season marker, and description during spinning
            if (addButton != null)
                addButton.gameObject.SetActive(false);
            if (tradeButton != null)
                tradeButton.gameObject.SetActive(false);
            if (seasonMarker != null)
                seasonMarker.SetActive(false);
            if (descriptionText != null)
                descriptionText.text = "";
            if (serialNumberLabel != null)
                serialNumberLabel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Fade in the item icon over the specified duration (for the reveal phase).
        /// </summary>
        public IEnumerator FadeInIcon(float duration)
        {
            if (itemIcon == null) yield break;
            
            float elapsed = 0f;
            Color startColor = new Color(1, 1, 1, 0f);
            Color endColor = Color.white;
            
            // A duration of 0 or less skips the loop and snaps straight to opaque.
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // Clamp guards the last frame overshooting, e.g. elapsed 0.52 over 0.5 gives t 1,
                // not 1.04.
                float t = Mathf.Clamp01(elapsed / duration);
                itemIcon.color = Color.Lerp(startColor, endColor, t);
                yield return null;
            }
            
            itemIcon.color = endColor;
        }

        #endregion
        
        #region Private Methods
        
        /// <summary>
        /// Hide all content initially until Setup is called.
        /// This prevents flash of generic ItemCard content.
        /// </summary>
        private void HideContentUntilSetup()
        {
            foreach (Transform child in transform)
            {
                if (cardBack != null && child.gameObject == cardBack.gameObject)
                    continue;
                child.gameObject.SetActive(false);
            }

            // Clear all text fields
            if (itemNameLabel != null)
                itemNameLabel.text = "";
            if (rarityDotLabel != null)
                rarityDotLabel.text = "";
            if (rarityValueLabel != null)
                rarityValueLabel.text = "";
            if (tradeValueLabel != null)
                tradeValueLabel.text = "";
            if (descriptionText != null)
                descriptionText.text = "";

            // Clear icon and hide
            if (itemIcon != null)
            {
                itemIcon.sprite = null;
                itemIcon.color = new Color(1, 1, 1, 0); // Transparent
            }
        }

        /// <summary>
        /// Show all content after Setup() has loaded real data into labels and sprites.
        /// </summary>
        private void ShowContentAfterSetup()
        {
            foreach (Transform child in transform)
            {
                if (cardBack != null && child.gameObject == cardBack.gameObject)
                    continue;
                child.gameObject.SetActive(true);
            }

            if (itemIcon != null)
                itemIcon.color = Color.white;
        }
        
        private void OnAddButtonPressed()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-click-mk.ogg");
            }
            OnItemAdded?.Invoke();
        }

        private void OnTradeButtonPressed()
        {
            // Trading needs a value; with no data bound yet the press is ignored entirely,
            // including the click sound.
            if (ItemData == null) return;
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-click-mk.ogg");
            }
            OnItemTraded?.Invoke(ItemData.tradeValue);
        }
        
        private void LoadItemIcon(AvatarItemData itemData)
        {
            if (itemIcon == null) 
            {
                Log.W("[ItemCard] ItemIcon not assigned!");
                return;
            }
            
            // Use the card variant (ID + "Card") which has background + item combined in one PNG
            if (AvatarLoader.Instance != null)
            {
                string folderName = GetFolderName(itemData.category);
                // Loading is asynchronous via callback. If Setup runs again before it returns, a
                // late callback can still assign this item's sprite.
                AvatarLoader.Instance.LoadAvatarPart(folderName, itemData.id + "Card", (cardSprite) =>
                {
                    if (cardSprite != null)
                    {
                        itemIcon.sprite = cardSprite;
                    }
                    else
                    {
                        // Fallback to regular item if card version not found
                        Log.W($"[ItemCard] Card variant not found for {itemData.id}, trying regular image");
                        // Fallback only runs when the "Card" variant comes back null. It uses the
                        // same folder mapping.
                        AvatarLoader.Instance.LoadAvatarPart(folderName, itemData.id, (regularSprite) =>
                        {
                            if (regularSprite != null)
                            {
                                itemIcon.sprite = regularSprite;
                            }
                            else
                            {
                                Log.W($"[ItemCard] Failed to load any icon for: {itemData.id}");
                            }
                        });
                    }
                });
            }
        }
        
        private void LoadRarityBackground(string rarity, bool isSeason2 = false)
        {
            if (rarityBackground == null) return;

            // Stop any existing ultrarare animation
            StopUltrarareAnimation();

            // Unlike the other rarity paths, this has no null guard; a null rarity throws here.
            // GetRarityColor and UpdateRarityDotLabel have the same precondition.
            string normalized = rarity.ToLower().Trim();

            if (isSeason2)
            {
                string seasonPath = Season2CardArt.GetCardBackgroundPath(normalized);
                Sprite seasonSprite = Resources.Load<Sprite>(seasonPath);
                if (seasonSprite != null)
                {
                    rarityBackground.sprite = seasonSprite;
                    rarityBackground.color = Color.white;
                    // Season-2 art has no animated variant, so ultrarare items in that season get
                    // a static background and no shimmer coroutine.
                    return;
                }

                Log.W($"[ItemCard] Season-2 background not found for rarity: {normalized}");
                rarityBackground.color = GetRarityColor(rarity);
                return;
            }

            // Ultra Rare: animate through the 6-frame shimmer sequence
            if (normalized == "ultrarare")
            {
                // Set initial frame
                Sprite initialSprite = Resources.Load<Sprite>(ULTRARARE_BG_FRAMES[0]);
                if (initialSprite != null)
                {
                    rarityBackground.sprite = initialSprite;
                    rarityBackground.color = Color.white;
                    StartUltrarareAnimation();
                }
                else
                {
                    rarityBackground.color = GetRarityColor(rarity);
                }
                return;
            }

            // All other rarities: single JIRA card background PNG (230x320)
            var (folder, prefix) = GetRarityConfig(normalized);
            // Unknown rarities map to the Basic art through GetRarityConfig's default case.
            string bgPath = $"{JIRA_BASE}/{folder}/{prefix}_back-texture-230x320";
            Sprite bgSprite = Resources.Load<Sprite>(bgPath);

            if (bgSprite != null)
            {
                rarityBackground.sprite = bgSprite;
                rarityBackground.color = Color.white;
            }
            else
            {
                Log.W($"[ItemCard] Rarity background not found: {bgPath}");
                rarityBackground.color = GetRarityColor(rarity);
            }
        }

        /// <summary>
        /// Load the shared rarity box and circle (dot) sprites for this rarity.
        /// Both use JIRA art assets, loaded from Resources.
        /// </summary>
        private void LoadRarityBoxAndDot(string rarity)
        {
            // A null rarity is treated as "basic" here, and unknown values also resolve to Basic
            // art.
            var (folder, prefix) = GetRarityConfig(rarity?.ToLower().Trim() ?? "basic");
            string basePath = $"{JIRA_BASE}/{folder}";

            // Rarity box (188x20)
            if (rarityBoxBackground != null)
            {
                Sprite boxSprite = Resources.Load<Sprite>($"{basePath}/{prefix}_rarityboxes-188x20");
                if (boxSprite != null)
                {
                    rarityBoxBackground.sprite = boxSprite;
                    rarityBoxBackground.color = Color.white;
                }
                else
                {
                    Log.W($"[ItemCard] Rarity box sprite not found: {basePath}/{prefix}_rarityboxes-188x20");
                }
            }

            // Item dot / circle (30x30)
            if (itemDot != null)
            {
                Sprite dotSprite = Resources.Load<Sprite>($"{basePath}/{prefix}_circle-30x30");
                if (dotSprite != null)
                {
                    itemDot.sprite = dotSprite;
                    itemDot.color = Color.white;
                }
                else
                {
                    Log.W($"[ItemCard] Rarity dot sprite not found: {basePath}/{prefix}_circle-30x30");
                }
            }
        }
        
        private Color GetRarityColor(string rarity)
        {
            return rarity.ToLower() switch
            {
                "basic" => new Color(0.6f, 0.8f, 0.6f),        // Green
                "commonblue" => new Color(0.4f, 0.6f, 1f),     // Blue
                "commonred" => new Color(1f, 0.4f, 0.4f),      // Red
                "uncommonbrown" => new Color(0.6f, 0.4f, 0.2f), // Brown
                "uncommongreen" => new Color(0.2f, 0.6f, 0.3f), // Dark Green
                "rare" => new Color(0.2f, 0.2f, 0.2f),         // Dark Gray/Black
                "ultrarare" => new Color(0.8f, 0.3f, 1f),      // Purple
                _ => Color.white
            };
        }
        
        private string GetFolderName(string category)
        {
            // Maps underscored categories to their folder names. Any category not listed is used
            // verbatim as the folder name.
            return category switch
            {
                "facial_hair" => "facialhair",
                "mouth_accessories" => "mouthaccessories",
                "ear_accessories" => "earaccessories",
                "neck_below_collar" => "neckbelowcollar",
                "neck_above_collar" => "neckabovecollar",
                "face_injuries" => "faceinjuries",
                "face_paint" => "facepaint",
                _ => category
            };
        }
        
        
        private void UpdateRarityDotLabel(string rarity)
        {
            if (rarityDotLabel == null) return;

            string normalized = rarity.ToLower();

            rarityDotLabel.text = normalized switch
            {
                "basic" => "B",
                "commonblue"  => "C",
                "commonred"   => "C",
                "uncommonbrown"  => "UC",
                "uncommongreen"  => "UC",
                "rare"        => "R",
                "ultrarare"   => "UR",
                _             => "B"
            };

            // Set color based on rarity
            // For text: use hex colors (FFFEEF for all, 130F21 for UR)
            Color textColor;
            // The top rarity has a light shimmer background, so its text is dark. Every other
            // rarity uses the light text colour.
            if (ColorUtility.TryParseHtmlString(normalized == "ultrarare" ? "#130F21" : "#FFFEEF", out textColor))
            {
                rarityDotLabel.color = textColor;
                if (rarityValueLabel != null)
                    rarityValueLabel.color = textColor;

                if (tradeValueLabel != null)
                    tradeValueLabel.color = textColor;

                if (tradeIcon != null)
                    tradeIcon.color = textColor;

                if (serialNumberLabel != null)
                    serialNumberLabel.color = textColor;
            }

        }
        
        /// <summary>
        /// Load the currency icon sprite (chip pack or flash) into the item icon slot.
        /// </summary>
        private void LoadCurrencyIcon(AvatarItemData itemData)
        {
            if (itemIcon == null)
            {
                Log.W("[ItemCard] ItemIcon not assigned!");
                return;
            }

            string path = itemData.category == "currency_chips"
                ? "Assets by Pages/Store/Chips Pack Background Images/Package Images - Green Felt Background/chip-package-red-border180x208_gf"
                : "Assets by Pages/The Book/AP Markers/Inside Track/flash_icon-insidetrack_thebook_12px";

            Sprite sprite = Resources.Load<Sprite>(path);
            if (sprite != null)
            {
                itemIcon.sprite = sprite;
            }
            else
            {
                Log.W($"[ItemCard] Currency icon not found at: {path}");
            }
        }

        private void LoadCurrencyBundleIcon(AvatarItemData itemData)
        {
            if (itemIcon == null)
            {
                Log.W("[ItemCard] ItemIcon not assigned!");
                return;
            }
            string path = "Assets by Pages/ItemCard/bundle";
            Sprite sprite = Resources.Load<Sprite>(path);
            if (sprite != null)
            {
                itemIcon.sprite = sprite;
                // The bundle art is shown at its own pixel size, unlike other icons, which keep
                // the slot's rect.
                itemIcon.SetNativeSize();
                return;
            }
            Log.W($"[ItemCard] Currency bundle icon not found at: {path}");
        }

        /// <summary>
        /// Start the animated ultrarare background by cycling through 6 sprite frames
        /// </summary>
        private void StartUltrarareAnimation()
        {
            StopUltrarareAnimation();
            ultrarareAnimationCoroutine = StartCoroutine(UltrarareAnimationCoroutine());
        }
        
        /// <summary>
        /// Stop the animated ultrarare background
        /// </summary>
        private void StopUltrarareAnimation()
        {
            if (ultrarareAnimationCoroutine != null)
            {
                StopCoroutine(ultrarareAnimationCoroutine);
                ultrarareAnimationCoroutine = null;
            }
        }

        /// <summary>
        /// Gets (and lazily loads + caches) the shared ultrarare background frames
        /// </summary>
        private static Sprite[] GetUltrarareFrames()
        {
            // Loaded once per process and shared by every card. Frames that fail to load stay null
            // in the array and are not retried.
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
        /// Coroutine that cycles through 6 ultrarare background sprites at 0.3 second intervals
        /// </summary>
        private IEnumerator UltrarareAnimationCoroutine()
        {
            currentAnimationFrame = 0;
            Sprite[] frames = GetUltrarareFrames();
            WaitForSeconds frameWait = new WaitForSeconds(0.3f);

            while (true)
            {
                // Advances before the first wait, so frame 0 (set by LoadRarityBackground) stays
                // up for one 0.3 s tick and the cycle then runs 1,2,3,4,5,0,... With 6 frames the
                // full shimmer loop takes 1.8 s.
                currentAnimationFrame = (currentAnimationFrame + 1) % frames.Length;
                
                // A frame whose sprite failed to load is null in the shared cache; skipping it
                // keeps the previous frame on screen for another tick instead of blanking the
                // background.
                if (rarityBackground != null && frames[currentAnimationFrame] != null)
                {
                    rarityBackground.sprite = frames[currentAnimationFrame];
                }
                
                yield return frameWait;
            }
        }
        
        #endregion
    }
}
