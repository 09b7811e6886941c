using UnityEngine;

namespace LorlaVo.Roulette.Data
{
    /// <summary>
    /// One roulette table's settings for the scene. The fields are the ones the server sends for
    /// a table (RouletteTableInfo), so the same values describe the table on both sides.
    /// </summary>
    [CreateAssetMenu(fileName = "RouletteTableConfig", menuName = "LorlaVo/Roulette/Table Configuration")]
    public class RouletteTableConfigSO : ScriptableObject
    {
        [Header("Table Info")]
        public string tableId;
        public string tableName;
        public string stakeLevel;

        /// <summary>
        /// Limits of a single chip placed on a spot.
        /// </summary>
        [Header("Betting Limits")]
        public int minBet;
        public int maxBet;
        /// <summary>
        /// Limit of all chips on the table for one spin.
        /// </summary>
        public int maxTotalBet;

        /// <summary>
        /// Chip values offered in the rack, smallest first; the first is selected on start.
        /// </summary>
        [Header("Chips")]
        public int[] chipDenominations = new int[0];

        /// <summary>
        /// A chip's amount must lie within the table's min and max bet (both inclusive).
        /// </summary>
        public bool ValidateBetAmount(long amount, out string error)
        {
            if (amount < minBet)
            {
                error = $"Bet {amount} is below the table minimum of {minBet}";
                return false;
            }
            if (amount > maxBet)
            {
                error = $"Bet {amount} is above the table maximum of {maxBet}";
                return false;
            }
            error = null;
            return true;
        }

        /// <summary>
        /// The total on the table may not exceed maxTotalBet (inclusive).
        /// </summary>
        public bool ValidateTotalBet(long totalAmount, out string error)
        {
            if (totalAmount > maxTotalBet)
            {
                error = $"Total bet {totalAmount} is above the table limit of {maxTotalBet}";
                return false;
            }
            error = null;
            return true;
        }
    }
}
