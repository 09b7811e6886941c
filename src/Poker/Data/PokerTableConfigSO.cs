using UnityEngine;

namespace LorlaVo.Poker.Data
{
    /// <summary>
    /// ScriptableObject for Poker table configuration.
    /// Defines stakes, player limits, and visual styling for each table.
    /// </summary>
    [CreateAssetMenu(fileName = "PokerTableConfig", menuName = "LorlaVo/Poker/Table Config")]
    public class PokerTableConfigSO : ScriptableObject
    {
        // ==================== Table Info ====================

        [Header("Table Info")]
        [Tooltip("Display name for this table")]
        public string tableName = "Texas Hold'em";

        [Tooltip("Table description")]
        [TextArea(2, 4)]
        public string tableDescription = "No Limit Texas Hold'em - 5 Players";

        [Tooltip("Icon for this stake level")]
        public Sprite stakeIcon;

        // ==================== Table Visuals ====================

        [Header("Table Visuals")]
        [Tooltip("Sprite for the table background (outermost layer)")]
        public Sprite tableBackgroundSprite;

        [Tooltip("Sprite for the table surface/felt")]
        public Sprite tableSurfaceSprite;

        [Tooltip("Sprite for the table border/rim")]
        public Sprite tableBorderSprite;

        // ==================== Player Limits ====================

        [Header("Player Limits")]
        [Tooltip("Maximum players at the table")]
        [Range(2, 9)]
        public int maxPlayers = 5;

        /// <summary>
        /// This range tops out at 5 while maxPlayers can go to 9, and OnValidate does not check min
        /// against max.
        /// </summary>
        [Tooltip("Minimum players required to start a hand")]
        [Range(2, 5)]
        public int minPlayers = 2;

        // ==================== Stakes ====================

        [Header("Stakes")]
        [Tooltip("Stake level identifier (e.g., 100 for 50/100 blinds)")]
        public int stakeLevel = 100;

        /// <summary>
        /// OnValidate overwrites this with bigBlind / 2 whenever the asset is edited, so a value
        /// typed here does not stick.
        /// </summary>
        [Tooltip("Small blind amount")]
        public int smallBlind = 50;

        [Tooltip("Big blind amount")]
        public int bigBlind = 100;

        // ==================== Buy-in ====================

        [Header("Buy-in")]
        [Tooltip("Minimum buy-in as multiplier of big blind")]
        [Range(20, 100)]
        public int minBuyinMultiplier = 50;

        /// <summary>
        /// The ranges overlap between 50 and 100, so OnValidate is the only thing that keeps the
        /// min at or below the max.
        /// </summary>
        [Tooltip("Maximum buy-in as multiplier of big blind")]
        [Range(50, 200)]
        public int maxBuyinMultiplier = 100;

        /// <summary>
        /// Minimum buy-in amount in chips
        /// </summary>
        public int MinBuyin => bigBlind * minBuyinMultiplier;

        /// <summary>
        /// Maximum buy-in amount in chips
        /// </summary>
        public int MaxBuyin => bigBlind * maxBuyinMultiplier;

        // ==================== Timing ====================

        [Header("Timing")]
        [Tooltip("Time limit for player actions in seconds")]
        [Range(10f, 60f)]
        public float actionTimeLimit = 20f;

        /// <summary>
        /// Range only constrains the inspector slider; values set from script are not clamped here.
        /// </summary>
        [Tooltip("Grace period for disconnected players in seconds")]
        [Range(30f, 120f)]
        public float disconnectGracePeriod = 60f;

        [Tooltip("Delay between hands in seconds")]
        [Range(1f, 10f)]
        public float betweenHandsDelay = 3f;

        /// <summary>
        /// Action time limit in milliseconds
        /// </summary>
        public int ActionTimeLimitMs => Mathf.RoundToInt(actionTimeLimit * 1000f);

        // ==================== UI Settings ====================

        [Header("UI Settings")]
        [Tooltip("Primary color for this stake level")]
        public Color stakeColor = new Color(0.2f, 0.6f, 0.2f);

        // ==================== Computed Properties ====================

        /// <summary>
        /// Display string for stakes (e.g., "50/100")
        /// </summary>
        public string StakesDisplay => $"{smallBlind}/{bigBlind}";

        /// <summary>
        /// Display string for buy-in range
        /// </summary>
        public string BuyinRangeDisplay => $"{FormatChips(MinBuyin)} - {FormatChips(MaxBuyin)}";

        /// <summary>
        /// Validates configuration values
        /// </summary>
        private void OnValidate()
        {
            // Ensure small blind is half of big blind
            if (smallBlind != bigBlind / 2)
            {
                // Integer division rounds down, so an odd big blind of 101 gives a small blind of
                // 50 rather than 50.5.
                smallBlind = bigBlind / 2;
            }

            // Ensure stake level matches big blind
            if (stakeLevel != bigBlind)
            {
                // Stake level is always forced to equal the big blind, so editing it directly in
                // the inspector has no lasting effect.
                stakeLevel = bigBlind;
            }

            // Ensure min buy-in multiplier <= max
            if (minBuyinMultiplier > maxBuyinMultiplier)
            {
                // Only the min multiplier is clamped, so lowering the max below the min drags the
                // min down with it; the max never rises.
                minBuyinMultiplier = maxBuyinMultiplier;
            }
        }

        // ==================== Factory Methods ====================

        /// <summary>
        /// Format chip amount for display
        /// </summary>
        private string FormatChips(int chips)
        {
            // Formatting is delegated so the buy-in range reads the same as other chip amounts
            // shown in the game.
            return LorlaVo.Managers.UtilitiesManager.FormatNumber(chips);
        }

        /// <summary>
        /// Convert to runtime config struct
        /// </summary>
        public PokerTableConfig ToRuntimeConfig()
        {
            // Buy-in limits are passed as chip amounts, not multipliers. With 100/50 and 100/100
            // this gives 5000 and 10000, and the time limit goes out in milliseconds.
            return new PokerTableConfig
            {
                maxPlayers = maxPlayers,
                minPlayers = minPlayers,
                stakeLevel = stakeLevel,
                smallBlind = smallBlind,
                bigBlind = bigBlind,
                minBuyin = MinBuyin,
                maxBuyin = MaxBuyin,
                actionTimeLimit = ActionTimeLimitMs
            };
        }
    }
}
