using System;

namespace LorlaVo.SportsBetting
{
    /// <summary>
    /// One straight bet waiting on the slip: the fixture, the chosen selection at the odds shown
    /// when it was added, and the stake.
    /// </summary>
    [Serializable]
    public class SportsBetSlipItem
    {
        public long EventId;
        public string HomeTeam;
        public string AwayTeam;
        public DateTime CommenceTime;
        public string SelectionCode;
        public string SelectionLabel;
        public decimal OddsDecimal;
        public long Stake;
        public long PotentialPayout;

        /// <summary>
        /// Stake times decimal odds, rounded down to whole chips: 150 at 2.35 pays 352.
        /// </summary>
        public static long CalculatePayout(long stake, decimal oddsDecimal)
        {
            return (long)Math.Floor(stake * oddsDecimal);
        }
    }
}
