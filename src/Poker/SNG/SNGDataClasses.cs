using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

namespace LorlaVo.Poker.SNG
{
    #region Server -> Client Messages
    
    /// <summary>
    /// SNG joined successfully (you're in the lobby/seated)
    /// </summary>
    [System.Serializable]
    public class SNGJoinedMessage
    {
        public string tableId;
        public int seatIndex;
        public int entryFee;
        public int playersSeated;
        public int playersRequired;
        public string status;
        public List<SNGSeatData> seats;
        /// <summary>
        /// Milliseconds, unlike the seconds used by the blind timer fields.
        /// </summary>
        public int waitTimeRemainingMs;
    }
    
    /// <summary>
    /// Left SNG queue (if cancelled before start)
    /// </summary>
    [System.Serializable]
    public class SNGLeftMessage
    {
        public string tableId;
        public int refunded;
    }
    
    /// <summary>
    /// Another player joined the SNG
    /// </summary>
    [System.Serializable]
    public class SNGPlayerJoinedMessage
    {
        public int seatIndex;
        public string playerId;
        public string playerName;
        public Dictionary<string, string> avatarData;
        public int playersSeated;
        public int playersRequired;
    }
    
    /// <summary>
    /// A player left the SNG queue (before start only)
    /// </summary>
    [System.Serializable]
    public class SNGPlayerLeftMessage
    {
        public string playerId;
        public int playersSeated;
    }
    
    /// <summary>
    /// Server confirms SNG has started
    /// </summary>
    [System.Serializable]
    public class SNGStartingMessage
    {
        public string tableId;
        public int entryFee;
        public int totalPool;
        public int jackpotMultiplier;
        public int prizePool;
        public int startingStack;
        public List<BlindLevel> blindSchedule;
        public List<SNGSeatData> seats;
    }
    
    /// <summary>
    /// Blind structure level
    /// </summary>
    [System.Serializable]
    public class BlindLevel
    {
        /// <summary>
        /// JSON keys are "small" and "big"; without these attributes Newtonsoft would look for
        /// "smallBlind"/"bigBlind" and leave both at 0.
        /// </summary>
        [JsonProperty("small")]
        public int smallBlind;
        [JsonProperty("big")]
        public int bigBlind;
    }
    
    /// <summary>
    /// Blind level increased
    /// </summary>
    [System.Serializable]
    public class SNGBlindLevelChangedMessage
    {
        public int level;
        public int smallBlind;
        public int bigBlind;
        /// <summary>
        /// Seconds until the following level; nextLevel gives the blinds that level will use.
        /// </summary>
        public int nextLevelInSeconds;
        public BlindLevel nextLevel; // Detailed next level info
    }

    /// <summary>
    /// Blind timer update from server
    /// Contains time remaining before next blind level
    /// </summary>
    [System.Serializable]
    public class SNGBlindTimerMessage
    {
        public int currentLevel;
        public int smallBlind;
        public int bigBlind;
        /// <summary>
        /// Seconds, counting down to the level given by nextSmallBlind/nextBigBlind.
        /// </summary>
        public int secondsRemaining;
        public int nextSmallBlind;
        public int nextBigBlind;
    }
    
    /// <summary>
    /// A player busted in SNG
    /// </summary>
    [System.Serializable]
    public class SNGPlayerEliminatedMessage
    {
        public string playerId;
        public int seatIndex;
        public string playerName;
        public int finishPosition;
        public int prizeWon;
        public int remainingPlayers;
    }
    
    /// <summary>
    /// SNG finished - tournament complete
    /// </summary>
    [System.Serializable]
    public class SNGFinishedMessage
    {
        public string tableId;
        public string winnerId;
        public string winnerName;
        public int winnerSeatIndex;
        public int prizeWon;
        public int jackpotMultiplier;
        public int entryFee;
        public List<SNGResult> results;
    }
    
    /// <summary>
    /// SNG leaderboard entry
    /// </summary>
    [System.Serializable]
    public class SNGResult
    {
        public int position;
        public string playerId;
        public string playerName;
        public int prize;
    }
    
    #endregion
    
    #region Data Structures
    
