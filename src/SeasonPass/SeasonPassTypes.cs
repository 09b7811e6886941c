namespace LorlaVo.SeasonPass
{
    /// <summary>
    /// Position of a reward card in the season pass carousel.
    /// </summary>
    public enum CarouselPosition
    {
        Left,
        Center,
        Right,
        /// <summary>
        /// Hidden marks a card outside the three visible carousel slots.
        /// </summary>
        Hidden
    }

    /// <summary>
    /// Claim state of a season pass reward.
    /// </summary>
    public enum ClaimState
    {
        Locked,
        Available,
        /// <summary>
        /// States only move forward: Locked to Available to Claimed.
        /// </summary>
        Claimed
    }

    /// <summary>
    /// Kind of reward granted by a season pass tier.
    /// </summary>
    public enum RewardType
    {
        Chips,
        Gems,
        Item,
        Avatar,
        AvatarPart,
        EnvelopePack,
        HoldallPack,
        BriefcasePack,
        ActionPoints
    }

    /// <summary>
    /// Season pass reward track.
    /// </summary>
    public enum TrackType
    {
        Basic,
        /// <summary>
        /// Basic is the free track and InsideTrack the premium one, matching the INSIDE_TRACK
        /// promotion id.
        /// </summary>
        InsideTrack
    }
}
