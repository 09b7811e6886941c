/*
 * Sells one fixed welcome bundle product and hides the panel once the player owns it. While
 * enabled, it listens to IAPManager for purchase success, failure and readiness, and to
 * PlayerDataManager for user data. The price text refreshes when the store is ready, and the panel
 * hides when either the purchase event or the user data confirms the purchase. Buy presses go to
 * DesktopPurchaseManager checkout on desktop and to IAPManager elsewhere, with isPurchasing
 * blocking repeat presses. HidePanel deactivates the object, which runs OnDisable and removes
 * every listener, then raises OnPanelHidden.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Managers;
using LorlaVo.Haptics;
using LorlaVo.API;
using LorlaVo.Utilities;

namespace LorlaVo.UI.Promotions
{
    public class WelcomeBundle4999PromoPanelController : MonoBehaviour
    {
        private const string PRODUCT_ID = "welcome_bundle_4999";
        /// <summary>
        /// These amounts are only reported to analytics on success; the balances themselves come
        /// from the purchase event.
        /// </summary>
        private const int CHIPS_AMOUNT = 2000000;
        private const int GEMS_AMOUNT = 16000;

        [Header("Display")]
        [SerializeField] private TextMeshProUGUI chipsLabel;
        [SerializeField] private TextMeshProUGUI gemsLabel;
        [SerializeField] private TextMeshProUGUI priceLabel;

        [Header("Navigation")]
        [SerializeField] private Button buyButton;

        /// <summary>
        /// Fires when the panel hides itself because the bundle has been purchased.
        /// </summary>
        public Action OnPanelHidden;

        /// <summary>
        /// Set when a purchase starts and cleared by the result handlers; while set, buy presses
        /// are ignored.
        /// </summary>
        private bool isPurchasing = false;

        private void OnEnable()
        {
            if (buyButton != null)
                buyButton.onClick.AddListener(OnBuyPressed);

            if (IAPManager.Instance != null)
            {
                IAPManager.Instance.OnIAPPurchaseSuccess.AddListener(HandleIAPPurchaseSuccess);
                IAPManager.Instance.OnIAPPurchaseFailed.AddListener(HandleIAPPurchaseFailed);
                IAPManager.Instance.OnIAPReady.AddListener(RefreshPriceLabel);
            }

            // Sets the price right away from whatever live or cached price is already known,
            // without waiting for OnIAPReady.
            RefreshPriceLabel();

            if (PlayerDataManager.Instance != null)
                PlayerDataManager.Instance.OnUserDataLoaded.AddListener(HandleUserDataUpdated);
        }

        private void OnDisable()
        {
            if (buyButton != null)
                buyButton.onClick.RemoveListener(OnBuyPressed);

            if (IAPManager.Instance != null)
            {
                IAPManager.Instance.OnIAPPurchaseSuccess.RemoveListener(HandleIAPPurchaseSuccess);
                IAPManager.Instance.OnIAPPurchaseFailed.RemoveListener(HandleIAPPurchaseFailed);
                IAPManager.Instance.OnIAPReady.RemoveListener(RefreshPriceLabel);
            }

            if (PlayerDataManager.Instance != null)
                PlayerDataManager.Instance.OnUserDataLoaded.RemoveListener(HandleUserDataUpdated);
        }

        /// <summary>
        /// Covers purchases completed outside this panel's IAP callbacks, such as desktop checkout,
        /// once refreshed user data marks the bundle as owned.
        /// </summary>
        private void HandleUserDataUpdated(UserData _)
        {
            // Late user data may confirm the purchase — hide now.
            if (PlayerDataManager.Instance != null && PlayerDataManager.Instance.WelcomeBundle4999Purchased)
                HidePanel();
        }

        public void RefreshData()
        {
            // If already purchased (e.g. late user data arrived before panel opened), hide immediately
            if (PlayerDataManager.Instance != null && PlayerDataManager.Instance.WelcomeBundle4999Purchased)
            {
                HidePanel();
                return;
            }
            RefreshPriceLabel();
            AmplitudeManager.Instance?.TrackEvent("welcome_bundle_4999_shown");
        }

        private void RefreshPriceLabel()
        {
            if (priceLabel == null || IAPManager.Instance == null) return;
            // Prefer live price; fall back to cached price if product info isn't back yet
            string displayPrice = IAPManager.Instance.GetLocalizedPrice(PRODUCT_ID);
            // "---" is treated as a placeholder, the same as null, for both the live and the
            // cached price; if neither gives a real price, the label keeps its current text.
            if (displayPrice == null || displayPrice == "---")
                displayPrice = IAPManager.Instance.GetCachedLocalizedPrice(PRODUCT_ID);
            if (!string.IsNullOrEmpty(displayPrice) && displayPrice != "---")
                priceLabel.text = displayPrice;
        }

        private void OnBuyPressed()
        {
            if (isPurchasing) return;

            AmplitudeManager.Instance?.TrackEvent("welcome_bundle_4999_tapped");

            if (AudioManager.Instance != null)
                AudioManager.Instance.PlaySFX("chip-handling-medium1", 1.0f);

            // Desktop checkout skips the IAPManager availability checks below.
            if (UtilitiesManager.IsDesktop())
            {
                isPurchasing = true;
                if (buyButton != null) buyButton.interactable = false;

                // onLaunched is null, so on desktop only failure resets isPurchasing. Hiding the
                // panel after a desktop purchase relies on HandleUserDataUpdated.
                DesktopPurchaseManager.Instance.StartCheckout(
                    productId: PRODUCT_ID,
                    onLaunched: null,
                    onError: (string errorMsg) =>
                    {
                        Log.E($"[WelcomeBundle4999] Desktop checkout failed: {errorMsg}");
                        isPurchasing = false;
                        if (buyButton != null) buyButton.interactable = true;
                    }
                );
                return;
            }

            if (IAPManager.Instance == null)
            {
                Log.E("[WelcomeBundle4999] IAPManager missing");
                return;
            }

            // The availability check runs only once IAPManager reports it is initialized; before
            // that the purchase request is sent unchecked. The early returns here leave the button
            // enabled and isPurchasing false.
            if (IAPManager.Instance.IsInitialized && !IAPManager.Instance.IsProductAvailable(PRODUCT_ID))
            {
                Log.E($"[WelcomeBundle4999] Product not available: {PRODUCT_ID}");
                return;
            }

            isPurchasing = true;
            if (buyButton != null) buyButton.interactable = false;

            IAPManager.Instance.PurchaseProduct(PRODUCT_ID);
        }

        private void HandleIAPPurchaseSuccess(string productId, long newBalance, long newGems)
        {
            // Events for other products are ignored, since every listener of IAPManager receives
            // them.
            if (productId != PRODUCT_ID) return;

            if (PlayerDataManager.Instance != null)
            {
                // Marks the bundle as owned and stores the new chip and gem totals reported by the
                // purchase.
                PlayerDataManager.Instance.SetWelcomeBundle4999Purchased(true);
                PlayerDataManager.Instance.UpdateBalance(newBalance);
                PlayerDataManager.Instance.UpdateGems(newGems);
            }

            AmplitudeManager.Instance?.TrackEvent("welcome_bundle_4999_purchased", new System.Collections.Generic.Dictionary<string, object>
            {
                { "chips", CHIPS_AMOUNT },
                { "gems", GEMS_AMOUNT }
            });

            if (AudioManager.Instance != null)
                AudioManager.Instance.PlaySFX("chip-handling-medium1", 1.0f);

            HapticsManager.Instance?.TriggerNotification(HapticNotificationType.Success);

            // The button is not re-enabled here because HidePanel deactivates the whole panel.
            isPurchasing = false;
            HidePanel();
        }

        private void HandleIAPPurchaseFailed(string productId, string reason)
        {
            if (productId != PRODUCT_ID) return;

            Log.E($"[WelcomeBundle4999] Purchase failed: {reason}");

            // Any reason containing "Cancelled" counts as a user cancel, which skips the failure
            // event and error haptic but still re-enables the button.
            bool isCancel = reason.Contains("UserCancelled") || reason.Contains("Cancelled");
            if (!isCancel)
            {
                AmplitudeManager.Instance?.TrackEvent("welcome_bundle_4999_failed", new System.Collections.Generic.Dictionary<string, object>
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
            // Deactivating first triggers OnDisable, so all listeners are removed before
            // OnPanelHidden subscribers run.
            gameObject.SetActive(false);
            OnPanelHidden?.Invoke();
        }
    }
}
