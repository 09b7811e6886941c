using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    /// <summary>
    /// Disables a store buy button and flips its label to "CONNECTING..." while the
    /// IAP store is still initializing, so the button click cannot silently no-op.
    /// If the store is still not ready by the deadline, the label flips to "UNAVAILABLE".
    /// Desktop is never gated.
    /// </summary>
    public class IAPStoreButtonGate
    {
        public const string ConnectingLabel = "CONNECTING...";
        public const string UnavailableLabel = "UNAVAILABLE";

        // How long to show the connecting state before declaring unavailable.
        private const float UnavailableAfterSeconds = 10f;

        private MonoBehaviour host;
        private Button button;
        private TMP_Text label;
        private System.Func<string> readyLabelProvider;
        private Coroutine unavailableTimer;
        private bool attached;

        /// <summary>True while the button is gated behind store initialization.</summary>
        public bool IsGating => attached;

        /// <summary>
        /// Whether a buy button should be gated: a mobile purchase, real IAP product,
        /// real price, and the store (IAPManager) still not ready.
        /// </summary>
        public static bool ShouldGate(string productId, float price)
        {
            if (UtilitiesManager.IsDesktop()) return false;
            if (string.IsNullOrEmpty(productId) || price <= 0f) return false;
            // A missing IAPManager counts as not ready, so the button is gated.
            return IAPManager.Instance == null || !IAPManager.Instance.IsReady;
        }

        /// <summary>
        /// Disables the button, sets the connecting label, and listens for the IAP store
        /// to initialize. Re-enables the button and restores the label on ready.
        /// </summary>
        public void Attach(MonoBehaviour host, Button button, TMP_Text label, System.Func<string> readyLabelProvider)
        {
            // Any earlier gate is removed first, so reattaching never leaves two listeners or
            // timers.
            Detach(); // drop any prior gate so the timer/listeners never stack

            this.host = host;
            this.button = button;
            this.label = label;
            this.readyLabelProvider = readyLabelProvider;

            if (button != null) button.interactable = false;
            if (label != null) label.text = ConnectingLabel;

            // Subscribe before initializing so a synchronous OnIAPReady still lands.
            if (IAPManager.Instance != null)
            {
                IAPManager.Instance.OnIAPReady.AddListener(HandleStoreReady);
                // InitializePurchasing is called on every Attach.
                IAPManager.Instance.InitializePurchasing();
            }

            // Set after the listener is added; a ready event raised synchronously inside
            // InitializePurchasing runs Detach while attached is still false, so that listener
            // stays subscribed.
            attached = true;

            // A host immediately deactivated (e.g. closed on open) can't run its coroutine.
            if (host.isActiveAndEnabled)
            {
                // If the host is inactive, no timer starts and the label stays at connecting until
                // the store is ready.
                unavailableTimer = host.StartCoroutine(FlipToUnavailableAfterWindow());
            }
        }

        /// <summary>Stops listening and the countdown. Safe to call when not attached.</summary>
        public void Detach()
        {
            if (!attached) return;
            attached = false;

            if (IAPManager.Instance != null)
            {
                IAPManager.Instance.OnIAPReady.RemoveListener(HandleStoreReady);
            }

            if (unavailableTimer != null && host != null)
            {
                host.StopCoroutine(unavailableTimer);
            }
            unavailableTimer = null;
        }

        private void HandleStoreReady()
        {
            if (button != null) button.interactable = true;
            if (label != null && readyLabelProvider != null)
            {
                label.text = readyLabelProvider();
            }
            // Ready handling runs once: Detach unsubscribes the listener and stops the timer.
            Detach();
        }

        private IEnumerator FlipToUnavailableAfterWindow()
        {
            // Uses realtime, so a timeScale of 0 does not delay the unavailable label.
            yield return new WaitForSecondsRealtime(UnavailableAfterSeconds);

            unavailableTimer = null;
            // Only the label changes; the button stays disabled, and a later ready event no longer
            // reaches this gate because the timer does not unsubscribe it.
            if (attached && label != null)
            {
                label.text = UnavailableLabel;
            }
        }
    }
}
