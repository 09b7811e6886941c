using System;

namespace LorlaVo.Roulette.Data
{
    /// <summary>
    /// How one placed bet resolved, from the server's spin result (payouts array).
    /// </summary>
    [Serializable]
    public class RouletteBetResult
    {
        /// <summary>
        /// Server bet type name: "straight", "split", "street", "corner", "five_number",
        /// "six_line", "column", "dozen", "red", "black", "odd", "even", "low", "high".
        /// </summary>
        public string betType;
        public bool won;
        /// <summary>
        /// Amount paid for this bet; zero for a losing bet.
        /// </summary>
        public long payout;
    }
}
