/*
 * Serializable models for a milestone-claim reply: an overall success flag and message, plus one
 * entry per granted reward giving its type, amount and item.
 */
using System;
using System.Collections.Generic;

namespace LorlaVo.API
{
    // ==================== RESPONSE MODELS ====================

    [Serializable]
    public class ClaimMilestoneResponse
    {
        public bool success;
        public string message;
        public List<ClaimedRewardData> rewards_claimed;
    }

    [Serializable]
    public class ClaimedRewardData
    {
        public string reward_type;
        public long amount;
        public string item_type;
        public string item_id;
    }
}
