using UnityEngine;
using DG.Tweening;

namespace LorlaVo.Poker.UI
{
    /// <summary>
    /// Target info for pot flight animation.
    /// </summary>
    public struct PotFlightTarget
    {
        public Vector3 WorldPosition;
        /// <summary>
        /// Chip amount shown on the pot piece flying to the world position.
        /// </summary>
        public long Amount;
    }
}
