using System;

using UnityEngine;

using UnityEngine.UI;

using UnityEngine.Networking;

using TMPro;

using System.Collections;

using System.Collections.Generic;

using Newtonsoft.Json;

using LorlaVo.API;

using LorlaVo.Storage;

using LorlaVo.Managers;

using LorlaVo.Utilities;



namespace LorlaVo.UI

{

    /// <summary>

    /// PurchaseSceneController that delegates responsibilities

    /// to specialized helper classes for better maintainability and Single Responsibility Principle.

    /// </summary>

    public class PurchaseSceneController : MonoBehaviour

    {

        [Header("API Configuration")]

        [SerializeField] private APIConfig apiConfig;



        [Header("Prefabs")]

        [SerializeField] private GameObject packagePanelPrefab;

        [Tooltip("PackagePanelBonus — the PackagePanel variant with the DiscountSticker, used for a pinned timed-offer \"_bonus\" SKU. Falls back to Resources/Prefabs/PackagePanelBonus when empty.")]

        [SerializeField] private GameObject bonusPackagePanelPrefab;

        [Tooltip("PackagePanelFlash — the gems-only variant used for \"flash_*\" packages. Falls back to Resources/Prefabs/PackagePanelFlash when empty.")]

        [SerializeField] private GameObject flashPackagePanelPrefab;

        [SerializeField] private GameObject welcomeBundlePackagePrefab; // WelcomeBundlePackagePanel prefab for bundle-styled offers

        [SerializeField] private GameObject insideTrackPromoPanelPrefab;

        [SerializeField] private GameObject burgerMenuPrefab;



        [Header("Containers")]

        [SerializeField] private Transform packagesGridContainer;

        [SerializeField] private ScrollRect packagesScrollRect;



        [Header("Balance Display")]

        [SerializeField] private TMP_Text chipBalanceLabel;

        [SerializeField] private TMP_Text gemBalanceLabel;



        [Header("Free Chips")]

        [SerializeField] private FreeChipsManager freeChipsManager;

        [SerializeField] private Button freeChipsClaimButton;



        [Header("Pack Inventory Buttons")]

        [SerializeField] private Button envelopePackButton;

        [SerializeField] private TMP_Text envelopeCountLabel;

        [SerializeField] private Image envelopeIcon;

        [SerializeField] private Button holdallPackButton;

        [SerializeField] private TMP_Text holdallCountLabel;

        [SerializeField] private Image holdallIcon;

        [SerializeField] private Button briefcasePackButton;

        [SerializeField] private TMP_Text briefcaseCountLabel;

        [SerializeField] private Image briefcaseIcon;



        [Header("Pack Icons")]

        [SerializeField] private Sprite envelopeColorSprite;

        [SerializeField] private Sprite envelopeGraySprite;

        [SerializeField] private Sprite holdallColorSprite;

        [SerializeField] private Sprite holdallGraySprite;

        [SerializeField] private Sprite briefcaseColorSprite;

        [SerializeField] private Sprite briefcaseGraySprite;



        [Header("Navigation Buttons")]

        [SerializeField] private Button burgerMenuButton;

        [SerializeField] private Button lobbyButton;

        [SerializeField] private Button bookButton;

        [SerializeField] private Button dailyActionButton;

        [SerializeField] private Button characterButton;

        [SerializeField] private Button leaderboardsButton;



        [Header("Pack System")]

        [SerializeField] private GameObject packPanelPopupPrefab;

        [SerializeField] private GameObject packRevealPopupPrefab;



        [Header("ATM Display")]

        [SerializeField] private GameObject atmOverlay;

        [SerializeField] private ATMDisplayController atmDisplay;



        [Header("Transaction Message")]

        [SerializeField] private TMP_Text messageLabel;



        [Header("Cashier Speech")]

        [SerializeField] private CashierSpeech cashierSpeech;



        [Header("Tab View Controllers")]

        [SerializeField] private PacksViewPurchaseController packsViewPurchaseController;



        // Helper classes for delegated functionality

        private PurchaseAPIClient purchaseAPI;

        private PurchaseBalanceAnimator balanceAnimator;



        // Store packages loaded from server

        private List<Dictionary<string, object>> packages = new List<Dictionary<string, object>>();

        // The raw server list received by HandlePackagesReceived, kept so the store can be rebuilt

        // when the pinned-offer state changes without a fresh network round-trip.

        private List<Dictionary<string, object>> lastReceivedPackages;

        // Track created package panel controllers for updates

        private List<PackagePanelController> packagePanels = new List<PackagePanelController>();

        // The pinned "Daily Special" Inside Track promo tile (at most one).

        private LorlaVo.UI.Promotions.InsideTrackPromoPanelController insideTrackPromoPanel;



        // Purchase state

        private bool isProcessingPurchase = false;

        private long pendingChips;

        private long pendingGems;



        // Timed store offers (surface "store"): the active offers drive the pinned "_bonus"

        // tile — its own PackagePanel-with-DiscountSticker instance.

        private OffersAPIClient offersAPI;

        private List<OfferData> activeOffers;

        private OfferData pinnedBonusOffer;

        private string pinnedBonusSku;

        private bool bonusTileTracked;          // offer_shown fires once per impression

        private Coroutine bonusExpiryCoroutine; // removes the tile when its offer expires mid-session

        // Transaction message

        private Coroutine messageCoroutine;



        // Pack popup

        private GameObject currentPackPopup;
        private bool stripeCheckoutPending; // true between opening Stripe checkout and the app regaining focus



        void Start()

        {

            // Ensure user is authenticated before showing purchase menu

            var token = LorlaVo.Storage.SecureStorage.LoadAuthTokens().Item1;

            if (string.IsNullOrEmpty(token))

            {

                Log.W("PurchaseSceneController: No auth token found, returning to login");

                // The scene is left before any helpers or listeners are set up. OnDisable still
                // runs and must tolerate an uninitialised purchaseAPI.
                SceneTransitionManager.Instance.GoToLoginScene();
                return;

            }



            // Start looping cashier ambience for this scene
            StartCashierAmbience();

            // Initialize helper classes

            InitializeHelpers();



            // Hide message label initially

            if (messageLabel != null)

            {

                messageLabel.text = "";

                messageLabel.gameObject.SetActive(false);

            }



            // Ensure ATM overlay is on top of everything and initially hidden

            if (atmOverlay != null)

            {

                // Set canvas to highest sorting order

                var canvas = atmOverlay.GetComponent<Canvas>();

                if (canvas == null)

                {

                    canvas = atmOverlay.AddComponent<Canvas>();

                }



                canvas.overrideSorting = true;

                // overrideSorting with order 100 draws the overlay above sibling canvases with a
                // lower order. A GraphicRaycaster is required for its buttons to receive clicks on
                // a nested canvas.
                canvas.sortingOrder = 100; // Very high to ensure it's on top



                // Ensure GraphicRaycaster is present for UI interactions

                if (atmOverlay.GetComponent<GraphicRaycaster>() == null)

                {

                    atmOverlay.AddComponent<GraphicRaycaster>();

                }



                atmOverlay.SetActive(false);

            }



            // Keep the ATM display inactive until a transaction is shown

            if (atmDisplay != null)

            {

                atmDisplay.gameObject.SetActive(false);

            }



            // Setup UI event connections

            ConnectButtons();



            // Fetch packages from server

            purchaseAPI.FetchPackages();



            // Fetch the server's current timed store offers, so any pinned "_bonus" tile is

            // correct from first paint.

            FetchActiveOffers();



            // Fetch inventory from server

            if (InventoryManager.Instance != null)

            {

                InventoryManager.Instance.FetchInventory();

            }

            // Update pack button state

            RefreshPackDisplay();



            // Trigger scene_visit CRM event

            CRM.CRMManager.Instance?.TriggerEvent("scene_visit", new Dictionary<string, object>

            {

                { "scene", "PurchaseScene" }

            });

        }



        /// <summary>

        /// Starts looping cashier ambience for the purchase scene.

        /// </summary>

        private void StartCashierAmbience()

        {

            if (AudioManager.Instance != null)

            {

                // Check if cashier ambience is already playing

                if (!AudioManager.Instance.IsAmbiencePlaying() ||

                    AudioManager.Instance.GetCurrentAmbienceTrack() != "cashier_ambience")

                {

                    // Stop current music
                    if (AudioManager.Instance.IsMusicPlaying())

                    {

                        AudioManager.Instance.StopMusic(true);

                    }



                    // Start cashier ambience with looping

                    AudioManager.Instance.PlayAmbience("cashier_ambience", true);
                }

            }

        }



        void Update()

        {

        }



        void OnEnable()

