using LorlaVo.Managers;
using LorlaVo.Utilities;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controller for individual store package panels
    /// Handles display of package information and purchase initiation
    /// </summary>
    public class PackagePanelController : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private Image backgroundImage; // The main panel background image
        [SerializeField] private TMP_Text chipAmountLabel; // Label showing chip amount (e.g., "333")
        [SerializeField] private TMP_Text gemAmountLabel; // Label showing gem amount (e.g., "466")
        [SerializeField] private TMP_Text priceLabel; // Label showing price (e.g., "$1.20")
        [SerializeField] private Button purchaseButton; // Button to trigger purchase flow
        [SerializeField] private Image chipIcon; // Icon showing chips currency
        [SerializeField] private Image flashIcon; // Icon showing flashes currency

        [Header("Discount Sticker (PackagePanelBonus variant only)")]
        [Tooltip("The DiscountSticker container — only present on the PackagePanelBonus prefab; found by name if left empty")]
        [SerializeField] private GameObject discountStickerRoot;
        [Tooltip("The sticker's percentage readout (e.g. \"100%\") — its sibling \"Extra\" is static prefab text and is never written by code")]
        [SerializeField] private TMP_Text boostLabel;

        [Header("Events")]
        [Tooltip("Triggered when purchase button is clicked - temporary flow (until Unity IAP)")]
        public UnityEvent<int, long, long> OnPackageBoughtTemp; // packageId, chips, gems

        private int packageId;
        private string productId; // IAP product identifier (e.g., "pack_1000")
        private float price;
        private string localizedPrice; // Localized price string from IAP Manager
        private long chips;
        private long gems;
        private bool isSetup = false;
        private readonly IAPStoreButtonGate storeGate = new IAPStoreButtonGate();

        // Package image paths mapped by chip amount
        private static readonly Dictionary<int, string> PackageImagePaths = new Dictionary<int, string>
        {
            { 25000, "Assets by Pages/Store/JiraFinal/store_chip-package_25000c-200f" },
            { 70000, "Assets by Pages/Store/JiraFinal/store_chip-package_70000c-400f" },
            { 150000, "Assets by Pages/Store/JiraFinal/store_chip-package_150000c-1250f" },
            { 350000, "Assets by Pages/Store/JiraFinal/store_chip-package_350000c-3200f" },
            { 1000000, "Assets by Pages/Store/JiraFinal/store_chip-package_1000000c-8000f" },
            { 2500000, "Assets by Pages/Store/JiraFinal/store_chip-package_2500000c-20000f" },
        };

        private void Awake()
        {
            // Initialize event if not already done
            if (OnPackageBoughtTemp == null)
            {
                OnPackageBoughtTemp = new UnityEvent<int, long, long>();
            }

            // Setup button click listener
            if (purchaseButton != null)
            {
                // Clears listeners wired in the prefab so a press fires OnPurchaseButtonPressed
                // exactly once.
                purchaseButton.onClick.RemoveAllListeners();
                purchaseButton.onClick.AddListener(OnPurchaseButtonPressed);
            }
            else
            {
                Log.E("PackagePanelController: PurchaseButton is not assigned!");
            }
        }

        private void OnEnable()
        {
            // The gate detaches in OnDisable, so re-enabling must re-attach it; before Setup there
            // is no product to gate.
            if (isSetup && IAPStoreButtonGate.ShouldGate(productId, price))
                storeGate.Attach(this, purchaseButton, priceLabel, ResolveDisplayPrice);
        }

        private void OnDisable()
        {
            storeGate.Detach();
        }

        private void OnDestroy()
        {
            storeGate.Detach();
            if (purchaseButton != null)
                purchaseButton.onClick.RemoveListener(OnPurchaseButtonPressed);
        }

        /// <summary>
        /// Setup the package panel with package data
        /// </summary>
        /// <param name="id">Package ID</param>
        /// <param name="priceValue">Price of the package (used when the store has no localized price)</param>
        /// <param name="chipsValue">Number of chips in the package</param>
        /// <param name="gemsValue">Number of gems in the package</param>
        /// <param name="iapProductId">IAP Product ID (optional - for real store purchases)</param>
        /// <param name="iapLocalizedPrice">Localized price from IAP Manager (optional - e.g., "$1.20")</param>
        public void Setup(int id, float priceValue, long chipsValue, long gemsValue, string iapProductId = null, string iapLocalizedPrice = null)
        {
            if (priceLabel == null)
            {
                Log.E("PackagePanelController: Missing price label reference! Cannot setup panel.");
                return;
            }

            packageId = id;
            productId = iapProductId;
            price = priceValue;
            localizedPrice = iapLocalizedPrice;
            chips = chipsValue;
            gems = gemsValue;

            // Update UI
            UpdateDisplay();

            // Load package image
            if (chips > 0)
            {
                // The cast overflows for chip counts above int.MaxValue; any count falls back to
                // the nearest artwork key, e.g. 90,000 uses the 70,000 image.
                LoadPackageImage((int)chips);
            }

            // Set before the gate attaches so a later OnEnable re-attaches consistently.
            isSetup = true;

            if (IAPStoreButtonGate.ShouldGate(productId, price))
                storeGate.Attach(this, purchaseButton, priceLabel, ResolveDisplayPrice);
        }

        /// <summary>
        /// Get the store SKU this panel buys (null for non-IAP placeholder panels).
        /// </summary>
        public string GetProductId()
        {
            return productId;
        }

        /// <summary>
        /// Shows the DiscountSticker with a percentage readout (bonus-variant panels
        /// only — plain panels have no sticker, so this returns without doing anything).
        ///
        /// Callers may pass null/empty to mean "no honest percentage available":
        /// the sticker itself is still shown, but the readout is left exactly as the
        /// prefab defined it.
        /// </summary>
        public void SetBoostPercent(string percentText)
        {
            // Lazy lookups by child name let plain panels without a sticker return silently;
            // results are cached in the serialized fields.
            if (discountStickerRoot == null)
            {
                var found = FindDeepChild(transform, "DiscountSticker");
                if (found != null)
                    discountStickerRoot = found.gameObject;
            }

            if (boostLabel == null && discountStickerRoot != null)
            {
                var found = FindDeepChild(discountStickerRoot.transform, "BoostLabel");
                if (found != null)
                    boostLabel = found.GetComponent<TMP_Text>();
            }

            if (discountStickerRoot == null || boostLabel == null)
                return;

            discountStickerRoot.SetActive(true);
            if (!string.IsNullOrEmpty(percentText))
                boostLabel.text = percentText;
        }

        /// <summary>
        /// Buyer-facing title override for a bundle panel. Only acts when the panel has
        /// a TitleText child — prefabs without one are skipped.
        /// </summary>
        public void SetBundleTitle(string title)
        {
            if (string.IsNullOrEmpty(title))
                return;

            var found = FindDeepChild(transform, "TitleText");
            if (found == null)
                return;

            var text = found.GetComponent<TMP_Text>();
            if (text != null)
                text.text = title;
        }

        private static Transform FindDeepChild(Transform parent, string childName)
        {
            foreach (Transform child in parent)
            {
                if (child.name == childName)
                    return child;

                var found = FindDeepChild(child, childName);
                if (found != null)
                    return found;
            }
            return null;
        }

        public void SetButtonEnabled(bool enabled)
        {
            // Never let anything re-enable a button the store gate is holding disabled.
            if (enabled && storeGate.IsGating)
                return;

            if (purchaseButton != null)
            {
                purchaseButton.interactable = enabled;
            }
        }

        private void LoadPackageImage(int chipAmount)
        {
            if (backgroundImage == null) return;

            string imagePath;

            // Get image path from dictionary
            if (!PackageImagePaths.TryGetValue(chipAmount, out imagePath))
            {
                // If no exact match found, try to find the closest one
                var closestKey = PackageImagePaths.Keys.OrderBy(k => System.Math.Abs(k - chipAmount)).First();
                imagePath = PackageImagePaths[closestKey];
            }

            // Load the sprite from Resources
            var sprite = Resources.Load<Sprite>(imagePath);
            if (sprite != null)
            {
                // Update the background image
                backgroundImage.sprite = sprite;
            }
            else
            {
                Log.W($"PackagePanelController: Failed to load package image at '{imagePath}' for {chipAmount} chips");
            }
        }

        private void UpdateDisplay()
        {
            // Update chips amount label
            if (chipAmountLabel != null)
            {
                chipAmountLabel.text = UtilitiesManager.FormatNumberWithCommas(chips);
            }

            // Update gems amount label
            if (gemAmountLabel != null)
            {
                if (gems > 0)
                {
                    gemAmountLabel.text = UtilitiesManager.FormatNumberWithCommas(gems);
                    gemAmountLabel.gameObject.SetActive(true);

                    // Show flash icon if it exists
                    if (flashIcon != null)
                    {
                        flashIcon.gameObject.SetActive(true);
                    }
                }
                else
                {
                    gemAmountLabel.gameObject.SetActive(false);

                    // Hide flash icon if it exists
                    if (flashIcon != null)
                    {
                        flashIcon.gameObject.SetActive(false);
                    }
                }
            }

            // Update price label
            if (priceLabel != null)
            {
                priceLabel.text = ResolveDisplayPrice();
            }
        }

        /// <summary>
        /// Resolves the panel's price text. localizedPrice is cached per panel instance and
        /// refreshed whenever the cached value is empty or was itself a stale-cache result,
        /// as soon as the store answers with a real price. Without any localized price the
        /// server price is shown, or "FREE" for a price of 0.
        /// </summary>
        private string ResolveDisplayPrice()
        {
            // A stale cached price is kept on screen but rechecked each call until the live store
            // price replaces it.
            if (string.IsNullOrEmpty(localizedPrice) || localizedPriceIsStaleCache)
            {
                if (!string.IsNullOrEmpty(productId) && IAPManager.Instance != null)
                {
                    var liveLocalizedPrice = IAPManager.Instance.GetLocalizedPrice(productId);
                    if (!string.IsNullOrEmpty(liveLocalizedPrice) && liveLocalizedPrice != "---")
                    {
                        localizedPrice = liveLocalizedPrice;
                        localizedPriceIsStaleCache = false;
                    }
                    else if (string.IsNullOrEmpty(localizedPrice))
                    {
                        localizedPrice = IAPManager.Instance.GetCachedLocalizedPrice(productId);
                        localizedPriceIsStaleCache = localizedPrice != null;
                    }
                }
            }

            if (!string.IsNullOrEmpty(localizedPrice))
                return localizedPrice;

            // Server-price fallback is always shown in dollars to two decimals, e.g. 4.99 becomes
            // "$4.99".
            return price > 0 ? $"${price:F2}" : "FREE";
        }

        private bool localizedPriceIsStaleCache;

        private void OnPurchaseButtonPressed()
        {
            if (!isSetup)
            {
                Log.E("PackagePanelController: Cannot purchase - panel not setup yet!");
                return;
            }

            // Play purchase button click sound
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("chip-handling-medium1", 1f);
            }

            // Invoke the event with the package data
            OnPackageBoughtTemp?.Invoke(packageId, chips, gems);
            SetButtonEnabled(false);
        }
    }
}
