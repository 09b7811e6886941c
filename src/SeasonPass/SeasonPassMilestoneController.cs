using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace LorlaVo.SeasonPass
{
    /// <summary>
    /// One milestone in the legacy scrolling season pass (spawned by
    /// SeasonPassMilestoneLayoutManager): its number, required AP, rewards and claim state.
    /// </summary>
    public class SeasonPassMilestoneController : MonoBehaviour
    {
        [Header("Milestone Info")]
        [SerializeField] private TextMeshProUGUI milestoneNumberText;
        [SerializeField] private TextMeshProUGUI requiredPointsText;
        [SerializeField] private TextMeshProUGUI rewardsText;

        [Header("Track Type Background")]
        [SerializeField] private Image backgroundImage;
        [SerializeField] private Sprite basicTrackBackgroundSprite;
        [SerializeField] private Sprite insideTrackBackgroundSprite;

        [Header("State Visuals")]
        [SerializeField] private TextMeshProUGUI stateText;
        [SerializeField] private GameObject lockedOverlay;
        [SerializeField] private CanvasGroup canvasGroup;

        private MilestoneData milestoneData;
        private bool hasInsideTrack;

        /// <summary>
        /// Shows a milestone; the Inside Track flag decides whether its premium track is open.
        /// </summary>
        public void Initialize(MilestoneData data, bool playerHasInsideTrack)
        {
            milestoneData = data;
            hasInsideTrack = playerHasInsideTrack;

            if (milestoneNumberText != null)
                milestoneNumberText.text = data.milestoneNumber.ToString();

            if (requiredPointsText != null)
                requiredPointsText.text = $"{data.requiredPoints} AP";

            if (rewardsText != null)
                rewardsText.text = FormatRewards(data.rewards);

            if (backgroundImage != null)
            {
                Sprite sprite = data.trackType == TrackType.InsideTrack ? insideTrackBackgroundSprite : basicTrackBackgroundSprite;
                if (sprite != null) backgroundImage.sprite = sprite;
            }

            UpdateClaimState(data.claimState);
        }

        /// <summary>
        /// Shows a new claim state and writes it into the milestone's data.
        /// </summary>
        public void UpdateClaimState(ClaimState state)
        {
            bool lockedForUser = false;
            if (milestoneData != null)
            {
                milestoneData.claimState = state;
                lockedForUser = milestoneData.isLockedForUser ||
                                (milestoneData.trackType == TrackType.InsideTrack && !hasInsideTrack);
            }

            if (lockedOverlay != null)
                lockedOverlay.SetActive(state == ClaimState.Locked || lockedForUser);

            if (stateText != null)
            {
                switch (state)
                {
                    case ClaimState.Locked:
                        stateText.text = "LOCKED";
                        break;
                    case ClaimState.Available:
                        stateText.text = lockedForUser ? "INSIDE TRACK" : "READY";
                        break;
                    case ClaimState.Claimed:
                        stateText.text = "CLAIMED";
                        break;
                }
            }

            // Claimed milestones are dimmed.
            if (canvasGroup != null)
                canvasGroup.alpha = state == ClaimState.Claimed ? 0.5f : 1f;
        }

        private static string FormatRewards(List<RewardData> rewards)
        {
            if (rewards == null || rewards.Count == 0) return "";

            var parts = new List<string>();
            foreach (RewardData reward in rewards)
            {
                if (reward == null) continue;
                parts.Add($"{LorlaVo.Managers.UtilitiesManager.FormatNumber(reward.amount)} {reward.type}");
            }
            return string.Join("\n", parts);
        }
    }

    [System.Serializable]
    public class SeasonPassData
    {
        public string seasonId;
        public string seasonName;
        public int season_number;  // Season number from backend (e.g., 1, 2, 3)
        public int currentDay;
        public int totalDays;
        public DateTime resetTime;
        public int playerProgress; // Current AP (Action Points)
        public bool hasInsideTrack; // Whether user has purchased Inside Track
    }

    [System.Serializable]
    public class MilestoneData
    {
        public int milestoneIndex;
        public int milestoneNumber;
        public int requiredPoints; // AP required
        public int actionPointsRequired; // From backend
        public TrackType trackType;
        public ClaimState claimState;
        /// <summary>
        /// The controller checks this flag before allowing a claim. CanClaim instead checks
        /// trackType together with the purchase flag, so the two checks can disagree.
        /// </summary>
        public bool isLockedForUser; // True if user hasn't purchased Inside Track but milestone requires it
        public List<RewardData> rewards;
        public RewardData basicReward; // Deprecated - use rewards list
        public RewardData insideReward; // Deprecated - use rewards list
        
        // Computed property: User can claim if state is AVAILABLE and not locked
        public bool CanClaim(bool userHasInsideTrack)
        {
            if (claimState != ClaimState.Available) return false;
            if (trackType == TrackType.InsideTrack && !userHasInsideTrack) return false;
            return true;
        }
    }

    [System.Serializable]
    public class RewardData
    {
        public RewardType type;
        public string iconName;
        /// <summary>
        /// The amount is a long, and it is passed as-is to the balance and gem adders.
        /// </summary>
        public long amount;
        public string itemId;
        public string itemType;
        public int displayOrder;
    }
}