        {

            // Subscribe to player data updates

            if (PlayerDataManager.Instance != null)

            {

                PlayerDataManager.Instance.OnUserDataLoaded.AddListener(OnUserDataLoaded);

            }



            // Subscribe to EventBus events

            if (EventBus.Instance != null)

            {

                EventBus.Instance.OnInventoryUpdated += HandleInventoryUpdated;

                EventBus.Instance.OnPackOpened += HandlePackOpened;

                EventBus.Instance.OnPackOpenFailed += HandlePackOpenFailed;

            }



            // Subscribe to IAPManager events

            if (IAPManager.Instance != null)

            {

                IAPManager.Instance.OnIAPPurchaseSuccess.AddListener(HandleIAPPurchaseSuccess);

                IAPManager.Instance.OnIAPPurchaseFailed.AddListener(HandleIAPPurchaseFailed);

            }

            // Re-enabling after Start: OnDisable disconnected the buttons, so connect them again

            if (purchaseAPI != null)

            {

                ConnectButtons();

            }

        }



        void OnDisable()

        {

            // Unsubscribe from events

            if (PlayerDataManager.Instance != null)

            {

                PlayerDataManager.Instance.OnUserDataLoaded.RemoveListener(OnUserDataLoaded);

            }



            if (EventBus.Instance != null)

            {

                EventBus.Instance.OnInventoryUpdated -= HandleInventoryUpdated;

                EventBus.Instance.OnPackOpened -= HandlePackOpened;

                EventBus.Instance.OnPackOpenFailed -= HandlePackOpenFailed;

            }



            if (IAPManager.Instance != null)

            {

                IAPManager.Instance.OnIAPPurchaseSuccess.RemoveListener(HandleIAPPurchaseSuccess);

                IAPManager.Instance.OnIAPPurchaseFailed.RemoveListener(HandleIAPPurchaseFailed);

            }



            DisconnectButtons();

        }



        /// <summary>

        /// Initializes all helper classes and sets up event listeners.

        /// </summary>

        private void InitializeHelpers()

        {

            // Create API client and subscribe to events

            purchaseAPI = new PurchaseAPIClient(apiConfig);

            purchaseAPI.OnPackagesReceived.AddListener(HandlePackagesReceived);

            purchaseAPI.OnFreeChipsClaimed.AddListener(HandleFreeChipsClaimed);

            purchaseAPI.OnPurchaseError.AddListener(HandlePurchaseError);



            // Setup balance animator (must be on a GameObject with PurchaseBalanceAnimator component)

            balanceAnimator = GetComponent<PurchaseBalanceAnimator>();

            if (balanceAnimator == null)

            {

                Log.E("PurchaseSceneController: PurchaseBalanceAnimator component not found!");

            }



            // Initialize free chips manager

            if (freeChipsManager != null)

            {

                // FreeChipsManager receives null here. The claim time is supplied later through
                // SetNextClaimTime.
                freeChipsManager.Initialize(null);

            }

        }



        /// <summary>

        /// Connects UI buttons to controller methods.

        /// </summary>

        private void ConnectButtons()

        {

            if (burgerMenuButton != null)

                burgerMenuButton.onClick.AddListener(OnBurgerMenuButtonPressed);



            if (lobbyButton != null)

                lobbyButton.onClick.AddListener(ReturnToMainHub);



            if (bookButton != null)

                bookButton.onClick.AddListener(OnBookButtonPressed);



            if (dailyActionButton != null)

                dailyActionButton.onClick.AddListener(OnDailyActionButtonPressed);



            if (characterButton != null)

                characterButton.onClick.AddListener(OnCharacterButtonPressed);



            if (leaderboardsButton != null)

                leaderboardsButton.onClick.AddListener(OnLeaderboardsButtonPressed);



            if (freeChipsClaimButton != null)

                freeChipsClaimButton.onClick.AddListener(ClaimFreeChips);



            // Pack inventory buttons

            if (envelopePackButton != null)

                envelopePackButton.onClick.AddListener(() => OpenPackByType("envelope"));



            if (holdallPackButton != null)

                holdallPackButton.onClick.AddListener(() => OpenPackByType("holdall"));



            if (briefcasePackButton != null)

                briefcasePackButton.onClick.AddListener(() => OpenPackByType("briefcase"));



            // Wire up PacksView purchase controller

            if (packsViewPurchaseController != null)

            {

                packsViewPurchaseController.OnPackPurchaseRequested.AddListener(OnPackSelected);

            }



        }



        /// <summary>

        /// Disconnects UI button listeners.

        /// </summary>

        private void DisconnectButtons()

        {

            if (burgerMenuButton != null)

                burgerMenuButton.onClick.RemoveListener(OnBurgerMenuButtonPressed);



            if (lobbyButton != null)

                lobbyButton.onClick.RemoveListener(ReturnToMainHub);



            if (bookButton != null)

                bookButton.onClick.RemoveListener(OnBookButtonPressed);



            if (dailyActionButton != null)

                dailyActionButton.onClick.RemoveListener(OnDailyActionButtonPressed);



            if (characterButton != null)

                characterButton.onClick.RemoveListener(OnCharacterButtonPressed);



            if (leaderboardsButton != null)

                leaderboardsButton.onClick.RemoveListener(OnLeaderboardsButtonPressed);



            if (freeChipsClaimButton != null)

                freeChipsClaimButton.onClick.RemoveListener(ClaimFreeChips);



            // Pack inventory buttons

            if (envelopePackButton != null)

                envelopePackButton.onClick.RemoveAllListeners();



            if (holdallPackButton != null)

                holdallPackButton.onClick.RemoveAllListeners();



            if (briefcasePackButton != null)

                briefcasePackButton.onClick.RemoveAllListeners();



            // Unsubscribe from PacksView purchase controller

            if (packsViewPurchaseController != null)

            {

                packsViewPurchaseController.OnPackPurchaseRequested.RemoveListener(OnPackSelected);

            }

        }



        /// <summary>
        /// Handles packages received from server. Builds the ordered package list — pinning the
        /// active timed-offer "_bonus" product — then renders it.

        /// </summary>

        private void HandlePackagesReceived(List<Dictionary<string, object>> receivedPackages)

        {

            if (receivedPackages == null || receivedPackages.Count == 0)

            {

                Log.W("PurchaseSceneController: No packages received, using defaults");

                SetupDefaultPackages();

                return;

            }



            lastReceivedPackages = receivedPackages;



            // Order the list, pinning any live "_bonus" SKU.

            packages = PackageListBuilder.BuildOrderedPackages(receivedPackages, ResolvePinnedBonusSku());



            SetupPackages();

        }



        // ----- Timed store offer wiring -----



        /// <summary>

        /// Fetches the server's current timed store offers and, on arrival, rebuilds the store

        /// row from the last received packages.

        /// </summary>

        private void FetchActiveOffers()
        {
            if (offersAPI == null)
            {
                // The serialized APIConfig is preferred and Resources/APIConfig is the fallback.
                // If neither exists, offers are never fetched and no bonus tile is pinned.
                APIConfig config = apiConfig != null ? apiConfig : Resources.Load<APIConfig>("APIConfig");
                if (config == null) return;
                offersAPI = new OffersAPIClient(config);
            }

            offersAPI.GetActiveOffers(offers =>
            {
                // Unity's overloaded == reports a destroyed MonoBehaviour as null. The check stops
                // the callback from touching this controller after the scene has unloaded.
                if (this == null) return; // scene navigated away before the response arrived
                activeOffers = offers;

                // Packages may still be in flight at this point. HandlePackagesReceived resolves
                // the pin itself once activeOffers is set, so either arrival order ends in the
                // same row.
                if (lastReceivedPackages != null)
                {
                    RebuildStorePackages();
                }
            });
        }



        /// <summary>

        /// Returns the "_bonus" SKU of the first live offer that resolves

        /// against the current package list, or null if none. Caches the pinned offer for tile

        /// creation and tracking.

        /// </summary>

        private string ResolvePinnedBonusSku()

        {

            // Both cached fields are cleared first, so a failed resolve leaves no stale pin for
            // tile creation, purchase tagging or success handling.
            pinnedBonusOffer = null;

            pinnedBonusSku = null;



            if (activeOffers == null || lastReceivedPackages == null) return null;



            foreach (OfferData offer in activeOffers)

            {

                // Only the first live offer whose "_bonus" SKU resolves against the current
                // packages is pinned. Later offers are ignored.
                if (offer == null || !PackageListBuilder.IsOfferLive(offer)) continue;



                string skeletonSku = PackageListBuilder.ResolveOfferBonusSku(offer, lastReceivedPackages);

                if (skeletonSku != null)

                {

                    pinnedBonusOffer = offer;

                    pinnedBonusSku = skeletonSku;

                    return skeletonSku;

                }

            }



            return null;

        }



        /// <summary>

        /// Rebuilds the pinned store package list from the last received server packages and

        /// re-renders the row. Used when the pinned-offer state changes (offers arrive, or a

        /// pinned offer is purchased/expires) without a fresh server fetch.

        /// </summary>

        private void RebuildStorePackages()

        {

            if (lastReceivedPackages == null) return;

            packages = PackageListBuilder.BuildOrderedPackages(lastReceivedPackages, ResolvePinnedBonusSku());

            SetupPackages();

        }



