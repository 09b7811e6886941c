using UnityEngine;
using LorlaVo.Managers;

namespace LorlaVo.Roulette.UI
{
    /// <summary>
    /// Audio controller for roulette sound effects.
    /// Uses AudioManager for playback.
    /// </summary>
    public class RouletteAudioController : MonoBehaviour
    {
        // Sound effect keys for AudioManager
        private const string CHIP_PLACE = "bet_chips";
        private const string CHIP_REMOVE = "chip-handling-single-chip";
        private const string BALL_LAND = "short-tick";
        private const string WIN = "special-achievement3";
        private const string CHIP_PAYOUT = "win_pot";
        private const string LOSE = "short-negative-arp";

        public void PlayChipPlace()
        {
            PlaySFX(CHIP_PLACE);
        }

        public void PlayChipRemove()
        {
            PlaySFX(CHIP_REMOVE);
        }

        public void PlayBallLand()
        {
            PlaySFX(BALL_LAND);
        }

        /// <summary>
        /// The win sting and the payout chips; nothing is played for a payout of zero or less.
        /// </summary>
        public void PlayWin(long totalPayout)
        {
            if (totalPayout <= 0)
            {
                return;
            }
            PlaySFX(WIN);
            PlaySFX(CHIP_PAYOUT);
        }

        public void PlayLose()
        {
            PlaySFX(LOSE);
        }

        private void PlaySFX(string sfxId)
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX(sfxId);
            }
        }
    }
}