    /// <summary>
    /// Complete SNG state
    /// </summary>
    [System.Serializable]
    public class SNGData
    {
        public string status;
        public int entryFee;
        public int jackpotMultiplier;
        public int prizePool;
        public int startingStack;
        public int blindLevel;
        public int smallBlind;
        public int bigBlind;
        public int secondsToNextLevel;
        public int nextSmallBlind;  // Next level
        public int nextBigBlind;
        public int activePlayerCount;
        public int handCount;
        public List<SNGEliminatedPlayer> eliminatedPlayers;
    }
    
    /// <summary>
    /// Eliminated player info
    /// </summary>
    [System.Serializable]
    public class SNGEliminatedPlayer
    {
        public string playerId;
        public string playerName;
        public int finishPosition;
    }
    
    /// <summary>
    /// SNG seat data
    /// </summary>
    [System.Serializable]
    public class SNGSeatData
    {
        public int seatIndex;
        public string playerId;
        public string playerName;
        /// <summary>
        /// Chip counts are long here and in hand messages, while entry fee and prize fields are
        /// int.
        /// </summary>
        public long chips;
        public Dictionary<string, string> avatarData;
        public bool isEliminated;
        public bool isBot;
        public string playStyle;
        public string skillLevel;
        public int characterId;
    }
    
    #endregion
    
    #region Hand/Gameplay Messages
    
    /// <summary>
    /// New hand started in SNG
    /// </summary>
    [System.Serializable]
    public class SNGHandStartingMessage
    {
        public int handNumber;
        /// <summary>
        /// Wire key is "dealerPosition"; renaming this attribute would silently leave dealerSeat at
        /// 0, which is a valid seat index.
        /// </summary>
        [JsonProperty("dealerPosition")]
        public int dealerSeat;
        public int smallBlindSeat;
        public int bigBlindSeat;
        public List<SNGHandStartingSeat> seats;
    }
    
    /// <summary>
    /// Seat information from hand_starting event
    /// Note: playerName sent as "name" by backend
    /// </summary>
    [System.Serializable]
    public class SNGHandStartingSeat
    {
        public int seatIndex;
        [JsonProperty("playerId")]
        public string playerId;
        /// <summary>
        /// Name arrives under "name", so playerName stays null without this mapping.
        /// </summary>
        [JsonProperty("name")]
        public string playerName;
        public long chips;
        public bool isBot;
    }
    
    /// <summary>
    /// Dealer button moved to new position
    /// </summary>
    [System.Serializable]
    public class DealerButtonMovedMessage
    {
        public string tableId;
        public int oldPosition;
        public int newPosition;
        public int handNumber;
    }
    
    /// <summary>
    /// Blinds have been posted (forced bets at start of hand)
    /// </summary>
    [System.Serializable]
    public class SNGBlindsPostedMessage
    {
        public BlindInfo smallBlind;
        public BlindInfo bigBlind;
        public long potTotal;
        
        // Convenience properties
        public int smallBlindSeat => smallBlind?.seatIndex ?? -1;
        /// <summary>
        /// Amount reads 0 when no small blind object was sent.
        /// </summary>
        public long smallBlindAmount => smallBlind?.amount ?? 0;
        public int bigBlindSeat => bigBlind?.seatIndex ?? -1;
        public long bigBlindAmount => bigBlind?.amount ?? 0;
        public long potSize => potTotal;
    }
    
    /// <summary>
    /// Blind information
    /// </summary>
    [System.Serializable]
    public class BlindInfo
    {
        public int seatIndex;
        public long amount;
        public string playerId;
        public bool isAllIn;
        public long newChipTotal;
    }
    
    /// <summary>
    /// Action moved to new player
    /// </summary>
    [System.Serializable]
    public class SNGActionMovedMessage
    {
        public string tableId;
        /// <summary>
        /// Wire key is "actionOn"; without it actionOnSeat deserializes to 0 and points at a real
        /// seat.
        /// </summary>
        [JsonProperty("actionOn")]
        public int actionOnSeat;
        public int handNumber;
        public string gamePhase;
        public long currentBet;
        /// <summary>
        /// Maps the wire field "currentPot" onto potSize.
        /// </summary>
        [JsonProperty("currentPot")]
        public long potSize;
    }
    
    #endregion
    
