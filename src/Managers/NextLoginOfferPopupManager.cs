using System.Collections.Generic;
using UnityEngine;
using LorlaVo.API;
using LorlaVo.Monetization;
using LorlaVo.UI;
using LorlaVo.Utilities;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Shows the offer the server granted the player for their next login: when the hub
    /// configures it, it asks the server for the player's active offers and shows the first live
    /// one not yet shown to this player, once, in the designed OfferModal (two package cards and
    /// countdown), or as a GeneralNotification text modal that opens the store when the modal
    /// prefab is missing or not wired for the offer. Shown, tapped and dismissed outcomes are
    /// tracked. It creates itself on first use and survives scene loads, with its own overlay
    /// canvas for the modal.
    /// </summary>
    public class NextLoginOfferPopupManager : PopupManager<NextLoginOfferPopupManager>
    {
        #region Private Fields

        private const string SURFACE = "next_login_offer";

        /// <summary>PlayerPrefs key prefix; the value is the user_offer_id last shown to the player.</summary>
        private const string SHOWN_OFFER_KEY_PREFIX = "NextLoginOffer_LastShown_";

        private GameObject generalNotificationPrefab;
        private GameObject offerModalPrefab;

        private OffersAPIClient offersAPI;
        private PurchaseAPIClient purchaseAPI;

        /// <summary>Offer waiting for the package list before it is shown.</summary>
        private OfferData pendingOffer;

        private bool isChecking;

        #endregion

        #region Unity Lifecycle

        protected override void OnDestroy()
        {
            if (purchaseAPI != null)
            {
                purchaseAPI.OnPackagesReceived.RemoveListener(HandlePackagesReceived);
            }

            base.OnDestroy();
        }

        #endregion

        #region Public API

        /// <summary>
        /// Hands over the hub's modal prefabs (the designed OfferModal is preferred, the
        /// GeneralNotification prefab is the fallback) and checks for an offer to show.
        /// </summary>
        public void Configure(GameObject generalNotificationPrefab, GameObject offerModalPrefab)
        {
            this.generalNotificationPrefab = generalNotificationPrefab;
            this.offerModalPrefab = offerModalPrefab;

            CheckForOffer();
        }

        #endregion

        #region Offer Check

        private void CheckForOffer()
        {
            if (isChecking) return;

            APIConfig config = Resources.Load<APIConfig>("APIConfig");
            if (config == null)
            {
                Log.E("[NextLoginOfferPopupManager] APIConfig not found in Resources");
                return;
            }

            if (offersAPI == null)
            {
                offersAPI = new OffersAPIClient(config);
            }

            isChecking = true;
            offersAPI.GetActiveOffers(HandleActiveOffers);
        }

        private void HandleActiveOffers(List<OfferData> offers)
        {
            OfferData offer = FindUnshownOffer(offers);
            if (offer == null)
            {
                isChecking = false;
                return;
            }

            // The modal's cards are bound against the store's package list.
            pendingOffer = offer;
            if (purchaseAPI == null)
            {
                APIConfig config = Resources.Load<APIConfig>("APIConfig");
                purchaseAPI = new PurchaseAPIClient(config);
                purchaseAPI.OnPackagesReceived.AddListener(HandlePackagesReceived);
            }
            purchaseAPI.FetchPackages();
        }

        /// <summary>
        /// The first live offer whose id differs from the one last shown to this player.
        /// </summary>
        private OfferData FindUnshownOffer(List<OfferData> offers)
        {
            if (offers == null) return null;

            int lastShownId = PlayerPrefs.GetInt(ShownOfferKey(), 0);
            foreach (OfferData offer in offers)
            {
                if (offer == null || offer.user_offer_id == lastShownId) continue;
                if (!PackageListBuilder.IsOfferLive(offer)) continue;
                return offer;
            }
            return null;
        }

        private void HandlePackagesReceived(List<Dictionary<string, object>> packages)
        {
            OfferData offer = pendingOffer;
            pendingOffer = null;
            isChecking = false;
            if (offer == null) return;

            PlayerPrefs.SetInt(ShownOfferKey(), offer.user_offer_id);
            PlayerPrefs.Save();

            ShowOffer(offer, packages);
        }

        private static string ShownOfferKey()
        {
            return SHOWN_OFFER_KEY_PREFIX + PlayerDataManager.Instance.UserId;
        }

        #endregion

        #region Popup Display

        private void ShowOffer(OfferData offer, List<Dictionary<string, object>> packages)
        {
            EnsurePopupCanvas();

            if (offerModalPrefab != null)
            {
                GameObject modalObject = Instantiate(offerModalPrefab, PopupSafeArea, false);
                OfferModalController modal = modalObject.GetComponent<OfferModalController>();
                if (modal != null && modal.TrySetup(offer, packages, outcome => TrackOutcome(outcome, offer)))
                {
                    TrackOutcome("offer_shown", offer);
                    return;
                }

                Log.W($"[NextLoginOfferPopupManager] OfferModal not wired for offer {offer.offer_key} - using the text modal");
                Destroy(modalObject);
            }

            ShowTextModal(offer);
        }

        /// <summary>
        /// Fallback: a GeneralNotification whose button opens the store, where the offer's
        /// package is pinned.
        /// </summary>
        private void ShowTextModal(OfferData offer)
        {
            if (generalNotificationPrefab == null)
            {
                Log.W("[NextLoginOfferPopupManager] No modal prefab configured - offer not shown");
                return;
            }

            GameObject notificationObject = Instantiate(generalNotificationPrefab, PopupSafeArea, false);
            GeneralNotificationController notification = NotificationControllerOf(notificationObject);

            bool tapped = false;
            notification.ShowWithButton(
                "A special offer is waiting for you in the store!",
                "VIEW OFFER",
                () =>
                {
                    tapped = true;
                    TrackOutcome("offer_tapped", offer);
                    SceneTransitionManager.Instance?.GoToPurchaseScene();
                },
                () =>
                {
                    if (!tapped) TrackOutcome("offer_dismissed", offer);
                });
            TrackOutcome("offer_shown", offer);
        }

        /// <summary>
        /// Tracks an outcome of the modal; a null outcome (modal destroyed, or closed after a buy
        /// tap already reported) is not tracked.
        /// </summary>
        private void TrackOutcome(string outcome, OfferData offer)
        {
            if (string.IsNullOrEmpty(outcome)) return;

            AmplitudeManager.Instance?.TrackEvent(outcome, new Dictionary<string, object>
            {
                { "surface", SURFACE },
                { "offer_key", offer.offer_key },
                { "user_offer_id", offer.user_offer_id }
            });
        }

        #endregion
    }
}
