using System;
using LorlaVo.Utilities;
using UnityEngine;

namespace LorlaVo.Blackjack.Data
{
    /// <summary>
    /// ScriptableObject containing blackjack table configuration data.
    /// Centralizes table settings for easy designer management and updates.
    /// </summary>
    [CreateAssetMenu(fileName = "BlackjackTables", menuName = "LorlaVo/Blackjack/Table Configuration")]
    public class BlackjackTableConfigSO : ScriptableObject
    {
        [Header("Tables")]
        [SerializeField] private TableData[] tables = new TableData[3];
        
        /// <summary>
        /// Gets a table configuration by ID, with validation.
        /// </summary>
        /// <param name="tableId">The table ID (0, 1, or 2).</param>
        /// <returns>The table configuration data.</returns>
        public TableData GetTable(int tableId)
        {
            // An out-of-range id logs an error and returns the first entry, so the array must hold
            // at least one table or tables[0] throws.
            if (tableId < 0 || tableId >= tables.Length)
            {
                Log.E($"[BlackjackTableConfig] Invalid table ID: {tableId}");
                return tables[0]; // Fallback to first table
            }
            
            // Ids are array indices, so each entry's position must match its id field.
            return tables[tableId];
        }
        
        /// <summary>
        /// Gets all table configurations.
        /// </summary>
        /// <returns>Array of all table configurations.</returns>
        public TableData[] GetAllTables()
        {
            // This hands back the serialized array itself, so writing into it changes the asset's
            // tables.
            return tables;
        }
        
        /// <summary>
        /// Gets the number of available tables.
        /// </summary>
        public int TableCount => tables.Length;
    }
    
    /// <summary>
    /// Serializable data structure for individual table configuration.
    /// </summary>
    [Serializable]
    public struct TableData
    {
        [Header("Table Info")]
        public int id;
        public string name;
        public string description;
        
        [Header("Betting Limits")]
        public int minBet;
        public int maxBet;
        /// <summary>
        /// GetRequiredBalance multiplies this by 10, so a stake level of 1000 gives a required
        /// balance of 10000.
        /// </summary>
        public int stakeLevel; // Base for the required balance
        
        [Header("Visual Assets")]
        public Sprite carpetSprite;
        public Sprite tableSurfaceSprite;
        public Sprite tableBorderSprite;
        
        /// <summary>
        /// Gets suggested bet amounts for UI buttons.
        /// </summary>
        /// <returns>Array of suggested bet amounts.</returns>
        public int[] GetSuggestedBets()
        {
            // Generate logical bet progression based on min and max
            var lowBet = minBet;
            // Integer division rounds down: with 100 and 500, the result is 100 + 400 / 3 = 233.
            var moderateBet = minBet + (maxBet - minBet) / 3;
            // Multiplying before dividing keeps the rounding to one step: 100 + 800 / 3 = 366, so
            // the buttons read 100, 233 and 366 and never reach maxBet unless min equals max.
            var highBet = minBet + 2 * (maxBet - minBet) / 3;
            
            return new int[] { lowBet, moderateBet, highBet };
        }
        
        /// <summary>
        /// Validates if a bet amount is within table limits.
        /// </summary>
        /// <param name="amount">Bet amount to validate.</param>
        /// <returns>True if bet is valid for this table.</returns>
        public bool IsValidBet(int amount)
        {
            // Both limits are inclusive, the same rule as BlackjackTableConfig.IsValidBet.
            return amount >= minBet && amount <= maxBet;
        }
        
        /// <summary>
        /// Gets the recommended minimum balance to play at this table.
        /// </summary>
        /// <returns>Recommended balance in cents.</returns>
        public int GetRequiredBalance()
        {
            // Recommend 10x the stake level as minimum balance
            return stakeLevel * 10;
        }
    }
}
