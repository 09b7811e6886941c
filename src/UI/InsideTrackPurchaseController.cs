/*
 * Runs the purchase card for the "inside_track" product: Start wires the buttons and shows a
 * price, and OnEnable and OnDisable hook and unhook the IAP result events, the season pass refresh
 * event and the store gate. A click shows the loading overlay and disables the button, then hands
 * off to desktop checkout or to IAPManager. A result event for this product either hides the card
 * on success or clears the overlay and re-enables the button on failure. A season pass refresh
 * hides the card once Inside Track is owned.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Managers;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controls the Inside Track $9.99 purchase button on the PurchaseScene.
    /// Attached to the permanent card's GetButton.
    /// </summary>
    public class InsideTrackPurchaseController : MonoBehaviour
    {
        [Header("UI Elements")]
        [SerializeField] private Button purchaseButton;
        [SerializeField] private TextMeshProUGUI priceText;
        [SerializeField] private Button closeButton;
        [SerializeField] private GameObject loadingOverlay;

        /// <summary>
        /// This id filters the shared purchase events and is passed to every price lookup, checkout
        /// and analytics call.
        /// </summary>
        private const string INSIDE_TRACK_PRODUCT_ID = "inside_track";
        private const float INSIDE_TRACK_USD_PRICE = 9.99f;

        // Detached when the controller is disabled.
        private readonly IAPStoreButtonGate storeGate = new IAPStoreButtonGate();
        
        private void OnEnable()
        {
            if (IAPManager.Instance != null)
            {
                IAPManager.Instance.OnIAPPurchaseSuccess.AddListener(HandlePurchaseSuccess);
                IAPManager.Instance.OnIAPPurchaseFailed.AddListener(HandlePurchaseFailed);
            }
            if (SeasonPassManager.Instance != null)
                SeasonPassManager.Instance.OnSeasonPassRefreshed += HandleOwnershipRefreshed;
            // On the first enable OnEnable runs before Start, so started is still false and Start
            // applies the price. On later re-enables after the card was hidden, this reapplies the
            // price and reattaches the gate that OnDisable detached.
            if (started) ApplyPriceAndStoreGate();
        }

        private void OnDisable()
        {
            storeGate.Detach();
            if (IAPManager.Instance != null)
            {
                IAPManager.Instance.OnIAPPurchaseSuccess.RemoveListener(HandlePurchaseSuccess);
                IAPManager.Instance.OnIAPPurchaseFailed.RemoveListener(HandlePurchaseFailed);
            }
            if (SeasonPassManager.Instance != null)
                SeasonPassManager.Instance.OnSeasonPassRefreshed -= HandleOwnershipRefreshed;
        }
        
        private void HandleOwnershipRefreshed()
        {
            if (SeasonPassManager.Instance != null && SeasonPassManager.Instance.HasInsideTrack)
            {
                // Deactivating runs OnDisable, which detaches the gate and removes every listener
                // added in OnEnable.
                gameObject.SetActive(false);
                return;
            }
            // On desktop, release the spinner and the button once ownership has been refreshed without a purchase.
            if (UtilitiesManager.IsDesktop())
            {
                // The desktop checkout call only passes a failure callback, so this refresh is the
                // point where a desktop checkout that did not end in ownership gives the button
                // back.
                if (loadingOverlay != null) loadingOverlay.SetActive(false);
                if (purchaseButton != null) purchaseButton.interactable = true;
            }
        }
        
        private bool started;
        
        private void Start()
        {
            if (purchaseButton != null)
            {
                purchaseButton.onClick.AddListener(OnPurchaseButtonClicked);
            }

            if (closeButton != null)
            {
                closeButton.onClick.AddListener(OnCloseButtonClicked);
            }

            ApplyPriceAndStoreGate();
            // Set only after the first apply, so OnEnable never applies the price before Start has
            // wired the buttons.
            started = true;

            if (loadingOverlay != null)
            {
                loadingOverlay.SetActive(false);
            }
        }

        private void ApplyPriceAndStoreGate()
        {
            if (priceText != null)
                priceText.text = ResolveDisplayPrice();

            // The resolver method itself is handed to the gate, not just the string it currently
            // returns.
            if (IAPStoreButtonGate.ShouldGate(INSIDE_TRACK_PRODUCT_ID, INSIDE_TRACK_USD_PRICE))
                storeGate.Attach(this, purchaseButton, priceText, ResolveDisplayPrice);
        }
        
        /// <summary>
        /// Resolve localized price - prefers Unity IAP (platform-localized), falls back to the
        /// cached localized price, then the hardcoded default.
        /// </summary>
        private string ResolveDisplayPrice()
        {
            // Native/web: Unity IAP localized price.
            if (IAPManager.Instance != null && !UtilitiesManager.IsDesktop())
            {
                string unity = IAPManager.Instance.GetLocalizedPrice(INSIDE_TRACK_PRODUCT_ID);
                // "---" is treated like an empty price. For example, if the live price is "---"
                // and the cached one is "€10,99", the card shows "€10,99".
                if (string.IsNullOrEmpty(unity) || unity == "---")
                    unity = IAPManager.Instance.GetCachedLocalizedPrice(INSIDE_TRACK_PRODUCT_ID);
                if (!string.IsNullOrEmpty(unity) && unity != "---")
                    return unity;
            }
            // Reached on desktop, and whenever both the live and the cached price are empty or
            // "---".
            return "$9.99";
        }
        
        private void OnPurchaseButtonClicked()
        {
            AudioManager.Instance?.PlaySFX("button-click-mk.ogg");
            AmplitudeManager.Instance?.TrackPurchaseInitiated(INSIDE_TRACK_PRODUCT_ID, 0f, "InsideTrackPurchase");

            // Desktop goes through checkout instead of IAPManager, so the IAP success and failure
            // events do not release this path.
            if (UtilitiesManager.IsDesktop())
            {
                // Desktop checkout.
                if (loadingOverlay != null) loadingOverlay.SetActive(true);
                if (purchaseButton != null) purchaseButton.interactable = false;

                DesktopPurchaseManager.Instance.StartCheckout(
                    INSIDE_TRACK_PRODUCT_ID,
                    null,
                    (msg) =>
                    {
                        // Undoes the overlay and button lock set just above so the player can try
                        // again.
                        Utilities.Log.E($"[InsideTrackPurchase] Desktop checkout failed: {msg}");
                        if (loadingOverlay != null) loadingOverlay.SetActive(false);
                        if (purchaseButton != null) purchaseButton.interactable = true;
                    }
                );
                return;
            }

            // Returns before the overlay is shown, so the button stays usable.
            if (IAPManager.Instance == null)
            {
                Utilities.Log.E("[InsideTrackPurchase] IAPManager not available");
                return;
            }
            
            if (loadingOverlay != null)
                loadingOverlay.SetActive(true);
            
            if (purchaseButton != null)
                purchaseButton.interactable = false;
            
            // The outcome arrives later through HandlePurchaseSuccess or HandlePurchaseFailed.
            // Until then the overlay stays up and the button stays disabled.
            IAPManager.Instance.PurchaseProduct(INSIDE_TRACK_PRODUCT_ID);
        }
        
        private void OnCloseButtonClicked()
        {
            AudioManager.Instance?.PlaySFX("button-click-mk.ogg");
            gameObject.SetActive(false);
        }
        
        private void HandlePurchaseSuccess(string productId, long newBalance, long newGems)
        {
            // The success and failure events fire for every product, so results for other ids are
            // ignored here.
            if (productId != INSIDE_TRACK_PRODUCT_ID) return;
            
            if (loadingOverlay != null)
                loadingOverlay.SetActive(false);
            
            HapticsManager.Instance?.TriggerNotification(Haptics.HapticNotificationType.Success);
            
            // Close the overlay
            gameObject.SetActive(false);
            
            // Notify listeners that Inside Track was purchased
            if (EventBus.Instance != null)
            {
                // Raised after the card has already deactivated itself. The method keeps running
                // to the end even though its listeners were just removed.
                EventBus.Instance.TriggerInsideTrackPurchased();
            }
        }
        
        private void HandlePurchaseFailed(string productId, string reason)
        {
            if (productId != INSIDE_TRACK_PRODUCT_ID) return;
            
            Utilities.Log.W($"[InsideTrackPurchase] Purchase failed: {reason}");
            
            if (loadingOverlay != null)
                loadingOverlay.SetActive(false);
            
            // Re-enabling the button here is what lets the player retry after a failed store
            // purchase.
            if (purchaseButton != null)
                purchaseButton.interactable = true;
        }
    }
}