        /// <summary>

        /// Called once the pinned bonus tile has actually been instantiated (from

        /// <see cref="SetupPackages"/>). Fires the once-per-impression "offer_shown" analytics

        /// event and schedules removal of the tile when its offer expires.

        /// </summary>
        private void OnBonusTileCreated()

        {

            // This guards against a tile built when no offer was cached. pinnedBonusOffer is only
            // set together with pinnedBonusSku.
            if (pinnedBonusOffer == null) return;



            // bonusTileTracked is never reset in the code shown, so offer_shown fires at most once
            // per controller lifetime.
            if (!bonusTileTracked)

            {

                bonusTileTracked = true;

                AmplitudeManager.Instance?.TrackEvent("offer_shown", new Dictionary<string, object>

                {

                    { "surface", "store" },

                    { "offer_key", pinnedBonusOffer.offer_key },

                    { "user_offer_id", pinnedBonusOffer.user_offer_id }

                });

            }



            // Any earlier timer is stopped so that repeated rebuilds keep only one pending expiry.
            if (bonusExpiryCoroutine != null) StopCoroutine(bonusExpiryCoroutine);

            if (PackageListBuilder.TryGetOfferExpiryUtc(pinnedBonusOffer, out var expiresUtc))

            {

                bonusExpiryCoroutine = StartCoroutine(RemoveBonusTileAtExpiry(expiresUtc));

            }

        }



        /// <summary>

        /// Removes the pinned bonus tile at <paramref name="expiresUtc"/> by dropping the active

        /// offers and rebuilding the row.

        /// </summary>

        private IEnumerator RemoveBonusTileAtExpiry(System.DateTime expiresUtc)
        {
            // If the expiry is already past, the wait is skipped and the tile is removed on the
            // next step.
            float secondsUntil = (float)(expiresUtc - System.DateTime.UtcNow).TotalSeconds;
            if (secondsUntil > 0f)
            {
                yield return new WaitForSeconds(secondsUntil);
            }
            bonusExpiryCoroutine = null;
            // Dropping every active offer, not just the expired one, means ResolvePinnedBonusSku
            // returns null. The row is then rebuilt with no pinned tile until the offers are
            // fetched again.
            activeOffers = null;
            RebuildStorePackages();
        }

        /// <summary>

        /// Instantiates the Inside Track "Daily Special" promo tile into the given grid slot.

        /// Skipped for players who already have Inside Track.

        /// </summary>
        private bool TryCreateInsideTrackPromoTile(int slotIndex)
        {
            if (insideTrackPromoPanelPrefab == null) return false;
            // If SeasonPassManager is missing, the player is treated as not having Inside Track
            // and the tile is still offered.
            if (SeasonPassManager.Instance != null && SeasonPassManager.Instance.HasInsideTrack) return false;

            GameObject go = Instantiate(insideTrackPromoPanelPrefab, packagesGridContainer);
            var controller = go.GetComponent<LorlaVo.UI.Promotions.InsideTrackPromoPanelController>();
            if (controller == null)
            {
                Log.E("PurchaseSceneController: InsideTrackPromoPanel prefab missing InsideTrackPromoPanelController");
                // The instance is destroyed so a prefab without a controller leaves no orphan tile
                // in the grid.
                Destroy(go);
                return false;
            }

            var rectTransform = go.GetComponent<RectTransform>();
            if (rectTransform != null)
            {
                rectTransform.anchoredPosition = new Vector2(slotIndex * 188f, 0f);
            }

            // This event triggers HandleInsideTrackPromoHidden. It must be removed in
            // SetupPackages before the tile is destroyed.
            controller.OnPanelHidden += HandleInsideTrackPromoHidden;
            insideTrackPromoPanel = controller;
            controller.RefreshData();
            return true;
        }

        /// <summary>

        /// Rebuilds the store row once the Daily Special panel closes (the Inside Track state

        /// may have changed meanwhile).

        /// </summary>

        private void HandleInsideTrackPromoHidden()

        {

            if (lastReceivedPackages != null)

            {

                // The ordered list is rebuilt only when server data exists. Otherwise the current
                // packages, possibly the defaults, are re-rendered as they are.
                packages = PackageListBuilder.BuildOrderedPackages(lastReceivedPackages, ResolvePinnedBonusSku());

            }

            SetupPackages();

        }


        /// <summary>

        /// Handles free chips claimed from server.

        /// </summary>

        private void HandleFreeChipsClaimed(long newBalance, long lastClaimTime)

        {

            // Update local player data

            long previousBalance = PlayerDataManager.Instance != null ? PlayerDataManager.Instance.Balance : 0;

            // The award is inferred from the locally cached balance. For example, a cached 10000
            // and a server value of 35000 give 25000. A stale cache can make this zero or
            // negative, and then no ATM animation is shown.
            long chipsAwarded = newBalance - previousBalance;



            // Track free chips claimed

            AmplitudeManager.Instance?.TrackEvent("free_chips_claimed", new Dictionary<string, object>

            {

                { "amount", chipsAwarded },

                { "new_balance", newBalance },

                { "last_claim_time", lastClaimTime }

            });



            // Track last free chips claim for predictive targeting

            OneSignalManager.Instance?.SetTag("last_free_chips_claim", lastClaimTime.ToString());



            if (PlayerDataManager.Instance != null)

            {

                // The new balance is written after previousBalance is read. Reversing the order
                // would make chipsAwarded zero.
                PlayerDataManager.Instance.UpdateBalance(newBalance);



                // Save claim time for next session

                PlayerPrefs.SetInt("LastFreeChipsClaim", (int)lastClaimTime);

                PlayerPrefs.Save();

            }



            // Update FreeChipsManager with new claim time

            if (freeChipsManager != null)

            {

                freeChipsManager.SetNextClaimTime((int)lastClaimTime);

            }



            // Show ATM animation with the actual chips awarded

            if (chipsAwarded > 0)

            {

                StartCoroutine(ShowFreeChipsATMAnimation(previousBalance, chipsAwarded));

            }

            else

            {

                ShowTransactionMessage("Free chips claimed!", Color.green);

            }



            // Play success sound

            if (AudioManager.Instance != null)

            {

                AudioManager.Instance.PlaySFX("chip-handling-medium1", 1f);

            }

            HapticsManager.Instance?.TriggerNotification(Haptics.HapticNotificationType.Success);



            // Cashier speech for successful claim

            if (cashierSpeech != null)

            {

                cashierSpeech.ShowFreeChipsMessage();

            }

        }



        /// <summary>

        /// Shows ATM animation for free chips claim.

        /// </summary>

        private IEnumerator ShowFreeChipsATMAnimation(long previousBalance, long chipsAwarded)
        {

            // Show ATM overlay

            if (atmOverlay != null)

            {

                atmOverlay.SetActive(true);

            }



            if (atmDisplay != null)

            {

                atmDisplay.gameObject.SetActive(true);

            }



            // Show ATM display with the actual chips awarded

            bool atmCompleted = false;

            if (atmDisplay != null)

            {

                // Subscribe to completion event

                atmDisplay.OnTransactionCompleted.AddListener(() => { atmCompleted = true; });



                long currentGems = PlayerDataManager.Instance != null ? PlayerDataManager.Instance.Gems : 0;

                // The gem award is zero and the current gem count is passed as the starting gems,
                // so only chips animate.
                atmDisplay.DisplayTransaction(previousBalance, currentGems, chipsAwarded, 0);

                // Wait for ATM animation to complete

                float timeout = 10f;

                float elapsed = 0f;

                // The 10-second cap keeps the overlay from staying up if OnTransactionCompleted
                // never fires.
                while (!atmCompleted && elapsed < timeout)

                {

                    elapsed += Time.deltaTime;

                    yield return null;

                }



                // Unsubscribe after completion

                atmDisplay.OnTransactionCompleted.RemoveAllListeners();

            }



            // Hide ATM

            if (atmOverlay != null)

            {

                atmOverlay.SetActive(false);

            }

            if (atmDisplay != null)

            {

                atmDisplay.gameObject.SetActive(false);

            }



            // Show success message

            ShowTransactionMessage("Free chips claimed!", Color.green);

        }



        /// <summary>

        /// Handles purchase error from API.

        /// </summary>

        private void HandlePurchaseError(string errorMessage)

        {

            Log.E($"PurchaseSceneController: Purchase error - {errorMessage}");

            ShowTransactionMessage($"Error: {errorMessage}", Color.red);



            // Cashier speech for purchase failure

            if (cashierSpeech != null)

            {

                cashierSpeech.ShowPurchaseFailedMessage();

            }



            // Re-enable free chips button if free chips are still available (error occurred, so claim was cancelled)

            if (freeChipsClaimButton != null && freeChipsManager != null && freeChipsManager.IsClaimAvailable())

            {

                freeChipsClaimButton.interactable = true;

            }

        }



        /// <summary>

