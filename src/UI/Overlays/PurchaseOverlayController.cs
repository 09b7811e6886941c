using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Collections.Generic;
using System.Collections;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using LorlaVo.API;
using LorlaVo.Haptics;
using LorlaVo.UI.Promotions;

namespace LorlaVo.UI.Overlays
{
    /// <summary>
    /// Controller for the purchase overlay - manages slide-in chip/gem purchase panel
    /// Similar to SettingsOverlayController but for the shop/purchase UI
    /// </summary>
    public class PurchaseOverlayController : BaseOverlayController
    {
        [Header("Balance Display")]
        [SerializeField] private TMP_Text chipBalanceLabel;
        [SerializeField] private TMP_Text gemBalanceLabel;
        
        [Header("Free Chips")]
        [SerializeField] private FreeChipsManager freeChipsManager; // Assign in Inspector for proper initialization
        [SerializeField] private Button freeChipsClaimButton;
        
        [Header("Packages")]
        [SerializeField] private GameObject packagePanelPrefab;
        [Tooltip("PackagePanelBonus — the PackagePanel variant with the DiscountSticker, used for a pinned timed-offer \"_bonus\" SKU. Falls back to Resources/Prefabs/PackagePanelBonus when empty.")]
        [SerializeField] private GameObject bonusPackagePanelPrefab;
        [Tooltip("PackagePanelFlash — the gems-only variant used for \"flash_*\" packages. Falls back to Resources/Prefabs/PackagePanelFlash when empty.")]
        [SerializeField] private GameObject flashPackagePanelPrefab;
        [SerializeField] private GameObject welcomeBundlePackagePrefab;
        [SerializeField] private Transform packagesContent;
        [SerializeField] private ScrollRect packagesScrollRect;

        [Header("Inside Track Promo")]
        [SerializeField] private GameObject insideTrackPromoPanelPrefab; // InsideTrackPromoPanel prefab
        
        [Header("Overlay")]
        [SerializeField] private Button overlayBlurButton; // OverlayBlur button to close overlay

        [Header("Double-It Upsell")]
        [Tooltip("GeneralNotification prefab (Assets/Prefabs/UI/GeneralNotification.prefab) — powers the one-tap 'double it' offer after a pack_199 purchase")]
        [SerializeField] private GameObject generalNotificationPrefab;

        [Header("API Configuration")]
        [SerializeField] private APIConfig apiConfig;
        
        private PurchaseAPIClient purchaseAPI;
        private List<Dictionary<string, object>> packages = new List<Dictionary<string, object>>();
        private List<PackagePanelController> packagePanels = new List<PackagePanelController>();
        private List<Dictionary<string, object>> lastReceivedPackages;
        private InsideTrackPromoPanelController insideTrackPromoPanel;
        
        // Purchase state tracking
        private bool isProcessingPurchase = false;
        private long pendingChips = 0;
        private long pendingGems = 0;

        // Timed-offer takeover tile ("Loyalty Takeover"). Fetched per overlay open.
        private OffersAPIClient offersAPI;
        private List<OfferData> activeOffers;
        private OfferData pinnedBonusOffer;
        private string pinnedBonusSku;
        private bool bonusTileTracked;
        private Coroutine bonusExpiryCoroutine;

        // Double-It Upsell — one-shot, non-repeating tap-down shown after a pack_199 purchase.
        // Static = once per process lifetime (will not re-appear on another open, never persisted).
        private static bool doubleItShownThisSession;
        private bool lastPurchaseWasDoubleIt;
        
        protected override void OnEnable()
        {
            base.OnEnable();
            
            InitializeAPI();
            SubscribeToEvents();
            SubscribeToIAPEvents();  // Subscribe to IAP success/failure events directly
            UpdateBalanceDisplay();

            // Initialize free chips manager button state
            if (freeChipsManager != null)
            {
                // A null argument is passed. Button state here depends only on the manager's own
                // setup.
                freeChipsManager.Initialize(null);
            }
            else
            {
                Log.W("[PurchaseOverlay] FreeChipsManager reference is NULL - free chips button state won't update! Wire it in Inspector.");
            }
            
            // Fetch packages from server (will update when data arrives)
            if (purchaseAPI != null)
            {
                purchaseAPI.FetchPackages();
            }

            // Fetch pinned timed offers (independent call; a failed/empty fetch
            // leaves the regular tile set untouched).
            bonusTileTracked = false;
            FetchActiveOffers();
        }
        
        /// <summary>
        /// Listeners are removed before panels are destroyed, so late IAP or balance events don't
        /// touch destroyed panels. CleanupAPI drops the client, so the next open creates a fresh
        /// one.
        /// </summary>
        protected override void OnDisable()
        {
            UnsubscribeFromIAPEvents();
            UnsubscribeFromEvents();
            ClearPackagePanels();
            CleanupAPI();
            base.OnDisable();
        }
        
