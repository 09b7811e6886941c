using UnityEngine;
using LorlaVo.API;
using LorlaVo.Utilities;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Desktop-only bridge for IAP: launches the gateway-created Stripe Checkout page
    /// for a product id in the host browser and picks up the delivered content once
    /// the user returns to the window.
    /// </summary>
    public class DesktopPurchaseManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake or by the Instance getter; any later copy destroys its own
        /// GameObject in Awake.
        /// </summary>
        private static DesktopPurchaseManager _instance;
        /// <summary>
        /// The one paid product whose grant is announced after checkout.
        /// </summary>
        private const string INSIDE_TRACK_PRODUCT_ID = "inside_track";
        private PurchaseAPIClient purchaseAPI;
        private bool checkoutPending;
        private string pendingProductId;

        public static DesktopPurchaseManager Instance
        {
            get
            {
                // Lazily builds a persistent host object, so callers never need one placed in a
                // scene.
                if (_instance == null)
                {
                    var go = new GameObject("DesktopPurchaseManager");
                    _instance = go.AddComponent<DesktopPurchaseManager>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        private void Awake()
        {
            // A second instance, such as one placed in a reloaded scene, removes itself so only
            // one focus handler runs.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void EnsureClient()
        {
            // The config is loaded once; if it is missing, the client stays null and each
            // StartCheckout retries the load.
            if (purchaseAPI != null) return;

            APIConfig config = Resources.Load<APIConfig>("APIConfig");
            if (config == null)
            {
                Log.E("[DesktopPurchase] APIConfig not found — cannot start checkout");
                return;
            }
            purchaseAPI = new PurchaseAPIClient(config);
        }

        /// <summary>
        /// Launches the hosted Stripe Checkout page for a paid product; the desktop
        /// build re-reads user data when focus returns (OnApplicationFocus).
        /// </summary>
        public void StartCheckout(string productId, System.Action onLaunched = null, System.Action<string> onError = null)
        {
            EnsureClient();
            if (purchaseAPI == null)
            {
                onError?.Invoke("Store not available");
                return;
            }
            // Both nulls are passed as-is; the session URL arrives in the callback, which may run
            // after this method returns.
            purchaseAPI.CreateStripeCheckoutSession(productId, null, null, (success, url, error) =>
            {
                if (success && !string.IsNullOrEmpty(url))
                {
                    // Flag BEFORE opening the URL so a focus event delivered while
                    // the browser opens does not miss the re-sync.
                    checkoutPending = true;
                    pendingProductId = productId;
                    Application.OpenURL(url);
                    onLaunched?.Invoke();
                }
                else
                {
                    Log.E($"[DesktopPurchase] Checkout failed for {productId}: {error}");
                    onError?.Invoke(string.IsNullOrEmpty(error) ? "Could not start checkout" : error);
                }
            });
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            // Ignores focus loss and any focus gain without a launched checkout, so ordinary
            // alt-tabbing costs no refresh.
            if (!hasFocus || !checkoutPending) return;
            // Cleared before the coroutine starts so a second focus event cannot start a parallel
            // refresh.
            checkoutPending = false;
            StartCoroutine(PostCheckoutRefresh(pendingProductId));
        }

        /// <summary>
        /// Re-reads user data a few times after focus returns, since the grant may
        /// arrive shortly after the browser redirect. Only announces for inside_track,
        /// and only when it was not already owned before the checkout.
        /// </summary>
        private System.Collections.IEnumerator PostCheckoutRefresh(string productId)
        {
            SeasonPassManager mgr = SeasonPassManager.Instance;
            // Ownership is sampled before any refresh; a pass that already owned it never
            // announces a repeat grant.
            bool wasInsideTrack = productId == INSIDE_TRACK_PRODUCT_ID;
            bool announceInsideTrack = wasInsideTrack && (mgr == null || !mgr.HasInsideTrack);
            // Four passes 1.5 s apart give the grant about 6 s to show up; after that the loop
            // ends silently.
            for (int pass = 0; pass < 4; pass++)
            {
                // Refreshes fire first, then the wait lets the responses land before
                // HasInsideTrack is checked.
                purchaseAPI?.RefreshUserData();
                if (wasInsideTrack)
                    mgr?.RefreshUnclaimedStatus();

                yield return new WaitForSeconds(1.5f);

                if (announceInsideTrack && mgr != null && mgr.HasInsideTrack)
                {
                    EventBus.Instance?.TriggerInsideTrackPurchased();
                    yield break;
                }
            }
        }
    }
}