        /// Sets up default hardcoded packages when server request fails.

        /// </summary>

        private void SetupDefaultPackages()

        {

            // These are local fallback packages with no product_id. Purchases of them go through
            // the legacy pack_* mapping in GetProductIdForPackage, and lastReceivedPackages stays
            // unset, so offers are never pinned.
            packages = new List<Dictionary<string, object>>

            {

                new Dictionary<string, object> { { "id", 6 }, { "price", 99.99f }, { "chips", 2500000 }, { "gems", 20000 } },

                new Dictionary<string, object> { { "id", 5 }, { "price", 49.99f }, { "chips", 1000000 }, { "gems", 8000 } },

                new Dictionary<string, object> { { "id", 4 }, { "price", 19.99f }, { "chips", 350000 }, { "gems", 3200 } },

                new Dictionary<string, object> { { "id", 3 }, { "price", 9.99f }, { "chips", 150000 }, { "gems", 1250 } },

                new Dictionary<string, object> { { "id", 2 }, { "price", 4.99f }, { "chips", 70000 }, { "gems", 500 } },

                new Dictionary<string, object> { { "id", 1 }, { "price", 1.99f }, { "chips", 25000 }, { "gems", 200 } }

            };



            SetupPackages();

        }



        /// <summary>

        /// Sets up package UI from loaded packages.

        /// </summary>
        private void SetupPackages()

        {

            if (packagesGridContainer == null)

            {

                Log.E("PurchaseSceneController: packagesGridContainer is not assigned!");

                return;

            }



            // Let go of the previous promo tile before the grid is cleared / rebuilt.
            if (insideTrackPromoPanel != null)
            {
                // The handler is unsubscribed before the grid is cleared. Otherwise the destroyed
                // tile's event would still call back into this controller and rebuild the row.
                insideTrackPromoPanel.OnPanelHidden -= HandleInsideTrackPromoHidden;
                insideTrackPromoPanel = null;
            }

            // Clear existing package panels

            foreach (Transform child in packagesGridContainer)

            {

                // Destroy is deferred to the end of the frame, so the old children still exist
                // while the new tiles are added in this same call. This also clears the previous
                // scroll spacer.
                Destroy(child.gameObject);

            }

            packagePanels.Clear();



            if (packages == null || packages.Count == 0)

            {

                Log.E("PurchaseSceneController: No packages to display");

                // Buy buttons are re-enabled, but packagePanels was just cleared, so this call
                // touches no panels.
                SetBuyButtonsEnabled(true);

                return;

            }



            // Load PackagePanel prefab from assigned reference or Resources

            GameObject prefabToUse = packagePanelPrefab;

            if (prefabToUse == null)

            {

                prefabToUse = Resources.Load<GameObject>("Prefabs/PackagePanel");

                if (prefabToUse == null)

                {

                    Log.E("PurchaseSceneController: Could not load PackagePanel from Resources/Prefabs/PackagePanel");

                    SetBuyButtonsEnabled(true);

                    return;

                }

            }



            // Check if IAP is available

            bool iapAvailable = IAPManager.Instance != null && IAPManager.Instance.IsInitialized;



            int tileIndex = 0;

            // Tile variants: the pinned "_bonus" product renders with its own
            // instance of the PackagePanel prefab (carrying the DiscountSticker) rather than the
            // common prefab. The Flash-only gems tile is a second prefab; everything else stays
            // on the common PackagePanel prefab.
            GameObject bonusPanelPrefab = bonusPackagePanelPrefab != null
                ? bonusPackagePanelPrefab
                : Resources.Load<GameObject>("Prefabs/PackagePanelBonus");
            GameObject flashPanelPrefab = flashPackagePanelPrefab != null
                ? flashPackagePanelPrefab
                : Resources.Load<GameObject>("Prefabs/PackagePanelFlash");
            // True when the pinned "_bonus" product is the first entry of the ordered list. In
            // that case the Inside Track promo tile is placed after it rather than at the head of
            // the row.
            bool booksFromServer = pinnedBonusSku != null && packages.Count > 0 &&
                packages[0].ContainsKey("product_id") &&
                packages[0]["product_id"]?.ToString() == pinnedBonusSku;

            // Inside Track Daily Special: a promo tile at the head of the row, unless the
            // pinned _bonus product leads the row, in which case it follows that tile.
            bool insideTrackPromoPlaced = false;
            if (!booksFromServer)
            {
                if (TryCreateInsideTrackPromoTile(tileIndex))
                {
                    tileIndex++;
                }
                // Set even when no promo tile was created, so the late placement inside the loop
                // is never tried. A player who already has Inside Track therefore gets no promo
                // tile at any position.
                insideTrackPromoPlaced = true;
            }

            // Create package panels dynamically
            foreach (var package in packages)

            {

                string productId = package.ContainsKey("product_id") ? package["product_id"]?.ToString() : null;
                bool isBundle = PackageListBuilder.IsBundleStyled(productId);
                bool isPinnedBonus = pinnedBonusSku != null && productId == pinnedBonusSku;
                bool isFlashOnly = PackageListBuilder.IsFlashOnly(productId);

                // Prefab precedence is bundle, then pinned bonus, then flash, then the common
                // PackagePanel. A product that matches several rules takes the first one whose
                // prefab is present.
                GameObject packagePanelObj = Instantiate(
                    isBundle && welcomeBundlePackagePrefab != null ? welcomeBundlePackagePrefab :
                    isPinnedBonus && bonusPanelPrefab != null ? bonusPanelPrefab :
                    isFlashOnly && flashPanelPrefab != null ? flashPanelPrefab :
                    prefabToUse,
                    packagesGridContainer);

                PackagePanelController controller = packagePanelObj.GetComponent<PackagePanelController>();

                if (controller != null)

                {

                    // Extract values from package data

                    int id = (int)PackageListBuilder.GetAmount(package, "id");

                    float price = PackageListBuilder.GetPrice(package);

                    long chips = PackageListBuilder.GetAmount(package, "chips");

                    long gems = PackageListBuilder.GetAmount(package, "gems");

                    string package_product_id = package.ContainsKey("product_id") ? package["product_id"]?.ToString() : null;

                    // Get localized price from IAP if available

                    string localizedPrice = null;

                    if (iapAvailable && !string.IsNullOrEmpty(package_product_id))

                    {

                        localizedPrice = IAPManager.Instance.GetLocalizedPrice(package_product_id);

                        // A "---" price from IAPManager is treated as no localized price, so the
                        // panel shows the server price instead.
                        if (localizedPrice == "---")

                        {

                            localizedPrice = null;

                        }

                    }



                    // Setup the package panel

                    controller.Setup(id, price, chips, gems, package_product_id, localizedPrice);

                    controller.SetBundleTitle(PackageListBuilder.BundleTitleOverride(package_product_id));

                    // The pinned bonus tile shows its boost percentage.

                    if (isPinnedBonus)

                    {

                        // This also fires offer_shown the first time and restarts the expiry
                        // timer. A rebuild reschedules the timer but does not repeat the analytics
                        // event.
                        controller.SetBoostPercent(PackageListBuilder.GetBonusPercentText(lastReceivedPackages, productId));

                        OnBonusTileCreated();

                    }



                    // Position the tile horizontally in the row

                    RectTransform rectTransform = packagePanelObj.GetComponent<RectTransform>();

                    if (rectTransform != null)

                    {

                        // The 188 px stride is tileWidth (180) plus tileSpacing (8) from the
                        // layout block below. Change all of them together, including the promo
                        // tile and spacer positions, or tiles will overlap or gap.
                        float xPosition = tileIndex * 188f;

                        rectTransform.anchoredPosition = new Vector2(xPosition, 0f);

                    }



                    // Connect to temp purchase event

                    controller.OnPackageBoughtTemp.AddListener(OnPackagePanelBoughtTemp);



                    // Track this panel

                    packagePanels.Add(controller);

                    tileIndex++;



                }

                else

                {

                    Log.E("PurchaseSceneController: PackagePanelController component not found on prefab!");

                }



                // Late Inside Track promo placement — right after the pinned _bonus tile that leads the row.
                if (!insideTrackPromoPlaced)
                {
                    // Set before the attempt so the promo tile is tried at most once, right after
                    // the first package tile, whether or not a tile is created.
                    insideTrackPromoPlaced = true;
                    if (TryCreateInsideTrackPromoTile(tileIndex))
                    {
                        tileIndex++;
                    }
                }
            }

            // Partial-reveal scroll layout: extend the content so the viewport's right edge
            // shows part of the next tile. Content = N*W + (N-1)*S + peek gap.
            const float tileWidth = 180f;
            const float tileSpacing = 8f;
            float viewportWidth = packagesScrollRect != null && packagesScrollRect.viewport != null
                ? packagesScrollRect.viewport.rect.width
                : 786f; // fallback viewport width
            float peek = viewportWidth * 0.30f;
            // The tile count includes the promo tile. For example, 7 tiles on a 786 px viewport
            // give 7*180 + 6*8 + 235.8 = 1543.8 px. With zero tiles the spacing term goes to -8,
            // so the width is only the peek minus 8.
            float totalContentWidth = tileIndex * tileWidth + (tileIndex - 1) * tileSpacing + peek;

            // End-padding spacer after the last tile.
            AddEndSpacer(tileIndex);

            // Force the content width now and again after the next layout pass so the ScrollRect
            // range honours the peek gap.
            if (packagesGridContainer is RectTransform grid)
            {
                grid.sizeDelta = new Vector2(totalContentWidth, grid.sizeDelta.y);
                // A layout pass later in the frame can override the width set here, so it is set
                // again after WaitForEndOfFrame.
                StartCoroutine(ForceContentWidthAfterLayout(totalContentWidth));
            }
            else
            {
                Log.E("PurchaseSceneController: packagesGridContainer is not a RectTransform!");
            }



            SetBuyButtonsEnabled(true);

        }

