using UnityEngine;

namespace LorlaVo.PowerPump
{
    /// <summary>
    /// PowerPump settings: the stake limits and stepping for the bet controller, and the round
    /// table. A game runs at most RoundMultipliers.Length rounds; the last one is the final round,
    /// paid at its exact multiplier instead of a range.
    /// </summary>
    [CreateAssetMenu(fileName = "PowerPumpConfig", menuName = "LorlaVo/PowerPump/Config")]
    public class PowerPumpConfig : ScriptableObject
    {
        [Header("Betting")]
        public int MinBet = 50;
        public int MaxBet = 100000;
        public int BetIncrement = 50;

        [Header("Long Press")]
        public float LongPressInitialDelay = 0.5f;
        public float LongPressRepeatDelay = 0.1f;

        [Header("Rounds")]
        [Tooltip("Multiplier of each round, round 1 first")]
        public float[] RoundMultipliers = { 1.2f, 1.5f, 2f, 3f, 5f };

        /// <summary>
        /// Rounds are numbered from 1; any round at or past the table's end is the final one.
        /// </summary>
        public bool IsFinalRound(int round)
        {
            return round >= RoundMultipliers.Length;
        }

        /// <summary>
        /// The multiplier of a round numbered from 1, clamped to the table.
        /// </summary>
        public float GetRoundMultiplier(int round)
        {
            if (RoundMultipliers.Length == 0)
            {
                return 1f;
            }
            return RoundMultipliers[Mathf.Clamp(round - 1, 0, RoundMultipliers.Length - 1)];
        }
    }
}
