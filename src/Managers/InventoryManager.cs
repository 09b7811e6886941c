using System;
using System.Collections.Generic;
using System.Linq;
using LorlaVo.API;
using LorlaVo.Storage;
using LorlaVo.Utilities;
using UnityEngine;
using UnityEngine.Events;
using Log = LorlaVo.Utilities.Log;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Manages player inventory including card packs.
    /// Singleton that fetches inventory from API and provides access to owned packs.
    /// </summary>
    public class InventoryManager : MonoBehaviour
    {
        private static InventoryManager _instance;
        public static InventoryManager Instance
        {
            get
            {
                // Unlike Awake, this getter does not search the scene first; it creates a new
                // object whose Awake then registers it.
                if (_instance == null)
                {
                    var go = new GameObject("InventoryManager");
                    _instance = go.AddComponent<InventoryManager>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        // Events
        public UnityEvent<List<InventoryItem>> OnInventoryUpdated = new UnityEvent<List<InventoryItem>>();
        public UnityEvent<int, string, PackOpenResult> OnPackOpenSuccess = new UnityEvent<int, string, PackOpenResult>();
        public UnityEvent<int, string> OnPackOpenFailed = new UnityEvent<int, string>();
        public UnityEvent<string, PackOpenResult> OnPackPurchaseSuccess = new UnityEvent<string, PackOpenResult>();
        public UnityEvent<string, string> OnPackPurchaseFailed = new UnityEvent<string, string>();

        // Cached inventory
        private List<InventoryItem> cachedInventory = new List<InventoryItem>();

        // Client reference
        private InventoryAPIClient apiClient;
        private APIConfig apiConfig;

        // State
        private bool isInitialized = false;
        private int currentlyOpeningPackId = -1;
        private bool isFetching = false;

        // Properties
        public List<InventoryItem> Inventory => cachedInventory;
        /// <summary>
        /// True once initialized even with an empty cache, since Initialize sets isInitialized in
        /// Awake.
        /// </summary>
        public bool HasInventory => cachedInventory.Count > 0 || isInitialized;
        public bool IsFetching => isFetching;

        #region Unity Lifecycle

        void Awake()
        {
            // A second copy destroys itself so only the first survives scene loads.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            DontDestroyOnLoad(gameObject);

            Initialize();
        }

        void OnDestroy()
        {
            // Only the live singleton unhooks and clears the static, so a destroyed duplicate
            // leaves the real instance in place.
            if (_instance == this)
            {
                if (apiClient != null)
                {
                    apiClient.OnInventoryReceived.RemoveListener(HandleInventoryReceived);
                    apiClient.OnInventoryFetchFailed.RemoveListener(HandleInventoryFetchFailed);
                    apiClient.OnPackOpened.RemoveListener(HandlePackOpened);
                    apiClient.OnPackOpenFailed.RemoveListener(HandlePackOpenFailed);
                    apiClient.OnPackPurchased.RemoveListener(HandlePackPurchased);
                    apiClient.OnPackPurchaseFailed.RemoveListener(HandlePackPurchaseFailed);
                }
                _instance = null;
            }
        }

        #endregion

        #region Initialization

        private void Initialize()
        {
            // Guard keeps listeners from being added twice to the same client.
            if (isInitialized)
                return;

            // Load API config
            apiConfig = Resources.Load<APIConfig>("APIConfig");
            if (apiConfig == null)
            {
                Log.E("[InventoryManager] APIConfig not found in Resources! Using default (localhost)");
                // A missing asset is replaced by a fresh APIConfig with its default values so
                // apiClient is never built from null.
                apiConfig = ScriptableObject.CreateInstance<APIConfig>();
            }

            // Create API client
            apiClient = new InventoryAPIClient(apiConfig);

            // Wire up event forwarding
            apiClient.OnInventoryReceived.AddListener(HandleInventoryReceived);
            apiClient.OnInventoryFetchFailed.AddListener(HandleInventoryFetchFailed);
            apiClient.OnPackOpened.AddListener(HandlePackOpened);
            apiClient.OnPackOpenFailed.AddListener(HandlePackOpenFailed);
            apiClient.OnPackPurchased.AddListener(HandlePackPurchased);
            apiClient.OnPackPurchaseFailed.AddListener(HandlePackPurchaseFailed);

            isInitialized = true;
        }

        /// <summary>
        /// Sets the auth token for API calls.
        /// Called after login with the user's role token.
        /// </summary>
        public void SetAuthToken(string token)
        {
            if (apiClient != null)
            {
                apiClient.UserToken = token;
            }
        }

        /// <summary>
        /// Loads auth token from secure storage.
        /// </summary>
        public void LoadAuthTokenFromStorage()
        {
            var (userToken, pubkey, deviceId) = SecureStorage.LoadAuthTokens();
            if (!string.IsNullOrEmpty(userToken))
            {
                SetAuthToken(userToken);
            }
        }

        #endregion

        #region Public API

        /// <summary>
        /// Fetches inventory from the server.
        /// </summary>
        public void FetchInventory()
        {
            // Only one fetch runs at a time; isFetching is cleared only by HandleInventoryReceived
            // or HandleInventoryFetchFailed, so a request that raises neither leaves later fetches
            // skipped.
            if (isFetching)
            {
                return;
            }

            // Reloads the token from storage on every call, so a token set through SetAuthToken is
            // replaced whenever storage holds a non-empty one.
            LoadAuthTokenFromStorage();

            // Returns before isFetching is set, so a missing token does not block a later fetch.
            if (string.IsNullOrEmpty(apiClient.UserToken))
            {
                Log.W("[InventoryManager] No auth token available, cannot fetch inventory");
                return;
            }

            isFetching = true;
            apiClient.FetchInventory();
        }

        /// <summary>
        /// Gets the count of packs of a specific type owned by the player.
        /// Accounts for stacked quantities (quantity field).
        /// </summary>
        /// <param name="packType">Pack type to count (e.g., "envelope", "holdall", "briefcase")</param>
        /// <returns>Total number of packs owned (including quantities)</returns>
        public int GetPackCount(string packType)
        {
            // Normalize to long suffix format (e.g., "envelope" -> "envelope_pack")
            string normalizedType = packType.ToLower();
            // ToLower runs first, so "Envelope" and "ENVELOPE_PACK" both normalize to
            // "envelope_pack". A null packType throws here.
            if (!normalizedType.EndsWith("_pack"))
            {
                normalizedType += "_pack";
            }

            // Also check without suffix for items stored differently
            string typeWithoutSuffix = normalizedType.Replace("_pack", "");

            // A pack counts as at least one even when quantity is zero or negative, so an item
            // with quantity 0 adds 1 and one with quantity 3 adds 3. Matches accept
            // "envelope_pack", "envelope" or a GetPackType() of "envelope".
            return cachedInventory
                .Where(item => item.IsPack && (item.pack_type_id == normalizedType || item.pack_type_id == typeWithoutSuffix || item.GetPackType() == typeWithoutSuffix))
                .Sum(item => Mathf.Max(1, item.quantity));
        }

        /// <summary>
        /// Gets counts for all pack types.
        /// </summary>
        /// <returns>Tuple containing envelope, holdall, and briefcase counts</returns>
        public (int envelope, int holdall, int briefcase) GetAllPackCounts()
        {
            return (
                GetPackCount("envelope"),
                GetPackCount("holdall"),
                GetPackCount("briefcase")
            );
        }

        /// <summary>
        /// Gets the total count of all packs.
        /// Counts quantity from single-instance stackable packs.
        /// </summary>
        public int GetTotalPackCount()
        {
            return cachedInventory
                .Where(item => item.IsPack)
                .Sum(item => Mathf.Max(1, item.quantity));
        }

        /// <summary>
        /// Opens a pack by type (finds first available matching pack).
        /// </summary>
        /// <param name="packType">Pack type (e.g., "envelope_pack")</param>
        /// <returns>True if open request was initiated</returns>
        public bool OpenPackByType(string packType)
        {
            // Any positive id means an open is in flight; -1 is the idle value, so an instance id
            // of zero or below would never block a second open.
            if (currentlyOpeningPackId > 0)
            {
                Log.W($"[InventoryManager] Already opening pack ID: {currentlyOpeningPackId}");
                return false;
            }

            var pack = FindPackByType(packType);
            if (pack == null)
            {
                Log.W($"[InventoryManager] No pack of type '{packType}' found in inventory");
                return false;
            }

            return OpenPack(pack.instance_id);
        }

        /// <summary>
        /// Opens a specific pack by instance ID.
        /// </summary>
        /// <param name="instanceId">Instance ID of the pack to open</param>
        /// <returns>True if open request was initiated</returns>
        public bool OpenPack(int instanceId)
        {
            if (currentlyOpeningPackId > 0)
            {
                Log.W($"[InventoryManager] Already opening pack ID: {currentlyOpeningPackId}");
                return false;
            }

            // Verify pack exists in inventory
            var pack = cachedInventory.FirstOrDefault(item => item.instance_id == instanceId);
            // Only packs in the cache can be opened; call FetchInventory first or this always
            // fails on an empty cache.
            if (pack == null)
            {
                Log.E($"[InventoryManager] Pack ID {instanceId} not found in inventory");
                return false;
            }

            LoadAuthTokenFromStorage();
            // Set before the request so a second call is refused until HandlePackOpened or
            // HandlePackOpenFailed resets it to -1.
            currentlyOpeningPackId = instanceId;
            apiClient.OpenPack(instanceId);

            return true;
        }

        /// <summary>
        /// Finds a pack by type (Phase 1: first match, ignores quantities).
        /// </summary>
        /// <param name="packType">Pack type to find (e.g., "envelope", "holdall", "briefcase")</param>
        /// <returns>InventoryItem if found, null otherwise</returns>
        public InventoryItem FindPackByType(string packType)
        {
            // Normalize to long suffix (e.g., "envelope" -> "envelope_pack")
            string normalized = packType.ToLower();
            // Same normalization as GetPackCount, so a type that counts above zero is also found
            // here.
            string typeWithSuffix = normalized.EndsWith("_pack") ? normalized : normalized + "_pack";
            string typeWithoutSuffix = normalized.Replace("_pack", "");

            // Returns the first matching item in cache order and ignores its quantity; a stacked
            // item is opened by its single instance_id.
            return cachedInventory.FirstOrDefault(item =>
                item.IsPack && (item.pack_type_id == typeWithSuffix || item.pack_type_id == typeWithoutSuffix || item.GetPackType() == typeWithoutSuffix)
            );
        }

        /// <summary>
        /// Checks if the player has any packs available.
        /// </summary>
        public bool HasAnyPacks()
        {
            return cachedInventory.Any(item => item.IsPack);
        }

        /// <summary>
        /// Purchases a pack with coins.
        /// </summary>
        /// <param name="packType">Pack type to purchase (e.g., "envelope", "briefcase")</param>
        public void PurchasePack(string packType)
        {
            // Unlike FetchInventory, a missing token raises OnPackPurchaseFailed with "Not
            // authenticated" so the UI hears of it.
            LoadAuthTokenFromStorage();

            if (string.IsNullOrEmpty(apiClient.UserToken))
            {
                Log.W("[InventoryManager] No auth token available, cannot purchase pack");
                OnPackPurchaseFailed?.Invoke(packType, "Not authenticated");
                return;
            }

            apiClient.PurchasePack(packType);
        }

        /// <summary>
        /// Clears inventory on logout.
        /// </summary>
        public void ClearInventory()
        {
            cachedInventory.Clear();
            // Resets the in-flight open so a new session can open packs even if a response never
            // arrived.
            currentlyOpeningPackId = -1;
        }

        #endregion

        #region Event Handlers

        private void HandleInventoryReceived(List<InventoryItem> items)
        {
            isFetching = false;

            // A null result is stored as an empty list so the count and Any calls below never see
            // null.
            cachedInventory = items ?? new List<InventoryItem>();
            GetAllPackCounts();

            // Fire event
            OnInventoryUpdated?.Invoke(cachedInventory);

            // Also fire to EventBus if available
            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerInventoryUpdated(cachedInventory);
                EventBus.Instance.TriggerPacksAvailable(HasAnyPacks());
            }
        }

        private void HandleInventoryFetchFailed(string error)
        {
            isFetching = false;
            Log.E($"[InventoryManager] Failed to fetch inventory: {error}");
        }

        private void HandlePackOpened(int instanceId, PackOpenResult result)
        {
            // Get pack type before removing from cache
            var pack = cachedInventory.FirstOrDefault(item => item.instance_id == instanceId);
            // The type is read before RemoveAll, which would otherwise leave nothing to read and
            // always give "unknown".
            string packType = pack?.pack_type_id ?? "unknown";

            // Remove pack from cached inventory immediately (server already consumed it)
            cachedInventory.RemoveAll(item => item.instance_id == instanceId);
            // Reset before FetchInventory and the events so listeners can start another open
            // straight away.
            currentlyOpeningPackId = -1;

            // Refresh player balance/gems from the pack open response
            SyncBalanceFromPackResult(result);

            // Fire success events
            OnPackOpenSuccess?.Invoke(instanceId, packType, result);

            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerPackOpened(instanceId, packType, result);
                EventBus.Instance.TriggerPacksAvailable(HasAnyPacks());
            }

            // Re-fetch inventory to confirm server state
            FetchInventory();
        }

        private void HandlePackOpenFailed(int instanceId, string error)
        {
            Log.E($"[InventoryManager] Failed to open pack {instanceId}: {error}");
            currentlyOpeningPackId = -1;

            OnPackOpenFailed?.Invoke(instanceId, error);

            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerPackOpenFailed(instanceId, error);
            }
        }

        private void HandlePackPurchased(string packType, PackOpenResult result)
        {
            // Refresh player balance/gems from the purchase response
            SyncBalanceFromPackResult(result);

            // Fire success events
            OnPackPurchaseSuccess?.Invoke(packType, result);

            if (EventBus.Instance != null)
            {
                // Purchases reuse the pack-opened event with instance id 0, since no owned
                // instance was consumed.
                EventBus.Instance.TriggerPackOpened(0, packType, result);
            }

            // Re-fetch inventory to confirm server state
            FetchInventory();
        }

        private void HandlePackPurchaseFailed(string packType, string error)
        {
            Log.E($"[InventoryManager] Failed to purchase pack {packType}: {error}");
            OnPackPurchaseFailed?.Invoke(packType, error);

            if (EventBus.Instance != null)
            {
                // Purchase failures reuse the open-failed event with instance id 0.
                EventBus.Instance.TriggerPackOpenFailed(0, error);
            }
        }

        /// <summary>
        /// Syncs player balance/gems from a pack open or purchase response.
        /// </summary>
        private void SyncBalanceFromPackResult(PackOpenResult result)
        {
            // Skips the sync when the response has no balance or no PlayerDataManager exists;
            // balance and gems are then left as before.
            if (result?.new_balance == null || PlayerDataManager.Instance == null)
                return;

            PlayerDataManager.Instance.UpdateBalance(result.new_balance.chips);
            PlayerDataManager.Instance.UpdateGems(result.new_balance.gems);
        }

        #endregion
    }
}
