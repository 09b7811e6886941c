namespace LorlaVo.Poker.Data
{
    /// <summary>
    /// Kinds of poker animation; the UI can wait on each one to finish before the next step.
    /// </summary>
    public enum PokerAnimationType
    {
        ShowdownCards,
        WinnerEffects,
        PotAward,
        HandCleanup,
        HandStart,
        CardDeal,
        CommunityCards,
        HandBoundary,
        BetsCollected,
    }

    /// <summary>
    /// Marker for any data type that represents a discrete Poker VFX (card deal, chip flight,
    /// winner flourish, etc).
    /// </summary>
    public interface IPokerAnimationData
    {
        PokerAnimationType AnimationType { get; }
        /// <summary>
        /// In seconds, used to plan when following animations may start.
        /// </summary>
        float EstimatedDuration { get; }
    }
}
