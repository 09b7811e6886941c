using System.Collections.Generic;
using UnityEngine;
using LorlaVo.Utilities;
using LorlaVo.Blackjack.Data;
using LorlaVo.Blackjack.UI;
using LorlaVo.Blackjack.Audio;

namespace LorlaVo.Blackjack.Core
{
    /// <summary>
    /// Manager for multi-hand blackjack layout.
    /// Coordinates display of up to 3 player hands with visual effects and transitions.
    /// </summary>
    public class BlackjackMultiHandManager : MonoBehaviour
    {
        /// <summary>
        /// Three slots match the three-hand layout; every access goes through IsValidHandIndex
        /// because slots may be left unassigned.
        /// </summary>
        [Header("Hand Controllers")]
        [SerializeField] private BlackjackHandController[] handControllers = new BlackjackHandController[3];

        [Header("Audio")]
        [SerializeField] private BlackjackAudioController audioController;

        [Header("Visual Settings")]
        [SerializeField] private float handActivationDelay = 0.2f;

        /// <summary>
        /// -1 means no hand is active; every reset path writes this value back.
        /// </summary>
        private int currentActiveHandIndex = -1;

        public void Initialize()
        {
            // Initialize all hand controllers
            for (int i = 0; i < handControllers.Length; i++)
            {
                if (handControllers[i] != null)
                {
                    handControllers[i].Reset();
                }
            }

            currentActiveHandIndex = -1;
        }

        public void SetHand(int handIndex, List<Card> cards)
        {
            if (!IsValidHandIndex(handIndex)) return;
            handControllers[handIndex].SetHand(cards);
        }

        public void AddCardToHand(int handIndex, Card card)
        {
            if (!IsValidHandIndex(handIndex)) return;
            handControllers[handIndex].AddCard(card);
        }

        public void SetHandBet(int handIndex, long amount)
        {
            if (!IsValidHandIndex(handIndex)) return;
            handControllers[handIndex].SetBet(amount);
        }

        public void SetHandStreak(int handIndex, int streakCount, bool multiplierActive)
        {
            if (!IsValidHandIndex(handIndex)) return;
            handControllers[handIndex].SetStreak(streakCount, multiplierActive);
        }

        /// <summary>
        /// Every hand is switched off first, so at most one hand is ever highlighted.
        /// </summary>
        public void SetActiveHand(int handIndex)
        {
            // Deactivate all hands first
            for (int i = 0; i < handControllers.Length; i++)
            {
                if (handControllers[i] != null)
                {
                    handControllers[i].SetActive(false);
                }
            }

            // Activate the specified hand
            if (IsValidHandIndex(handIndex))
            {
                handControllers[handIndex].SetActive(true);

                // Play activation sound if switching hands
                if (currentActiveHandIndex != handIndex && currentActiveHandIndex != -1)
                {
                    if (audioController != null)
                    {
                        audioController.PlayHandActivate();
                    }
                }

                currentActiveHandIndex = handIndex;
            }
            else
            {
                // An invalid index leaves every hand deactivated and clears the tracked active
                // index.
                currentActiveHandIndex = -1;
            }
        }

        public void ShowHandOutcome(int handIndex, HandOutcome outcome, long payout)
        {
            if (!IsValidHandIndex(handIndex)) return;
            handControllers[handIndex].ShowOutcome(outcome, payout);
        }

        public void HideHandOutcome(int handIndex)
        {
            if (!IsValidHandIndex(handIndex)) return;
            handControllers[handIndex].HideOutcome();
        }

        public void ClearHand(int handIndex)
        {
            if (!IsValidHandIndex(handIndex)) return;
            handControllers[handIndex].ClearHand();
        }

        /// <summary>
        /// Clears all hands (cards, outcomes, bets) but keeps them visible.
        /// Used when starting a new round to clear previous game results.
        /// </summary>
        public void ClearAllHands()
        {
            // Hands stay visible here, unlike ResetAll, which also re-enables their GameObjects.
            for (int i = 0; i < handControllers.Length; i++)
            {
                if (handControllers[i] != null)
                {
                    // Clear cards, outcomes, and bets but keep hand visible
                    handControllers[i].ClearHand();
                }
            }

            currentActiveHandIndex = -1;
        }

