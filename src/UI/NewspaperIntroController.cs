using UnityEngine;
using UnityEngine.UI;
using LorlaVo.Managers;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controller for the newspaper intro screen that appears after successful login.
    /// Handles user confirmation and transitions to the Video Intro scene.
    /// </summary>
    public class NewspaperIntroController : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private Button confirmButton;

        [Header("Skip Intro")]
        [SerializeField] private Button skipIntroButton;
        [SerializeField] private GameObject skipIntroOverlayPrefab;

        private void Start()
        {
            EnsureRegistrationMusicPlaying();

            if (confirmButton != null)
            {
                confirmButton.onClick.AddListener(OnConfirmButtonClicked);
            }
            else
            {
                Utilities.Log.E("[NewspaperIntroController] confirmButton is not assigned in Inspector!");
            }

            if (skipIntroButton != null)
            {
                skipIntroButton.onClick.AddListener(OnSkipIntroClicked);
            }
        }

        /// <summary>
        /// Removing only this controller's own handlers leaves any other listeners on the shared
        /// buttons in place.
        /// </summary>
        private void OnDestroy()
        {
            if (confirmButton != null)
            {
                confirmButton.onClick.RemoveListener(OnConfirmButtonClicked);
            }

            if (skipIntroButton != null)
            {
                skipIntroButton.onClick.RemoveListener(OnSkipIntroClicked);
            }
        }

        /// <summary>
        /// If we arrived here from registration, the registration_music track may
        /// already be playing. Otherwise start it fresh.
        /// </summary>
        private void EnsureRegistrationMusicPlaying()
        {
            if (AudioManager.Instance == null) return;

            // Already playing the right track
            if (AudioManager.Instance.GetCurrentTrack() == "registration_music")
            {
                return;
            }

            // Something else is playing (or nothing) — start registration_music
            if (AudioManager.Instance.IsMusicPlaying())
            {
                AudioManager.Instance.PlayMusic("registration_music", true, false);
            }
            else
            {
                AudioManager.Instance.PlayMusic("registration_music", false, true);
            }
        }

        /// <summary>
        /// Called when the user clicks the Confirm button.
        /// </summary>
        private void OnConfirmButtonClicked()
        {
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-click-mk.ogg", 1f);
            }

            HapticsManager.Instance?.TriggerSelectionFeedback();

            // Transition to Video Intro scene
            if (SceneTransitionManager.Instance != null)
            {
                // The second argument is passed as false to LoadScene.
                SceneTransitionManager.Instance.LoadScene("VideoIntro", false);
            }
            else
            {
                Utilities.Log.E("[NewspaperIntroController] SceneTransitionManager not found!");
            }
        }

        private void OnSkipIntroClicked()
        {
            AudioManager.Instance?.PlaySFX("button-click-mk.ogg", 1f);
            HapticsManager.Instance?.TriggerSelectionFeedback();

            if (skipIntroOverlayPrefab != null)
            {
                var overlay = Instantiate(skipIntroOverlayPrefab);
                var ctrl = overlay.GetComponent<SkipIntroController>();
                // The "newspaper" key tells the overlay which intro is being skipped; nothing
                // happens if the prefab has no SkipIntroController.
                ctrl?.Execute("newspaper", SkipDestination.Poker);
            }
        }
    }
}
