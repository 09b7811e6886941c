/*
 * Serializable result for one Plinko ball: its index, landing slot, multiplier and win amount.
 */
using System;

namespace LorlaVo.Plinko.API
{
    /// <summary>
    /// response data structures
    /// </summary>
    [Serializable]
    public struct BallResult
    {
        public int BallIndex;
        public int SlotIndex;
        public float Multiplier;
        public long WinAmount;
    }
}
