using UnityEngine;
using LorlaVo.Monetization;
using LorlaVo.UI;
using LorlaVo.Utilities;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Sits beside IAPManager and tells the player when an in-app purchase fails, so surfaces that
    /// only re-enable their buttons (overlay, low-balance popup) do not fail silently. Uses the
    /// GeneralNotificationPrefab registered by the play scenes; without one the failure is only
    /// logged. User cancellations are not reported.
    /// </summary>
    public class IAPFailureNotifier : MonoBehaviour
    {
        private const float AUTO_DISMISS_SECONDS = 4f;
        private const string STORE_UNAVAILABLE_MESSAGE = "The store isn't available right now. Please try again later.";
        private const string PURCHASE_FAILED_MESSAGE = "Your purchase couldn't be completed. Please try again.";

        // Scene prefab, re-registered by each play scene; a destroyed prefab reads as null.
        private static GameObject notificationPrefab;

        private IAPManager iapManager;

        /// <summary>
        /// Keeps the GeneralNotification prefab used for failure notices.
        /// </summary>
        public static void RegisterNotificationPrefab(GameObject prefab)
        {
            notificationPrefab = prefab;
        }

        private void OnEnable()
        {
            iapManager = GetComponent<IAPManager>();
            if (iapManager != null)
            {
                iapManager.OnIAPPurchaseFailed.AddListener(HandlePurchaseFailed);
            }
        }

        private void OnDisable()
        {
            if (iapManager != null)
            {
                iapManager.OnIAPPurchaseFailed.RemoveListener(HandlePurchaseFailed);
            }
        }

        private void HandlePurchaseFailed(string productId, string reason)
        {
            if (reason != null && reason.Contains("Cancelled"))
            {
                return;
            }

            string message = IsStoreUnavailable(reason) ? STORE_UNAVAILABLE_MESSAGE : PURCHASE_FAILED_MESSAGE;

            if (notificationPrefab == null)
            {
                Log.W($"[IAPFailureNotifier] No notification prefab registered - '{productId}' failed: {reason}");
                return;
            }

            Transform parent = RebuyOfferPromptService.FindPromptParent();
            if (parent == null)
            {
                Log.W($"[IAPFailureNotifier] No root canvas - '{productId}' failed: {reason}");
                return;
            }

            GameObject instance = Instantiate(notificationPrefab, parent);
            GeneralNotificationController controller = instance.GetComponent<GeneralNotificationController>();
            if (controller == null)
            {
                controller = instance.AddComponent<GeneralNotificationController>();
                controller.AutoWireReferences();
            }
            controller.ShowMessage(message, AUTO_DISMISS_SECONDS, () =>
            {
                if (instance != null)
                {
                    Destroy(instance);
                }
            });
        }

        /// <summary>
        /// The failures IAPManager reports when the store itself cannot take the purchase.
        /// </summary>
        private static bool IsStoreUnavailable(string reason)
        {
            return reason == null
                || reason.Contains("not installed")
                || reason.Contains("not initialized")
                || reason.Contains("StoreNotReady");
        }
    }
}
