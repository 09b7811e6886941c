using UnityEngine;

namespace LorlaVo.Blackjack.Animation
{
    /// <summary>
    /// Scene reference for chip animation. Chip stacks are drawn by the hand controllers and
    /// the betting controller.
    /// </summary>
    public class ChipAnimator : MonoBehaviour
    {
    }
}
