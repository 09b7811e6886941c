using UnityEngine;

namespace LorlaVo.Blackjack.Animation
{
    /// <summary>
    /// Scene reference for card-deal animation. Cards are placed and flipped by
    /// BlackjackHandController, BlackjackDealerController and BlackjackCardController.
    /// </summary>
    public class CardAnimator : MonoBehaviour
    {
    }
}
