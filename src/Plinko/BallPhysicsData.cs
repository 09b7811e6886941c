using UnityEngine;

namespace LorlaVo.Plinko
{
    /// <summary>
    /// Shared ball physics data structure for simplified and advanced physics controllers
    /// </summary>
    [System.Serializable]
    public struct BallPhysicsData
    {
        /// <summary>
        /// Filled in by either physics controller, so the result has the same shape in both.
        /// </summary>
        public int BallIndex;
        public int TargetSlot;
        /// <summary>
        /// Can differ from TargetSlot when the simulated path misses its target.
        /// </summary>
        public int LandedSlot;
        public Vector2 FinalPosition;
        public float TotalTime;
    }
}
