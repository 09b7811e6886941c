using System.Collections.Generic;
using UnityEngine;
using LorlaVo.Utilities;
using LorlaVo.Blackjack.Data;

namespace LorlaVo.Blackjack.Core
{
    /// <summary>
    /// Static utility class for evaluating blackjack hands using American rules.
    /// Handles card value calculation, Ace flexibility, and hand outcome determination.
    /// </summary>
    public static class BlackjackHandEvaluator
    {
        /// <summary>
        /// Calculates the total value of a blackjack hand.
        /// Automatically handles Ace flexibility to avoid going bust.
        /// </summary>
        /// <param name="hand">List of cards in the hand</param>
        /// <returns>Total hand value (may exceed 21 if busted)</returns>
        public static int CalculateHandValue(List<Card> hand)
        {
            // A null or empty hand scores 0, so callers need no separate null check before
            // comparing totals.
            if (hand == null || hand.Count == 0)
            {
                return 0;
            }

            int total = 0;
            int aceCount = 0;

            // First pass: Count all cards, treating Aces as 11
            foreach (Card card in hand)
            {
                // Hidden cards add nothing, so a face-down dealer card leaves only the visible
                // value, e.g. a shown K scores 10.
                if (card.hidden) continue; // Skip hidden cards

                if (card.rank == "A")
                {
                    aceCount++;
                    total += 11;
                }
                else if (card.rank == "J" || card.rank == "Q" || card.rank == "K")
                {
                    total += 10;
                }
                else
                {
                    // Numeric cards 2-10
                    if (int.TryParse(card.rank, out int cardValue))
                    {
                        total += cardValue;
                    }
                    else
                    {
                        // An unparseable rank is logged and contributes 0 instead of throwing, so
                        // one bad card lowers the total without stopping evaluation.
                        Log.W($"[BlackjackHandEvaluator] Invalid card rank: {card.rank}");
                    }
                }
            }

            // Second pass: Convert Aces from 11 to 1 if needed to avoid bust
            while (total > 21 && aceCount > 0)
            {
                // Each pass demotes one Ace by 10 only while still over 21, e.g. A,A,9 = 31
                // becomes 21 after one step, leaving the other Ace at 11.
                total -= 10; // Convert one Ace from 11 to 1
                aceCount--;
            }

            return total;
        }

        /// <summary>
        /// Checks if a hand is a natural blackjack (Ace + 10-value card).
        /// Only valid on initial 2-card deal.
        /// </summary>
        public static bool IsBlackjack(List<Card> hand)
        {
            // Only a two-card 21 counts, so a three-card 21 such as 7,7,7 is never a blackjack.
            if (hand == null || hand.Count != 2)
            {
                return false;
            }

            // Hidden cards are skipped by the scorer, so a two-card hand with one card face down
            // cannot reach 21 here.
            return CalculateHandValue(hand) == 21;
        }

        /// <summary>
        /// Checks if a hand is busted (value > 21).
        /// </summary>
        public static bool IsBust(List<Card> hand)
        {
            return CalculateHandValue(hand) > 21;
        }

        /// <summary>
        /// Checks if a hand is soft (contains an Ace counted as 11).
        /// Soft hands can be improved without busting by hitting.
        /// </summary>
        public static bool IsSoft(List<Card> hand)
        {
            if (hand == null || hand.Count == 0)
            {
                return false;
            }

            int total = 0;
            bool hasAce = false;

            foreach (Card card in hand)
            {
                if (card.hidden) continue;

                if (card.rank == "A")
                {
                    hasAce = true;
                }

                // This total counts every Ace as 1, scoring other cards with the same logic as
                // CalculateHandValue.
                total += card.rank == "A" ? 1 : CalculateHandValue(new List<Card> { card });
            }

            // If we have an Ace and counting one Ace as 11 keeps the total ≤21, it's a soft hand
            return hasAce && total + 10 <= 21;
        }

        /// <summary>
        /// Checks if a player can double down on this hand.
        /// Double is only allowed on initial 2-card hands.
        /// </summary>
        public static bool CanDouble(List<Card> hand)
        {
            return hand != null && hand.Count == 2;
        }

