using UnityEngine;
using LorlaVo.SeasonPass;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Offers Inside Track: when the player's season pass data (/season-pass/current) says the
    /// player does not own Inside Track, it shows the Inside Track promo popup, whose button opens
    /// the store where it is sold. It checks on the first user-data load of PlayerDataManager for
    /// each player in a session, so the promo shows at most once per session; it creates itself
    /// on first use and survives scene loads, with its own overlay canvas for the popup.
    /// </summary>
    public class InsideTrackPromoPopupManager : SeasonPassCheckPopupManager<InsideTrackPromoPopupManager>
    {
        #region Configuration

        [Header("Popup Settings")]
        [SerializeField] private string popupResourcesPath = "Prefabs/InsideTrackPromoPopup";

        #endregion

        #region Private Fields

        protected override string PopupResourcesPath => popupResourcesPath;
        protected override string PopupId => "InsideTrackPromoPopup";

        #endregion

        #region Season Data

        protected override void HandleSeasonPassData(SeasonPassData data)
        {
            if (data == null || data.hasInsideTrack) return;

            ShowPopup("Get the Inside Track and unlock its Season Pass rewards.", "GET INSIDE TRACK", OpenStore);
        }

        private void OpenStore()
        {
            SceneTransitionManager.Instance?.GoToPurchaseScene();
        }

        #endregion
    }
}
