using UnityEngine;
using LorlaVo.SeasonPass;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Introduces a new season: when the player's season pass data (/season-pass/current) names a
    /// season this player has not been introduced to on this device, it shows the season intro
    /// popup once, whose button opens the season pass. It checks on each user-data load of
    /// PlayerDataManager, once per player per session; it creates itself on first use and
    /// survives scene loads, with its own overlay canvas for the popup.
    /// </summary>
    public class SeasonIntroPopupManager : SeasonPassCheckPopupManager<SeasonIntroPopupManager>
    {
        #region Configuration

        [Header("Popup Settings")]
        [SerializeField] private string popupResourcesPath = "Prefabs/SeasonIntroPopup";

        #endregion

        #region Private Fields

        /// <summary>PlayerPrefs key prefix; the value is the id of the last season introduced to the player.</summary>
        private const string SEEN_SEASON_KEY_PREFIX = "SeasonIntro_LastSeason_";

        protected override string PopupResourcesPath => popupResourcesPath;
        protected override string PopupId => "SeasonIntroPopup";

        #endregion

        #region Season Data

        protected override void HandleSeasonPassData(SeasonPassData data)
        {
            if (data == null || string.IsNullOrEmpty(data.seasonId)) return;

            string key = SEEN_SEASON_KEY_PREFIX + HandledUserId;
            if (PlayerPrefs.GetString(key, "") == data.seasonId) return;

            PlayerPrefs.SetString(key, data.seasonId);
            PlayerPrefs.Save();

            string seasonName = !string.IsNullOrEmpty(data.seasonName) ? data.seasonName : "A new season";
            string message = $"{seasonName} has begun!\n{data.totalDays} days to climb the Season Pass.";
            ShowPopup(message, "SEASON PASS", OpenSeasonPass);
        }

        private void OpenSeasonPass()
        {
            SceneTransitionManager.Instance?.GoToSeasonPassScene();
        }

        #endregion
    }
}
