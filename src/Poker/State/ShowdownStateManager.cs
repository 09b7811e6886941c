using System.Collections.Generic;
using LorlaVo.Poker.Data;
using LorlaVo.Utilities;

namespace LorlaVo.Poker.State
{
    /// <summary>
    /// Manages all-in card reveal data during showdown.
    /// Preserves all-in player cards per-seat so they survive poker_state_updated reconstruction.
    /// </summary>
    public class ShowdownStateManager
    {
        // Per-seat preserved hole cards (only all-in players)
        private Dictionary<int, List<Card>> revealedCards = new Dictionary<int, List<Card>>();

        /// <summary>
        /// Whether any cards have been stored for reveal.
        /// </summary>
        public bool HasRevealedCards => revealedCards.Count > 0;

        /// <summary>
        /// Number of seats with preserved cards.
        /// </summary>
        public int RevealedCardCount => revealedCards.Count;

        #region Per-Seat Card Preservation

        /// <summary>
        /// Store hole cards for a specific seat so they survive state rebuilds.
        /// </summary>
        public void StoreRevealedCards(int seatIndex, List<Card> cards)
        {
            // Fewer than two cards counts as no hand, so partial reveals are never kept and cannot
            // overwrite a full set stored earlier.
            if (cards == null || cards.Count < 2)
            {
                Log.W($"[ShowdownStateManager] Invalid cards for seat {seatIndex}");
                return;
            }

            // The list is copied so that later edits to the caller's list, such as a rebuilt
            // seat's holeCards, do not change the stored cards. A repeat call for the same seat
            // replaces the earlier cards.
            revealedCards[seatIndex] = new List<Card>(cards);
        }

        /// <summary>
        /// Get preserved hole cards for a specific seat.
        /// </summary>
        public List<Card> GetRevealedCards(int seatIndex)
        {
            if (revealedCards.TryGetValue(seatIndex, out var cards))
                return cards;
            // Null means nothing is stored. A returned list is the stored instance, not a copy.
            return null;
        }

        /// <summary>
        /// Check if a seat has preserved showdown cards.
        /// </summary>
        public bool HasCardsForSeat(int seatIndex)
        {
            return revealedCards.ContainsKey(seatIndex);
        }

        /// <summary>
        /// Preserve stored cards in seat objects after state reconstruction.
        /// Uses index-based matching.
        /// </summary>
        public void PreserveCardsInSeats(List<PlayerSeatState> seats)
        {
            if (seats == null) return;
            if (revealedCards.Count == 0) return;

            foreach (var kvp in revealedCards)
            {
                var seatIndex = kvp.Key;
                var storedCards = kvp.Value;
                // Seat indices are matched to list positions, so a stored index outside the
                // rebuilt list is skipped rather than thrown on.
                if (seatIndex >= 0 && seatIndex < seats.Count && storedCards != null && storedCards.Count > 0)
                {
                    var seat = seats[seatIndex];
                    // Cards are restored only to occupied seats, so a player who has left does not
                    // get the previous cards back.
                    if (seat != null && seat.IsOccupied)
                    {
                        // The seat gets the stored list itself, not a copy, so edits to this
                        // seat's holeCards also change what is kept here until Clear runs.
                        seat.holeCards = storedCards;
                    }
                }
            }
        }

        /// <summary>
        /// Clear all preserved showdown cards (new hand).
        /// </summary>
        public void Clear()
        {
            // Must run at the start of each hand, or the previous hand's cards would be put back
            // on the same seat indices.
            revealedCards.Clear();
        }

        #endregion

        #region Showdown Processing

        /// <summary>
        /// Process showdown_revealed - all player hands revealed after a showdown.
        /// Updates all player seats with their revealed hole cards.
        /// </summary>
        public void ProcessShowdownRevealed(List<PlayerHandRevealData> playerHands, List<PlayerSeatState> seats)
        {
            if (playerHands == null || seats == null)
            {
                Log.W("[ShowdownStateManager] ProcessShowdownRevealed: null parameters");
                return;
            }

            foreach (var playerHand in playerHands)
            {
                var seatIndex = playerHand.seatIndex;

                if (seatIndex >= 0 && seatIndex < seats.Count)
                {
                    var seat = seats[seatIndex];
                    if (seat != null)
                    {
                        // A missing card list becomes empty rather than null. A reveal without
                        // cards therefore clears what the seat showed, but the earlier stored copy
                        // remains and PreserveCardsInSeats can restore it.
                        seat.holeCards = playerHand.holeCards ?? new List<Card>();
                        if (seat.holeCards.Count >= 2)
                        {
                            StoreRevealedCards(seatIndex, seat.holeCards);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Process all_in_revealed - specific all-in players revealed their cards.
        /// </summary>
        public void ProcessAllInRevealed(List<PlayerCardData> playerCards, List<PlayerSeatState> seats)
        {
            if (playerCards == null || seats == null)
            {
                Log.W("[ShowdownStateManager] ProcessAllInRevealed: null parameters");
                return;
            }

            foreach (var playerCard in playerCards)
            {
                var seatIndex = playerCard.seatIndex;

                if (seatIndex >= 0 && seatIndex < seats.Count)
                {
                    var seat = seats[seatIndex];
                    if (seat != null)
                    {
                        seat.holeCards = playerCard.holeCards ?? new List<Card>();
                        seat.allIn = playerCard.allIn;

                        // Only full hands are kept, so a reveal with no cards never removes a
                        // seat's stored entry.
                        if (seat.holeCards.Count >= 2)
                        {
                            StoreRevealedCards(seatIndex, seat.holeCards);
                        }
                    }
                }
            }
        }

        #endregion
    }

    #region Supporting Data Classes

    /// <summary>
    /// Represents a player's hand data for showdown reveals.
    /// </summary>
    public class PlayerHandRevealData
    {
        public int seatIndex;
        public string name;
        public List<Card> holeCards;
        public string handRank;
        public bool isWinner;
    }

    /// <summary>
    /// Represents card data for a player (used in all_in_revealed).
    /// </summary>
    public class PlayerCardData
    {
        public int seatIndex;
        public string playerId;
        public string name;
        public List<Card> holeCards;
        public bool allIn;
    }

    #endregion
}