        /// <summary>
        /// Checks if a player can split this hand.
        /// Split is only allowed on initial 2-card pairs with matching rank.
        /// </summary>
        public static bool CanSplit(List<Card> hand)
        {
            if (hand == null || hand.Count != 2)
            {
                return false;
            }

            // Ranks are compared as strings, so K and Q do not match even though both score 10.
            return hand[0].rank == hand[1].rank;
        }

        /// <summary>
        /// Determines the outcome of a hand by comparing player and dealer hands.
        /// Uses American blackjack rules for determining win/lose/push.
        /// </summary>
        /// <param name="playerHand">Player's hand</param>
        /// <param name="dealerHand">Dealer's hand</param>
        /// <returns>Hand outcome (Win, Lose, Push, Blackjack, or Bust)</returns>
        public static HandOutcome DetermineOutcome(List<Card> playerHand, List<Card> dealerHand)
        {
            int playerValue = CalculateHandValue(playerHand);
            int dealerValue = CalculateHandValue(dealerHand);

            // Player bust = immediate loss
            if (playerValue > 21)
            {
                // Player bust is checked before dealer bust, so a hand where both bust returns
                // Bust rather than Win or Push.
                return HandOutcome.Bust;
            }

            // Dealer bust = player wins (unless player also busted, handled above)
            if (dealerValue > 21)
            {
                // A dealer bust still lets a player natural report Blackjack, keeping it distinct
                // from a plain Win.
                if (IsBlackjack(playerHand))
                {
                    return HandOutcome.Blackjack; // Player blackjack vs dealer bust = still blackjack
                }
                return HandOutcome.Win;
            }

            // Check for naturals
            bool playerBlackjack = IsBlackjack(playerHand);
            bool dealerBlackjack = IsBlackjack(dealerHand);

            // A natural against a dealer natural falls through to the value comparison, where 21
            // against 21 gives Push.
            if (playerBlackjack && !dealerBlackjack)
            {
                return HandOutcome.Blackjack; // Player wins with blackjack
            }

            if (dealerBlackjack && !playerBlackjack)
            {
                return HandOutcome.Lose; // Dealer natural beats any non-natural hand
            }

            // Compare hand values
            if (playerValue > dealerValue)
            {
                // A non-natural 21 against a dealer natural is already resolved above as Lose.
                return HandOutcome.Win;
            }
            else if (playerValue < dealerValue)
            {
                return HandOutcome.Lose;
            }
            else
            {
                return HandOutcome.Push;
            }
        }

        /// <summary>
        /// Parses a hand outcome string into the HandOutcome enum.
        /// Used when processing blackjack_hand_resolved events from server.
        /// </summary>
        public static HandOutcome ParseOutcome(string outcomeString)
        {
            // Matching is case-insensitive, and null falls to the default branch and returns None.
            switch (outcomeString?.ToUpper())
            {
                case "WIN":
                    return HandOutcome.Win;
                case "LOSE":
                    return HandOutcome.Lose;
                case "PUSH":
                    return HandOutcome.Push;
                case "BLACKJACK":
                    return HandOutcome.Blackjack;
                case "BUST":
                    return HandOutcome.Bust;
                default:
                    Log.W($"[BlackjackHandEvaluator] Unknown outcome string: {outcomeString}");
                    return HandOutcome.None;
            }
        }

        /// <summary>
        /// Gets a display string for hand value.
        /// Useful for UI display (e.g., "18", "21", "BUST").
        /// </summary>
        public static string GetHandValueDisplay(List<Card> hand)
        {
            int value = CalculateHandValue(hand);

            if (value > 21)
            {
                return "BUST";
            }

            // A blackjack displays the same "21" as any other 21; only the colour below tells them
            // apart.
            if (IsBlackjack(hand))
            {
                return "21";
            }

            return value.ToString();
        }

        /// <summary>
        /// Gets the color to display for hand value indicator.
        /// </summary>
        public static Color GetHandValueColor(List<Card> hand)
        {
            int value = CalculateHandValue(hand);

            if (value > 21)
            {
                return Color.red;
            }

            // Blackjack is checked before plain 21 so a natural gets gold rather than green.
            if (IsBlackjack(hand))
            {
                return new Color(1f, 0.84f, 0f); // Gold
            }

            if (value == 21)
            {
                return Color.green;
            }

            return Color.white;
        }
    }
}