        #region API Integration
        
        /// <summary>
        /// Initialize API client and subscribe to events
        /// </summary>
        private void InitializeAPI()
        {
            if (apiConfig == null)
            {
                apiConfig = Resources.Load<APIConfig>("APIConfig");
            }
            
            if (apiConfig == null)
            {
                Log.E("[PurchaseOverlay] APIConfig not found!");
                return;
            }
            
            purchaseAPI = new PurchaseAPIClient(apiConfig);
            purchaseAPI.OnPackagesReceived.AddListener(HandlePackagesReceived);
            purchaseAPI.OnFreeChipsClaimed.AddListener(HandleFreeChipsClaimed);
            purchaseAPI.OnPurchaseError.AddListener(HandlePurchaseError);
        }
        
        /// <summary>
        /// Cleanup API and unsubscribe from events
        /// </summary>
        private void CleanupAPI()
        {
            if (purchaseAPI != null)
            {
                purchaseAPI.OnPackagesReceived.RemoveListener(HandlePackagesReceived);
                purchaseAPI.OnFreeChipsClaimed.RemoveListener(HandleFreeChipsClaimed);
                purchaseAPI.OnPurchaseError.RemoveListener(HandlePurchaseError);
                purchaseAPI = null;
            }
        }

        /// <summary>
        /// Subscribe to base overlay button events (adds blur button for click-outside-to-close)
        /// </summary>
        protected override void SubscribeToBaseEvents()
        {
            base.SubscribeToBaseEvents();

            // Subscribe to OverlayBlur button for click-outside-to-close behavior
            if (overlayBlurButton != null)
            {
                overlayBlurButton.onClick.AddListener(OnOverlayBlurClicked);
            }
            else
            {
                Log.W("[PurchaseOverlay] OverlayBlur button reference is NULL - click outside to close won't work!");
            }
        }

        /// <summary>
        /// Unsubscribe from base overlay button events
        /// </summary>
        protected override void UnsubscribeFromBaseEvents()
        {
            // Unsubscribe from OverlayBlur button
            if (overlayBlurButton != null)
            {
                overlayBlurButton.onClick.RemoveListener(OnOverlayBlurClicked);
            }

            base.UnsubscribeFromBaseEvents();
        }

        /// <summary>
        /// Handle OverlayBlur button click - close overlay
        /// </summary>
        private void OnOverlayBlurClicked()
        {
            PlayCloseSound();
            CloseOverlay();
        }

        /// <summary>
        /// Subscribe to local events (PlayerDataManager balance updates)
        /// </summary>
        private void SubscribeToEvents()
        {
            // Subscribe to free chips button click
            if (freeChipsClaimButton != null)
            {
                freeChipsClaimButton.onClick.AddListener(OnClaimButtonClicked);
            }

            // Subscribe to balance updates from local cache
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnBalanceUpdated += OnBalanceUpdated;
                EventBus.Instance.OnGemBalanceUpdated += OnGemBalanceUpdated;
            }
        }

