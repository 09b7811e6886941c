/*
 * Fetches how many of each item are in circulation and publishes the results through UnityEvents
 * rather than callbacks. Each public Fetch method starts a coroutine that runs a base-class GET or
 * POST. In the callback it raises OnCirculationReceived or OnItemCirculationReceived on success,
 * or OnCirculationFetchFailed with a message otherwise. The all-items and batch paths share
 * CirculationResponse and the same success event, so listeners receive a dictionary keyed by item
 * id either way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Log = LorlaVo.Utilities.Log;

namespace LorlaVo.API
{
    /// <summary>
    /// API client for fetching item circulation data (how many of each item are in circulation).
    /// </summary>
    public class CirculationAPIClient : BaseAPIClient
    {
        /// <summary>
        /// Raised by both the all-items and batch fetches. The dictionary is not null, because a
        /// missing circulation map is replaced with an empty one.
        /// </summary>
        public UnityEvent<Dictionary<string, int>> OnCirculationReceived = new UnityEvent<Dictionary<string, int>>();
        public UnityEvent<string, int> OnItemCirculationReceived = new UnityEvent<string, int>();
        /// <summary>
        /// Shared by all three fetches, so a listener receives only the message and cannot tell
        /// which request failed.
        /// </summary>
        public UnityEvent<string> OnCirculationFetchFailed = new UnityEvent<string>();

        public CirculationAPIClient(APIConfig config) : base(config)
        {
        }

        /// <summary>
        /// Fetches circulation data for all items.
        /// </summary>
        public void FetchAllCirculation()
        {
            // Returns at once; the result arrives later through one of the events.
            StartCoroutine(FetchAllCirculationCoroutine());
        }

        /// <summary>
        /// Fetches circulation data for a single item.
        /// </summary>
        public void FetchItemCirculation(string itemId)
        {
            StartCoroutine(FetchItemCirculationCoroutine(itemId));
        }

        /// <summary>
        /// Fetches circulation data for multiple items by their IDs.
        /// </summary>
        public void FetchBatchCirculation(List<string> itemIds)
        {
            StartCoroutine(FetchBatchCirculationCoroutine(itemIds));
        }

        private IEnumerator FetchAllCirculationCoroutine()
        {
            yield return GetRequest<CirculationResponse>(
                "/season-pass/items/circulation",
                (response) =>
                {
                    // This success is the transport-level flag set by HandleResponse; the body's
                    // own success field is not consulted.
                    if (response.success && response.data != null)
                    {
                        OnCirculationReceived?.Invoke(response.data.circulation ?? new Dictionary<string, int>());
                    }
                    else
                    {
                        string error = response.message ?? "Unknown error fetching circulation";
                        Utilities.Log.E($"[CirculationAPI] Failed to fetch circulation: {error}");
                        OnCirculationFetchFailed?.Invoke(error);
                    }
                }
            );
        }

        private IEnumerator FetchItemCirculationCoroutine(string itemId)
        {
            // Example: item id "hat_01" requests /season-pass/items/circulation/hat_01.
            string endpoint = $"/season-pass/items/circulation/{itemId}";
            yield return GetRequest<ItemCirculationResponse>(
                endpoint,
                (response) =>
                {
                    if (response.success && response.data != null)
                    {
                        // Passes the itemId that was requested, not the item_id echoed in the
                        // reply.
                        OnItemCirculationReceived?.Invoke(itemId, response.data.total_in_circulation);
                    }
                    else
                    {
                        string error = response.message ?? "Unknown error fetching item circulation";
                        Utilities.Log.E($"[CirculationAPI] Failed to fetch circulation for {itemId}: {error}");
                        OnCirculationFetchFailed?.Invoke(error);
                    }
                }
            );
        }

        private IEnumerator FetchBatchCirculationCoroutine(List<string> itemIds)
        {
            // Newtonsoft serializes this anonymous object as {"item_ids":[...]}, keeping the list
            // order.
            var requestBody = new { item_ids = itemIds };

            yield return PostRequest<object, CirculationResponse>(
                "/season-pass/items/circulation/batch",
                requestBody,
                (response) =>
                {
                    if (response.success && response.data != null)
                    {
                        OnCirculationReceived?.Invoke(response.data.circulation ?? new Dictionary<string, int>());
                    }
                    else
                    {
                        string error = response.message ?? "Unknown error fetching batch circulation";
                        Utilities.Log.E($"[CirculationAPI] Failed to fetch batch circulation: {error}");
                        OnCirculationFetchFailed?.Invoke(error);
                    }
                },
                false
            );
        }
    }

    #region Response Models

    /// <summary>
    /// Shared by the all-items and batch endpoints. Only circulation is read; success and
    /// total_items are deserialized but unused here.
    /// </summary>
    [Serializable]
    public class CirculationResponse
    {
        public bool success;
        public Dictionary<string, int> circulation;
        public int total_items;
    }

    /// <summary>
    /// Only total_in_circulation is forwarded; the other fields are deserialized but not read.
    /// </summary>
    [Serializable]
    public class ItemCirculationResponse
    {
        public bool success;
        public string item_id;
        public int total_in_circulation;
    }

    #endregion
}
