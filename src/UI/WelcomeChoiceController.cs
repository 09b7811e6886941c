using LorlaVo.Managers;
using LorlaVo.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controller for WelcomeScene2 - Welcome Screen with choice between video intro and skipping straight to poker or blackjack.
    /// </summary>
    public class WelcomeChoiceController : MonoBehaviour
    {
        [Header("Buttons")]
        [SerializeField] private Button viewIntroButton;
        [SerializeField] private Button skipAndPlayButton;
        [SerializeField] private Button skipAndPlayBlackjackButton;

        [Header("Skip Intro")]
        [SerializeField] private GameObject skipIntroOverlayPrefab;

        [Header("Fade Settings")]
        [SerializeField] private Image blackOverlay;
        [SerializeField] private float fadeInDuration = 0.5f;

        private bool hasChosen = false;

        private void Start()
        {
            // Ensure registration music is playing
            EnsureRegistrationMusicPlaying();

            // Wire up button events
            if (viewIntroButton != null)
            {
                viewIntroButton.onClick.AddListener(OnViewIntroClicked);
            }

            if (skipAndPlayButton != null)
            {
                skipAndPlayButton.onClick.AddListener(OnSkipAndPlayClicked);
            }

            if (skipAndPlayBlackjackButton != null)
            {
                skipAndPlayBlackjackButton.onClick.AddListener(OnSkipAndPlayBlackjackClicked);
            }

            // Start fade-in if overlay exists
            if (blackOverlay != null)
            {
                blackOverlay.color = Color.black;
                // Set to black first so the scene opens dark before the fade reveals it.
                StartCoroutine(FadeIn());
            }
        }

        private void OnDestroy()
        {
            if (viewIntroButton != null)
            {
                viewIntroButton.onClick.RemoveListener(OnViewIntroClicked);
            }

            if (skipAndPlayButton != null)
            {
                skipAndPlayButton.onClick.RemoveListener(OnSkipAndPlayClicked);
            }

            if (skipAndPlayBlackjackButton != null)
            {
                skipAndPlayBlackjackButton.onClick.RemoveListener(OnSkipAndPlayBlackjackClicked);
            }
        }

        /// <summary>
        /// Navigate to video intro scene (WelcomeScene1)
        /// </summary>
        private void OnViewIntroClicked()
        {
            if (hasChosen) return;
            // One choice per visit; any later tap on any button is ignored.
            hasChosen = true;

            // Play button click sound
            AudioManager.Instance?.PlaySFX("button-click-mk.ogg");

            // Trigger haptic feedback
            HapticsManager.Instance?.TriggerSelectionFeedback();

            // Navigate to video intro
            SceneTransitionManager.Instance.LoadScene("WelcomeScene1");
        }

        /// <summary>
        /// Skip intro and navigate directly to Poker table
        /// </summary>
        private void OnSkipAndPlayClicked()
        {
            if (hasChosen) return;
            hasChosen = true;

            // Play button click sound
            AudioManager.Instance?.PlaySFX("button-click-mk.ogg");

            // Trigger haptic feedback
            HapticsManager.Instance?.TriggerSelectionFeedback();

            // Buttons are disabled because navigation continues in the overlay while this scene is
            // still visible.
            DisableAllButtons();
            LaunchSkipIntro("choice_screen", SkipDestination.Poker);
        }

        /// <summary>
        /// Skip intro and navigate directly to Blackjack
        /// </summary>
        private void OnSkipAndPlayBlackjackClicked()
        {
            if (hasChosen) return;
            hasChosen = true;

            // Play button click sound
            AudioManager.Instance?.PlaySFX("button-click-mk.ogg");

            // Trigger haptic feedback
            HapticsManager.Instance?.TriggerSelectionFeedback();

            DisableAllButtons();
            LaunchSkipIntro("choice_screen", SkipDestination.Blackjack);
        }

        private void DisableAllButtons()
        {
            if (viewIntroButton != null) viewIntroButton.interactable = false;
            if (skipAndPlayButton != null) skipAndPlayButton.interactable = false;
            if (skipAndPlayBlackjackButton != null) skipAndPlayBlackjackButton.interactable = false;
        }

        private void LaunchSkipIntro(string source, SkipDestination destination)
        {
            if (skipIntroOverlayPrefab == null)
            {
                Log.E("[WelcomeChoice] SkipIntroOverlay prefab not assigned!");
                // With no prefab the buttons stay disabled and hasChosen stays set, so the screen
                // cannot be left.
                return;
            }

            var overlayObj = Instantiate(skipIntroOverlayPrefab);
            var controller = overlayObj.GetComponent<SkipIntroController>();
            if (controller != null)
            {
                controller.Execute(source, destination);
            }
            else
            {
                Log.E("[WelcomeChoice] SkipIntroOverlay prefab missing SkipIntroController component!");
                // The overlay without its controller would only cover the screen, so it is
                // removed.
                Destroy(overlayObj);
            }
        }

        /// <summary>
        /// Ensure registration music is playing
        /// </summary>
        private void EnsureRegistrationMusicPlaying()
        {
            if (AudioManager.Instance == null) return;

            // Check if registration music is already playing
            if (AudioManager.Instance.GetCurrentTrack() == "registration_music")
            {
                // Leaves an already running track untouched so music carries on from the sign-up
                // screens.
                return;
            }

            // If other music is playing, switch to registration music
            if (AudioManager.Instance.IsMusicPlaying())
            {
                // Switching from another track starts it with no fade; starting from silence fades in.
                AudioManager.Instance.PlayMusic("registration_music", fadeIn: false);
            }
            else
            {
                // Start registration music
                AudioManager.Instance.PlayMusic("registration_music", fadeIn: true);
            }
        }

        /// <summary>
        /// Simple fade-in animation from black
        /// </summary>
        private System.Collections.IEnumerator FadeIn()
        {
            // Blocks taps on the buttons until the screen is fully revealed.
            blackOverlay.raycastTarget = true;

            float elapsed = 0f;
            while (elapsed < fadeInDuration)
            {
                elapsed += Time.deltaTime;
                // No clamp is used, so the last frame may compute a negative alpha; the assignment
                // after the loop sets it to exactly zero.
                float alpha = Mathf.Lerp(1f, 0f, elapsed / fadeInDuration);
                blackOverlay.color = new Color(0f, 0f, 0f, alpha);
                yield return null;
            }

            blackOverlay.color = new Color(0f, 0f, 0f, 0f);
            blackOverlay.raycastTarget = false;
        }
    }
}
