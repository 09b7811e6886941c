using UnityEngine;

namespace LorlaVo.Blackjack.Data
{
    /// <summary>
    /// ScriptableObject for designer-friendly configuration of blackjack tables
    /// Allows easy modification of betting amounts and limits in the Inspector
    /// </summary>
    [CreateAssetMenu(fileName = "BlackjackTable", menuName = "LorlaVo/Blackjack/Table Configuration")]
    public class BlackjackTableConfig : ScriptableObject
    {
        [Header("Table Information")]
        public int tableId = 0; // 0=Low, 1=Mid, 2=High
        public string tableName = "Low Stakes";
        public string description = "Beginner friendly table";
        
        [Header("Betting Limits")]
        public int minBet = 100;
        public int maxBet = 500;
        
        [Header("Bet Button Amounts")]
        [Tooltip("Amount for the Low bet button")]
        public int lowBetAmount = 100;
        [Tooltip("Amount for the Medium bet button")]  
        public int mediumBetAmount = 200;
        [Tooltip("Amount for the High bet button")]
        public int highBetAmount = 500;
        
        public Sprite tableBackground;
        [Header("Visual Settings")]
        public Color tableColor = Color.green;
        
        /// <summary>
        /// Validates if a bet amount is within the table's allowed range
        /// </summary>
        public bool IsValidBet(int amount)
        {
            // Both ends are inclusive: with 100 and 500, bets of 100 and 500 pass and 99 fails.
            return amount >= minBet && amount <= maxBet;
        }
        
        /// <summary>
        /// Gets the appropriate bet amount for a given button type
        /// </summary>
        public int GetBetAmount(BetButtonType buttonType)
        {
            // Any value outside Low, Medium and High falls back to the Low amount instead of
            // throwing.
            switch (buttonType)
            {
                // The button amounts are not checked against minBet and maxBet, so keeping them
                // inside the limits is left to whoever edits the asset.
                case BetButtonType.Low: return lowBetAmount;
                case BetButtonType.Medium: return mediumBetAmount;
                case BetButtonType.High: return highBetAmount;
                default: return lowBetAmount;
            }
        }
    }
}
