using System;

namespace LorlaVo.PowerPump
{
    /// <summary>
    /// PowerPump game phases - extended FSM for multi-round gameplay with betting
    /// </summary>
    public enum PowerPumpPhase
    {
        /// <summary>
        /// Phases normally go Betting, ReadyToStart, Pumping, RoundResult, then either back to
        /// Pumping for the next round or to GameOver.
        /// </summary>
        Betting,      // Waiting for bet amount (before /start)
        ReadyToStart, // Bet confirmed, ready to start first round
        Pumping,      // Actively pumping (hold to inflate)
        RoundResult,  // Showing result of current round (win or fail)
        GameOver      // Game completed (via cashout or auto-end)
    }

    /// <summary>
    /// Response data for PowerPump game start
    /// </summary>
    [Serializable]
    public struct GameStartResult
    {
        public string SessionId;
        public int Round;                    // Should be 1 for new game
        /// <summary>
        /// The round is judged against Target with MarginValue as tolerance; the margin percent and
        /// margin value describe the same tolerance in two forms.
        /// </summary>
        public float Target;                 // Target balloon size (always 90)
        public float MarginPercent;          // Margin percentage
        public float MarginValue;            // Concrete margin value
        public MultiplierRange MultiplierRange;
        public long NewBalance;              // Balance after bet deduction
        /// <summary>
        /// Only drives the choice of win animation, not the payout amount.
        /// </summary>
        public bool IsGolden;                // RNG chance for super win / big win animation
    }

    /// <summary>
    /// Response data for round-begin (starts timing measurement)
    /// </summary>
    [Serializable]
    public struct RoundBeginResult
    {
        /// <summary>
        /// Timestamp is in milliseconds; compare it with a client clock in the same unit when
        /// estimating latency.
        /// </summary>
        public long ServerTimestamp;         // Server time in ms for latency tracking
        /// <summary>
        /// Rate of inflation per second, stated as falling between 1.0 and 5.0.
        /// </summary>
        public float PumpRate;               // Calculated pump rate (1.0 - 5.0/sec)
    }

    /// <summary>
    /// Response data for successful round
    /// </summary>
    [Serializable]
    public struct RoundWinResult
    {
        public bool Win;
        public float PumpValue;              // Player's actual pump time
        public float Target;                 // Target (90)
        public float MarginValue;            // Concrete margin value
        public float AccuracyRatio;          // How close to target (1.0 = perfect)
        /// <summary>
        /// CumulativeWinnings includes this round's RoundWinnings and is what a later burst would
        /// forfeit.
        /// </summary>
        public long RoundWinnings;           // Winnings for this round
        public long CumulativeWinnings;      // Total winnings so far
        public float RoundMultiplier;        // Multiplier for this specific round
        public MultiplierRange MultiplierRange; // Min/max bounds for multiplier
        /// <summary>
        /// Read as absent when AutoCashedOut is true, because no further round follows.
        /// </summary>
        public RoundParams NextRound;        // Params for next round (null if auto-ended)
        public bool AutoCashedOut;           // True if max rounds reached (server auto-cashout)
        /// <summary>
        /// TotalPayout, NewBalance and RoundsCompleted carry meaning only when AutoCashedOut is
        /// true; otherwise they hold default zeros.
        /// </summary>
        public long TotalPayout;             // Only if AutoCashedOut
        public long NewBalance;              // Only if AutoCashedOut
        public int RoundsCompleted;          // Only if AutoCashedOut
    }

    /// <summary>
    /// Response data for failed round (burst)
    /// </summary>
    [Serializable]
    public struct RoundFailResult
    {
        public float PumpValue;              // Where player stopped
        public float Target;                 // Target (90)
        public float MarginValue;            // Burst threshold
        public long LostBet;                 // Bet amount lost
        /// <summary>
        /// Unbanked winnings are forfeited on a burst, so this equals the cumulative winnings
        /// reached before the failing round.
        /// </summary>
        public long LostWinnings;            // Cumulative winnings lost (not yet banked)
        public int RoundsCompleted;          // Rounds completed before failure
        /// <summary>
        /// Only the original bet is deducted from the balance; lost winnings were never credited to
        /// it.
        /// </summary>
        public long NewBalance;              // Balance after bet deduction (original bet only)
    }

    /// <summary>
    /// Response data for manual cashout
    /// </summary>
    [Serializable]
    public struct CashoutResult
    {
        /// <summary>
        /// Total payout covers the returned bet plus cumulative winnings.
        /// </summary>
        public long TotalPayout;             // Total amount paid to player
        public long BetAmount;               // Original bet
        public long Winnings;                // Cumulative winnings from rounds
        public int RoundsCompleted;          // Number of rounds completed
        public long NewBalance;              // Player's final balance
    }
}
