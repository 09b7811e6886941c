using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Events;

namespace LorlaVo.API
{
    /// <summary>
    /// Inventory API client: fetches the player's inventory, opens an owned pack, buys a pack
    /// with gems and fetches the spin pool (the item ids packs can drop). Every request ends in
    /// exactly one success or failure event.
    /// </summary>
    public class InventoryAPIClient : BaseAPIClient
    {
        public UnityEvent<List<InventoryItem>> OnInventoryReceived = new UnityEvent<List<InventoryItem>>();
        public UnityEvent<string> OnInventoryFetchFailed = new UnityEvent<string>();

        public UnityEvent<int, PackOpenResult> OnPackOpened = new UnityEvent<int, PackOpenResult>();
        public UnityEvent<int, string> OnPackOpenFailed = new UnityEvent<int, string>();

        public UnityEvent<string, PackOpenResult> OnPackPurchased = new UnityEvent<string, PackOpenResult>();
        public UnityEvent<string, string> OnPackPurchaseFailed = new UnityEvent<string, string>();

        public InventoryAPIClient(APIConfig config) : base(config)
        {
        }

        /// <summary>
        /// Fetch the player's inventory
        /// </summary>
        public void FetchInventory()
        {
            StartCoroutine(FetchInventoryCoroutine());
        }

        private IEnumerator FetchInventoryCoroutine()
        {
            yield return GetRequest<InventoryResponse>(
                "/inventory",
                (APIResponse<InventoryResponse> response) =>
                {
                    if (response.success && response.data != null)
                    {
                        OnInventoryReceived?.Invoke(response.data.items ?? new List<InventoryItem>());
                    }
                    else
                    {
                        LorlaVo.Utilities.Log.E($"[InventoryAPI] Inventory fetch failed: {response.message}");
                        OnInventoryFetchFailed?.Invoke(response.message ?? "Failed to fetch inventory");
                    }
                }
            );
        }

        /// <summary>
        /// Open an owned pack by its instance id
        /// </summary>
        public void OpenPack(int instanceId)
        {
            StartCoroutine(OpenPackCoroutine(instanceId));
        }

        private IEnumerator OpenPackCoroutine(int instanceId)
        {
            OpenPackRequest request = new OpenPackRequest
            {
                instance_id = instanceId
            };

            yield return PostRequest<OpenPackRequest, PackOpenResult>(
                "/inventory/open-pack",
                request,
                (APIResponse<PackOpenResult> response) =>
                {
                    if (response.success && response.data != null)
                    {
                        OnPackOpened?.Invoke(instanceId, response.data);
                    }
                    else
                    {
                        LorlaVo.Utilities.Log.E($"[InventoryAPI] Pack open failed: {response.message}");
                        OnPackOpenFailed?.Invoke(instanceId, response.message ?? "Failed to open pack");
                    }
                }
            );
        }

        /// <summary>
        /// Buy a pack of the given type ("envelope", "holdall", "briefcase") with gems. The server
        /// takes the gems and opens the pack at once, answering with its rewards.
        /// </summary>
        public void PurchasePack(string packType)
        {
            StartCoroutine(PurchasePackCoroutine(packType));
        }

        private IEnumerator PurchasePackCoroutine(string packType)
        {
            PurchasePackRequest request = new PurchasePackRequest
            {
                pack_type_id = packType,
                currency_type = "gems",
                request_id = Guid.NewGuid().ToString()
            };

            yield return PostRequest<PurchasePackRequest, PackOpenResult>(
                "/season-pass/packs/open",
                request,
                (APIResponse<PackOpenResult> response) =>
                {
                    if (response.success && response.data != null)
                    {
                        OnPackPurchased?.Invoke(packType, response.data);
                    }
                    else
                    {
                        LorlaVo.Utilities.Log.E($"[InventoryAPI] Pack purchase failed: {response.message}");
                        OnPackPurchaseFailed?.Invoke(packType, response.message ?? "Failed to purchase pack");
                    }
                }
            );
        }

        /// <summary>
        /// Fetch the ids of the items packs can drop. The callback gets null when the request
        /// fails, so the caller can tell "no pool" from an empty one. Run it with the caller's
        /// own StartCoroutine.
        /// </summary>
        public IEnumerator FetchSpinPoolCoroutine(Action<HashSet<string>> callback)
        {
            yield return GetRequest<SpinPoolResponse>(
                "/season-pass/packs/spin-pool",
                (APIResponse<SpinPoolResponse> response) =>
                {
                    if (response.success && response.data != null && response.data.item_ids != null)
                    {
                        callback?.Invoke(new HashSet<string>(response.data.item_ids));
                    }
                    else
                    {
                        LorlaVo.Utilities.Log.W($"[InventoryAPI] Spin pool fetch failed: {response.message}");
                        callback?.Invoke(null);
                    }
                }
            );
        }
    }

    // Request data structures

    [Serializable]
    public class OpenPackRequest
    {
        public int instance_id;
    }

    [Serializable]
    public class PurchasePackRequest
    {
        public string pack_type_id;
        public string currency_type;
        public string request_id;
    }

    // Response data structures

    [Serializable]
    public class InventoryResponse
    {
        public List<InventoryItem> items;
    }

    [Serializable]
    public class SpinPoolResponse
    {
        public List<string> item_ids;
    }
}
