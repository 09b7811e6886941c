/*
 * Serializable message structs for blackjack: game start and end, multi-hand dealing, hand
 * activation, player and dealer turns, doubling, standing, splitting, streaks, round results and
 * session resume or expiry. Many embed GameStateData as a whole state snapshot, so a receiver can
 * refresh its view from that one field. Round results nest one BlackjackHandResultMessage per
 * hand, and there the outcome is a string, unlike the HandOutcome enum used by the event structs.
 * An expiry message can carry a nested refund record.
 */
using System;

namespace LorlaVo.Blackjack.Data
{
    [Serializable]
    public struct BlackjackGameStartedMessage
    {
        public GameStateData gameState;
        public string message;
    }

    [Serializable]
    public struct BlackjackPlayerTurnMessage
    {
        public int handIndex;
        public Card[] hand;
        public string[] validActions;
    }

    [Serializable]
    public struct BlackjackRoundCompleteMessage
    {
        public int handNumber;
        /// <summary>
        /// One entry per resolved hand; the handIndex inside each entry ties it back to its hand,
        /// so array order need not match hand order.
        /// </summary>
        public BlackjackHandResultMessage[] results;
        public long totalBet;
        public long totalPayout;
        public long netChange;
        /// <summary>
        /// Round total of action points; each hand result also carries its own actionPoints.
        /// </summary>
        public int totalActionPoints;
        public long initialBalance;
        /// <summary>
        /// initialBalance and finalBalance are both sent, so the round's effect on balance can be
        /// read without earlier state.
        /// </summary>
        public long finalBalance;
        public string tableName;
    }

    [Serializable]
    public struct BlackjackGameEndedMessage
    {
        public FinalStatsData finalStats;
        public string message;
    }

    [Serializable]
    public struct BlackjackMultiHandDealtMessage
    {
        public GameStateData gameState;
        public HandData[] hands;
        public Card[] dealerCards;
        public int activeHandIndex;
    }

    [Serializable]
    public struct BlackjackHandActivatedMessage
    {
        public int handIndex;
        public GameStateData gameState;
    }

    [Serializable]
    public struct BlackjackHandDeactivatedMessage
    {
        public int handIndex;
        public GameStateData gameState;
    }

    [Serializable]
    public struct BlackjackCardDealtMessage
    {
        public int handIndex;
        public Card card;
        /// <summary>
        /// The hand is sent in full along with the new card and its value, so a receiver can
        /// replace its copy of the hand outright.
        /// </summary>
        public Card[] hand;
        public int value;
    }

    [Serializable]
    public struct BlackjackReadyForNextMessage
    {
        public bool[] activeHands;
        public long[] suggestedBets;
        public long balance;
    }

    [Serializable]
    public struct BlackjackHandResultMessage
    {
        public int handIndex;
        public Card[] playerHand;
        public int playerValue;
        public int dealerValue;
        /// <summary>
        /// Outcome as text rather than HandOutcome, so it has to be matched against the enum names
        /// where the enum form is needed.
        /// </summary>
        public string outcome;
        public long bet;
        public long payout;
        public long winAmount;
        public bool isBlackjack;
        public int streakCount;
        public bool multiplierApplied;
        public int actionPoints;
    }

    [Serializable]
    public struct BlackjackDoubledMessage
    {
        public int handIndex;
        public Card card;
        public Card[] hand;
        public int value;
        public long totalBet;
        public long balance;
    }

    [Serializable]
    public struct BlackjackHandStoodMessage
    {
        public int handIndex;
        public GameStateData gameState;
    }
    
    [Serializable]
    public struct BlackjackDealerTurnMessage
    {
        public Card[] dealerHand;
    }
    
    [Serializable]
    public struct BlackjackDealerHitMessage
    {
        public Card[] dealerHand;
        public int value;
    }

    [Serializable]
    public struct BlackjackSplitCompleteMessage
    {
        public int originalHandIndex;
        public int newHandIndex;
        /// <summary>
        /// Jagged array: one card array per hand, so the two hands from originalHandIndex and
        /// newHandIndex each come with their own cards.
        /// </summary>
        public Card[][] hands;
        public long balance;
    }

    [Serializable]
    public struct BlackjackStreakUpdatedMessage
    {
        public int handIndex;
        public int previousStreak;
        public int streakCount;
        public bool multiplierActive;
    }

    [Serializable]
    public struct BlackjackSessionResumedMessage
    {
        public GameStateData gameState;
        public string message;
        /// <summary>
        /// restored flags whether the session came back; gameState holds the snapshot alongside it.
        /// </summary>
        public bool restored;
    }

    [Serializable]
    public struct BlackjackSessionExpiredMessage
    {
        public string message;
        public bool expired;
        /// <summary>
        /// Its snake_case name differs from the camelCase fields around it; a serializer that
        /// matches on field names needs the key spelled this same way.
        /// </summary>
        public BlackjackInterruptedRefund interrupted_refund;
    }

    /// <summary>
    /// Being a struct, this field is never null inside the expired message; when nothing fills it,
    /// amount and newBalance stay 0 and reason stays null.
    /// </summary>
    [Serializable]
    public struct BlackjackInterruptedRefund
    {
        public long amount;
        public string reason;
        public long newBalance;
    }
}