        /// <summary>
        /// Clears the bet for a specific hand
        /// </summary>
        public void ClearHandBet(int handIndex)
        {
            if (!IsValidHandIndex(handIndex)) return;
            handControllers[handIndex].ClearBet();
        }

        /// <summary>
        /// Clears bets for all hands
        /// </summary>
        public void ClearAllBets()
        {
            for (int i = 0; i < handControllers.Length; i++)
            {
                if (handControllers[i] != null)
                {
                    handControllers[i].ClearBet();
                }
            }
        }

        public List<Card> GetHand(int handIndex)
        {
            // Returns null for a bad index, so callers must check before reading Count.
            if (!IsValidHandIndex(handIndex)) return null;
            return handControllers[handIndex].GetHand();
        }

        public void ResetHand(int handIndex)
        {
            if (!IsValidHandIndex(handIndex)) return;
            handControllers[handIndex].Reset();
        }

        public void ResetAll()
        {
            for (int i = 0; i < handControllers.Length; i++)
            {
                if (handControllers[i] != null)
                {
                    handControllers[i].Reset();
                    // A reset also forces each hand's GameObject back on, undoing any earlier
                    // hiding.
                    handControllers[i].gameObject.SetActive(true);
                }
            }

            currentActiveHandIndex = -1;
        }

        public BlackjackHandController GetHandController(int handIndex)
        {
            if (!IsValidHandIndex(handIndex)) return null;
            return handControllers[handIndex];
        }

        public int GetActiveHandIndex()
        {
            return currentActiveHandIndex;
        }

        /// <summary>
        /// A hand counts once it has cards or a bet, so a bet on an empty hand already counts
        /// toward the total.
        /// </summary>
        public int GetActiveHandCount()
        {
            int count = 0;
            for (int i = 0; i < handControllers.Length; i++)
            {
                if (handControllers[i] != null)
                {
                    // Count as active if it has cards or has a bet
                    if (handControllers[i].GetHand().Count > 0 || handControllers[i].GetBet() > 0)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        private bool IsValidHandIndex(int handIndex)
        {
            if (handIndex < 0 || handIndex >= handControllers.Length)
            {
                // Logged as an error rather than thrown, so bad indices become silent no-ops for
                // callers.
                Log.E($"[BlackjackMultiHandManager] Invalid hand index: {handIndex}");
                return false;
            }

            if (handControllers[handIndex] == null)
            {
                Log.E($"[BlackjackMultiHandManager] Hand controller {handIndex} is null");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Hides all outcome displays for all hands.
        /// Used when starting a new round to clear previous results.
        /// </summary>
        public void HideAllOutcomes()
        {
            for (int i = 0; i < handControllers.Length; i++)
            {
                if (handControllers[i] != null)
                {
                    handControllers[i].HideOutcome();
                }
            }
        }

        /// <summary>
        /// Deactivates all hand controllers (removes highlight/border).
        /// Used when starting a new round to clear previous active state.
        /// </summary>
        public void DeactivateAllHands()
        {
            for (int i = 0; i < handControllers.Length; i++)
            {
                if (handControllers[i] != null)
                {
                    handControllers[i].SetActive(false);
                }
            }

            currentActiveHandIndex = -1;
        }

        /// <summary>
        /// Gets the total player bet across all active hands.
        /// </summary>
        public long GetTotalBet()
        {
            long total = 0;
            for (int i = 0; i < handControllers.Length; i++)
            {
                if (handControllers[i] != null)
                {
                    // Sums every assigned slot, including hands with a zero bet, which add
                    // nothing.
                    total += handControllers[i].GetBet();
                }
            }
            return total;
        }

        /// <summary>
        /// Syncs bet displays from the betting controller.
        /// Used when bets are updated locally before server confirmation.
        /// </summary>
        public void SyncBetsFromController(UI.BlackjackBettingController bettingController)
        {
            if (bettingController == null) return;

            for (int i = 0; i < handControllers.Length; i++)
            {
                if (handControllers[i] != null)
                {
                    // Indices are passed straight through, so the betting controller must use the
                    // same 0-based hand order.
                    long betAmount = bettingController.GetHandBet(i);
                    handControllers[i].UpdateBetDisplay(betAmount);
                }
            }
        }
    }
}