        /// <summary>
        /// Adds an invisible 1px-tall spacer to the right of the last tile so the ScrollRect range
        /// can honour the partial-reveal peek gap.
        /// </summary>
        private void AddEndSpacer(int tileCount)
        {
            GameObject spacerGo = new GameObject("PackageScrollSpacer");
            spacerGo.transform.SetParent(packagesGridContainer, false);
            RectTransform spacerRt = spacerGo.AddComponent<RectTransform>();
            spacerRt.sizeDelta = new Vector2(50f, 1f); // 50px of breathing room
            // The spacer sits one stride past the last tile. For 7 tiles that is x = 1316.
            spacerRt.anchoredPosition = new Vector2(tileCount * 188f, 0f);
        }

        /// <summary>
        /// Forces the content width once after the frame's layout completes so the ScrollRect
        /// range is correct.
        /// </summary>
        private IEnumerator ForceContentWidthAfterLayout(float width)
        {
            yield return new WaitForEndOfFrame();
            if (packagesGridContainer is RectTransform grid)
            {
                grid.sizeDelta = new Vector2(width, grid.sizeDelta.y);
            }
        }



        /// <summary>

        /// Enables or disables all package buy buttons.

        /// </summary>

        private void SetBuyButtonsEnabled(bool enabled)

        {

            foreach (var controller in packagePanels)

            {

                if (controller != null)

                {

                    controller.SetButtonEnabled(enabled);

                }

            }

        }



        /// <summary>

        /// Handles user data loaded event.

        /// </summary>

        private void OnUserDataLoaded(UserData userData)

        {

            if (balanceAnimator != null)

            {

                balanceAnimator.AnimateBalanceUpdate(userData.balance, userData.gems);

            }

        }



        /// <summary>

        /// Updates balance display immediately from PlayerDataManager.

        /// </summary>

        private void UpdateBalanceDisplay()

        {

            if (PlayerDataManager.Instance == null || balanceAnimator == null)

                return;



            balanceAnimator.UpdateBalanceImmediate(PlayerDataManager.Instance.Balance, PlayerDataManager.Instance.Gems);

        }



        /// <summary>

        /// Coroutine that waits briefly when player data is present.

        /// </summary>

        private IEnumerator FetchUserDataCoroutine()

        {

            if (PlayerDataManager.Instance != null && PlayerDataManager.Instance.CurrentPlayerData != null)

            {

                yield return new WaitForSeconds(0.5f);

            }

        }



        /// <summary>

        /// Claims free chips.

        /// </summary>

        private void ClaimFreeChips()

        {

            // Disable button while claiming

            if (freeChipsClaimButton != null)

            {

                freeChipsClaimButton.interactable = false;

            }



            purchaseAPI.ClaimFreeChips();

        }



        #region Pack System

        /// <summary>

        /// Handles inventory updated event from EventBus.

        /// </summary>

        private void HandleInventoryUpdated(System.Collections.Generic.List<API.InventoryItem> inventory)

        {

            RefreshPackDisplay();

        }



        /// <summary>

        /// Handles pack opened event from EventBus.

        /// </summary>

        private void HandlePackOpened(int instanceId, string packType, API.PackOpenResult result)

        {

            RefreshPackDisplay();

            SetPackButtonsEnabled(true);



            // Convert result to PackRewardsData

            var rewardsData = ConvertToPackRewardsData(result);

            // Currency-only results with no items show no reveal popup.
            if (rewardsData != null && rewardsData.items.Count > 0)

            {

                OpenPackRevealPopup(packType, rewardsData);

            }

            else

            {

                Log.W("[PurchaseScene] No rewards to display from pack open");

            }

        }



        /// <summary>

        /// Converts PackOpenResult to PackRewardsData format.

        /// </summary>
        private LorlaVo.Data.PackRewardsData ConvertToPackRewardsData(API.PackOpenResult result)
        {

            if (result?.rewards == null)

            {

                Log.E("[PurchaseScene] PackOpenResult has no rewards data");

                return null;

            }



            var rewardsData = new LorlaVo.Data.PackRewardsData

            {

                items = new System.Collections.Generic.List<LorlaVo.Data.AvatarItemData>(),

                currency = new LorlaVo.Data.CurrencyData

                {

                    chips = result.rewards.currency?.chips ?? 0,

                    gems = result.rewards.currency?.gems ?? 0

                }

            };



            if (result.rewards.items != null)

            {

                foreach (var item in result.rewards.items)

                {

                    // Here the currency flag comes from the item's IsCurrencyBundle, while the
                    // PackOpenResponse overload reads is_currency directly.
                    bool isCurrency = item.IsCurrencyBundle;



                    rewardsData.items.Add(new LorlaVo.Data.AvatarItemData

                    {

                        id = item.id,

                        displayName = item.display_name,

                        category = item.type,

                        rarity = item.rarity,

                        tradeValue = item.trade_value,

                        description = item.flavour_text ?? "Item description here",

                        isCurrency = isCurrency,

                        currencyChips = item.currency_chips,

                        currencyFlash = item.currency_flash,

                        bundleTier = item.bundle_tier,

                        serialNumber = item.serial_number ?? 0,

                        totalInCirculation = item.total_in_circulation

                    });

                }

            }



            return rewardsData;

        }



        /// <summary>

        /// Converts PackOpenResponse to PackRewardsData format.

        /// </summary>
        private LorlaVo.Data.PackRewardsData ConvertToPackRewardsData(PackOpenResponse response)
        {

            if (response?.rewards == null)

            {

                Log.E("[PurchaseScene] PackOpenResponse has no rewards data");

                return null;

            }



            var rewardsData = new LorlaVo.Data.PackRewardsData

            {

                items = new List<LorlaVo.Data.AvatarItemData>(),

                currency = new LorlaVo.Data.CurrencyData

                {

                    chips = response.rewards.currency?.chips ?? 0,

                    gems = response.rewards.currency?.gems ?? 0

                }

            };



            if (response.rewards.items != null)

            {

                foreach (var item in response.rewards.items)

                {

                    rewardsData.items.Add(new LorlaVo.Data.AvatarItemData

                    {

                        id = item.id,

                        displayName = item.display_name,

                        category = item.type,

                        rarity = item.rarity,

                        tradeValue = item.trade_value,

                        description = item.flavour_text ?? "Item description here",

                        isCurrency = item.is_currency,

                        currencyChips = item.currency_chips,

                        currencyFlash = item.currency_flash,

                        bundleTier = item.bundle_tier,

                        serialNumber = item.serial_number ?? 0,

                        totalInCirculation = item.total_in_circulation

                    });

                }

            }



            return rewardsData;

        }



        /// <summary>

        /// Handles pack open failed event from EventBus.

        /// </summary>

        private void HandlePackOpenFailed(int instanceId, string error)

        {

            Log.E($"[PurchaseScene] Pack open failed: ID={instanceId}, Error={error}");

            RefreshPackDisplay();

            ShowTransactionMessage($"Failed to open pack: {error}", Color.red);

        }



        /// <summary>

        /// Refreshes pack display from InventoryManager.

        /// </summary>

        private void RefreshPackDisplay()

        {

            int envelopeCount = 0;

            int holdallCount = 0;

            int briefcaseCount = 0;



            if (InventoryManager.Instance != null)

            {

                var (envelopes, holdalls, briefcases) = InventoryManager.Instance.GetAllPackCounts();

                envelopeCount = envelopes;

                holdallCount = holdalls;

                briefcaseCount = briefcases;



                // Track pack inventory state

                AmplitudeManager.Instance?.UpdateInventoryProperties(envelopeCount, holdallCount, briefcaseCount, -1);

            }



            // Update labels

            if (envelopeCountLabel != null)

                envelopeCountLabel.text = UtilitiesManager.FormatNumber(envelopeCount);



            if (holdallCountLabel != null)

                holdallCountLabel.text = UtilitiesManager.FormatNumber(holdallCount);



            if (briefcaseCountLabel != null)

                briefcaseCountLabel.text = UtilitiesManager.FormatNumber(briefcaseCount);



            // Update button states (color/gray) and interactivity

            UpdatePackButtonState(envelopePackButton, envelopeIcon, envelopeCount > 0,

                envelopeColorSprite, envelopeGraySprite);

            UpdatePackButtonState(holdallPackButton, holdallIcon, holdallCount > 0,

                holdallColorSprite, holdallGraySprite);

            UpdatePackButtonState(briefcasePackButton, briefcaseIcon, briefcaseCount > 0,

                briefcaseColorSprite, briefcaseGraySprite);

        }