    #region State Response Messages
    
    /// <summary>
    /// Current tournament state
    /// </summary>
    [System.Serializable]
    public class SNGTournamentState
    {
        public string tableId;
        public string status;
        public int entryFee;
        public int jackpotMultiplier;
        public int prizePool;
        public int startingStack;
        public int blindLevel;
        public int smallBlind;
        public int bigBlind;
        public int secondsToNextLevel;
        public int nextSmallBlind;  // Next level
        public int nextBigBlind;
        public List<BlindLevel> blindSchedule;
        public int activePlayerCount;
        public int myFinishPosition;
        public bool isEliminated;
        public bool isWinner;
        public int handCount;
    }
    
    #endregion
    
    #region Utility Classes
    
    /// <summary>
    /// Entry fee validation and display
    /// </summary>
    public static class SNGEntryFees
    {
        /// <summary>
        /// The only fees IsValid accepts; adding a tier here makes it valid on the client
        /// immediately.
        /// </summary>
        public static readonly int[] Available = { 1000, 10000, 100000 };
        
        public static bool IsValid(int entryFee)
        {
            // Exact match only, e.g. 1000 passes and 1001 fails.
            return System.Array.IndexOf(Available, entryFee) >= 0;
        }
        
        public static string FormatChips(int amount)
        {
            return LorlaVo.Managers.UtilitiesManager.FormatNumber(amount);
        }
    }
    
    /// <summary>
    /// Jackpot multiplier info
    /// </summary>
    public static class JackpotMultipliers
    {
        public static readonly int[] Multipliers = { 2, 3, 5, 10, 100, 1000 };
        
        public static string GetDisplayText(int multiplier)
        {
            // E.g. 100 gives "100x".
            return $"{multiplier}x";
        }
        
        /// <summary>
        /// Values outside Multipliers fall through to white rather than failing.
        /// </summary>
        public static Color GetColor(int multiplier)
        {
            switch (multiplier)
            {
                case 2: return new Color(0.6f, 0.6f, 0.6f); // Gray
                case 3: return new Color(0.2f, 0.6f, 1.0f); // Blue
                case 5: return new Color(0.2f, 0.8f, 0.2f); // Green
                case 10: return new Color(0.8f, 0.2f, 0.8f); // Purple
                case 100: return new Color(1.0f, 0.8f, 0.2f); // Gold
                case 1000: return new Color(1.0f, 0.3f, 0.3f); // Red
                default: return Color.white;
            }
        }
    }
    
    #endregion
    
    #region Balance Messages
    
    /// <summary>
    /// Balance update from server
    /// </summary>
    [System.Serializable]
    public class BalanceUpdatedMessage
    {
        public long oldBalance;
        public long newBalance;
        public long change;
        public string reason;
    }
    
    /// <summary>
    /// Chips returned to a seat
    /// </summary>
    [System.Serializable]
    public class ChipsReturnedMessage
    {
        public string playerId;
        public int seatIndex;
        public long amount;
        public long newChipTotal;
        public long newPotTotal;
        public string reason;
    }
    
    /// <summary>
    /// SNG reconnection success
    /// </summary>
    [System.Serializable]
    public class SNGReconnectedMessage
    {
        public string tableId;
        public string message;
        /// <summary>
        /// Stays -1 when the payload has no seatIndex, so 0 can still mean the first seat.
        /// </summary>
        public int seatIndex = -1; // Default -1 for not seated yet
        
        // SNG-specific state
        public int entryFee;
        public int jackpotMultiplier;
        public int prizePool;
        public int startingStack;
        /// <summary>
        /// Uses ReconnectBlindLevel rather than BlindLevel because reconnection entries carry full
        /// "smallBlind"/"bigBlind" names plus level and past/current flags.
        /// </summary>
        public List<ReconnectBlindLevel> blindSchedule;
        public string status;
        public int activePlayerCount;
        public int handCount;
    }
    
    /// <summary>
    /// Blind level info in reconnection
    /// </summary>
    [System.Serializable]
    public class ReconnectBlindLevel
    {
        public int level;
        public int smallBlind;
        public int bigBlind;
        public bool isCurrent;
        public bool isPast;
    }
    
    #endregion
}
