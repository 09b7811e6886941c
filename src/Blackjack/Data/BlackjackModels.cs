/*
 * Shared blackjack value types: enums for bet buttons, game phases and hand outcomes, and
 * serializable structs for game state snapshots, per-hand bets and data, end-of-session stats and
 * table bet settings. GameStateData holds its phase as a string, while GamePhase is the enum form,
 * so the two have to be matched by name where both are used. Bet and balance amounts are long,
 * while TableSettings holds its limits and button amounts as int.
 */
using System;

namespace LorlaVo.Blackjack.Data
{
    public enum BetButtonType
    {
        Low,
        Medium,
        High
    }

    public enum GamePhase
    {
        /// <summary>
        /// First member, so a default GamePhase value is Waiting.
        /// </summary>
        Waiting,
        Betting,
        Dealing,
        Playing,
        Dealer,
        Resolving,
        Finished
    }

    public enum HandOutcome
    {
        /// <summary>
        /// First member, so an unset HandOutcome field reads as None rather than any real result.
        /// </summary>
        None,
        Win,
        Lose,
        Push,
        Blackjack,
        Bust
    }

    [Serializable]
    public struct GameStateData
    {
        public string gameId;
        public string gamePhase;
        public long playerBalance;
        /// <summary>
        /// Per-hand arrays such as activeHands and streakCounts sit beside a single list of valid
        /// actions.
        /// </summary>
        public bool[] activeHands;
        public int[] streakCounts;
        public string[] validActions;
        public int tableId;
        public string tableName;
        public int handNumber;
    }

    [Serializable]
    public struct HandBet
    {
        public int index;
        public long amount;
    }

    [Serializable]
    public struct HandData
    {
        public int index;
        public Card[] cards;
        public int value;
        public long bet;
        public bool active;
    }

    [Serializable]
    public struct FinalStatsData
    {
        public string gameId;
        public int userId;
        public string tableName;
        public int handsPlayed;
        public long initialBalance;
        public long finalBalance;
        public long netChange;
        public int duration;
    }

    [Serializable]
    public struct TableSettings
    {
        public int tableId;
        public string tableName;
        /// <summary>
        /// Limits and button amounts are int here, while bets and balances elsewhere are long.
        /// </summary>
        public int minBet;
        public int maxBet;
        public int lowBetAmount;
        public int mediumBetAmount;
        public int highBetAmount;
    }
}