        /// <summary>

        /// Updates pack button state (color/gray and interactivity).

        /// </summary>

        private void UpdatePackButtonState(Button button, Image icon, bool hasItems,

            Sprite colorSprite, Sprite graySprite)

        {

            if (button != null)

            {

                // Buttons are always interactive – zero-stock tap shows the pack panel popup
                button.interactable = true;

            }



            if (icon != null)

            {

                icon.sprite = hasItems ? colorSprite : graySprite;

            }

        }



        /// <summary>

        /// Opens a pack by type through InventoryManager.

        /// </summary>

        private void OpenPackByType(string packType)
        {

            if (AudioManager.Instance != null)

            {

                AudioManager.Instance.PlaySFX("button-standard-click2", 1f);

            }



            // If the player owns none of this pack, show the pack panel popup
            // instead of calling the server.
            if (InventoryManager.Instance == null)
            {
                Log.E("[PurchaseScene] InventoryManager not available");
                ShowTransactionMessage("Inventory not available", Color.red);
                return;
            }
            // A count of zero or less opens the gem purchase popup instead of calling the server.
            if (InventoryManager.Instance.GetPackCount(packType) <= 0)
            {
                OpenPackPanelPopup();
                return;
            }

            // Pack buttons are re-enabled only by HandlePackOpened. A failure event or a false
            // return here refreshes counts, and RefreshPackDisplay forces every pack button
            // interactable again.
            SetPackButtonsEnabled(false);



            if (cashierSpeech != null)

            {

                cashierSpeech.ShowPackOpenedMessage();

            }



            if (!InventoryManager.Instance.OpenPackByType(packType))

            {

                Log.E($"[PurchaseScene] Failed to initiate pack opening for: {packType}");

                ShowTransactionMessage("Failed to open pack", Color.red);

                if (cashierSpeech != null)

                {

                    cashierSpeech.ShowPurchaseFailedMessage();

                }

                RefreshPackDisplay();

            }

        }



        /// <summary>

        /// Sets pack buttons enabled/disabled.

        /// </summary>

        private void SetPackButtonsEnabled(bool enabled)

        {

            if (envelopePackButton != null)

                envelopePackButton.interactable = enabled;



            if (holdallPackButton != null)

                holdallPackButton.interactable = enabled;



            if (briefcasePackButton != null)

                briefcasePackButton.interactable = enabled;

        }

        #endregion



        /// <summary>

        /// Handles package panel temp purchase event.

        /// </summary>
        private void OnPackagePanelBoughtTemp(int packageId, long chips, long gems)

        {

            // Check if already processing a purchase

            if (isProcessingPurchase)

            {

                Log.W("PurchaseSceneController: Purchase already in progress, ignoring");

                return;

            }



            // Mark as processing

            isProcessingPurchase = true;

            pendingChips = chips;

            pendingGems = gems;



            // This must run before SetBuyButtonsEnabled(false) so the id lookup uses the current
            // packages list.
            string productType = GetProductIdForPackage(packageId);



            // Track purchase initiated
            float purchasePrice = GetPriceForPackage(packageId);

            AmplitudeManager.Instance?.TrackPurchaseInitiated(
                productType ?? $"package_{packageId}", purchasePrice, "PurchaseScene");

            // Disable buy buttons during purchase

            SetBuyButtonsEnabled(false);



            // Desktop builds have no IAP SDK: purchases go through the server's Stripe

            // checkout session (the browser opens via Application.OpenURL).

            if (UtilitiesManager.IsDesktop())

            {

                StartStripeCheckout(productType);
                return;

            }



            // Handle purchase through IAPManager

            if (IAPManager.Instance != null)

            {

                // Try to get product ID from package data first

                if (!string.IsNullOrEmpty(productType))

                {

                    // A purchase of the currently pinned bonus offer carries its user_offer_id.

                    int? claimedOfferId = (pinnedBonusOffer != null && productType == pinnedBonusSku)
                        ? pinnedBonusOffer.user_offer_id
                        : (int?)null;

                    IAPManager.Instance.PurchaseProduct(productType, claimedOfferId, "store");

                }

                else

                {

                    Log.E($"PurchaseSceneController: No product ID found for package {packageId}");

                    ShowTransactionMessage("Purchase unavailable for this package", Color.red);

                    SetBuyButtonsEnabled(true);

                    isProcessingPurchase = false;

                }

            }

            else

            {

                Log.E("PurchaseSceneController: IAPManager missing - cannot process purchase");

                ShowTransactionMessage("Store not available. Please restart the app.", Color.red);

                SetBuyButtonsEnabled(true);

                isProcessingPurchase = false;

            }

        }



        /// <summary>

        /// Desktop-only: starts a server-side Stripe checkout for the given product and opens the

        /// session URL in the player's browser. The app picks up the refreshed balance

        /// when it regains focus.

        /// </summary>

        private void StartStripeCheckout(string productId)

        {

            if (string.IsNullOrEmpty(productId))

            {

                Log.E("PurchaseSceneController: No product ID for Stripe checkout");

                ShowTransactionMessage("Purchase unavailable for this package", Color.red);

                SetBuyButtonsEnabled(true);

                isProcessingPurchase = false;

                return;

            }



            ShowTransactionMessage("Opening secure checkout in your browser…", Color.white);

            // stripeCheckoutPending is set only after a URL is returned. Losing focus before then
            // does not trigger the refresh path.
            purchaseAPI.CreateStripeCheckoutSession(productId, null, null, (success, url, error) =>

            {

                if (success && !string.IsNullOrEmpty(url))

                {

                    stripeCheckoutPending = true;

                    Application.OpenURL(url);

                    ShowTransactionMessage("Complete your purchase in the browser, then return here.", Color.white);

                }

                else

                {

                    Log.E($"PurchaseSceneController: Stripe checkout failed: {error}");

                    ShowTransactionMessage(string.IsNullOrEmpty(error) ? "Could not start checkout" : error, Color.red);

                    SetBuyButtonsEnabled(true);

                    isProcessingPurchase = false;

                }

            });

        }



        /// <summary>

        /// Desktop Stripe checkout: when the app regains focus after the player finishes (or
        /// abandons) checkout in their browser, refresh the balance.

        /// </summary>

        private void OnApplicationFocus(bool hasFocus)

        {

            // Only the first focus gain after opening checkout does anything. It unlocks
            // purchasing whether or not the player paid.
            if (!hasFocus || !stripeCheckoutPending) return;

            stripeCheckoutPending = false;

            isProcessingPurchase = false;

            SetBuyButtonsEnabled(true);

            // The balance is refreshed once immediately and once after 2.5 s, to catch a
            // server-side credit that lands after the browser closes.
            purchaseAPI.RefreshUserData();

            StartCoroutine(DelayedStripeRefresh());

        }



        private IEnumerator DelayedStripeRefresh()

        {

            // Give the server a moment before the follow-up balance re-check.

            yield return new WaitForSeconds(2.5f);

            purchaseAPI.RefreshUserData();

        }



        #region Pack System Methods



        /// <summary>

        /// Gets product ID for package ID.

        /// Uses product_id from server if available, otherwise falls back to legacy format.

        /// </summary>

        private string GetProductIdForPackage(int packageId)

        {

            // Try to find package in loaded packages first

            if (packages != null)

            {

                foreach (var package in packages)

                {

                    // Convert.ToInt32 throws if an id value is not numeric.
                    if (package.ContainsKey("id") && Convert.ToInt32(package["id"]) == packageId)

                    {

                        if (package.ContainsKey("product_id") && package["product_id"] != null)

                        {

                            string serverProductId = package["product_id"].ToString();

                            if (!string.IsNullOrEmpty(serverProductId))

                            {

                                return serverProductId;

                            }

                        }

                        // Once the id matches, only that package is checked. A match with an empty
                        // product_id falls back to the legacy mapping rather than continuing the
                        // search.
                        break;

                    }

                }

            }



            // Fallback to legacy format mapping

            string productId = packageId switch

            {

                1 => "pack_199",  // $1.99

                2 => "pack_499",  // $4.99

                3 => "pack_999",  // $9.99

                4 => "pack_1999", // $19.99

                5 => "pack_4999", // $49.99

                6 => "pack_9999", // $99.99

                _ => null

            };



            return productId;

        }



        /// <summary>

        /// Gets price for package ID from package data.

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



            // An unknown id reports price 0 to analytics.
            return 0f;

        }



