using System;

namespace LorlaVo.PowerPump
{
    /// <summary>
    /// Bounds of the multiplier a round can pay.
    /// </summary>
    [Serializable]
    public struct MultiplierRange
    {
        public float Min;
        public float Max;

        /// <summary>
        /// A range the server left empty (both zero) is invalid, as is one whose bounds are reversed.
        /// </summary>
        public bool IsValid => Max > 0f && Max >= Min;
    }
}
