/*
 * Runs a low-balance purchase popup. Show stores a result callback, displays the player's chip and
 * gem balances and requests the package list. With no featured card wired, the packages fill a
 * scroll of buy panels. With a featured card wired, the popup also asks the offers service for one
 * pick, and renders it only once both the package list and the pick (or a timeout) have arrived;
 * it falls back to the scroll if the pick cannot be matched to a package. A buy tap locks every
 * buy button and starts an IAP purchase, and the IAP success or failure events then close the
 * popup or unlock the buttons.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using System.Linq;
using LorlaVo.Managers;
using LorlaVo.API;
using LorlaVo.UI;
using LorlaVo.Haptics;
using LorlaVo.Utilities;

namespace LorlaVo.Monetization
{
    public class LowBalancePopupController : MonoBehaviour
    {
        [Header("Balance Display")]
        [SerializeField] private TMP_Text chipBalanceLabel;
        [SerializeField] private TMP_Text gemBalanceLabel;

        [Header("Packages")]
        [SerializeField] private GameObject packagePanelPrefab;
        /// <summary>
        /// Only the scroll uses this prefab, and only for product ids that
        /// PackageListBuilder.IsBundleStyled accepts; when it is unassigned, those products use the
        /// regular panel.
        /// </summary>
        [Tooltip("Optional variant used for welcome_bundle_ products (falls back to the regular panel)")]
        [SerializeField] private GameObject welcomeBundlePackagePrefab;
        [SerializeField] private Transform packagesContent;
        [SerializeField] private ScrollRect packagesScrollRect;

        [Header("Controls")]
        [SerializeField] private Button closeButton;

        [Header("Featured Offer Card (1.0.30)")]
        [Tooltip("Single featured card — a paste of OfferModal's CardB (PackagePanelController + DiscountSticker). When wired, the popup renders ONE server-picked offer instead of the package scroll. Leave empty to keep the scroll.")]
        [SerializeField] private PackagePanelController featuredPanel;
        [Tooltip("Optional WelcomeBundlePackPanel-styled instance — activated instead of featuredPanel when the featured SKU is a welcome/comeback bundle. Leave empty to render bundles on the regular card.")]
        [SerializeField] private PackagePanelController featuredBundlePanel;

        // Bounded client wait for the server's rebuy-moment pick — past this, the client
        // composes the pick locally, so the popup never hangs.
        private const float REBUY_MOMENT_TIMEOUT = 4f;

        /// <summary>
        /// Created in FetchPackages and dropped in CleanupAPI, which also unhooks the packages
        /// listener so a response arriving after teardown does not reach this component.
        /// </summary>
        private PurchaseAPIClient purchaseAPI;
        private OffersAPIClient offersAPI;
        /// <summary>
        /// Caller's callback from Show. Close and OnDestroy null it before or after invoking it, so
        /// the closing outcome is delivered at most once.
        /// </summary>
        private System.Action<string> resolver;
        /// <summary>
        /// Set by the first buy attempt that reaches the IAP call, and never reset. After that,
        /// closing reports null instead of "offer_dismissed", even if the purchase failed.
        /// </summary>
        private bool purchaseTapped;
        /// <summary>
        /// Blocks repeated buy taps while an IAP purchase is pending. Only HandleIAPPurchaseFailed
        /// clears it; success closes the popup instead.
        /// </summary>
        private bool isProcessingPurchase;

        private readonly List<PackagePanelController> packagePanels = new List<PackagePanelController>();

        // 1.0.30 featured-offer state
        private List<Dictionary<string, object>> rawPackages;   // cached package map
        private RebuyMomentData rebuyMoment;
        /// <summary>
        /// True once the server pick arrived, the watchdog timed out, or no APIConfig was found.
        /// Whichever comes first wins, and a later server reply is ignored.
        /// </summary>
        private bool rebuyMomentResolved;
        /// <summary>
        /// Latches after the first render attempt, so the featured card or fallback scroll is built
        /// only once, even though TryRenderFeatured is called from two async paths.
        /// </summary>
        private bool featuredResolved;
        private PackagePanelController featuredActivePanel;     // panel currently wired to the buy button
        /// <summary>
        /// Server offer id paired with the featured SKU. It is cleared whenever the SKU is
        /// downgraded to a base SKU or composed locally, so the purchase is never tagged with an
        /// offer id for a different product.
        /// </summary>
        private int? featuredOfferId;

        /// <summary>
        /// At least one featured slot being wired switches the whole popup to single-card mode;
        /// this also guarantees SetupFeaturedCard finds a non-null panel.
        /// </summary>
        private bool FeaturedMode => featuredPanel != null || featuredBundlePanel != null;

        private void OnEnable()
        {
            // Subscriptions are paired one-to-one with the removals in OnDisable, so disabling and
            // re-enabling the popup never stacks handlers.
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnBalanceUpdated += HandleBalanceUpdated;
                EventBus.Instance.OnGemBalanceUpdated += HandleGemBalanceUpdated;
            }

            if (IAPManager.Instance != null)
            {
                IAPManager.Instance.OnIAPPurchaseSuccess.AddListener(HandleIAPPurchaseSuccess);
                IAPManager.Instance.OnIAPPurchaseFailed.AddListener(HandleIAPPurchaseFailed);
            }
        }

        private void OnDisable()
        {
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnBalanceUpdated -= HandleBalanceUpdated;
                EventBus.Instance.OnGemBalanceUpdated -= HandleGemBalanceUpdated;
            }

            if (IAPManager.Instance != null)
            {
                IAPManager.Instance.OnIAPPurchaseSuccess.RemoveListener(HandleIAPPurchaseSuccess);
                IAPManager.Instance.OnIAPPurchaseFailed.RemoveListener(HandleIAPPurchaseFailed);
            }
        }

        private void OnDestroy()
        {
            // Each scroll panel's buy listeners are removed before its object is destroyed.
            ClearPackagePanels();
            CleanupAPI();
            // Resolve on external destruction (LobbyScene teardown, etc.) so no caller awaits forever
            resolver?.Invoke(null);
            resolver = null;
        }

        // ------------------------------------------------------------------ show / close

        /// <summary>
        /// Opens the popup. <paramref name="resolve"/> receives "offer_tapped" when the Buy
        /// button is first pressed, "offer_dismissed" if closed without a buy, and null when
        /// the popup closes after a buy or is torn down early.
        /// </summary>
        public void Show(System.Action<string> resolve)
        {
            // Replaces any earlier callback without invoking it.
            resolver = resolve;

            if (closeButton != null)
            {
                // Clearing first keeps a repeated Show from adding a second close handler.
                closeButton.onClick.RemoveAllListeners();
                closeButton.onClick.AddListener(OnCloseClicked);
            }
            else
            {
                Log.W("[LowBalancePopup] No close button wired — popup can only close via purchase");
            }

            UpdateBalanceDisplay();

            if (FeaturedMode)
            {
                // Packages scroll must never show in featured mode.
                if (packagesScrollRect != null)
                {
                    // This only logs; the scroll is hidden below regardless of where the cards
                    // sit.
                    foreach (var c in new[] { featuredPanel, featuredBundlePanel })
                    {
                        if (c != null && c.transform.IsChildOf(packagesScrollRect.transform))
                        {
                            Log.W("[LowBalancePopup] Featured card is INSIDE the packages scroll — it will be hidden with it; move it outside the scroll in the prefab");
                        }
                    }
                }
                if (packagesScrollRect != null) packagesScrollRect.gameObject.SetActive(false);
                // Both cards start hidden. SetupFeaturedCard later shows exactly one of them, or
                // BuildScroll re-shows the scroll if no pick resolves.
                if (featuredPanel != null) featuredPanel.gameObject.SetActive(false);
                if (featuredBundlePanel != null) featuredBundlePanel.gameObject.SetActive(false);
                // The request and the watchdog start together. The watchdog guarantees
                // rebuyMomentResolved becomes true within REBUY_MOMENT_TIMEOUT seconds, even if
                // the callback never fires.
                RequestRebuyMoment();
                StartCoroutine(RebuyMomentWatchdog());
            }

            // Runs in both modes. In featured mode the response is cached for TryRenderFeatured
            // instead of building the scroll directly.
            FetchPackages();
        }

        private void UpdateBalanceDisplay()
        {
            var dataManager = PlayerDataManager.Instance;
            // With no player data manager, the labels keep their prefab text until a balance event
            // arrives.
            if (dataManager == null) return;

            if (chipBalanceLabel != null)
                chipBalanceLabel.text = UtilitiesManager.FormatNumber(dataManager.Balance);
            if (gemBalanceLabel != null)
                gemBalanceLabel.text = UtilitiesManager.FormatNumber(dataManager.Gems);
        }

        private void HandleBalanceUpdated(long newBalance)
        {
            if (chipBalanceLabel != null)
                chipBalanceLabel.text = UtilitiesManager.FormatNumber(newBalance);
        }

        private void HandleGemBalanceUpdated(long newGems)
        {
            if (gemBalanceLabel != null)
                gemBalanceLabel.text = UtilitiesManager.FormatNumber(newGems);
        }

        // ------------------------------------------------------------------ packages

        private void FetchPackages()
        {
            var config = Resources.Load<APIConfig>("APIConfig");
            if (config == null)
            {
                Log.E("[LowBalancePopup] APIConfig not found — package scroll stays empty");
                return;
            }

            purchaseAPI = new PurchaseAPIClient(config);
            purchaseAPI.OnPackagesReceived.AddListener(HandlePackagesReceived);
            purchaseAPI.FetchPackages();
        }

        private void CleanupAPI()
        {
            if (purchaseAPI != null)
            {
                purchaseAPI.OnPackagesReceived.RemoveListener(HandlePackagesReceived);
                purchaseAPI = null;
            }
            offersAPI = null;
        }

        private void HandlePackagesReceived(List<Dictionary<string, object>> receivedPackages)
        {
            // Unity's overloaded equality makes this true after the component is destroyed, so a
            // late network callback does not touch destroyed UI.
            if (this == null) return; // Destroyed in the meantime

            if (FeaturedMode)
            {
                // A null response is stored as an empty list so the render gate still opens. The
                // pick lookup will then fail and the (empty) scroll path is taken.
                rawPackages = receivedPackages ?? new List<Dictionary<string, object>>();
                TryRenderFeatured();
                return;
            }

            BuildScroll(receivedPackages);
        }

        // Legacy fallback / always-render scroll: full package list, flash-only SKUs hidden.
        private void BuildScroll(List<Dictionary<string, object>> receivedPackages)
        {
            if (packagesContent == null)
            {
                Log.W("[LowBalancePopup] No packagesContent wired — scroll fallback unavailable");
                return;
            }

            // Re-activated here because featured mode hides the scroll in Show, and this method is
            // also its fallback.
            if (packagesScrollRect != null)
                packagesScrollRect.gameObject.SetActive(true);

            // Flash-only SKUs are dropped after ordering. A package without a "product_id" key
            // passes the IsFlashOnly check with null.
            var packages = PackageListBuilder.BuildOrderedPackages(receivedPackages)
                .Where(p => !PackageListBuilder.IsFlashOnly(p.ContainsKey("product_id") ? p["product_id"]?.ToString() : null))
                .ToList();

            if (packages.Count == 0)
            {
                Log.W("[LowBalancePopup] No packages received — scroll stays empty");
                return;
            }

            // Old panels are destroyed only after a non-empty list is confirmed, so an empty
            // response leaves any existing panels in place.
            ClearPackagePanels();

            var prefab = packagePanelPrefab;
            if (prefab == null)
            {
                prefab = Resources.Load<GameObject>("Prefabs/PackagePanel");
                if (prefab == null)
                {
                    Log.E("[LowBalancePopup] PackagePanel prefab not found!");
                    return;
                }
            }

            foreach (var pkg in packages)
            {
                string productId = pkg.ContainsKey("product_id") ? pkg["product_id"]?.ToString() : null;

                // The bundle prefab is used only when the product is bundle-styled and that prefab
                // is assigned; otherwise the regular or Resources-loaded prefab is used.
                var panelGo = Instantiate(PackageListBuilder.IsBundleStyled(productId) && welcomeBundlePackagePrefab != null ? welcomeBundlePackagePrefab : prefab, packagesContent);
                var panel = panelGo.GetComponent<PackagePanelController>();
                if (panel == null)
                {
                    Log.E("[LowBalancePopup] Package prefab missing PackagePanelController");
                    Destroy(panelGo);
                    continue;
                }

                // GetAmount returns a long, and the id is narrowed to int for Setup.
                int packageId = (int)PackageListBuilder.GetAmount(pkg, "id");
                float price = PackageListBuilder.GetPrice(pkg);
                long chips = PackageListBuilder.GetAmount(pkg, "chips");
                long gems = PackageListBuilder.GetAmount(pkg, "gems");

                panel.Setup(packageId, price, chips, gems, productId, PackageListBuilder.GetLocalizedPriceOrNull(productId));
                panel.SetBundleTitle(PackageListBuilder.BundleTitleOverride(productId));

                // Copied into locals so each panel's lambda buys its own product. The three event
                // arguments are ignored in favour of these captured values.
                string capturedProductId = productId;
                float capturedPrice = price;
                panel.OnPackageBoughtTemp.AddListener((_, __, ___) => OnPackageBuyTapped(capturedProductId, capturedPrice));

                packagePanels.Add(panel);
            }

            // Rebuild layout immediately so content height reflects all panels (prevents scroll snap-back)
            if (packagesContent is RectTransform contentRT)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(contentRT);
            }
        }

        private void ClearPackagePanels()
        {
            // A null check skips panels already destroyed by other means.
            foreach (var panel in packagePanels)
            {
                if (panel != null)
                {
                    panel.OnPackageBoughtTemp.RemoveAllListeners();
                    Destroy(panel.gameObject);
                }
            }
            packagePanels.Clear();
        }

        // ------------------------------------------------------------------ featured offer (1.0.30)

        private void RequestRebuyMoment()
        {
            var config = Resources.Load<APIConfig>("APIConfig");
            if (config == null)
            {
                // Without config there is no server pick, so the gate opens at once and the
                // watchdog later finds nothing to do.
                rebuyMomentResolved = true;
                return;
            }

            offersAPI = new OffersAPIClient(config);
            offersAPI.RequestRebuyMoment((data) =>
            {
                // The timeout may already have resolved and rendered, in which case this reply is
                // discarded.
                if (this == null || rebuyMomentResolved) return;
                rebuyMoment = data;
                rebuyMomentResolved = true;
                TryRenderFeatured();
            });
        }

        private System.Collections.IEnumerator RebuyMomentWatchdog()
        {
            yield return new WaitForSeconds(REBUY_MOMENT_TIMEOUT);
            if (!rebuyMomentResolved)
            {
                Log.W("[LowBalancePopup] rebuy-moment fetch timed out — composing locally");
                rebuyMomentResolved = true;
                TryRenderFeatured();
            }
        }

        private void TryRenderFeatured()
        {
            // All three conditions are needed: not already rendered, packages received, and pick
            // resolved or timed out. For example, if the packages arrive at 1s and the pick at 2s,
            // the 1s call returns here and the 2s call renders.
            if (featuredResolved || rawPackages == null || !rebuyMomentResolved) return;
            featuredResolved = true;

            string sku = rebuyMoment != null ? rebuyMoment.product_id : null;
            featuredOfferId = rebuyMoment?.user_offer_id;

            // An empty SKU means the server gave no usable pick or the wait timed out (rebuyMoment
            // stays null).
            if (string.IsNullOrEmpty(sku))
            {
                // Fetch failed / nothing eligible server-side — compose the pick
                // client-side from the package map the popup already holds.
                sku = ComposeLocalFallback();
                featuredOfferId = null;
            }

            // A co-op offer whose id is unavailable (or unresolvable SKU) must degrade to
            // its base SKU so Buy still works and attribution falls back to the campaign.
            if (PackageListBuilder.IsOfferOnly(sku) && !featuredOfferId.HasValue)
                sku = PackageListBuilder.ToBaseSku(sku);

            // If an offer-only SKU has an offer id but no matching package, this retry drops to
            // the base SKU and clears the offer id. Without that, Buy would target a product the
            // package map does not list.
            var pick = PackageListBuilder.FindByProductId(rawPackages, sku);
            if (pick == null && PackageListBuilder.IsOfferOnly(sku))
            {
                sku = PackageListBuilder.ToBaseSku(sku);
                featuredOfferId = null;
                pick = PackageListBuilder.FindByProductId(rawPackages, sku);
            }

            if (pick == null)
            {
                Log.W($"[LowBalancePopup] Featured SKU '{sku ?? "(none)"}' unresolvable — falling back to package scroll");
                // The scroll becomes visible again and the featured cards stay hidden.
                BuildScroll(rawPackages);
                return;
            }

            SetupFeaturedCard(sku, pick);
        }

        // Local mirror of computeRebuyMomentPick: welcome_bundle_999 first (own guard), else
        // the cheapest plain >$9.99 pack_* that isn't offer- or flash-only.
        private string ComposeLocalFallback()
        {
            // The local pick tries the one-time welcome bundle first, but only if it is still
            // eligible and present in the package map.
            if (PackageListBuilder.IsOneTimeBundleEligible("welcome_bundle_999") &&
                PackageListBuilder.FindByProductId(rawPackages, "welcome_bundle_999") != null)
                return "welcome_bundle_999";

            // Packages without a product id or price are skipped. For example, pack_a at 4.99,
            // pack_b at 19.99 and pack_c at 49.99 yield pack_b; if no pack_ entry costs over 9.99,
            // the result is null.
            return rawPackages
                .Where(p => p.ContainsKey("product_id") && p["product_id"] != null && p.ContainsKey("price"))
                .Where(p => {
                    var id = p["product_id"].ToString();
                    return id.StartsWith("pack_")
                        && !PackageListBuilder.IsOfferOnly(id)
                        && !PackageListBuilder.IsFlashOnly(id)
                        && PackageListBuilder.GetPrice(p) > 9.99f;
                })
                .OrderBy(p => PackageListBuilder.GetPrice(p))
                .Select(p => p["product_id"].ToString())
                .FirstOrDefault();
        }

        private void SetupFeaturedCard(string productId, Dictionary<string, object> packageData)
        {
            // The bundle card is chosen only for bundle-styled SKUs when it is wired; otherwise
            // the regular card is used, and the bundle card serves as a last resort if it is the
            // only one wired.
            var panel = PackageListBuilder.IsBundleStyled(productId) && featuredBundlePanel != null
                ? featuredBundlePanel
                : featuredPanel != null ? featuredPanel : featuredBundlePanel;

            // The unused card is hidden so only one buy button is live.
            foreach (var c in new[] { featuredPanel, featuredBundlePanel })
                if (c != null && c != panel) c.gameObject.SetActive(false);

            int packageId = (int)PackageListBuilder.GetAmount(packageData, "id");
            float price = PackageListBuilder.GetPrice(packageData);
            long chips = PackageListBuilder.GetAmount(packageData, "chips");
            long gems = PackageListBuilder.GetAmount(packageData, "gems");

            panel.gameObject.SetActive(true);
            panel.Setup(packageId, price, chips, gems, productId, PackageListBuilder.GetLocalizedPriceOrNull(productId));
            panel.SetBundleTitle(PackageListBuilder.BundleTitleOverride(productId));

            string capturedProductId = productId;
            float capturedPrice = price;
            // The offer id is frozen at setup time. The buy call sends exactly the id that matched
            // this SKU in TryRenderFeatured, or null after a downgrade.
            var capturedOfferId = featuredOfferId;
            // The card is a reused scene instance rather than a fresh clone, so old listeners are
            // cleared before the new one is added.
            panel.OnPackageBoughtTemp.RemoveAllListeners();
            panel.OnPackageBoughtTemp.AddListener((_, __, ___) => OnPackageBuyTapped(capturedProductId, capturedPrice, capturedOfferId));

            // 1.0.30 discount chip — only meaningful on a co-op offer SKU
            var sticker = FindDeepChild(panel.transform, "DiscountSticker");
            if (sticker != null)
            {
                bool isOfferCard = PackageListBuilder.IsOfferOnly(productId);
                // For a non-offer SKU the sticker is hidden, and BoostLabel keeps whatever text it
                // had.
                sticker.gameObject.SetActive(isOfferCard);
                if (isOfferCard)
                {
                    var boost = FindDeepChild(sticker, "BoostLabel");
                    var tmp = boost != null ? boost.GetComponent<TMPro.TMP_Text>() : null;
                    if (tmp != null)
                        tmp.text = PackageListBuilder.GetBonusPercentText(rawPackages, productId);
                }
            }

            // Tracked separately from packagePanels so SetPackageButtonsEnabled can lock and
            // unlock the featured button too.
            featuredActivePanel = panel;
        }

        /// <summary>
        /// A depth-first, pre-order search that returns the first descendant with that exact name,
        /// or null. The parent itself is not checked.
        /// </summary>
        private static Transform FindDeepChild(Transform parent, string childName)
        {
            foreach (Transform child in parent)
            {
                if (child.name == childName) return child;
                var found = FindDeepChild(child, childName);
                if (found != null) return found;
            }
            return null;
        }

        private void OnPackageBuyTapped(string productId, float price, int? offerId = null)
        {
            // Taps during a pending purchase are ignored, and the buttons stay locked.
            if (isProcessingPurchase)
                return; // Already processing a purchase, ignore additional taps

            // On this early exit, isProcessingPurchase stays false and purchaseTapped stays unset,
            // so the user can retry and a later close still reports "offer_dismissed".
            if (string.IsNullOrEmpty(productId) || IAPManager.Instance == null)
            {
                Log.E($"[LowBalancePopup] Cannot purchase '{productId}' — IAP unavailable");
                SetPackageButtonsEnabled(true);
                return;
            }

            isProcessingPurchase = true;
            SetPackageButtonsEnabled(false);

            // "offer_tapped" goes out once per popup. The resolver is kept, so Close later
            // delivers a second, final outcome.
            if (!purchaseTapped)
            {
                purchaseTapped = true;
                resolver?.Invoke("offer_tapped");
            }

            AmplitudeManager.Instance?.TrackPurchaseInitiated(productId, price, "LowBalancePopup");
            // The offer id is null for scroll panels and for downgraded featured picks.
            // "rebuy_prompt" is passed as the purchase source.
            IAPManager.Instance.PurchaseProduct(productId, offerId, "rebuy_prompt");
        }

        private void HandleIAPPurchaseSuccess(string productId, long newBalance, long newGems)
        {
            var dataManager = PlayerDataManager.Instance;
            if (dataManager != null)
            {
                // Each one-time bundle id sets its own purchased flag; other products only update
                // balances.
                if (productId == "welcome_bundle_999")
                    dataManager.SetWelcomeBundlePurchased(true);
                else if (productId == "welcome_bundle_4999")
                    dataManager.SetWelcomeBundle4999Purchased(true);
                else if (productId == "comeback_bundle_4999")
                    dataManager.SetComebackBundlePurchased(true);

                // Balances are updated from the values the IAP success event provides. This also
                // raises balance events that this popup's own handlers may display before closing.
                dataManager.UpdateBalance(newBalance);
                dataManager.UpdateGems(newGems);
            }

            if (AudioManager.Instance != null)
                AudioManager.Instance.PlaySFX("chip-handling-medium1.ogg", 1.0f);
            HapticsManager.Instance?.TriggerNotification(HapticNotificationType.Success);

            // Closing with null tells the caller a purchase completed, or at least that the buy
            // was tapped.
            Close(null);
        }

        private void HandleIAPPurchaseFailed(string productId, string reason)
        {
            // Unlocking lets the user retry, or close; the close then resolves null, because
            // purchaseTapped is already true.
            isProcessingPurchase = false;
            SetPackageButtonsEnabled(true);
        }

        private void SetPackageButtonsEnabled(bool enabled)
        {
            foreach (var panel in packagePanels)
            {
                if (panel != null)
                    panel.SetButtonEnabled(enabled);
            }
            // This is null in scroll mode, and the featured card is never added to packagePanels,
            // so both are handled separately.
            if (featuredActivePanel != null)
                featuredActivePanel.SetButtonEnabled(enabled);
        }

        private void OnCloseClicked()
        {
            if (AudioManager.Instance != null)
                AudioManager.Instance.PlaySFX("button-click-mk", 1.0f);

            // A close after any buy tap resolves null; only a close with no tap reports
            // "offer_dismissed".
            Close(purchaseTapped ? null : "offer_dismissed");
        }

        private void Close(string outcome)
        {
            // The resolver is cleared before invoking it, so Destroy's OnDestroy finds null and
            // does not invoke it a second time with null. This also holds if the callback itself
            // triggers another close.
            var toResolve = resolver;
            resolver = null;
            toResolve?.Invoke(outcome);
            Destroy(gameObject);
        }
    }
}