        /// <summary>

        /// Handles IAP purchase success.

        /// </summary>

        private void HandleIAPPurchaseSuccess(string productId, long newBalance, long newGems)

        {

            // Update PlayerDataManager flags for purchase packs

            if (PlayerDataManager.Instance != null)

            {

                bool packageFlagChanged = false;



                // These SKUs are single-purchase. Setting the flag and rebuilding lets the builder
                // drop them from the row.
                if (productId == "welcome_bundle_999")

                {

                    PlayerDataManager.Instance.SetWelcomeBundlePurchased(true);

                    packageFlagChanged = true;

                }

                else if (productId == "welcome_bundle_4999")

                {

                    PlayerDataManager.Instance.SetWelcomeBundle4999Purchased(true);

                    packageFlagChanged = true;

                }

                else if (productId == "comeback_bundle_4999")

                {

                    PlayerDataManager.Instance.SetComebackBundlePurchased(true);

                    packageFlagChanged = true;

                }



                // A purchased pinned timed offer is dropped immediately so the row returns to
                // normal packaging.

                if (pinnedBonusSku != null && productId == pinnedBonusSku)
                {
                    // The pinned offer is cleared before rebuilding so ResolvePinnedBonusSku
                    // returns null and the bonus tile is removed.
                    activeOffers = null;
                    packageFlagChanged = true;
                }



                // Single-purchase SKUs → rebuild without them.

                if (packageFlagChanged && lastReceivedPackages != null)
                {
                    packages = PackageListBuilder.BuildOrderedPackages(lastReceivedPackages, ResolvePinnedBonusSku());
                    SetupPackages();
                }

            }



            // Get chips/gems before purchase for display
            long previousBalance = PlayerDataManager.Instance != null ? PlayerDataManager.Instance.Balance : 0;

            long previousGems = PlayerDataManager.Instance != null ? PlayerDataManager.Instance.Gems : 0;

            long chipsAwarded = newBalance - previousBalance;

            long gemsAwarded = newGems - previousGems;



            // Show ATM animation with the actual chips/gems awarded

            if (atmOverlay != null)

            {

                atmOverlay.SetActive(true);

            }



            if (atmDisplay != null)

            {

                atmDisplay.gameObject.SetActive(true);

                // Leftover listeners are cleared so OnATMAnimationComplete runs once for this
                // transaction.
                atmDisplay.OnTransactionCompleted.RemoveAllListeners(); // Clear any existing listeners

                atmDisplay.OnTransactionCompleted.AddListener(OnATMAnimationComplete);

                atmDisplay.DisplayTransaction(previousBalance, previousGems, chipsAwarded, gemsAwarded);

            }

            else

            {

                // Fallback if ATM display not available

                OnATMAnimationComplete();

            }



            // Cashier speech for successful purchase

            if (cashierSpeech != null)

            {

                cashierSpeech.ShowPurchaseSuccessMessage(false);

            }



            if (AudioManager.Instance != null)

            {

                AudioManager.Instance.PlaySFX("chip-handling-medium1", 1f);

            }

            HapticsManager.Instance?.TriggerNotification(Haptics.HapticNotificationType.Success);

        }



        /// <summary>

        /// Handles IAP purchase failure.

        /// </summary>

        private void HandleIAPPurchaseFailed(string productId, string reason)

        {

            Log.E($"PurchaseSceneController: IAP Failed - {productId}: {reason}");



            // Hide ATM overlay

            if (atmOverlay != null)

            {

                atmOverlay.SetActive(false);

            }



            if (atmDisplay != null)

            {

                atmDisplay.gameObject.SetActive(false);

            }



            // Show error message only if it's not a user cancellation

            if (!reason.Contains("UserCancelled") && !reason.Contains("Cancelled"))

            {

                ShowTransactionMessage($"Purchase failed: {reason}", Color.red);

                HapticsManager.Instance?.TriggerNotification(Haptics.HapticNotificationType.Error);



                // Cashier speech for purchase failure

                if (cashierSpeech != null)

                {

                    cashierSpeech.ShowPurchaseFailedMessage();

                }

            }



            // Re-enable buy buttons

            SetBuyButtonsEnabled(true);

            isProcessingPurchase = false;

        }



        /// <summary>

        /// Callback when ATM animation completes.

        /// </summary>

        private void OnATMAnimationComplete()

        {

            // Hide ATM overlay

            if (atmOverlay != null)

            {

                atmOverlay.SetActive(false);

            }



            if (atmDisplay != null)

            {

                atmDisplay.OnTransactionCompleted.RemoveAllListeners(); // Clear listeners after use

                atmDisplay.gameObject.SetActive(false);

            }



            // Show success message

            ShowTransactionMessage("Purchase successful!", Color.green);



            // Re-enable buy buttons

            SetBuyButtonsEnabled(true);

            isProcessingPurchase = false;

        }



        /// <summary>

        /// Shows a transaction message.

        /// </summary>

        private void ShowTransactionMessage(string message, Color color)

        {

            if (messageLabel == null) return;



            // Stop existing message coroutine

            if (messageCoroutine != null)

            {

                // A newer message replaces the current one immediately instead of queuing behind
                // it.
                StopCoroutine(messageCoroutine);

            }



            // Start new message coroutine

            messageCoroutine = StartCoroutine(ShowMessageCoroutine(message, color));

        }



        /// <summary>

        /// Coroutine to show and fade out a message.

        /// </summary>

        private IEnumerator ShowMessageCoroutine(string message, Color color)

        {

            messageLabel.text = message;

            messageLabel.color = color;

            messageLabel.gameObject.SetActive(true);



            // Fade in

            CanvasGroup canvasGroup = messageLabel.GetComponent<CanvasGroup>();

            if (canvasGroup == null)

            {

                canvasGroup = messageLabel.gameObject.AddComponent<CanvasGroup>();

            }

            canvasGroup.alpha = 0f;



            float elapsed = 0f;

            float fadeInDuration = 0.3f;

            while (elapsed < fadeInDuration)

            {

                elapsed += Time.deltaTime;

                canvasGroup.alpha = Mathf.Lerp(0f, 1f, elapsed / fadeInDuration);

                yield return null;

            }

            canvasGroup.alpha = 1f;



            // Wait

            yield return new WaitForSeconds(2f);



            // Fade out

            elapsed = 0f;

            float fadeOutDuration = 0.5f;

            while (elapsed < fadeOutDuration)

            {

                elapsed += Time.deltaTime;

                canvasGroup.alpha = Mathf.Lerp(1f, 0f, elapsed / fadeOutDuration);

                yield return null;

            }



            messageLabel.gameObject.SetActive(false);

            messageLabel.text = "";

            messageCoroutine = null;

        }



        /// <summary>

        /// Opens the burger menu.

        /// </summary>

        private void OnBurgerMenuButtonPressed()

        {

            NavigationHelper.OpenSceneBurgerMenu();

        }



        /// <summary>

        /// Returns to main hub.

        /// </summary>

        private void ReturnToMainHub()

        {

            // Play button click sound

            if (AudioManager.Instance != null)

            {

                AudioManager.Instance.PlaySFX("button-standard-click2.ogg", 1f);

            }



            SceneTransitionManager.Instance.ReturnToMainHub();

        }



        /// <summary>

        /// Handles book button press.

        /// </summary>

        private void OnBookButtonPressed()

        {

            if (AudioManager.Instance != null)

            {

                AudioManager.Instance.PlaySFX("button-standard-click2.ogg", 1f);

            }

            SceneTransitionManager.Instance.GoToSeasonPassScene();

        }



        /// <summary>

        /// Handles daily action button press.

        /// </summary>

        private void OnDailyActionButtonPressed()

        {

            if (AudioManager.Instance != null)

            {

                AudioManager.Instance.PlaySFX("button-standard-click2.ogg", 1f);

            }

            SceneTransitionManager.Instance.GoToDailyActionScene();

        }



        /// <summary>

        /// Handles character button press.

        /// </summary>

        private void OnCharacterButtonPressed()

        {

            if (AudioManager.Instance != null)

            {

                AudioManager.Instance.PlaySFX("button-standard-click2.ogg", 1f);

            }

            SceneTransitionManager.Instance.GoToPlayerPersonalisationScene();

        }



        /// <summary>

        /// Handles leaderboards button press.

        /// </summary>

        private void OnLeaderboardsButtonPressed()

        {

            SceneTransitionManager.Instance.GoToLeaderboardScene();

        }



        #endregion



        #region Pack Panel Popup Methods



        /// <summary>

        /// Opens the pack panel popup.

