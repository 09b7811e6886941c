/*
 * Drives a purchase panel for the single `inside_track` product, keeping the button, price text,
 * loading overlay and purchased label in step with purchase progress and ownership. OnEnable
 * subscribes to IAP results, the EventBus purchase event and season pass refreshes, shows a price,
 * and then either switches to the owned state or attaches the store gate. A click starts desktop
 * checkout or an IAPManager purchase, disabling the button and showing the overlay. Failures undo
 * that, while success, an external purchase event or a refresh that reports ownership all end in
 * ShowPurchasedState. Nothing in the class re-enables the button after that state is shown. Every
 * subscription made in OnEnable is removed in OnDisable, so repeated enable and disable cycles do
 * not stack listeners.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    /// <summary>
    /// Attached to any purchase UI panel that sells the Inside Track unlock (product id
    /// `inside_track`). Wires a button → IAPManager.PurchaseProduct and refreshes the
    /// displayed state when the purchase completes or the season pass state changes.
    /// </summary>
    public class InsideTrackViewPurchaseController : MonoBehaviour
    {
        [Header("UI Elements")]
        [SerializeField] private Button purchaseButton;
        [SerializeField] private TMP_Text priceText;
        [SerializeField] private GameObject loadingOverlay;
        [SerializeField] private TMP_Text purchasedLabel;

        private const string INSIDE_TRACK_PRODUCT_ID = "inside_track";
        private const float INSIDE_TRACK_USD_PRICE = 9.99f;
        /// <summary>
        /// One gate per controller. It is attached only in OnEnable and detached both on disable
        /// and when ownership is shown, whichever comes first.
        /// </summary>
        private readonly IAPStoreButtonGate storeGate = new IAPStoreButtonGate();

        private void OnEnable()
        {
            if (purchaseButton != null)
            {
                purchaseButton.onClick.AddListener(OnPurchaseButtonClicked);
            }

            // Each singleton is null-checked at enable time. If one is missing then, its events
            // stay unsubscribed for this whole enable cycle, even if it appears later.
            if (IAPManager.Instance != null)
            {
                IAPManager.Instance.OnIAPPurchaseSuccess.AddListener(HandlePurchaseSuccess);
                IAPManager.Instance.OnIAPPurchaseFailed.AddListener(HandlePurchaseFailed);
            }

            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnInsideTrackPurchased += HandleInsideTrackPurchasedExternally;
            }

            if (SeasonPassManager.Instance != null)
            {
                SeasonPassManager.Instance.OnSeasonPassRefreshed += HandleOwnershipRefreshed;
            }

            if (loadingOverlay != null)
            {
                loadingOverlay.SetActive(false);
            }

            // The price is written before the ownership check, so an owned panel briefly gets a
            // price that ShowPurchasedState then hides.
            UpdatePriceDisplay();

            // Already-owned cases skip the gate — they show the "ACTIVATED" label instead.
            if (SeasonPassManager.Instance != null && SeasonPassManager.Instance.HasInsideTrack)
            {
                ShowPurchasedState();
            }
            else if (IAPStoreButtonGate.ShouldGate(INSIDE_TRACK_PRODUCT_ID, INSIDE_TRACK_USD_PRICE))
            {
                // ResolveDisplayPrice is handed over as a delegate rather than a string, so the
                // gate can recompute the price later instead of keeping today's value.
                storeGate.Attach(this, purchaseButton, priceText, ResolveDisplayPrice);
            }
        }

        private void OnDisable()
        {
            // Detach runs on every disable, whether or not Attach was called during this enable
            // cycle.
            storeGate.Detach();

            if (purchaseButton != null)
            {
                purchaseButton.onClick.RemoveListener(OnPurchaseButtonClicked);
            }

            if (IAPManager.Instance != null)
            {
                IAPManager.Instance.OnIAPPurchaseSuccess.RemoveListener(HandlePurchaseSuccess);
                IAPManager.Instance.OnIAPPurchaseFailed.RemoveListener(HandlePurchaseFailed);
            }

            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnInsideTrackPurchased -= HandleInsideTrackPurchasedExternally;
            }

            if (SeasonPassManager.Instance != null)
            {
                SeasonPassManager.Instance.OnSeasonPassRefreshed -= HandleOwnershipRefreshed;
            }
        }

        private void OnPurchaseButtonClicked()
        {
            AudioManager.Instance?.PlaySFX("button-click-mk.ogg");
            // Tracking happens before the platform branch, so desktop and IAP clicks are both
            // recorded, each with an amount of 0.
            AmplitudeManager.Instance?.TrackPurchaseInitiated(INSIDE_TRACK_PRODUCT_ID, 0f, "InsideTrackView");

            // Desktop: skip Unity IAPManager and start checkout through DesktopPurchaseManager.
            // Ownership is picked up on the next season pass refresh.
            if (UtilitiesManager.IsDesktop())
            {
                if (loadingOverlay != null) loadingOverlay.SetActive(true);
                if (purchaseButton != null) purchaseButton.interactable = false;

                // No success callback is passed, only an error one. On success the overlay stays
                // up until HandleOwnershipRefreshed runs.
                DesktopPurchaseManager.Instance.StartCheckout(
                    INSIDE_TRACK_PRODUCT_ID,
                    null,
                    error => {
                        Log.E($"[InsideTrackView] Desktop checkout failed: {error}");
                        if (loadingOverlay != null) loadingOverlay.SetActive(false);
                        if (purchaseButton != null) purchaseButton.interactable = true;
                    });
                return;
            }

            // When IAPManager is absent, the button stays interactable and the overlay is
            // untouched, so the user can simply click again.
            if (IAPManager.Instance == null)
            {
                Log.E($"[InsideTrackView] IAPManager not available");
                return;
            }

            if (loadingOverlay != null)
            {
                loadingOverlay.SetActive(true);
            }

            if (purchaseButton != null)
            {
                purchaseButton.interactable = false;
            }

            // The outcome comes back asynchronously through HandlePurchaseSuccess or
            // HandlePurchaseFailed, which undo the overlay and button changes above.
            IAPManager.Instance.PurchaseProduct(INSIDE_TRACK_PRODUCT_ID);
        }

        private void HandlePurchaseSuccess(string productId, long newBalance, long newGems)
        {
            // IAPManager events carry every product's results, so anything other than
            // `inside_track` is ignored here.
            if (productId != INSIDE_TRACK_PRODUCT_ID)
            {
                return;
            }

            if (loadingOverlay != null)
            {
                loadingOverlay.SetActive(false);
            }

            ShowPurchasedState();

            if (EventBus.Instance != null)
            {
                // The rebroadcast also reaches this controller's own
                // HandleInsideTrackPurchasedExternally. Calling ShowPurchasedState again only
                // reapplies the same values.
                EventBus.Instance.TriggerInsideTrackPurchased();
            }
        }

        private void HandlePurchaseFailed(string productId, string reason)
        {
            if (productId != INSIDE_TRACK_PRODUCT_ID)
            {
                return;
            }

            Log.W($"[InsideTrackView] Purchase failed: {reason}");

            if (loadingOverlay != null)
            {
                loadingOverlay.SetActive(false);
            }

            if (purchaseButton != null)
            {
                purchaseButton.interactable = true;
            }
        }

        private void HandleInsideTrackPurchasedExternally()
        {
            ShowPurchasedState();
        }

        /// <summary>
        /// Refreshed from SeasonPassManager. Reset loading state and show purchased state
        /// if ownership just landed.
        /// </summary>
        private void HandleOwnershipRefreshed()
        {
            // Ownership is checked first, so a refresh that reports ownership never falls through
            // to the desktop reset.
            if (SeasonPassManager.Instance != null && SeasonPassManager.Instance.HasInsideTrack)
            {
                ShowPurchasedState();
                return;
            }

            // Desktop: ownership didn't change — clear the loading overlay so
            // the user can try again.
            if (UtilitiesManager.IsDesktop())
            {
                if (loadingOverlay != null) loadingOverlay.SetActive(false);
                if (purchaseButton != null) purchaseButton.interactable = true;
            }
        }

        private void UpdatePriceDisplay()
        {
            if (priceText == null) return;

            // Show the price right away, falling back to the baked-in USD price when no
            // localized price is available yet.
            priceText.gameObject.SetActive(true);
            priceText.text = ResolveDisplayPrice();
        }

        private string ResolveDisplayPrice()
        {
            // Desktop never uses the localized IAP price — always show the hardcoded USD.
            if (IAPManager.Instance != null && !UtilitiesManager.IsDesktop())
            {
                string localized = IAPManager.Instance.GetLocalizedPrice(INSIDE_TRACK_PRODUCT_ID);
                // "---" and empty are both treated as no price yet. For example, a live price of
                // "---" with a cached "€9,99" returns "€9,99".
                if (string.IsNullOrEmpty(localized) || localized == "---")
                {
                    localized = IAPManager.Instance.GetCachedLocalizedPrice(INSIDE_TRACK_PRODUCT_ID);
                }
                // A candidate containing "?" is rejected too. So a cached "?9.99" falls through to
                // the USD literal.
                if (!string.IsNullOrEmpty(localized) && !localized.Contains("?") && localized != "---")
                {
                    return localized;
                }
            }
            // This literal is separate from INSIDE_TRACK_USD_PRICE, so changing that constant does
            // not change the displayed fallback.
            return "$9.99";
        }

        private void ShowPurchasedState()
        {
            // Detaching first keeps the gate from later changing the button or price text that
            // this method disables and hides.
            storeGate.Detach();
            if (purchaseButton != null)
            {
                purchaseButton.interactable = false;
            }
            if (priceText != null)
            {
                priceText.gameObject.SetActive(false);
            }
            if (purchasedLabel != null)
            {
                purchasedLabel.gameObject.SetActive(true);
                purchasedLabel.text = "ACTIVATED";
            }
        }
    }
}
