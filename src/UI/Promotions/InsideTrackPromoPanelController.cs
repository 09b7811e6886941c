/*
 * Sells one store product from a promotions panel and takes the panel away once the player owns
 * it. While enabled, it listens to the store manager's success, failure and ready events and to
 * two ownership signals, and OnDisable removes the same handlers. A buy tap sets isPurchasing and
 * disables the button. A success or failure callback for this product clears that state again.
 * Hiding deactivates the object and then invokes OnPanelHidden for the owner.
 */
using System;
using System.Collections.Generic;
using LorlaVo.Haptics;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.UI.Promotions
{
    /// <summary>
    /// Inside Track promotions panel — purchase surface for the Inside Track
    /// unlock. The panel hides itself (and notifies its owner via
    /// OnPanelHidden) once the unlock is owned or the purchase succeeds.
    /// </summary>
    public class InsideTrackPromoPanelController : MonoBehaviour
    {
        /// <summary>
        /// Key used for every store, checkout and analytics call here. The purchase callbacks
        /// compare against it because the store events fire for every product.
        /// </summary>
        private const string PRODUCT_ID = "inside_track";

        [Header("Display")]
        [SerializeField] private TextMeshProUGUI priceLabel;

        [Header("Navigation")]
        [SerializeField] private Button buyButton;

        /// <summary>Fires when the panel hides itself after a purchase or an already-owned unlock.</summary>
        public Action OnPanelHidden;

        /// <summary>
        /// Blocks a second purchase while one is in flight. It is set when a purchase starts and
        /// cleared by this product's success or failure callback, or by the desktop checkout
        /// failure callback.
        /// </summary>
        private bool isPurchasing;

        private void OnEnable()
        {
            if (buyButton != null)
            {
                buyButton.onClick.AddListener(OnBuyPressed);
            }

            if (IAPManager.Instance != null)
            {
                IAPManager.Instance.OnIAPPurchaseSuccess.AddListener(HandleIAPPurchaseSuccess);
                IAPManager.Instance.OnIAPPurchaseFailed.AddListener(HandleIAPPurchaseFailed);
                // The live price may not exist until the store is ready, so the ready event
                // repaints the label.
                IAPManager.Instance.OnIAPReady.AddListener(RefreshPriceLabel);
            }

            // Paints whatever price is known now, so the label is not blank while waiting for the
            // ready event.
            RefreshPriceLabel();

            // Ownership can flip while the panel is up: the season pass data
            // refreshes or a purchase completes. Either one means this surface
            // may have nothing left to sell.
            if (SeasonPassManager.Instance != null)
            {
                SeasonPassManager.Instance.OnSeasonPassRefreshed += HandleOwnershipMaybeChanged;
            }
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnInsideTrackPurchased += HandleOwnershipMaybeChanged;
            }
        }

        private void OnDisable()
        {
            if (buyButton != null)
            {
                buyButton.onClick.RemoveListener(OnBuyPressed);
            }

            if (IAPManager.Instance != null)
            {
                IAPManager.Instance.OnIAPPurchaseSuccess.RemoveListener(HandleIAPPurchaseSuccess);
                IAPManager.Instance.OnIAPPurchaseFailed.RemoveListener(HandleIAPPurchaseFailed);
                IAPManager.Instance.OnIAPReady.RemoveListener(RefreshPriceLabel);
            }

            if (SeasonPassManager.Instance != null)
            {
                SeasonPassManager.Instance.OnSeasonPassRefreshed -= HandleOwnershipMaybeChanged;
            }
            if (EventBus.Instance != null)
            {
                EventBus.Instance.OnInsideTrackPurchased -= HandleOwnershipMaybeChanged;
            }
        }

        /// <summary>Called by the router each time the panel opens — refresh price + funnel event.</summary>
        public void RefreshData()
        {
            // An owned unlock hides the panel before the price refresh and the shown event, so the
            // funnel only counts panels the player could buy from.
            if (HideIfOwned()) return;

            RefreshPriceLabel();
            AmplitudeManager.Instance?.TrackEvent("inside_track_promo_shown");
        }

        private void RefreshPriceLabel()
        {
            if (priceLabel == null || IAPManager.Instance == null) return;

            string price = IAPManager.Instance.GetLocalizedPrice(PRODUCT_ID);
            // A null result or the "---" placeholder falls back to the cached price.
            if (price == null || price == "---")
            {
                price = IAPManager.Instance.GetCachedLocalizedPrice(PRODUCT_ID);
            }

            // The label is only overwritten with a real price; otherwise it keeps its previous
            // text. For example, if the live price is "---" and the cached price is empty, nothing
            // changes.
            if (!string.IsNullOrEmpty(price) && price != "---")
            {
                priceLabel.text = price;
            }
        }

        /// <summary>Adapter for the ownership events — same reaction either way.</summary>
        private void HandleOwnershipMaybeChanged()
        {
            HideIfOwned();
        }

        /// <summary>Hides the panel + notifies the router when the unlock is owned. Returns true when hidden.</summary>
        private bool HideIfOwned()
        {
            // A missing season pass manager counts as not owned, so the panel stays up.
            if (SeasonPassManager.Instance != null && SeasonPassManager.Instance.HasInsideTrack)
            {
                HidePanel();
                return true;
            }
            return false;
        }

        private void OnBuyPressed()
        {
            // Repeated taps while a purchase is pending do nothing.
            if (isPurchasing) return;

            AmplitudeManager.Instance?.TrackEvent("inside_track_promo_tapped");
            AmplitudeManager.Instance?.TrackPurchaseInitiated(PRODUCT_ID, 0f, "InsideTrackPromo");
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("chip-handling-medium1", 1.0f);
            }

            // Desktop builds have no native store billing: the purchase goes
            // through the desktop checkout flow instead. On failure the buy
            // button is re-enabled so the player can retry.
            if (UtilitiesManager.IsDesktop())
            {
                isPurchasing = true;
                if (buyButton != null) buyButton.interactable = false;
                // Only a failure callback is passed. It logs the message and re-enables the button
                // so the player can retry.
                DesktopPurchaseManager.Instance.StartCheckout(PRODUCT_ID, null, message =>
                {
                    Log.E($"[InsideTrackPromo] Desktop checkout failed: {message}");
                    isPurchasing = false;
                    if (buyButton != null) buyButton.interactable = true;
                });
                return;
            }

            if (IAPManager.Instance == null)
            {
                Log.E("[InsideTrackPromo] IAPManager missing");
                return;
            }

            // If the store is not initialized yet, this availability check is skipped and the
            // purchase is still attempted. Returning here leaves isPurchasing false and the button
            // usable.
            if (IAPManager.Instance.IsInitialized && !IAPManager.Instance.IsProductAvailable(PRODUCT_ID))
            {
                Log.E($"[InsideTrackPromo] Product not available: {PRODUCT_ID}");
                return;
            }

            isPurchasing = true;

            if (buyButton != null)
            {
                buyButton.interactable = false;
            }

            IAPManager.Instance.PurchaseProduct(PRODUCT_ID);
        }

        private void HandleIAPPurchaseSuccess(string productId, long newBalance, long newGems)
        {
            // Store events for other products are ignored.
            if (productId != PRODUCT_ID) return;

            if (EventBus.Instance != null)
            {
                EventBus.Instance.TriggerInsideTrackPurchased();
            }
            AmplitudeManager.Instance?.TrackEvent("inside_track_promo_purchased");

            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("chip-handling-medium1", 1.0f);
            }
            HapticsManager.Instance?.TriggerNotification(HapticNotificationType.Success);

            isPurchasing = false;

            HidePanel();
        }

        private void HandleIAPPurchaseFailed(string productId, string reason)
        {
            if (productId != PRODUCT_ID) return;

            Log.E($"[InsideTrackPromo] Purchase failed: {reason}");

            // A reason containing "Cancelled" (which also covers "UserCancelled") is only logged,
            // with no failure event or error haptic.
            if (!reason.Contains("UserCancelled") && !reason.Contains("Cancelled"))
            {
                AmplitudeManager.Instance?.TrackEvent("inside_track_promo_failed", new Dictionary<string, object>
                {
                    { "reason", reason },
                });
                HapticsManager.Instance?.TriggerNotification(HapticNotificationType.Error);
            }

            // Every failure for this product, cancelled or not, unlocks the buy button again.
            isPurchasing = false;

            if (buyButton != null)
            {
                buyButton.interactable = true;
            }
        }

        private void HidePanel()
        {
            // Deactivating runs OnDisable first, which removes every handler this panel added,
            // before the owner is notified.
            gameObject.SetActive(false);
            OnPanelHidden?.Invoke();
        }
    }
}