        /// </summary>
        private void OpenPackPanelPopup()
        {

            if (packPanelPopupPrefab == null)

            {

                Log.E("[PurchaseScene] PackPanelPopup prefab not assigned!");

                return;

            }



            Canvas canvas = FindObjectOfType<Canvas>();

            if (canvas == null)

            {

                Log.E("[PurchaseScene] No Canvas found in scene!");

                return;

            }



            // This is parented to the first Canvas FindObjectOfType returns. With several
            // canvases, which one is used is not fixed.
            currentPackPopup = Instantiate(packPanelPopupPrefab, canvas.transform);

            var popupController = currentPackPopup.GetComponent<PackPanelPopupController>();



            if (popupController != null)

            {

                popupController.OnPackSelected.AddListener(OnPackSelected);

                popupController.Show();

            }

            else

            {

                Log.E("[PurchaseScene] PackPanelPopup missing PackPanelPopupController!");

                Destroy(currentPackPopup);

            }

        }



        /// <summary>

        /// Handles pack selection from popup.

        /// </summary>

        private void OnPackSelected(string packType)

        {

            // Check gem affordability
            var packData = Data.PackDataHelper.GetPackData(packType);
            if (packData == null)
            {
                Log.E($"[PurchaseScene] Pack data not found for: {packType}");
                return;
            }
            if (PlayerDataManager.Instance != null)
            {
                long playerGems = PlayerDataManager.Instance.Gems;
                // The affordability check uses the local gem count. If PlayerDataManager is
                // missing, the check is skipped and the server decides.
                if (playerGems < packData.cost)
                {
                    Log.E($"[PurchaseScene] Not enough gems! Need {packData.cost}, have {playerGems}");
                    ShowTransactionMessage($"Not enough gems! Need {packData.cost} gems.", Color.red);
                    if (cashierSpeech != null) cashierSpeech.ShowNotEnoughGemsMessage();
                    return;
                }

            }

            AmplitudeManager.Instance?.TrackEvent("gem_pack_purchase_initiated", new Dictionary<string, object>
            {
                { "pack_type", packType },
                { "cost_gems", packData.cost },
                { "source_screen", "PurchaseScene" }
            });



            // Open pack via server API

            StartCoroutine(OpenPackFromServer(packType));

        }



        /// <summary>

        /// Syncs gem deduction to server.

        /// </summary>

        private IEnumerator SyncGemDeductionToServer(int amount, string source)

        {

            string url = apiConfig.GetEndpoint("/balance/subtract-gems");

            string jsonData = Newtonsoft.Json.JsonConvert.SerializeObject(new { amount = amount, source = source });



            using (UnityWebRequest request = UnityWebRequest.PostWwwForm(url, ""))

            {

                // Set JSON data

                byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(jsonData);

                request.uploadHandler = new UploadHandlerRaw(bodyRaw);

                request.downloadHandler = new DownloadHandlerBuffer();



                // Set headers

                request.SetRequestHeader("Content-Type", "application/json");

                API.BaseAPIClient.ApplyStandardHeaders(request, null);



                // Add auth token if available

                string token = SecureStorage.LoadAuthTokens().Item1;

                if (!string.IsNullOrEmpty(token))

                {

                    request.SetRequestHeader("Authorization", $"Bearer {token}");

                }



                yield return request.SendWebRequest();



                if (request.result != UnityWebRequest.Result.Success)

                {

                    Log.E($"[PurchaseScene] Failed to sync gem deduction: {request.error}");

                }

            }

        }



        /// <summary>

        /// Opens a pack via the server, paying with gems.

        /// </summary>
        private IEnumerator OpenPackFromServer(string packType)
        {

            string url = apiConfig.GetEndpoint("/season-pass/packs/open");

            var requestBody = new
            {
                pack_type_id = packType,
                currency_type = "gems",
                device_data = LorlaVo.Managers.AmplitudeManager.Instance?.GetPlatformData(),
                request_id = Guid.NewGuid().ToString(),
            };

            string jsonData = Newtonsoft.Json.JsonConvert.SerializeObject(requestBody);



            using (UnityWebRequest request = UnityWebRequest.PostWwwForm(url, ""))

            {

                // Set JSON data

                byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(jsonData);

                request.uploadHandler = new UploadHandlerRaw(bodyRaw);

                request.downloadHandler = new DownloadHandlerBuffer();



                // Set headers

                request.SetRequestHeader("Content-Type", "application/json");

                API.BaseAPIClient.ApplyStandardHeaders(request, null);



                // Add auth token if available

                string token = SecureStorage.LoadAuthTokens().Item1;

                if (!string.IsNullOrEmpty(token))

                {

                    request.SetRequestHeader("Authorization", $"Bearer {token}");

                }



                yield return request.SendWebRequest();



                if (request.result != UnityWebRequest.Result.Success)

                {

                    string responseBody = request.downloadHandler?.text ?? "No response body";

                    Log.E($"[PurchaseScene] Pack open failed: {request.error}");

                    Log.E($"[PurchaseScene] Server response: {responseBody}");



                    // Try to parse error message from JSON

                    string errorMessage = "Failed to open pack";

                    try

                    {

                        var errorJson = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseBody);

                        // An "error" field from the server body is shown to the player. Any parse
                        // failure keeps the generic text.
                        if (errorJson != null && errorJson.ContainsKey("error"))

                        {

                            errorMessage = errorJson["error"].ToString();

                        }

                    }

                    catch

                    {

                        // If JSON parsing fails, keep the default message

                    }



                    ShowTransactionMessage(errorMessage, Color.red);

                    yield break;

                }



                var response = JsonConvert.DeserializeObject<PackOpenResponse>(request.downloadHandler.text);



                if (response == null || !response.success)

                {

                    Log.E($"[PurchaseScene] Pack open failed: {response?.message ?? "Unknown error"}");

                    ShowTransactionMessage(response?.message ?? "Pack open failed", Color.red);

                    yield break;

                }





                var rewards = ConvertToPackRewardsData(response);



                // Update balance from server response

                if (response.new_balance != null && PlayerDataManager.Instance != null)

                {

                    // The local balance is taken from the server's new_balance only when one is
                    // present. Otherwise the deduction is not reflected locally.
                    PlayerDataManager.Instance.UpdateBalance(response.new_balance.chips);

                    PlayerDataManager.Instance.UpdateGems(response.new_balance.gems);

                }



                // Small delay before showing popup

                yield return new WaitForSeconds(0.3f);



                // Open pack reveal popup

                OpenPackRevealPopup(packType, rewards);

            }

        }



        /// <summary>

        /// Opens the pack reveal popup.

        /// </summary>
        private void OpenPackRevealPopup(string packType, LorlaVo.Data.PackRewardsData rewardsData)
        {

            if (packRevealPopupPrefab == null)

            {

                Log.E("[PurchaseScene] PackRevealPopup prefab not assigned!");

                return;

            }



            Canvas canvas = FindObjectOfType<Canvas>();

            if (canvas == null)

            {

                Log.E("[PurchaseScene] No Canvas found in scene!");

                return;

            }



            // This overwrites currentPackPopup, so the reference to any previously open popup is
            // lost.
            currentPackPopup = Instantiate(packRevealPopupPrefab, canvas.transform);

            var popupController = currentPackPopup.GetComponent<PackRevealPopupController>();



            if (popupController != null)

            {

                popupController.OnRevealCompleted.AddListener(OnPackRevealCompleted);

                popupController.RevealRewards(packType, rewardsData, false);

            }

            else

            {

                Log.E("[PurchaseScene] PackRevealPopup missing PackRevealPopupController!");

                Destroy(currentPackPopup);

            }

        }



        /// <summary>

        /// Called when pack reveal is completed.

        /// </summary>

        private void OnPackRevealCompleted()

        {

            // Refresh display

            RefreshPackDisplay();



            // Clear current popup reference

            currentPackPopup = null;

        }



        #endregion



        #region Free Chips API



        #region API Response Classes



        [Serializable]

        private class PackagesResponse

        {

            public List<PackageData> packages;

        }



        [Serializable]

        private class PackageData

        {

            public int id;

            public float price;

            public long chips;

            public long gems;

        }



        [Serializable]

        private class PackOpenResponse

        {

            public bool success;

            public string message;

            public string pack_type_id;

            public PackRewardsResponse rewards;

            public NewBalanceResponse new_balance;

        }



        [Serializable]

        private class NewBalanceResponse

        {

            public long chips;

            public long gems;

        }



        [Serializable]

        private class PackRewardsResponse

        {

            public List<PackRewardItemResponse> items;

            public PackCurrencyResponse currency;

        }



        [Serializable]

        private class PackRewardItemResponse

        {

            public string id;

            public string display_name;

            public string type;

            public string rarity;

            public int rarity_stars;

            public long trade_value;

            public string flavour_text;



            // Currency bundle fields.

            public bool is_currency;

            public long currency_chips;

            public long currency_flash;

            public string bundle_tier;



            // Serial-number fields. Nullable: some items carry no serial number.

            public int? serial_number;

            /// <summary>
            /// This is a plain int and becomes 0 when the field is absent.
            /// </summary>
            public int total_in_circulation;

        }



        [Serializable]

        private class PackCurrencyResponse

        {

            public long chips;

            public long gems;

        }



        #endregion

        #endregion

    }

}
