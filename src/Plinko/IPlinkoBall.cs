using System;

namespace LorlaVo.Plinko
{
    /// <summary>
    /// Interface for individual balls with per-ball event access
    /// </summary>
    public interface IPlinkoBall
    {
        int BallIndex { get; }
        int TargetSlot { get; }
        bool HasLanded { get; }

        /// <summary>
        /// Each event passes the ball's own index so one handler can serve many balls.
        /// </summary>
        event Action<int, UnityEngine.Vector2> OnPegHit; // ballIndex, position
        event Action<int, int> OnSlotEntered; // ballIndex, slotId
        event Action<int, int> OnBallLanded; // ballIndex, slotId
        event Action<int> OnBallFinished; // ballIndex
    }
}
