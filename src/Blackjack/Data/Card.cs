using UnityEngine;

namespace LorlaVo.Blackjack.Data
{
    /// <summary>
    /// Represents a playing card with rank, suit, and unique identifier.
    /// </summary>
    [System.Serializable]
    public struct Card
    {
        public string rank;
        public string suit;
        public string id;
        public bool hidden;

        /// <summary>
        /// Gets the numerical value of the card for blackjack calculations.
        /// </summary>
        public int GetValue()
        {
            // Aces always count 11 here; lowering one to 1 when a hand would bust has to happen in
            // the hand total, not in this method.
            if (rank == "A")
            {
                return 11; // Aces are worth 11
            }
            else if (rank == "J" || rank == "Q" || rank == "K")
            {
                return 10; // Face cards are worth 10
            }
            else
            {
                // Any rank other than A, J, Q or K goes to int.Parse, so "?", null or an empty
                // rank throws instead of returning a value.
                return int.Parse(rank); // Number cards (2-10) are worth their face value
            }
        }

        /// <summary>
        /// Gets the sprite key for addressables based on card rank and suit.
        /// </summary>
        public string GetSpriteKey()
        {
            // The hidden flag or a "?" rank gives the back sprite, so an unrevealed card never
            // builds a key from its real rank.
            if (hidden || rank == "?")
            {
                return "card_back1"; // Return back sprite for hidden cards
            }
            
            // The key is built from rank and suit as stored, for example "10_of_hearts", so their
            // text must match the addressable names exactly.
            return $"{rank}_of_{suit}";
        }
    }
}
