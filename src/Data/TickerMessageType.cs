using UnityEngine;

namespace LorlaVo.Data
{
    /// <summary>
    /// Defines the types of ticker messages that can be displayed to players.
    /// </summary>
    public enum TickerMessageType
    {
        // Global rotation messages - everyone sees the same rotation
        [Tooltip("Game world news and lore")]
        GlobalNews,

        /// <summary>
        /// Global kinds come first, then personal ones; new kinds go in the matching group.
        /// </summary>
        [Tooltip("Time-limited events and promotions")]
        GlobalEvent,

        [Tooltip("System announcements")]
        GlobalAnnouncement,

        // Personalized messages - only for specific players
        [Tooltip("Player achievement notifications")]
        PersonalAchievement,

        [Tooltip("Available rewards and bonuses")]
        PersonalReward,

        [Tooltip("Calls to action")]
        PersonalCTA,

        [Tooltip("Balance-related alerts")]
        PersonalBalance,
    }
}
