using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace LorlaVo.SeasonPass
{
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