        /// <summary>
        /// Unsubscribe from local events
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            if (freeChipsClaimButton != null)
            {
                freeChipsClaimButton.onClick.RemoveListener(OnClaimButtonClicked);
            }

            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnBalanceUpdated -= OnBalanceUpdated;
                EventBus.Instance.OnGemBalanceUpdated -= OnGemBalanceUpdated;
            }
        }
        
        #endregion
        
        #region UI Updates

        /// <summary>
        /// Update balance display from PlayerDataManager (local cache)
        /// </summary>
        private void UpdateBalanceDisplay()
        {
            if (PlayerDataManager.Instance == null)
            {
                return;
            }

            // Update chip balance label
            if (chipBalanceLabel != null)
            {
                chipBalanceLabel.text = UtilitiesManager.FormatNumber(PlayerDataManager.Instance.Balance, 4);
            }

            // Update gem balance label
            if (gemBalanceLabel != null)
            {
                gemBalanceLabel.text = UtilitiesManager.FormatNumber(PlayerDataManager.Instance.Gems, 4);
            }
        }

        /// <summary>
        /// Called when chip balance is updated
        /// </summary>
        private void OnBalanceUpdated(long newBalance)
        {
            if (chipBalanceLabel != null)
            {
                chipBalanceLabel.text = UtilitiesManager.FormatNumber(newBalance, 4);
            }
        }

        /// <summary>
        /// Called when gem balance is updated
        /// </summary>
        private void OnGemBalanceUpdated(long newGems)
        {
            if (gemBalanceLabel != null)
            {
                gemBalanceLabel.text = UtilitiesManager.FormatNumber(newGems, 4);
            }
        }

        /// <summary>
        /// Called when claim button is clicked - calls API
        /// </summary>
        private void OnClaimButtonClicked()
        {
            if (purchaseAPI == null)
            {
                Log.E("[PurchaseOverlay] Cannot claim - API not initialized");
                return;
            }
            
            // Disable claim button during request
            if (freeChipsClaimButton != null)
            {
                // The button stays disabled after the request is sent. Its state is then up to
                // freeChipsManager and its cooldown.
                freeChipsClaimButton.interactable = false;
            }

            PlayButtonSound("button-standard-click2.ogg");
            purchaseAPI.ClaimFreeChips();
        }

        /// <summary>
        /// Handle successful free chips claim
        /// </summary>
        private void HandleFreeChipsClaimed(long newBalance, long lastClaimTime)
        {
            // Update PlayerDataManager
            if (PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.UpdateBalance(newBalance);
                PlayerPrefs.SetInt("LastFreeChipsClaim", (int)lastClaimTime);
                PlayerPrefs.Save();
            }
            
            // Update FreeChipsManager with new cooldown time
            if (freeChipsManager != null)
            {
                // The claim time is narrowed to int, the same value stored in PlayerPrefs above.
                freeChipsManager.SetNextClaimTime((int)lastClaimTime);
            }
            
            // Update UI
            UpdateBalanceDisplay();
            
            // Play success sound and haptic
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("chip-handling-medium1.ogg", 1f);
            }
            HapticsManager.Instance?.TriggerNotification(HapticNotificationType.Success);
        }

        #endregion

        #region Package Panel Management

        /// <summary>
        /// Handle packages received from server
        /// </summary>
        private void HandlePackagesReceived(List<Dictionary<string, object>> receivedPackages)
        {
            // A null or empty server reply shows the fixed fallback list. lastReceivedPackages is
            // left untouched, so offers and rebuilds keep using the previous server list, if any.
            if (receivedPackages == null || receivedPackages.Count == 0)
            {
                Log.W("[PurchaseOverlay] No packages received, using defaults");
                SetupDefaultPackages();
                return;
            }
            
            // Cache the packages and store them directly as a list (exact order from server)
            lastReceivedPackages = receivedPackages;
            packages = PackageListBuilder.BuildOrderedPackages(receivedPackages, ResolvePinnedBonusSku());
            
            SetupPackagePanels();
        }

        /// <summary>
        /// Fetch active timed offers (the pinned "Loyalty Takeover" SKU). Safe on
        /// failure — without a successful non-empty response the regular tile set
        /// remains fully intact.
        /// </summary>
        private void FetchActiveOffers()
        {
            if (offersAPI == null)
            {
                APIConfig config = apiConfig != null
                    ? apiConfig
                    : Resources.Load<APIConfig>("APIConfig");
                if (config == null)
                {
                    return;
                }
                offersAPI = new OffersAPIClient(config);
            }

            offersAPI.GetActiveOffers(offers =>
            {
                // The offers callback can arrive after the overlay was destroyed or closed.
                // Unity's overloaded null check catches a destroyed component, and the hierarchy
                // check drops replies that land after OnDisable, so no panels are built into a
                // closed overlay.
                if (this == null || !gameObject.activeInHierarchy)
                {
                    return;
                }

                activeOffers = offers;

                // Rebuild now only if packages are already cached — otherwise the
                // next package fetch picks the offer up.
                if (lastReceivedPackages != null)
                {
                    RebuildPackagesFromCache();
                }
            });
        }

        /// <summary>
        /// Find the pinned timed offer and its catalog SKU. Returns null when
        /// there is no live offer or the SKU isn't in the received package list.
        /// </summary>
        private string ResolvePinnedBonusSku()
        {
            // Both fields are cleared before any early return, so a stale offer from an earlier
            // build is never reused when no live offer now matches a received SKU.
            pinnedBonusOffer = null;
            pinnedBonusSku = null;

            // Both fetches are independent and may finish in either order. Whichever lands second
            // resolves the pinned SKU; until then no bonus tile is pinned.
            if (activeOffers == null || lastReceivedPackages == null)
            {
                return null;
            }

            // The first live offer whose bonus SKU exists in the received catalog wins. Later
            // offers are ignored, so at most one tile is pinned.
            foreach (OfferData offer in activeOffers)
            {
                if (offer == null || !PackageListBuilder.IsOfferLive(offer))
                {
                    continue;
                }

                string sku = PackageListBuilder.ResolveOfferBonusSku(offer, lastReceivedPackages);
                if (sku != null)
                {
                    pinnedBonusOffer = offer;
                    pinnedBonusSku = sku;
                    return sku;
                }
            }

            return null;
        }

        /// <summary>
        /// Analytics + expiry handling once the bonus tile exists in this build.
        /// </summary>
        private void OnBonusTileCreated()
        {
            if (pinnedBonusOffer == null)
            {
                return;
            }

            // bonusTileTracked is reset only in OnEnable, so "offer_shown" fires once per overlay
            // open even though rebuilds recreate the tile many times.
            if (!bonusTileTracked)
            {
                bonusTileTracked = true;
                AmplitudeManager.Instance?.TrackEvent("offer_shown", new Dictionary<string, object>
                {
                    { "surface", "overlay" },
                    { "offer_key", pinnedBonusOffer.offer_key },
                    { "user_offer_id", pinnedBonusOffer.user_offer_id }
                });
            }

            // Best-effort: pull the tile shortly after the timer ends.
            if (bonusExpiryCoroutine != null)
            {
                StopCoroutine(bonusExpiryCoroutine);
            }
            // Offers without a parseable expiry get no timer and stay pinned until purchase,
            // rebuild or close.
            if (PackageListBuilder.TryGetOfferExpiryUtc(pinnedBonusOffer, out DateTime expiresUtc))
            {
                bonusExpiryCoroutine = StartCoroutine(RemoveBonusTileAtExpiry(expiresUtc));
            }
        }

        private IEnumerator RemoveBonusTileAtExpiry(DateTime expiresUtc)
        {
            // An offer already past its expiry gives a zero or negative wait. The coroutine then
            // skips the yield and rebuilds at once, inside the StartCoroutine call.
            float wait = (float)(expiresUtc - DateTime.UtcNow).TotalSeconds;
            if (wait > 0f)
            {
                yield return new WaitForSeconds(wait);
            }
            bonusExpiryCoroutine = null;
            // Clearing activeOffers makes ResolvePinnedBonusSku return null, so the rebuild lays
            // out the catalog without the pinned tile.
            activeOffers = null;
            RebuildPackagesFromCache();
        }

        /// <summary>
        /// Setup default packages if server call fails
        /// </summary>
        private void SetupDefaultPackages()
        {
            packages = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { {"id", 6}, {"price", 99.99f}, {"chips", 2000000}, {"gems", 1500} },
                new Dictionary<string, object> { {"id", 5}, {"price", 49.99f}, {"chips", 750000}, {"gems", 650} },
                new Dictionary<string, object> { {"id", 4}, {"price", 19.99f}, {"chips", 260000}, {"gems", 250} },
                new Dictionary<string, object> { {"id", 3}, {"price", 9.99f}, {"chips", 120000}, {"gems", 120} },
                new Dictionary<string, object> { {"id", 2}, {"price", 4.99f}, {"chips", 55000}, {"gems", 55} },
                new Dictionary<string, object> { {"id", 1}, {"price", 1.99f}, {"chips", 20000}, {"gems", 20} }
            };
            
            SetupPackagePanels();
        }

        /// <summary>
        /// Create package panels dynamically
        /// </summary>
        private void SetupPackagePanels()
        {
            if (packagesContent == null)
            {
                Log.E("[PurchaseOverlay] packagesContent not assigned!");
                return;
            }
            
            // Clear any existing panels first
            ClearPackagePanels();
            
            // Create regular package panels
            if (packages == null || packages.Count == 0)
            {
                Log.W("[PurchaseOverlay] No packages to display");
                return;
            }
            
            // Load prefabs
            GameObject regularPrefab = packagePanelPrefab;
            
            if (regularPrefab == null)
            {
                regularPrefab = Resources.Load<GameObject>("Prefabs/PackagePanel");
                
                if (regularPrefab == null)
                {
                    Log.E("[PurchaseOverlay] PackagePanel prefab not found!");
                    return;
                }
            }
            
            // Check IAP initialization status
            bool iapInitialized = IAPManager.Instance != null && IAPManager.Instance.IsInitialized;

            // Create the Inside Track promo tile before regular packages.
            TryCreateInsideTrackPromoTile();

            // Create panels for each package
            GameObject bonusPrefab = bonusPackagePanelPrefab != null
                ? bonusPackagePanelPrefab
                : Resources.Load<GameObject>("Prefabs/PackagePanelBonus");
            GameObject flashPrefab = flashPackagePanelPrefab != null
                ? flashPackagePanelPrefab
                : Resources.Load<GameObject>("Prefabs/PackagePanelFlash");

            foreach (var package in packages)
            {
                // A missing or null "product_id" leaves productId null. Such a package gets the
                // regular prefab, no localized price, and a purchase that looks the id up in
                // GetProductIdForPackage.
                string productId = package.ContainsKey("product_id") ? package["product_id"]?.ToString() : null;
                bool isBundlePackage = PackageListBuilder.IsBundleStyled(productId);
                bool isPinnedBonus = pinnedBonusSku != null && productId == pinnedBonusSku;
                bool isFlashOnly = PackageListBuilder.IsFlashOnly(productId);

                // Priority: bundle > pinned bonus > flash gems-only > regular.
                GameObject packagePanel = Instantiate(
                    isBundlePackage && welcomeBundlePackagePrefab != null
                        ? welcomeBundlePackagePrefab
                        : isPinnedBonus && bonusPrefab != null
                            ? bonusPrefab
                            : isFlashOnly && flashPrefab != null
                                ? flashPrefab
                                : regularPrefab,
                    packagesContent
                );

                // Setup the panel with package data
                var panelController = packagePanel.GetComponent<PackagePanelController>();
                if (panelController != null)
                {
                    // The id is read as a long and narrowed to int, because the purchase callback
                    // and GetProductIdForPackage key packages by int id.
                    int packageId = (int)PackageListBuilder.GetAmount(package, "id");
                    float price = PackageListBuilder.GetPrice(package);
                    long chips = PackageListBuilder.GetAmount(package, "chips");
                    long gems = PackageListBuilder.GetAmount(package, "gems");

                    // Get localized price from IAP manager
                    string localizedPrice = null;
                    // Store prices are only asked for once IAP is initialized and the package has
                    // a product id. Otherwise the server price shown by Setup stays.
                    if (iapInitialized && !string.IsNullOrEmpty(productId))
                    {
                        localizedPrice = IAPManager.Instance.GetLocalizedPrice(productId);
                        // "---" is the IAP placeholder for a price not yet loaded. It becomes null
                        // so the panel falls back to the server price.
                        if (localizedPrice == "---")
                        {
                            localizedPrice = null; // Use server price if IAP price not loaded
                        }
                    }

                    panelController.Setup(packageId, price, chips, gems, productId, localizedPrice);
                    panelController.SetBundleTitle(PackageListBuilder.BundleTitleOverride(productId));
                    panelController.OnPackageBoughtTemp.AddListener(OnPackagePurchased);

                    if (isPinnedBonus)
                    {
                        panelController.SetBoostPercent(
                            PackageListBuilder.GetBonusPercentText(lastReceivedPackages, productId));
                        // This runs after the Inside Track tile was made first sibling, so the
                        // pinned bonus tile ends up leftmost, ahead of the promo tile.
                        packagePanel.transform.SetAsFirstSibling();
                        // Called on every rebuild that recreates the bonus tile, which is why
                        // OnBonusTileCreated guards its analytics and restarts its timer.
                        OnBonusTileCreated();
                    }

                    packagePanels.Add(panelController);
                }
            }
            
            // Update scroll content size
            UpdateScrollContentSize();
        }
        
        /// <summary>
        /// Clear existing package panels
        /// </summary>
        private void ClearPackagePanels()
        {
            if (insideTrackPromoPanel != null)
            {
                // The handler is removed before Destroy, so a hide event raised during teardown
                // can't trigger a rebuild that recreates the tile.
                insideTrackPromoPanel.OnPanelHidden -= HandleInsideTrackPromoHidden;
                Destroy(insideTrackPromoPanel.gameObject);
                insideTrackPromoPanel = null;
            }

            foreach (var panel in packagePanels)
            {
                if (panel != null)
                {
                    // The listener is removed before each destroy, so a pooled or delayed callback
                    // cannot start a purchase from a cleared panel.
                    panel.OnPackageBoughtTemp.RemoveListener(OnPackagePurchased);
                    Destroy(panel.gameObject);
                }
            }
            // Destroy is deferred to end of frame. The list is cleared now, so layout sizing below
            // counts only new panels.
            packagePanels.Clear();

        }

        /// <summary>
        /// Instantiates the Inside Track shop tile unless the player already has Inside Track.
        /// </summary>
        private void TryCreateInsideTrackPromoTile()
        {
            if (insideTrackPromoPanelPrefab == null)
            {
                return;
            }

            // Players who own Inside Track get no promo tile. A missing SeasonPassManager is
            // treated as not owned.
            if (SeasonPassManager.Instance != null && SeasonPassManager.Instance.HasInsideTrack)
            {
                return;
            }

            GameObject instance = Instantiate(insideTrackPromoPanelPrefab, packagesContent);
            // Made first so the promo leads the regular packages. A pinned bonus tile is moved in
            // front of it later.
            instance.transform.SetAsFirstSibling();

            var controller = instance.GetComponent<InsideTrackPromoPanelController>();
            if (controller == null)
            {
                Log.E("[PurchaseOverlay] InsideTrackPromoPanel prefab missing InsideTrackPromoPanelController");
                Destroy(instance);
                return;
            }

            controller.OnPanelHidden += HandleInsideTrackPromoHidden;
            insideTrackPromoPanel = controller;
            controller.RefreshData();
        }

        private void HandleInsideTrackPromoHidden()
        {
            // Hiding the promo rebuilds the whole row, which re-checks ownership and drops the
            // tile if Inside Track is now owned.
            RebuildPackagesFromCache();
        }

        private void RebuildPackagesFromCache()
        {
            if (lastReceivedPackages != null)
            {
                packages = PackageListBuilder.BuildOrderedPackages(
                    lastReceivedPackages,
                    ResolvePinnedBonusSku());
            }
            SetupPackagePanels();
        }
        
        /// <summary>
        /// Update scroll content size based on panels and spacing.
        /// Skip when <see cref="ContentSizeFitter"/> drives width (Purchase overlay horizontal row).
        /// </summary>
        private void UpdateScrollContentSize()
        {
            // With a ContentSizeFitter the layout sizes the content itself. The immediate rebuild
            // makes the new panels count this frame instead of on the next layout pass.
            if (packagesContent?.GetComponent<ContentSizeFitter>() != null)
            {
                // Rebuild immediately so the fitter picks up the freshly instantiated panels.
                LayoutRebuilder.ForceRebuildLayoutImmediate(packagesContent as RectTransform);
                return;
            }

            if (packagesContent == null)
                return;

            // Calculate total width needed
            float panelWidth = 180f; // Default fallback
            
            // Try to get width from first panel
            if (packagePanels.Count > 0 && packagePanels[0] != null)
            {
                var panelRect = packagePanels[0].GetComponent<RectTransform>();
                if (panelRect != null)
                {
                    panelWidth = panelRect.rect.width;
                }
            }
            
            float spacing = 8f;
            var layoutGroup = packagesContent.GetComponent<HorizontalLayoutGroup>();
            if (layoutGroup != null)
            {
                spacing = layoutGroup.spacing;
            }
            
            // Calculate content width: (panel width * count) + (spacing * (count-1)) + padding
            int promoCount = insideTrackPromoPanel != null ? 1 : 0;
            int totalItemCount = packagePanels.Count + promoCount;
            float padding = 100f; // Extra padding for edges
            // For example, 6 panels at 180 wide with spacing 8 give 6*180 + 5*8 + 100 = 1220.
            float totalWidth = (totalItemCount * panelWidth) + ((totalItemCount - 1) * spacing) + padding;

            // Update content size manually
            var contentRect = packagesContent as RectTransform;
            if (contentRect != null)
            {
                contentRect.sizeDelta = new Vector2(totalWidth, contentRect.sizeDelta.y);
            }
        }
        
        /// <summary>
        /// Handle package purchase - Initiate IAP (server calls all happen in IAPManager)
        /// </summary>
        private void OnPackagePurchased(int packageId, long chips, long gems)
        {
            // Guards against double taps and overlapping store flows. Every path out must reset
            // this flag, or all purchases stay blocked.
            if (isProcessingPurchase)
            {
                Log.W("[PurchaseOverlay] Purchase already in progress");
                return;
            }
            
            isProcessingPurchase = true;
            pendingChips = chips;
            pendingGems = gems;
            
            // Get package info for IAP
            string productId = GetProductIdForPackage(packageId);
            float price = GetPriceForPackage(packageId);
            AmplitudeManager.Instance?.TrackPurchaseInitiated(productId ?? $"package_{packageId}", price, "PurchaseOverlay");
            
            // Disable package buttons to prevent multiple purchases
            SetPackageButtonsEnabled(false);
            
            // Initiate IAP purchase (all server calls handled in IAPManager)
            if (IAPManager.Instance != null)
            {
                if (!string.IsNullOrEmpty(productId))
                {
                    // Pass the clicked offer row if it's the pinned timed-offer
                    // discount SKU (else null).
                    int? offerUserId = pinnedBonusOffer != null && productId == pinnedBonusSku
                        ? pinnedBonusOffer.user_offer_id
                        : (int?)null;
                    IAPManager.Instance.PurchaseProduct(productId, offerUserId, "overlay");
                }
                else
                {
                    Log.E($"[PurchaseOverlay] No product ID found for package {packageId}");
                    SetPackageButtonsEnabled(true);
                    isProcessingPurchase = false;
                }
            }
            else
            {
                Log.E("[PurchaseOverlay] IAP not initialized - cannot process purchase");
                SetPackageButtonsEnabled(true);
                isProcessingPurchase = false;
            }
        }
        
        /// <summary>
        /// Enable or disable all package buttons
        /// </summary>
        private void SetPackageButtonsEnabled(bool enabled)
        {
            foreach (var panel in packagePanels)
            {
                if (panel != null)
                {
                    panel.SetButtonEnabled(enabled);
                }
            }
        }
        
        /// <summary>
        /// Subscribe to IAP manager events
        /// </summary>
        private void SubscribeToIAPEvents()
        {
            if (IAPManager.Instance != null)
            {
                IAPManager.Instance.OnIAPPurchaseSuccess.AddListener(HandleIAPPurchaseSuccess);
                IAPManager.Instance.OnIAPPurchaseFailed.AddListener(HandleIAPPurchaseFailed);
            }
        }
        
        /// <summary>
        /// Unsubscribe from IAP manager events
        /// </summary>
        private void UnsubscribeFromIAPEvents()
        {
            if (IAPManager.Instance != null)
            {
                IAPManager.Instance.OnIAPPurchaseSuccess.RemoveListener(HandleIAPPurchaseSuccess);
                IAPManager.Instance.OnIAPPurchaseFailed.RemoveListener(HandleIAPPurchaseFailed);
            }
        }
        
        /// <summary>
        /// Handle successful IAP purchase - update UI and play feedback
        /// </summary>
        private void HandleIAPPurchaseSuccess(string productId, long newBalance, long newGems)
        {
            // Check if this was a bundle purchase
            if (PlayerDataManager.Instance != null)
            {
                // Each bundle flag is saved before the rebuild, so the row is rebuilt from the
                // cached catalog with the new purchase state.
                if (productId == "welcome_bundle_999")
                {
                    PlayerDataManager.Instance.SetWelcomeBundlePurchased(true);
                    RebuildPackagesFromCache();
                }
                else if (productId == "welcome_bundle_4999")
                {
                    PlayerDataManager.Instance.SetWelcomeBundle4999Purchased(true);
                    RebuildPackagesFromCache();
                }
                else if (productId == "comeback_bundle_4999")
                {
                    PlayerDataManager.Instance.SetComebackBundlePurchased(true);
                    RebuildPackagesFromCache();
                }
            }

            // Timed-offer discount SKU bought: drop the cached offer and rebuild the layout.
            if (pinnedBonusSku != null && productId == pinnedBonusSku)
            {
                // Dropping the offers makes the rebuild unpin the discount SKU just bought. It is
                // not fetched again until the next open.
                activeOffers = null;
                RebuildPackagesFromCache();
            }

            // Update PlayerDataManager (local cache)
            if (PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.UpdateBalance(newBalance);
                PlayerDataManager.Instance.UpdateGems(newGems);
            }

            // Update UI display
            UpdateBalanceDisplay();

            // Play success sound
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("chip-handling-medium1.ogg", 1f);
            }

            // Haptic feedback for successful purchase
            HapticsManager.Instance?.TriggerNotification(HapticNotificationType.Success);

            // Re-enable purchase buttons
            SetPackageButtonsEnabled(true);
            // Purchase buttons and the guard are restored before the upsell decision, because a
            // "DOUBLE IT" tap sets them again.
            isProcessingPurchase = false;
            
            // Clear pending values
            pendingChips = 0;
            pendingGems = 0;

            // One-tap Double-It upsell after the $1.99 pack (15s countdown)
            TryShowDoubleItUpsell(productId);
        }

        /// <summary>
        /// Shows the one-shot "Another 25,000 chips, same price" notification right after a
        /// pack_199 purchase. It appears at most once per app session. "DOUBLE IT" buys
        /// pack_199 again with the double_it placement tag; dismissal or the 15s countdown
        /// destroys it.
        /// </summary>
        private void TryShowDoubleItUpsell(string productId)
        {
            if (productId != "pack_199")
            {
                // Any other product clears the flag, so a Double-It purchase that failed or was
                // replaced cannot suppress a later upsell decision.
                lastPurchaseWasDoubleIt = false;
                return;
            }

            // The purchase we just tracked was a Double-It buy. Never chain
            // upsell-after-upsell.
            if (lastPurchaseWasDoubleIt)
            {
                lastPurchaseWasDoubleIt = false;
                return;
            }

            if (doubleItShownThisSession || generalNotificationPrefab == null)
            {
                return;
            }

            // The flag is set before the notification is built, so the upsell counts as shown even
            // if nothing is displayed.
            doubleItShownThisSession = true;

            // The notification is parented to the overlay, so it is destroyed along with the
            // overlay if the overlay is destroyed before the countdown ends.
            GameObject instance = Instantiate(generalNotificationPrefab, transform);
            var controller = instance.GetComponent<GeneralNotificationController>();
            // A prefab without the controller gets one added and wired at runtime, so the upsell
            // still shows.
            if (controller == null)
            {
                controller = instance.AddComponent<GeneralNotificationController>();
                controller.AutoWireReferences();
            }

            AmplitudeManager.Instance?.TrackEvent("offer_shown", new Dictionary<string, object>
            {
                { "surface", "double_it" },
                { "trigger", "pack_199_success" }
            });

            controller.ShowWithCountdownAndTwoButtons(
                "Another 25,000 chips, same price as the last. One tap.",
                15f,
                () =>
                {
                    AmplitudeManager.Instance?.TrackEvent("offer_dismissed", new Dictionary<string, object>
                    {
                        { "surface", "double_it" }
                    });
                    if (instance != null)
                    {
                        Destroy(instance);
                    }
                },
                "DOUBLE IT",
                () =>
                {
                    AmplitudeManager.Instance?.TrackEvent("offer_tapped", new Dictionary<string, object>
                    {
                        { "surface", "double_it" }
                    });
                    if (instance != null)
                    {
                        Destroy(instance);
                    }
                    lastPurchaseWasDoubleIt = true;
                    // The upsell tap goes through the same guard as a panel purchase. The success
                    // or failure handler clears it again.
                    isProcessingPurchase = true;
                    SetPackageButtonsEnabled(false);
                    AmplitudeManager.Instance?.TrackPurchaseInitiated("pack_199", 1.99f, "DoubleItUpsell");
                    // The "double_it" placement tag and a null offer id tell this buy apart from
                    // an ordinary pack_199 purchase.
                    IAPManager.Instance?.PurchaseProduct("pack_199", null, "double_it");
                },
                "NO THANKS",
                () =>
                {
                    AmplitudeManager.Instance?.TrackEvent("offer_dismissed", new Dictionary<string, object>
                    {
                        { "surface", "double_it" }
                    });
                    if (instance != null)
                    {
                        Destroy(instance);
                    }
                },
                "{0}s");
        }
        
        /// <summary>
        /// Handle IAP purchase failure - show error and re-enable buttons
        /// </summary>
        private void HandleIAPPurchaseFailed(string productId, string reason)
        {
            Log.E($"[PurchaseOverlay] IAP Failed - {productId}: {reason}");

            // Light error buzz only if not user cancelled (not really an error)
            if (!reason.Contains("UserCancelled") && !reason.Contains("Cancelled"))
            {
                HapticsManager.Instance?.TriggerNotification(HapticNotificationType.Error);
            }
            
            // Re-enable purchase buttons
            SetPackageButtonsEnabled(true);
            isProcessingPurchase = false;
            
            // Clear pending values
            pendingChips = 0;
            pendingGems = 0;
        }
        
        /// <summary>
        /// Get product ID for a package based on package ID
        /// Must match productIds in Unity IAP Catalog exactly
        /// </summary>
        private string GetProductIdForPackage(int packageId)
        {
            // First try to get from server package data
            if (packages != null)
            {
                foreach (var package in packages)
                {
                    if (package.ContainsKey("id") && Convert.ToInt32(package["id"]) == packageId)
                    {
                        if (package.ContainsKey("product_id") && package["product_id"] != null)
                        {
                            string productId = package["product_id"].ToString();
                            if (!string.IsNullOrEmpty(productId))
                            {
                                return productId;
                            }
                        }
                        // Only the first package with a matching id is checked. If it has no
                        // usable product_id, the lookup falls through to the fixed id map rather
                        // than scanning on.
                        break;
                    }
                }
            }
            
            // Fallback product IDs by package ID
            return packageId switch
            {
                1 => "pack_199",
                2 => "pack_499",
                3 => "pack_999",
                4 => "pack_1999",
                5 => "pack_4999",
                6 => "pack_9999",
                _ => null
            };
        }
        
        /// <summary>
        /// Get price for a package based on package ID
        /// </summary>
        private float GetPriceForPackage(int packageId)
        {
            if (packages != null)
            {
                foreach (var package in packages)
                {
                    if (package.ContainsKey("id") && Convert.ToInt32(package["id"]) == packageId)
                    {
                        return PackageListBuilder.GetPrice(package);
                    }
                }
            }
            
            // An unknown id yields price 0, which only affects the purchase-initiated analytics
            // value.
            return 0f;
        }
        
        /// <summary>
        /// Handle purchase errors from server API calls
        /// </summary>
        private void HandlePurchaseError(string errorMessage)
        {
            // The guard is released on server API errors as well as IAP failures, so no error path
            // leaves purchasing locked.
            isProcessingPurchase = false;
            pendingChips = 0;
            pendingGems = 0;

            Log.E($"[PurchaseOverlay] Error: {errorMessage}");
            
            // Re-enable purchase buttons
            SetPackageButtonsEnabled(true);
        }
        
        protected override void OnOverlayClosed()
        {
        }
        
        #endregion
    }
}
