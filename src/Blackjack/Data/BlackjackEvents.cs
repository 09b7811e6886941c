/*
 * Plain structs carrying blackjack game notifications, grouped into opportunity events for game
 * start, round totals and per-hand results, and state events for phase, active hand, dealing,
 * valid actions, balance and streak changes. They hold only fields and no behavior, so whatever
 * raises one fills its fields and listeners read them. Several reuse GamePhase, HandOutcome,
 * HandData and Card from the same namespace, and the event shapes mirror the serializable message
 * structs closely but not exactly.
 */
using System.Collections.Generic;

namespace LorlaVo.Blackjack.Data
{
    #region Opportunity Events

    public struct BlackjackGameStartedEvent
    {
        public string gameId;
        public long balance;
        public string tableName;
        public int tableId;
    }

    /// <summary>
    /// Totals for one finished round across all its hands, held as long like the balance fields.
    /// </summary>
    public struct BlackjackRoundCompleteEvent
    {
        public int handNumber;
        public long totalBet;
        public long totalPayout;
        public long netChange;
        public long finalBalance;
    }

    /// <summary>
    /// Result of one hand within a round; outcome is the HandOutcome enum here, whereas
    /// BlackjackHandResultMessage carries it as a string.
    /// </summary>
    public struct BlackjackHandResultEvent
    {
        public int handIndex;
        public HandOutcome outcome;
        public int playerValue;
        public int dealerValue;
        public long bet;
        public long payout;
        public long winAmount;
        public bool isBlackjack;
        public int streakCount;
        public bool multiplierApplied;
    }

    #endregion

    #region State Events

    public struct BlackjackPhaseChangedEvent
    {
        public GamePhase oldPhase;
        public GamePhase newPhase;
    }

    public struct BlackjackHandActivatedEvent
    {
        public int handIndex;
        /// <summary>
        /// A flag array for hands, next to the single handIndex that was just activated.
        /// </summary>
        public bool[] activeHands;
    }

    public struct BlackjackCurrentHandChangedEvent
    {
        public int previousHandIndex;
        public int currentHandIndex;
    }

    public struct BlackjackMultiHandDealtEvent
    {
        public HandData[] hands;
        public Card[] dealerCards;
        public int activeHandIndex;
    }

    public struct BlackjackCardDealtEvent
    {
        public int handIndex;
        public Card card;
        /// <summary>
        /// Carries both the single new card and the whole hand it joined, plus that hand's value,
        /// so a listener does not have to rebuild the hand itself.
        /// </summary>
        public List<Card> fullHand;
        public int handValue;
        public bool isDealer;
    }

    public struct BlackjackValidActionsUpdatedEvent
    {
        public int handIndex;
        /// <summary>
        /// Actions are held as strings, not an enum, matching the string array in
        /// BlackjackPlayerTurnMessage.
        /// </summary>
        public List<string> validActions;
    }

    public struct BlackjackBalanceUpdatedEvent
    {
        public long newBalance;
        /// <summary>
        /// Both the new balance and the change are carried, so a listener can show a delta without
        /// keeping the previous balance.
        /// </summary>
        public long change;
    }

    public struct BlackjackStreakUpdatedEvent
    {
        public int handIndex;
        public int streakCount;
        public bool multiplierActive;
    }

    #endregion
}
