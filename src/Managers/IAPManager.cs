using System;
using System.Collections;
using System.Collections.Generic;
using LorlaVo.API;
using LorlaVo.Data;
using LorlaVo.Storage;
using LorlaVo.Utilities;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Manages all in-app purchases including gaming packages (gems) and cash packages (saucers).
    /// 
    /// IMPORTANT: All purchases are validated server-side before the server issues rewards.
    /// The client only handles the purchase flow and notifies the server of successful purchases.
    ///
    /// Security Architecture:
    /// - Client sends the store receipt to the server for validation
    /// - Server validates the receipt, issues rewards and returns the new balances
    /// - Client confirms purchase only after server confirms
    /// </summary>
    public class IAPManager : MonoBehaviour
    {
        #region Singleton

        private static IAPManager _instance;

        public static IAPManager Instance
        {
            get
            {
                // Unity overloads ==, so a destroyed instance also compares equal to null and gets
                // looked up or recreated here.
                if (_instance == null)
                {
                    _instance = FindObjectOfType<IAPManager>();

                    if (_instance == null)
                    {
                        GameObject go = new GameObject("IAPManager");
                        _instance = go.AddComponent<IAPManager>();
                    }
                }

                return _instance;
            }
        }

        #endregion

        #region Events

        [Header("Events")]
        public UnityEvent OnIAPInitialized = new UnityEvent();
        public UnityEvent<string> OnIAPInitializeFailed = new UnityEvent<string>();
        public UnityEvent<string, long, long> OnIAPPurchaseSuccess = new UnityEvent<string, long, long>(); // productId, newBalance, newGems
        public UnityEvent<string, string> OnIAPPurchaseFailed = new UnityEvent<string, string>(); // productId, error
        public UnityEvent<string> OnIAPPurchaseDeferred = new UnityEvent<string>();
        public UnityEvent OnIAPRestoreComplete = new UnityEvent();

        // Store-ready gating: fires when the store is initialized and products resolved.
        public UnityEvent OnIAPReady = new UnityEvent();

        // Store-init outcome for analytics (success/reason/duration/attempt number).
        public UnityEvent<IAPInitResult> OnIAPInitResult = new UnityEvent<IAPInitResult>();

        // Fires when a purchase is requested while the store is not ready and
        // the purchase was queued.
        public UnityEvent<string> OnIAPPurchaseQueued = new UnityEvent<string>();

        // Fires for EVERY blocked-by-not-ready purchase attempt, whether it was
        // queued or swallowed because a different product is already queued.
        public UnityEvent<IAPPurchaseBlockedEvent> OnIAPPurchaseBlocked =
            new UnityEvent<IAPPurchaseBlockedEvent>();

        #endregion

        #region Configuration

        [Header("Configuration")]
        [SerializeField] private IAPProductCatalog productCatalog;
        [SerializeField] private APIConfig apiConfig;

        [Header("Debug")]
        [SerializeField] private bool enableDebugLogs = true;

        private bool isInitialized = false;
        private bool isInitializing = false;
        private bool hasAvailableProducts = false;
        private bool readyFired = false;

        // Init retry + lifecycle recovery. See IAPInitRetryScheduler.
        private IAPInitRetryScheduler retryScheduler;

        // Single-pending purchase queue for buys tapped while the store is not
        // ready. See IAPPendingPurchaseQueue.
        private IAPPendingPurchaseQueue purchaseQueue;
        private string pendingProductId;

        // Offer attribution of the current purchase, sent with the validation call.
        private int? pendingOfferId;
        private string pendingSurface;

        private OffersAPIClient offersAPI;

        // Offer attribution queued ahead of a purchase; valid for a limited time.
        private static int? queuedOfferId;
        private static string queuedOfferSurface;
        private static double queuedOfferAtUnix;
        private const double QUEUED_OFFER_VALIDITY_SECONDS = 1800d;

        private Dictionary<string, string> localizedPrices = new Dictionary<string, string>();

        #endregion

        #region Properties

        public bool IsInitialized => isInitialized;

        public bool IsInitializing => isInitializing;

        public bool IsReady => isInitialized && hasAvailableProducts;

        public IAPProductCatalog ProductCatalog => productCatalog;

        #endregion

        #region Unity Lifecycle

        private void Awake()
        {
            // Singleton setup
            if (_instance != null && _instance != this)
            {
                IAPLog("Duplicate IAPManager detected, destroying...");
                Destroy(gameObject);
                return;
            }

            _instance = this;
            DontDestroyOnLoad(gameObject);

            // Delay + retry policy
            retryScheduler = new IAPInitRetryScheduler(
                this,
                () => isInitialized,
                () => isInitializing,
                InitializePurchasing,
                HandleInitTimeout
            );

            // Buys tapped while the store is not ready are held here.
            purchaseQueue = new IAPPendingPurchaseQueue();

            IAPLog("IAPManager Awake - preparing to initialize");
        }

        private void Start()
        {
            if (GetComponent<IAPFailureNotifier>() == null)
            {
                gameObject.AddComponent<IAPFailureNotifier>();
            }

            // Auto-initialize if catalog is assigned
            if (productCatalog != null && productCatalog.Products.Count > 0)
            {
                InitializePurchasing();
            }
            else
            {
                IAPWarning("IAPProductCatalog not assigned or empty. Call InitializePurchasing() manually.");
            }
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            // Focus loss is ignored. Only regaining focus gives the retry scheduler a chance to
            // retry initialization.
            if (!hasFocus)
            {
                return;
            }
            retryScheduler?.OnAppFocusRegained();
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Initialize Unity IAP with configured products.
        /// Called automatically on Start if catalog is assigned.
        /// </summary>
        public void InitializePurchasing()
        {
            IAPWarning("Unity Purchasing not enabled. Install the Unity IAP package.");
            OnIAPInitializeFailed?.Invoke("Unity Purchasing not installed");
        }

        /// <summary>
        /// The retry scheduler fired: abort an attempt that never reported,
        /// report the result and let the scheduler plan the next attempt.
        /// </summary>
        private void HandleInitTimeout()
        {
            IAPError("IAP initialization timed out - no callback from UnityPurchasing.Initialize");
            isInitializing = false;
            // NoteAttemptEnded returns the attempt duration used in the report. OnAttemptFailed is
            // called last, so the next attempt is planned only after listeners have seen this
            // result.
            int durationMs = retryScheduler.NoteAttemptEnded();
            OnIAPInitResult?.Invoke(new IAPInitResult
            {
                Success = false,
                Reason = "InitTimeout",
                DurationMs = durationMs,
                AttemptNumber = retryScheduler.AttemptNumber,
            });
            OnIAPInitializeFailed?.Invoke("InitTimeout");
            retryScheduler.OnAttemptFailed();
        }

        #endregion

        #region Purchasing

        /// <summary>
        /// Stores offer attribution for the next purchase.
        /// </summary>
        public static void QueueOfferAttribution(int userOfferId, string surface)
        {
            // This is static, so it outlives scene loads and any duplicate IAPManager instance. A
            // second call before a purchase overwrites the first offer and restarts its 30-minute
            // window.
            queuedOfferId = userOfferId;
            queuedOfferSurface = surface;
            queuedOfferAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Takes the queued offer attribution out. Returns true only when it is
        /// still within its validity window.
        /// </summary>
        private static bool TryConsumeQueuedOfferAttribution(out int offerId, out string surface)
        {
            offerId = 0;
            surface = null;
            if (!queuedOfferId.HasValue)
            {
                return false;
            }

            // The time is kept in whole seconds. An attribution read exactly 1800 seconds (30
            // minutes) after it was queued still counts as valid.
            bool stillValid = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - queuedOfferAtUnix <= QUEUED_OFFER_VALIDITY_SECONDS;
            offerId = queuedOfferId.Value;
            surface = queuedOfferSurface;
            // The queue is cleared on every call that finds a value, valid or not. A queued offer
            // therefore applies to at most one PurchaseProduct call.
            queuedOfferId = null;
            queuedOfferSurface = null;
            return stillValid;
        }

        /// <summary>
        /// Initiate a purchase for the specified product.
        /// </summary>
        /// <param name="productId">Product ID from catalog (e.g., "com.lorlavo.gems.starter")</param>
        public void PurchaseProduct(string productId, int? offerId = null, string surface = null)
        {
            // Recover offer attribution queued via QueueOfferAttribution.
            if (offerId == null && TryConsumeQueuedOfferAttribution(out var queuedId, out var queuedSurface))
            {
                offerId = queuedId;
                surface = queuedSurface;
            }

            IAPWarning("Unity Purchasing not enabled");
            OnIAPPurchaseFailed?.Invoke(productId, "Unity Purchasing not installed");
        }

        /// <summary>
        /// Queues a purchase for replay once the store is ready. Taps while a
        /// different product is already queued are rejected.
        /// </summary>
        private void HandlePurchaseWhileStoreNotReady(
            string productId, int? offerId, string surface)
        {
            // A null queue counts as not queued. The blocked event below still fires, so analytics
            // sees every tap made while the store is not ready.
            bool queued = purchaseQueue != null
                && purchaseQueue.TryEnqueue(productId, offerId, surface);

            OnIAPPurchaseBlocked?.Invoke(new IAPPurchaseBlockedEvent
            {
                ProductId = productId,
                Surface = surface,
                Queued = queued,
            });

            // Only a tap for a different product reaches this branch. A repeat tap for the queued
            // product returns true, and the branch below restarts its countdown.
            if (!queued)
            {
                IAPError("Cannot purchase '" + productId +
                    "' - IAP not initialized and a different product is already queued");
                OnIAPPurchaseFailed?.Invoke(productId, "IAP not initialized");
                return;
            }

            IAPWarning("Store not ready - queued '" + productId + "' (surface: " +
                (surface ?? "none") + "), kicking init");
            OnIAPPurchaseQueued?.Invoke(productId);
            // Initialization is kicked before the countdown starts. Each queued tap, including a
            // repeat of the same product, restarts the full 10-second realtime window.
            InitializePurchasing();

            // This only runs when a tap was queued. The callback fires only if the purchase is
            // still pending after the window, so a purchase that was consumed or cleared reports
            // no failure.
            purchaseQueue.StartExpiryCountdown(this, expiredId =>
            {
                IAPError("Queued purchase '" + expiredId + "' expired - store never connected");
                OnIAPPurchaseFailed?.Invoke(expiredId,
                    "StoreNotReady: store connection timed out");
            });
        }

        private void ReportPurchaseInitiatedToBackend(string productId)
        {
            // A failure to report purchase initiation is only logged and never stops the purchase
            // flow.
            try
            {
                if (offersAPI == null)
                {
                    if (apiConfig == null)
                    {
                        apiConfig = Resources.Load<APIConfig>("APIConfig");
                    }
                    if (apiConfig != null)
                    {
                        offersAPI = new OffersAPIClient(apiConfig);
                    }
                }
                offersAPI?.ReportPurchaseInitiated(productId);
            }
            catch (Exception ex)
            {
                IAPWarning("purchase-initiated report failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Get localized price string for a product (e.g., "$19.99" or "19,99 ?")
        /// </summary>
        public string GetLocalizedPrice(string productId)
        {
            // First check by catalog ID
            if (localizedPrices.TryGetValue(productId, out string price))
            {
                return price;
            }

            // Try with store product ID
            string storeId = GetStoreProductId(productId);
            if (localizedPrices.TryGetValue(storeId, out price))
            {
                return price;
            }

            return "---";
        }

        /// <summary>
        /// Returns the last persisted localized price for <paramref name="productId"/>
        /// (stored under "iap_cached_price_&lt;productId&gt;"), looked up by the id as
        /// given and by its store form. Returns null when nothing has been cached.
        /// Read-only UI fallback; never use it as a committed purchase total.
        /// </summary>
        public string GetCachedLocalizedPrice(string productId)
        {
            // An empty stored string counts as no cache, the same as a missing key.
            string cached = UnityEngine.PlayerPrefs.GetString(CachedPriceKey(productId), null);
            if (!string.IsNullOrEmpty(cached)) return cached;

            string storeId = GetStoreProductId(productId);
            cached = UnityEngine.PlayerPrefs.GetString(CachedPriceKey(storeId), null);
            if (!string.IsNullOrEmpty(cached)) return cached;

            return null;
        }

        private static string CachedPriceKey(string productId)
        {
            return "iap_cached_price_" + productId;
        }

        /// <summary>
        /// Check if a product is available for purchase
        /// </summary>
        public bool IsProductAvailable(string productId)
        {
            return false;
        }

        #endregion

        #region Helpers

        private string GetStoreProductId(string productId)
        {
            // If already a store-format ID (contains dot notation), return as-is
            if (productId.Contains("."))
            {
                return productId;
            }

            if (productCatalog != null)
            {
                var product = productCatalog.GetProductById(productId);
            }

            return productId;
        }

        /// <summary>
        /// Restore previous purchases (iOS requirement).
        /// Only applicable for non-consumable products.
        /// </summary>
        public void RestorePurchases()
        {
        }

        /// <summary>
        /// Set the product catalog at runtime
        /// </summary>
        public void SetProductCatalog(IAPProductCatalog catalog)
        {
            this.productCatalog = catalog;
        }

        /// <summary>
        /// Set the API config for server-side validation
        /// </summary>
        public void SetAPIConfig(APIConfig config)
        {
            this.apiConfig = config;
        }

        private void ConfirmPendingPurchase(string productId, bool confirm)
        {
        }

        /// <summary>
        /// Maps a full store product ID to the catalog's short product ID, falling
        /// back to the segment after the last dot.
        /// </summary>
        private string ExtractShortProductId(string fullProductId)
        {
            if (string.IsNullOrEmpty(fullProductId))
            {
                return fullProductId;
            }

            if (!fullProductId.Contains("."))
            {
                return fullProductId;
            }

            if (productCatalog != null)
            {
                // The Apple id is checked first. If both stores share an id, the Apple entry's
                // productId is used.
                var appleProduct = productCatalog.GetProductByAppleId(fullProductId);
                if (appleProduct != null)
                {
                    return appleProduct.productId;
                }

                var googleProduct = productCatalog.GetProductByGoogleId(fullProductId);
                if (googleProduct != null)
                {
                    return googleProduct.productId;
                }
            }

            // Fallback when the catalog has no match: "a.b.gems_99" gives "gems_99". A trailing
            // dot, as in "a.b.", returns the input unchanged because there is nothing after it.
            int lastDot = fullProductId.LastIndexOf('.');
            if (lastDot >= 0 && lastDot < fullProductId.Length - 1)
            {
                return fullProductId.Substring(lastDot + 1);
            }

            return fullProductId;
        }

        private void IAPLog(string message)
        {
        }

        private void IAPWarning(string message)
        {
            Log.W("[IAPManager] " + message);
        }

        private void IAPError(string message)
        {
            Log.E("[IAPManager] " + message);
        }

        private void LogDiagnostics()
        {
            IAPLog("=== IAP PRE-INITIALIZATION DIAGNOSTICS ===");
            IAPLog($"Platform: {Application.platform}");
            IAPLog("Unity Version: " + Application.unityVersion);
            IAPLog("App Bundle ID: " + Application.identifier);
            IAPLog("App Version: " + Application.version);
            IAPLog($"Is Editor: {Application.isEditor}");
            IAPLog("Store Target: Unknown/Editor");

            if (productCatalog != null)
            {
                IAPLog("Product Catalog: " + productCatalog.name);
                IAPLog("Apple Bundle Prefix: " + productCatalog.AppleBundlePrefix);
                IAPLog($"Product Count: {productCatalog.Products.Count}");
                IAPLog("PRODUCTS IN CATALOG:");
                foreach (var product in productCatalog.Products)
                {
                    IAPLog("  [" + product.productId + "]");
                    IAPLog("    Apple ID: " + product.appleProductId);
                    IAPLog("    Google ID: " + product.googleProductId);
                    IAPLog($"    Type: {product.productType}");
                    IAPLog($"    Backend Package ID: {product.backendPackageId}");
                }
            }
            else
            {
                IAPWarning("Product catalog is NULL!");
            }

            IAPLog($"Network Reachability: {Application.internetReachability}");
            IAPLog("=== END PRE-INITIALIZATION DIAGNOSTICS ===");
        }

        #endregion

        #region Server Validation

        /// <summary>
        /// Unified receipt (Apple or Google JSON).
        /// </summary>
        [Serializable]
        private class UnifiedReceipt
        {
            public string Store;
            public string TransactionID;
            public string Payload;
        }

        /// <summary>
        /// Validate the purchase with the LorlaVo Online server.
        /// The server will verify the receipt with Apple/Google and issue rewards.
        /// </summary>
        private IEnumerator ValidatePurchaseWithServer(string productId, string receipt, string transactionId)
        {
            IAPLog($"Validating purchase with server: {productId}");

            // Get auth token
            var (accessToken, _, _) = SecureStorage.LoadAuthTokens();
            // The request needs a bearer token. Without one the purchase is finished as not
            // confirmed and reported as failed before any network call.
            if (string.IsNullOrEmpty(accessToken))
            {
                IAPError("No auth token - cannot validate purchase");
                ConfirmPendingPurchase(productId, false);
                OnIAPPurchaseFailed?.Invoke(productId, "Not authenticated");
                yield break;
            }

            // Parse the unified receipt
            string rawPayload = "";
            // Any receipt whose Store is not "googleplay" (case-insensitive) is sent as "ios",
            // including when parsing fails or Store is missing.
            string platform = "ios"; // default

            try
            {
                var unifiedReceipt = JsonConvert.DeserializeObject<UnifiedReceipt>(receipt);
                // If the receipt JSON has no Payload, the whole receipt string is sent as
                // receipt_data.
                rawPayload = unifiedReceipt?.Payload ?? receipt;
                platform = unifiedReceipt?.Store?.ToLower() == "googleplay" ? "android" : "ios";
            }
            catch (Exception ex)
            {
                IAPWarning($"Failed to parse receipt, using raw: {ex.Message}");
                rawPayload = receipt;
            }

            // Extract short product ID from full store ID (e.g., "com.lorlavo.onlineauto.event_2026.event_gems_4999" -> "event_gems_4999")
            string shortProductId = ExtractShortProductId(productId);
            IAPLog($"Using short product ID for backend: {shortProductId}");

            // Build request with the correct format the backend expects.
            var request = new PurchaseValidationRequest
            {
                product_id = shortProductId,
                transaction_id = transactionId,
                receipt_data = rawPayload,
                platform = platform,
                platform_data = AmplitudeManager.Instance?.GetPlatformData(),
                // Offer attribution of this purchase (null when none).
                offer_id = pendingOfferId,
                surface = pendingSurface,
            };

            // Clear the pending attribution so it is sent exactly once.
            pendingOfferId = null;
            pendingSurface = null;

            string jsonBody = JsonConvert.SerializeObject(request);
            byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(jsonBody);

            if (apiConfig == null)
            {
                apiConfig = Resources.Load<APIConfig>("APIConfig");
            }
            if (apiConfig == null)
            {
                IAPError("No APIConfig available - cannot validate purchase with server");
                OnIAPPurchaseFailed?.Invoke(productId, "APIConfig missing");
                yield break;
            }

            string url = apiConfig.GetEndpoint("/purchases/validate");
            IAPLog($"Sending validation request to: {url}");

            using (var request2 = new UnityWebRequest(url, "POST"))
            {
                request2.uploadHandler = new UploadHandlerRaw(bodyRaw);
                request2.downloadHandler = new DownloadHandlerBuffer();
                request2.SetRequestHeader("Content-Type", "application/json");
                request2.SetRequestHeader("Authorization", $"Bearer {accessToken}");
                BaseAPIClient.ApplyStandardHeaders(request2);
                // The timeout is in seconds. Going past 30 seconds ends up in the not-success
                // branch, which leaves the purchase unconfirmed.
                request2.timeout = 30;

                yield return request2.SendWebRequest();

                if (request2.result == UnityWebRequest.Result.Success)
                {
                    IAPLog($"Server response: {request2.downloadHandler.text}");

                    try
                    {
                        var response = JsonConvert.DeserializeObject<PurchaseValidationResponse>(request2.downloadHandler.text);

                        // If the server returns a null body, response is null and the catch below
                        // handles it as an invalid response.
                        if (response.success)
                        {
                            IAPLog($"Purchase validated! New balance: {response.new_balance}, New gems: {response.new_gems}");

                            // NOW we can confirm the purchase - server has validated it
                            ConfirmPendingPurchase(productId, true);
                            OnIAPPurchaseSuccess?.Invoke(productId, response.new_balance, response.new_gems);

                            // Update local player data
                            if (PlayerDataManager.Instance != null)
                            {
                                PlayerDataManager.Instance.UpdateBalance(response.new_balance);
                                PlayerDataManager.Instance.UpdateGems(response.new_gems);
                            }
                        }
                        else
                        {
                            IAPError($"Server validation failed: {response.error}");
                            // IMPORTANT: Still confirm the purchase! The user already paid.
                            // If we don't confirm, the store will redeliver this purchase forever.
                            ConfirmPendingPurchase(productId, true);
                            OnIAPPurchaseFailed?.Invoke(productId, response.error ?? "Validation failed");
                        }
                    }
                    catch (Exception ex)
                    {
                        IAPError($"Failed to parse server response: {ex.Message}");
                        // Don't confirm - will retry validation later
                        OnIAPPurchaseFailed?.Invoke(productId, "Invalid server response");
                    }
                }
                else
                {
                    IAPError($"Server request failed: {request2.error} - {request2.downloadHandler?.text}");
                    // Don't confirm the purchase - the receipt remains valid and
                    // validation can be retried.
                    OnIAPPurchaseFailed?.Invoke(productId, "Server validation failed - will retry");
                }
            }
        }

        [Serializable]
        private class PurchaseValidationRequest
        {
            public string product_id;
            public string transaction_id;
            public string receipt_data;
            public string platform;
            public Dictionary<string, object> platform_data;
            // Offer attribution: the offer id and the surface the purchase came from.
            public int? offer_id;
            public string surface;
        }

        [Serializable]
        private class PurchaseValidationResponse
        {
            public bool success;
            public string error;
            public long new_balance;
            public long new_gems;
            public string transaction_id;
        }

        #endregion
    }

    /// <summary>
    /// Single-pending purchase queue for IAPManager's store-not-ready gate.
    ///
    /// Policy encoded here:
    ///   - One pending product at a time: a repeat tap for the queued product
    ///     refreshes it, a tap for a DIFFERENT product is rejected.
    ///   - A queued purchase that never flushes auto-expires after
    ///     <see cref="AutoContinueWindowSeconds"/> of realtime wait.
    /// </summary>
    public class IAPPendingPurchaseQueue
    {
        /// <summary>Realtime window a queued purchase may wait for a store callback.</summary>
        public const float AutoContinueWindowSeconds = 10f;

        private string productId;
        private int? offerId;
        private string surface;

        private MonoBehaviour host;
        private Coroutine expiryTimer;

        public bool HasPending => productId != null;

        /// <summary>
        /// Stores the purchase for replay. Returns false when a DIFFERENT
        /// product is already queued (this tap is swallowed).
        /// </summary>
        public bool TryEnqueue(string productId, int? offerId, string surface)
        {
            // A null productId never counts as pending. Enqueuing null therefore leaves HasPending
            // false, and the stored offer data is simply dropped on the next Clear or overwrite.
            if (HasPending && this.productId != productId)
            {
                return false;
            }
            // A repeat tap for the same product replaces the offer and surface with the latest
            // values instead of keeping the first tap's.
            this.productId = productId;
            this.offerId = offerId;
            this.surface = surface;
            return true;
        }

        /// <summary>
        /// Starts (or restarts) the realtime expiry countdown. The countdown
        /// cancels itself on consume/clear; <paramref name="onExpired"/> fires
        /// only when the full window elapses with the purchase still queued.
        /// </summary>
        public void StartExpiryCountdown(MonoBehaviour host, Action<string> onExpired)
        {
            // The host is stored before cancelling, so a timer started on an earlier host is
            // stopped through the new host reference.
            this.host = host;
            CancelExpiryTimer();
            expiryTimer = host.StartCoroutine(ExpireAfterWindow(onExpired));
        }

        /// <summary>
        /// Takes the queued purchase (if any) out of the queue and returns it.
        /// </summary>
        public bool TryConsume(out string productId, out int? offerId, out string surface)
        {
            // The out parameters are always written from the current fields, which are all null
            // when nothing is pending, before the HasPending check.
            productId = this.productId;
            offerId = this.offerId;
            surface = this.surface;
            if (!HasPending)
            {
                return false;
            }
            Clear();
            return true;
        }

        public void Clear()
        {
            productId = null;
            offerId = null;
            surface = null;
            CancelExpiryTimer();
        }

        private IEnumerator ExpireAfterWindow(Action<string> onExpired)
        {
            yield return new WaitForSecondsRealtime(AutoContinueWindowSeconds);
            // The timer reference is cleared before Clear runs. That stops CancelExpiryTimer from
            // calling StopCoroutine on the coroutine that is currently running.
            expiryTimer = null;
            if (!HasPending)
            {
                yield break;
            }
            // The id is copied before Clear nulls the field, so onExpired gets the product that
            // expired.
            string expired = productId;
            Clear();
            onExpired?.Invoke(expired);
        }

        private void CancelExpiryTimer()
        {
            // This is skipped when no host was ever set. In that case no coroutine can exist,
            // because only StartExpiryCountdown starts one.
            if (expiryTimer != null && host != null)
            {
                host.StopCoroutine(expiryTimer);
            }
            expiryTimer = null;
        }
    }
}
