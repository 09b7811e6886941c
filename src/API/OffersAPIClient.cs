using System;
using System.Collections;
using System.Collections.Generic;
using LorlaVo.Utilities;

namespace LorlaVo.API
{
    /// <summary>
    /// API client for the server's timed offers: the active offers pinned in the store, the
    /// rebuy moment picked for the low-balance popup, and the purchase-started report used for
    /// offer attribution.
    /// </summary>
    public class OffersAPIClient : BaseAPIClient
    {
        public OffersAPIClient(APIConfig config) : base(config) { }

        /// <summary>
        /// Fetches the player's live offers. The callback runs only on a successful reply (an
        /// empty list when the server has none); a failed fetch is logged and the callback is not
        /// called, so the caller's regular tile set stays as it is.
        /// </summary>
        public void GetActiveOffers(Action<List<OfferData>> callback)
        {
            StartCoroutine(GetActiveOffersCoroutine(callback));
        }

        private IEnumerator GetActiveOffersCoroutine(Action<List<OfferData>> callback)
        {
            if (!LoadTokens())
            {
                Log.W("[OffersAPI] No auth token - active offers not fetched");
                yield break;
            }

            yield return GetRequest<ActiveOffersResponse>("/offers/active", response =>
            {
                if (response.success)
                {
                    callback?.Invoke(response.data?.offers ?? new List<OfferData>());
                }
                else
                {
                    Log.W("[OffersAPI] Active offers fetch failed: " + response.message);
                }
            });
        }

        /// <summary>
        /// Asks the server for the rebuy-moment pick. The callback always runs once: with the
        /// pick, or with null when there is no token or the request failed, so the caller can
        /// compose its own pick at once.
        /// </summary>
        public void RequestRebuyMoment(Action<RebuyMomentData> callback)
        {
            StartCoroutine(RequestRebuyMomentCoroutine(callback));
        }

        private IEnumerator RequestRebuyMomentCoroutine(Action<RebuyMomentData> callback)
        {
            if (!LoadTokens())
            {
                Log.W("[OffersAPI] No auth token - rebuy moment not requested");
                callback?.Invoke(null);
                yield break;
            }

            yield return PostRequest<object, RebuyMomentData>("/offers/rebuy-moment", null, response =>
            {
                if (!response.success)
                {
                    Log.W("[OffersAPI] Rebuy moment request failed: " + response.message);
                }
                callback?.Invoke(response.success ? response.data : null);
            });
        }

        /// <summary>
        /// Fire-and-forget report that a store purchase of this product was started. A failure is
        /// only logged.
        /// </summary>
        public void ReportPurchaseInitiated(string productId)
        {
            StartCoroutine(ReportPurchaseInitiatedCoroutine(productId));
        }

        private IEnumerator ReportPurchaseInitiatedCoroutine(string productId)
        {
            if (!LoadTokens())
            {
                yield break;
            }

            var body = new PurchaseInitiatedRequest { product_id = productId };
            yield return PostRequest<PurchaseInitiatedRequest, object>("/offers/purchase-initiated", body, response =>
            {
                if (!response.success)
                {
                    Log.W("[OffersAPI] purchase-initiated report failed: " + response.message);
                }
            });
        }

        /// <summary>
        /// Tokens are re-read from storage on every call, as the other clients do.
        /// </summary>
        private bool LoadTokens()
        {
            var (userToken, refreshToken, _) = LorlaVo.Storage.SecureStorage.LoadAuthTokens();
            if (string.IsNullOrEmpty(userToken))
            {
                return false;
            }
            UserToken = userToken;
            RefreshToken = refreshToken;
            return true;
        }

        [Serializable]
        private class ActiveOffersResponse
        {
            public List<OfferData> offers;
        }

        [Serializable]
        private class PurchaseInitiatedRequest
        {
            public string product_id;
        }
    }

    /// <summary>
    /// One timed offer granted to the player. display carries the presentation overrides
    /// (product_ids, discount_text, discount_texts, sales_text) and context the trigger details
    /// (abandoned_product_id).
    /// </summary>
    [Serializable]
    public class OfferData
    {
        public int user_offer_id;
        public string offer_key;
        public string product_id;
        /// <summary>ISO 8601 time; null or empty when the offer never expires.</summary>
        public string expires_at;
        public Dictionary<string, object> display;
        public Dictionary<string, object> context;
    }

    /// <summary>
    /// The server's rebuy-moment pick: the SKU to feature, and the user offer it belongs to when
    /// it is an offer. product_id is null when nothing is eligible.
    /// </summary>
    [Serializable]
    public class RebuyMomentData
    {
        public string product_id;
        public int? user_offer_id;
    }
}
