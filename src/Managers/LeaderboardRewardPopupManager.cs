using System.Collections.Generic;
using UnityEngine;
using LorlaVo.API;
using LorlaVo.UI;
using LorlaVo.Utilities;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Shows the leaderboard prize popup (LeaderboardRewardPopupController) for each prize the
    /// server holds as pending (GET /leaderboard/pending-rewards), one at a time. A prize is
    /// acknowledged to the server when its popup is dismissed, so it is shown once. It creates
    /// itself on first use and survives scene loads, with its own overlay canvas for the popup.
    /// </summary>
    public class LeaderboardRewardPopupManager : PopupManager<LeaderboardRewardPopupManager>
    {
        #region Configuration

        [Header("Popup Settings")]
        [SerializeField] private string popupResourcesPath = "Prefabs/LeaderboardRewardPopup";

        #endregion

        #region Private Fields

        private const string POPUP_ID = "LeaderboardRewardPopup";

        private LeaderboardAPIClient leaderboardAPI;
        private readonly Queue<LeaderboardRewardNotification> pendingRewards = new Queue<LeaderboardRewardNotification>();

        /// <summary>Ids queued or on screen, so a repeated check does not queue a prize twice.</summary>
        private readonly HashSet<int> knownRewardIds = new HashSet<int>();

        private bool isFetching;
        private LeaderboardRewardPopupController currentPopup;
        private LeaderboardRewardNotification shownReward;

        #endregion

        #region Public API

        /// <summary>
        /// Asks the server for prizes not yet shown and shows them in turn. Ignored while a check
        /// is already running.
        /// </summary>
        public void CheckForPendingRewards()
        {
            if (isFetching) return;

            if (leaderboardAPI == null)
            {
                APIConfig config = Resources.Load<APIConfig>("APIConfig");
                if (config == null)
                {
                    Log.E("[LeaderboardRewardPopupManager] APIConfig not found in Resources");
                    return;
                }
                leaderboardAPI = new LeaderboardAPIClient(config);
            }

            isFetching = true;
            leaderboardAPI.GetPendingRewards(HandlePendingRewards);
        }

        /// <summary>
        /// Called by the popup when the player dismisses it: acknowledges the prize, hides the
        /// popup and shows the next pending prize if any.
        /// </summary>
        public void OnPopupDismissed()
        {
            if (shownReward != null)
            {
                leaderboardAPI?.AcknowledgeReward(shownReward.id);
                knownRewardIds.Remove(shownReward.id);
                shownReward = null;
            }

            if (currentPopup != null)
            {
                currentPopup.gameObject.SetActive(false);
            }

            ShowNextReward();
        }

        #endregion

        #region Reward Queue

        private void HandlePendingRewards(List<LeaderboardRewardNotification> rewards)
        {
            isFetching = false;
            if (rewards == null) return;

            foreach (var reward in rewards)
            {
                if (reward == null || !knownRewardIds.Add(reward.id)) continue;
                pendingRewards.Enqueue(reward);
            }

            if (shownReward == null)
            {
                ShowNextReward();
            }
        }

        private void ShowNextReward()
        {
            if (pendingRewards.Count == 0) return;

            EnsurePopupInstance();
            if (currentPopup == null)
            {
                Log.E("[LeaderboardRewardPopupManager] Cannot show popup - failed to create instance");
                return;
            }

            shownReward = pendingRewards.Dequeue();

            // Setup runs the show animation as a coroutine, so the popup is activated first.
            currentPopup.gameObject.SetActive(true);
            currentPopup.Setup(shownReward);
        }

        #endregion

        #region Popup Display

        private void EnsurePopupInstance()
        {
            // The overlay canvas shows again for a popup shown again.
            EnsurePopupCanvas();
            if (currentPopup != null) return;

            currentPopup = CreatePopup<LeaderboardRewardPopupController>(popupResourcesPath, POPUP_ID);
            if (currentPopup == null) return;

            RectTransform popupRT = currentPopup.GetComponent<RectTransform>();
            if (popupRT != null)
            {
                // Full-screen: the popup's background blur covers the screen behind the panel.
                popupRT.anchorMin = Vector2.zero;
                popupRT.anchorMax = Vector2.one;
                popupRT.offsetMin = Vector2.zero;
                popupRT.offsetMax = Vector2.zero;
            }

            // The instance is kept and reused for every prize.
            currentPopup.Initialize(this);
            currentPopup.gameObject.SetActive(false);
        }

        #endregion
    }
}
