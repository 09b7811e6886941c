using UnityEngine;
using LorlaVo.API;
using LorlaVo.UI;
using LorlaVo.Utilities;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Shows the login-streak popup (LoginStreakPopupController) when the player's data says the
    /// 7-day login streak is completed (UserData.login_streak_completed), once per player per
    /// session. It listens to every user-data load of PlayerDataManager, so callers only need to
    /// read Instance before the data arrives; it creates itself on first use and survives scene
    /// loads, with its own overlay canvas for the popup.
    /// </summary>
    public class LoginStreakPopupManager : UserDataPopupManager<LoginStreakPopupManager>
    {
        #region Configuration

        [Header("Popup Settings")]
        [SerializeField] private string popupResourcesPath = "Prefabs/LoginStreakPopup";

        #endregion

        #region Private Fields

        private const string POPUP_ID = "LoginStreakPopup";

        /// <summary>Length of the login streak cycle, as the popup and the promo panel show it.</summary>
        private const int STREAK_DAYS = 7;

        /// <summary>
        /// Reward of each day of the cycle (index = day - 1), the same table the login-streak promo
        /// panel lists.
        /// </summary>
        private static readonly (string rewardType, long amount)[] STREAK_REWARDS =
        {
            ("chips", 1000),
            ("chips", 2000),
            ("gems", 800),
            ("chips", 2000),
            ("action_points", 2000),
            ("gems", 1200),
            ("chips", 5000),
        };

        private LoginStreakPopupController currentPopup;

        #endregion

        #region Streak Data

        protected override void HandleUserDataLoaded(UserData userData)
        {
            if (userData == null) return;

            // The user data only says whether the streak is complete, so the day count is either
            // the whole cycle or none.
            PlayerData.LoginStreakDaysCompleted = userData.login_streak_completed ? STREAK_DAYS : 0;

            if (!userData.login_streak_completed) return;

            // The popup is shown once per player per session.
            if (!FirstTimeForPlayer(userData.id)) return;

            ShowPopup(PlayerData.LoginStreakDaysCompleted);
        }

        #endregion

        #region Popup Display

        private void ShowPopup(int daysCompleted)
        {
            EnsurePopupInstance();
            if (currentPopup == null)
            {
                Log.E("[LoginStreakPopupManager] Cannot show popup - failed to create instance");
                return;
            }

            var (rewardType, amount) = STREAK_REWARDS[daysCompleted - 1];
            currentPopup.Show(daysCompleted, daysCompleted, rewardType, amount);
        }

        private void EnsurePopupInstance()
        {
            // The overlay canvas shows again for a popup shown again.
            EnsurePopupCanvas();
            if (currentPopup != null) return;

            currentPopup = CreatePopup<LoginStreakPopupController>(popupResourcesPath, POPUP_ID);
            if (currentPopup == null) return;

            RectTransform popupRT = currentPopup.GetComponent<RectTransform>();
            if (popupRT != null)
            {
                // Top-centre anchor and pivot: the popup slides down from above the top edge to
                // y = 0, keeping the x set here.
                popupRT.anchorMin = new Vector2(0.5f, 1f);
                popupRT.anchorMax = new Vector2(0.5f, 1f);
                popupRT.pivot = new Vector2(0.5f, 1f);
                popupRT.anchoredPosition = Vector2.zero;
            }

            // The instance is kept and reused; Show activates it and it hides itself when done.
            currentPopup.gameObject.SetActive(false);
        }

        #endregion
    }
}
