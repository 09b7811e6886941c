/*
 * Turns blackjack game events into fixed sound keys and passes them to the shared AudioManager
 * singleton. Each public Play method, along with PlayOutcomeSound, routes through the private
 * PlaySFX helper. The music methods call AudioManager directly. Every path first checks that
 * AudioManager.Instance exists, so with no manager present all calls quietly do nothing. No state
 * is kept between calls, and methods may be called in any order.
 */
using UnityEngine;
using LorlaVo.Managers;
using LorlaVo.Blackjack.Data;

namespace LorlaVo.Blackjack.Audio
{
    /// <summary>
    /// Audio controller for blackjack sound effects.
    /// Uses AudioManager for playback.
    /// </summary>
    public class BlackjackAudioController : MonoBehaviour
    {
        // Sound effect keys for AudioManager
        private const string CARD_DEAL = "card-deal-hit";
        private const string CARD_FLIP = "card-reveal";
        private const string CHIP_PLACE = "bet_chips";
        private const string CHIP_COLLECT = "chip-handling-medium1";
        private const string CHIP_PAYOUT = "win_pot";
        private const string BET_CONFIRM = "chip-handling-short3";
        /// <summary>
        /// WIN through BUST are shared by PlayOutcomeSound and the matching single-outcome methods
        /// below, so editing one of these constants changes both paths.
        /// </summary>
        private const string WIN = "special-achievement3";
        private const string LOSE = "short-negative-arp";
        private const string PUSH = "short-tick";
        private const string BLACKJACK = "special-achievement1";
        private const string BUST = "short-block";
        private const string STREAK_INCREASE = "special-short-sting";
        private const string STREAK_LOST = "short-counter-noise3";
        private const string MULTIPLIER_ACTIVE = "slot-machine-dingpattern";
        private const string HAND_ACTIVATE = "chip-handling-single-chip";
        /// <summary>
        /// BlackjackButtonAnimator passes this same literal straight to AudioManager rather than
        /// using this constant, so renaming the key here leaves the animator's click sound
        /// unchanged.
        /// </summary>
        private const string BUTTON_CLICK = "button-click-mk";

        // Background music key for AudioManager
        private const string MUSIC = "casino_ambience1";

        /// <summary>
        /// The track is not restarted here if it is already playing.
        /// </summary>
        public void StartBackgroundMusic()
        {
            // With no AudioManager instance the music request is dropped, not queued; calling
            // again once the manager exists is required.
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlayMusic(MUSIC);
            }
        }

        public void StopBackgroundMusic()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.StopMusic();
            }
        }

        public void PlayCardDeal()
        {
            PlaySFX(CARD_DEAL);
        }

        public void PlayCardFlip()
        {
            PlaySFX(CARD_FLIP);
        }

        public void PlayChipPlace()
        {
            PlaySFX(CHIP_PLACE);
        }

        public void PlayChipCollect()
        {
            PlaySFX(CHIP_COLLECT);
        }

        public void PlayChipPayout()
        {
            PlaySFX(CHIP_PAYOUT);
        }

        public void PlayBetConfirm()
        {
            PlaySFX(BET_CONFIRM);
        }

        public void PlayOutcomeSound(HandOutcome outcome)
        {
            // Outcomes without a case here, such as HandOutcome.None returned by ParseOutcome for
            // unknown strings, fall through and play no sound.
            switch (outcome)
            {
                case HandOutcome.Win:
                    PlaySFX(WIN);
                    break;
                case HandOutcome.Lose:
                    PlaySFX(LOSE);
                    break;
                case HandOutcome.Push:
                    PlaySFX(PUSH);
                    break;
                // A natural gets its own key distinct from WIN, and Bust is kept apart from Lose,
                // so players can hear how the hand ended.
                case HandOutcome.Blackjack:
                    PlaySFX(BLACKJACK);
                    break;
                case HandOutcome.Bust:
                    PlaySFX(BUST);
                    break;
            }
        }

        /// <summary>
        /// These single-outcome methods play the same keys as PlayOutcomeSound for callers that
        /// already know the result and have no HandOutcome value.
        /// </summary>
        public void PlayWin()
        {
            PlaySFX(WIN);
        }

        public void PlayLose()
        {
            PlaySFX(LOSE);
        }

        public void PlayPush()
        {
            PlaySFX(PUSH);
        }

        public void PlayBlackjack()
        {
            PlaySFX(BLACKJACK);
        }

        public void PlayBust()
        {
            PlaySFX(BUST);
        }

        public void PlayStreakIncrease()
        {
            PlaySFX(STREAK_INCREASE);
        }

        public void PlayStreakLost()
        {
            PlaySFX(STREAK_LOST);
        }

        public void PlayMultiplierActive()
        {
            PlaySFX(MULTIPLIER_ACTIVE);
        }

        public void PlayHandActivate()
        {
            PlaySFX(HAND_ACTIVATE);
        }

        public void PlayButtonClick()
        {
            PlaySFX(BUTTON_CLICK);
        }

        /// <summary>
        /// If AudioManager.Instance is null the call is a silent no-op with no log, so a missing
        /// manager only shows up as absent audio.
        /// </summary>
        private void PlaySFX(string soundKey)
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX(soundKey);
            }
        }
    }
}
