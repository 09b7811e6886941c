using System;

namespace LorlaVo.Roulette.Data
{
    // ==================== TABLE MODELS ====================
    
    /// <summary>
    /// Roulette table information from API
    /// </summary>
    [Serializable]
    public class RouletteTableInfo
    {
        public string tableId;
        public string tableName;
        public string stakeLevel;
        /// <summary>
        /// Per-table limits sent by the server; the fields here are plain ints while balances and
        /// totals elsewhere are long.
        /// </summary>
        public int minBet;
        public int maxBet;
        public int maxTotalBet;
        /// <summary>
        /// Chip values offered at this table; may be null if the server omits the array.
        /// </summary>
        public int[] chipDenominations;
    }
    
    // ==================== SPIN MODELS ====================
    
    /// <summary>
    /// API response for roulette spin
    /// </summary>
    [Serializable]
    public class RouletteSpinResponse
    {
        /// <summary>
        /// When false, error carries the reason and the other fields may be default values.
        /// </summary>
        public bool success;
        public int gameId;
        public string sessionId;
        public RouletteSpinResult result;
        /// <summary>
        /// Balance after the spin as reported by the server, rather than one derived on the client.
        /// </summary>
        public long newBalance;
        public string error;
    }
    
    /// <summary>
    /// Spin result data from API; also kept as the game state's last result
    /// </summary>
    [Serializable]
    public class RouletteSpinResult
    {
        public int winningNumber;
        public string winningNumberDisplay;
        public string winningColor;
        public int wheelPosition;
        /// <summary>
        /// One entry per placed bet describing how it resolved.
        /// </summary>
        public RouletteBetResult[] payouts;
        public long totalBet;
        public long totalPayout;
        /// <summary>
        /// Expected to equal totalPayout minus totalBet for the spin.
        /// </summary>
        public long netResult;
    }
    
    // ==================== HISTORY MODELS ====================
    
    /// <summary>
    /// API response for roulette history
    /// </summary>
    [Serializable]
    public class RouletteHistoryResponse
    {
        public bool success;
        public RouletteHistoryEntry[] games;
        public RoulettePagination pagination;
    }
    
    /// <summary>
    /// Single history entry
    /// </summary>
    [Serializable]
    public class RouletteHistoryEntry
    {
        public int id;
        public string sessionId;
        public string tableId;
        public string stakeLevel;
        public int winningNumber;
        public string winningNumberDisplay;
        public string winningColor;
        public long totalBet;
        public long totalPayout;
        public long netResult;
        /// <summary>
        /// Kept as the raw string from the server; no date parsing is done here.
        /// </summary>
        public string playedAt;
    }
    
    /// <summary>
    /// Pagination info for history
    /// </summary>
    [Serializable]
    public class RoulettePagination
    {
        /// <summary>
        /// total counts all entries available, while limit and offset describe the page returned in
        /// games.
        /// </summary>
        public int total;
        public int limit;
        public int offset;
    }
    
    // ==================== TABLES RESPONSE ====================
    
    /// <summary>
    /// Response for getting available tables
    /// </summary>
    [Serializable]
    public class RouletteTablesResponse
    {
        public bool success;
        public RouletteTableInfo[] tables;
    }
    
    // ==================== STATS MODELS ====================
    
    /// <summary>
    /// Player statistics response
    /// </summary>
    [Serializable]
    public class RouletteStatsResponse
    {
        public bool success;
        public RouletteStats stats;
    }
    
    /// <summary>
    /// Player roulette statistics
    /// </summary>
    [Serializable]
    public class RouletteStats
    {
        public int totalGames;
        public long totalBet;
        public long totalWon;
        public long netResult;
        public long biggestWin;
        public RouletteHotNumber favoriteNumber;
        public RouletteHotNumber[] hotNumbers;
        public RouletteTableStats[] tableStats;
        /// <summary>
        /// Return-to-player figure as a float; its scale is whatever the server sends.
        /// </summary>
        public float expectedRTP;
    }
    
    /// <summary>
    /// Hot number tracking
    /// </summary>
    [Serializable]
    public class RouletteHotNumber
    {
        public int number;
        public string display;
        /// <summary>
        /// Number of times this number came up in the player's recorded games.
        /// </summary>
        public int hits;
    }
    
    /// <summary>
    /// Per-table statistics
    /// </summary>
    [Serializable]
    public class RouletteTableStats
    {
        public string tableId;
        public int games;
        public long netResult;
    }
    
    // ==================== LOCAL BET HISTORY ====================
    
    /// <summary>
    /// Local bet history entry for undo functionality
    /// </summary>
    [Serializable]
    public class BetHistoryEntry
    {
        /// <summary>
        /// The key and amount drive undo; bet keeps a full copy of the chip that was placed.
        /// </summary>
        public string positionKey;
        public long amount;
        public RouletteBet bet;
    }
}
