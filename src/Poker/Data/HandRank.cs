namespace LorlaVo.Poker.Data
{
    /// <summary>
    /// Enum representing poker hand rankings from highest (Royal Flush) to lowest (High Card)
    /// </summary>
    public enum HandRank
    {
        /// <summary>
        /// Values rise with hand strength, so ranks can be compared as integers; keep the numbers
        /// when adding entries.
        /// </summary>
        HighCard = 0,        // No pair, high card only
        Pair = 1,            // Two of a kind
        TwoPair = 2,         // Two different pairs
        ThreeOfAKind = 3,    // Three of a kind
        Straight = 4,        // Five consecutive cards
        Flush = 5,           // Five cards of same suit
        FullHouse = 6,       // Three of a kind + pair
        FourOfAKind = 7,     // Four of a kind
        StraightFlush = 8,   // Straight + flush (same suit)
        RoyalFlush = 9       // A-K-Q-J-10 same suit (highest)
    }
}
