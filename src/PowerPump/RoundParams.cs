using System;

namespace LorlaVo.PowerPump
{
    /// <summary>
    /// Parameters of one round as the server sets them: the target, the tolerance around it, the
    /// multiplier range a win pays within, and whether the round is golden.
    /// </summary>
    [Serializable]
    public struct RoundParams
    {
        public int Round;
        public float Target;
        public float MarginPercent;
        public float MarginValue;
        /// <summary>
        /// Left invalid (zeros) on the final round, which pays the config's exact multiplier.
        /// </summary>
        public MultiplierRange MultiplierRange;
        public bool IsGolden;
    }
}
