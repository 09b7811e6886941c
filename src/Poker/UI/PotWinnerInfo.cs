using UnityEngine;
using LorlaVo.Poker.UI;

namespace LorlaVo.Poker.UI
{
    /// <summary>
    /// Winner info passed to PotWindupController for cascading reveal.
    /// </summary>
    public struct PotWinnerInfo
    {
        public string PlayerId;
        /// <summary>
        /// SeatIndex places the reveal and Amount sets the value, so winners of a split pot each
        /// get their own entry.
        /// </summary>
        public int SeatIndex;
        public long Amount;
        public string HandDescription;
    }
}
