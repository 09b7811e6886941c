using LorlaVo.Utilities;
using UnityEngine;

namespace LorlaVo.Blackjack.Data
{
    /// <summary>
    /// Table settings with configurable betting amounts per table tier
    /// </summary>
    public static class BlackjackTables
    {
        // Low Stakes Table (Table 0) - €1/€2/€5 bets (in cents: 100/200/500)
        public static readonly TableSettings LowStakes = new TableSettings
        {
            tableId = 0,
            tableName = "Low Stakes",
            minBet = 100,    // €1 minimum
            maxBet = 500,    // €5 maximum  
            lowBetAmount = 100,   // €1
            mediumBetAmount = 200, // €2
            highBetAmount = 500   // €5
        };
        
        // Mid Stakes Table (Table 1) - €10/€20/€100 bets (in cents: 1000/2000/10000)
        public static readonly TableSettings MidStakes = new TableSettings
        {
            tableId = 1,
            tableName = "Mid Stakes",
            minBet = 1000,    // €10 minimum
            maxBet = 10000,    // €100 maximum
            lowBetAmount = 1000,   // €10
            mediumBetAmount = 2000, // €20
            highBetAmount = 10000   // €100
        };
        
        // High Stakes Table (Table 2) - €100/€200/€1000 bets (in cents: 10000/20000/100000)
        public static readonly TableSettings HighStakes = new TableSettings
        {
            tableId = 2,
            tableName = "High Stakes",
            minBet = 10000,    // €100 minimum
            maxBet = 100000,    // €1000 maximum
            lowBetAmount = 10000,   // €100
            mediumBetAmount = 20000, // €200
            highBetAmount = 100000   // €1000
        };
        
        /// <summary>
        /// Gets table settings by table ID
        /// </summary>
        public static TableSettings GetTableSettings(int tableId)
        {
            // Each tier's high button equals its maxBet and its low button equals its minBet, so
            // every preset button passes the range check.
            switch (tableId)
            {
                // Ids 0, 1 and 2 match the tableId set in the LowStakes, MidStakes and HighStakes
                // presets.
                case 0: return LowStakes;
                case 1: return MidStakes;
                case 2: return HighStakes;
                // An unknown id logs a warning and returns LowStakes, so callers always get
                // settings back and never null.
                default:
                    Log.W($"Unknown table ID: {tableId}, defaulting to Low Stakes");
                    return LowStakes;
            }
        }
    }
}
