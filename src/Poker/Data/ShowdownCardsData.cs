using System.Collections.Generic;
using Newtonsoft.Json;

namespace LorlaVo.Poker.Data
{
    /// <summary>
    /// Showdown card reveal struct for animation data.
    /// </summary>
    public struct ShowdownCardsData : IPokerAnimationData
    {
        public List<PlayerHandReveal> PlayerHands;
        public List<int> WinnerSeatIndices;

        public PokerAnimationType AnimationType => PokerAnimationType.ShowdownCards;
        /// <summary>
        /// The duration is fixed at two seconds, whatever the number of hands revealed.
        /// </summary>
        public float EstimatedDuration => 2f;
    }
}
