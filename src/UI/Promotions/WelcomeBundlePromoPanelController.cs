/*
 * Sells one in-app product from a panel and hides itself once the player owns it. OnEnable wires
 * the buy button, the IAPManager purchase, failure and ready events, and user-data reloads.
 * OnDisable removes the same listeners. A buy tap takes a desktop checkout path or the mobile IAP
 * path, and isPurchasing blocks repeat taps while a purchase runs. A matching success event
 * records the purchase, updates balances, sends analytics and calls HidePanel. HidePanel
 * deactivates the object and raises OnPanelHidden. The parent is expected to call RefreshData
 * after showing the panel.
 */
using LorlaVo.Haptics;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.UI.Promotions
{
    /// <summary>
    /// Standalone controller for the Welcome Bundle launch promotion.
    ///
    /// On purchase success: sets WelcomeBundlePurchased, fires analytics, hides self
    /// and raises OnPanelHidden.
    /// </summary>
    public class WelcomeBundlePromoPanelController : MonoBehaviour
    {
        /// <summary>
        /// One ID is used for price lookups, desktop checkout, the purchase call, and filtering the
        /// shared IAP events.
        /// </summary>
        private const string PRODUCT_ID = "welcome_bundle_999";

        [Header("Display")]
        [SerializeField] private TextMeshProUGUI chipsLabel;
        [SerializeField] private TextMeshProUGUI gemsLabel;
        [SerializeField] private TextMeshProUGUI priceLabel;

        [Header("Navigation")]
        [SerializeField] private Button buyButton;

        /// <summary>Fired when the panel hides — used by parent to trigger panel-after-close.</summary>
        public System.Action OnPanelHidden;

        private bool isPurchasing;

        private void OnEnable()
        {
            if (buyButton != null) buyButton.onClick.AddListener(OnBuyPressed);
            if (IAPManager.Instance != null)
            {
                IAPManager.Instance.OnIAPPurchaseSuccess.AddListener(HandleIAPPurchaseSuccess);
                IAPManager.Instance.OnIAPPurchaseFailed.AddListener(HandleIAPPurchaseFailed);
                // The price is looked up again when the store reports ready, because lookups
                // before that may return nothing.
                IAPManager.Instance.OnIAPReady.AddListener(RefreshPriceLabel);
            }
            RefreshPriceLabel();
            if (PlayerDataManager.Instance != null)
                PlayerDataManager.Instance.OnUserDataLoaded.AddListener(HandleUserDataUpdated);
            // On desktop a fixed "$9.99" is written after RefreshPriceLabel, so it replaces any
            // store price.
            if (UtilitiesManager.IsDesktop() && priceLabel != null)
            {
                priceLabel.text = "$9.99";
            }
        }

        private void OnDisable()
        {
            if (buyButton != null) buyButton.onClick.RemoveListener(OnBuyPressed);
            if (IAPManager.Instance != null)
            {
                IAPManager.Instance.OnIAPPurchaseSuccess.RemoveListener(HandleIAPPurchaseSuccess);
                IAPManager.Instance.OnIAPPurchaseFailed.RemoveListener(HandleIAPPurchaseFailed);
                IAPManager.Instance.OnIAPReady.RemoveListener(RefreshPriceLabel);
            }
            if (PlayerDataManager.Instance != null)
                PlayerDataManager.Instance.OnUserDataLoaded.RemoveListener(HandleUserDataUpdated);
        }

        private void HandleUserDataUpdated(UserData _)
        {
            // Any user-data reload that shows the bundle as owned hides the panel, including
            // purchases made outside this panel.
            if (PlayerDataManager.Instance != null && PlayerDataManager.Instance.WelcomeBundlePurchased)
            {
                HidePanel();
            }
        }

        /// <summary>
        /// Called after the panel becomes visible. Re-checks the purchase gate
        /// and refreshes the displayed price.
        /// </summary>
        public void RefreshData()
        {
            // Owners are hidden before the analytics call, so "welcome_bundle_shown" is only
            // tracked when the offer is actually visible.
            if (PlayerDataManager.Instance != null && PlayerDataManager.Instance.WelcomeBundlePurchased)
            {
                HidePanel();
                return;
            }
            RefreshPriceLabel();
            AmplitudeManager.Instance?.TrackEvent("welcome_bundle_shown");
        }

        private void RefreshPriceLabel()
        {
            if (priceLabel == null || IAPManager.Instance == null) return;
            string price = IAPManager.Instance.GetLocalizedPrice(PRODUCT_ID);
            // A null or "---" live price falls back to the cached price. If that is also empty or
            // "---", the label keeps its current text.
            if (price == null || price == "---")
                price = IAPManager.Instance.GetCachedLocalizedPrice(PRODUCT_ID);
            if (!string.IsNullOrEmpty(price) && price != "---")
                priceLabel.text = price;
        }

        private void OnBuyPressed()
        {
            // The flag stays set until a success or failure handler clears it, so repeated taps do
            // nothing in the meantime.
            if (isPurchasing) return;
            AmplitudeManager.Instance?.TrackEvent("welcome_bundle_tapped");

            if (AudioManager.Instance != null)
                AudioManager.Instance.PlaySFX("chip-handling-medium1", 1.0f);

            if (UtilitiesManager.IsDesktop())
            {
                isPurchasing = true;
                if (buyButton != null) buyButton.interactable = false;
                // No success callback is passed, so on desktop only the error callback clears
                // isPurchasing and re-enables the button.
                DesktopPurchaseManager.Instance.StartCheckout(
                    PRODUCT_ID,
                    null,
                    error => { Log.E($"[WelcomeBundle] Desktop checkout failed: {error}"); isPurchasing = false; if (buyButton != null) buyButton.interactable = true; }
                );
                return;
            }

            if (IAPManager.Instance == null)
            {
                Log.E("[WelcomeBundle] IAPManager missing");
                return;
            }

            // Availability is only checked once IAP is initialized. If it is not yet initialized,
            // the purchase is still attempted.
            if (IAPManager.Instance.IsInitialized && !IAPManager.Instance.IsProductAvailable(PRODUCT_ID)) {
                Log.E($"[WelcomeBundle] Product not available: {PRODUCT_ID}"); return;
            }

            isPurchasing = true;
            if (buyButton != null) buyButton.interactable = false;

            IAPManager.Instance.PurchaseProduct(PRODUCT_ID);
        }

        private void HandleIAPPurchaseSuccess(string productId, long newBalance, long newGems)
        {
            // IAPManager events are shared by every listener, so results for other product IDs are
            // ignored here.
            if (productId != PRODUCT_ID) return;

            if (PlayerDataManager.Instance != null)
            {
                PlayerDataManager.Instance.SetWelcomeBundlePurchased(true);
                PlayerDataManager.Instance.UpdateBalance(newBalance);
                PlayerDataManager.Instance.UpdateGems(newGems);
            }

            // The analytics event reports fixed amounts of 300,000 chips and 2,500 gems, not
            // values taken from the purchase result.
            AmplitudeManager.Instance?.TrackEvent("welcome_bundle_purchased", new System.Collections.Generic.Dictionary<string, object>
            {
                { "chips", 300_000 },
                { "gems", 2500 }
            });

            if (AudioManager.Instance != null)
                AudioManager.Instance.PlaySFX("chip-handling-medium1", 1.0f);

            HapticsManager.Instance?.TriggerNotification(HapticNotificationType.Success);

            isPurchasing = false;
            HidePanel();
        }

        private void HandleIAPPurchaseFailed(string productId, string reason)
        {
            if (productId != PRODUCT_ID) return;

            Log.E($"[WelcomeBundle] Purchase failed: {reason}");

            // Any reason containing "Cancelled" (which includes "UserCancelled") skips the failure
            // analytics and error haptic. The failure is still logged and the button is
            // re-enabled.
            if (!reason.Contains("UserCancelled") && !reason.Contains("Cancelled"))
            {
                AmplitudeManager.Instance?.TrackEvent("welcome_bundle_failed", new System.Collections.Generic.Dictionary<string, object>
                {
                    { "reason", reason }
                });
                HapticsManager.Instance?.TriggerNotification(HapticNotificationType.Error);
            }

            isPurchasing = false;
            if (buyButton != null) buyButton.interactable = true;
        }

        private void HidePanel()
        {
            // SetActive(false) runs OnDisable right away, so all listeners are removed before
            // OnPanelHidden reaches the parent.
            gameObject.SetActive(false);
            OnPanelHidden?.Invoke();
        }
    }
}
