using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controls WelcomeScene1 cinematic: typewriter text display with fade transitions
    /// </summary>
    public class WelcomeScene1Controller : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private TextMeshProUGUI cinematicText;
        [SerializeField] private Image fadeOverlay;
        [SerializeField] private AudioSource typingSound;

        [Header("Skip Intro")]
        [SerializeField] private Button skipIntroButton;
        [SerializeField] private GameObject skipIntroOverlayPrefab;

        [Header("Settings")]
        [SerializeField] private string cinematicMessage = "Paradice City, November 1980";
        [SerializeField] private float typeSpeed = 0.1f;       // Seconds per character
        [SerializeField] private float fadeInDuration = 0.5f;  // Fade from black at start
        [SerializeField] private float fadeOutDuration = 1f;   // Fade to black at end
        [SerializeField] private float sceneDisplayTime = 5f;  // Total time on screen before transition

        /// <summary>
        /// These handles are kept so a skip or teardown can stop exactly these coroutines.
        /// FadeOutSequence itself is not tracked.
        /// </summary>
        private Coroutine typewriterCoroutine;
        private Coroutine timerCoroutine;
        private bool hasSkipped = false;

        void Start()
        {
            // Initialize UI state
            if (fadeOverlay != null)
            {
                // Start fully black so the first frame shows no text before the fade-in.
                fadeOverlay.color = Color.black;
            }

            if (cinematicText != null)
            {
                cinematicText.text = "";
            }

            // Setup skip intro button
            if (skipIntroButton != null)
            {
                // Removed again in OnDestroy so the button holds no handler for a destroyed
                // controller.
                skipIntroButton.onClick.AddListener(OnSkipIntroClicked);
            }

            // Start the cinematic sequence
            StartCoroutine(FadeInSequence());
        }

        void Update()
        {
            // Allow skip with any key press
            if (Input.anyKeyDown && !hasSkipped)
            {
                SkipCinematic();
            }
        }

        /// <summary>
        /// Initial fade in from black
        /// </summary>
        private IEnumerator FadeInSequence()
        {
            if (fadeOverlay == null) yield break;

            float elapsed = 0f;
            while (elapsed < fadeInDuration)
            {
                elapsed += Time.deltaTime;
                // elapsed can pass the duration on the last frame. Lerp clamps t to 0..1, so alpha
                // never goes below zero, and the line after the loop sets the exact end value.
                float alpha = Mathf.Lerp(1f, 0f, elapsed / fadeInDuration);
                fadeOverlay.color = new Color(0f, 0f, 0f, alpha);
                yield return null;
            }

            // Ensure alpha is fully transparent after fade in
            fadeOverlay.color = new Color(0f, 0f, 0f, 0f);

            // Now start the typewriter effect
            typewriterCoroutine = StartCoroutine(TypewriterEffect());

            // Start timer for automatic transition
            timerCoroutine = StartCoroutine(SceneTimerCoroutine());
        }

        /// <summary>
        /// Fade out to black before scene transition
        /// </summary>
        private IEnumerator FadeOutSequence()
        {
            // With no overlay this returns at once, so neither the transition nor the analytics
            // event runs from here.
            if (fadeOverlay == null) yield break;

            // Stop typewriter if still running
            if (typewriterCoroutine != null)
            {
                // A skip can land mid-typing. Stopping the coroutine first keeps it from appending
                // characters after the full text is set below.
                StopCoroutine(typewriterCoroutine);
                typewriterCoroutine = null;
            }

            // Stop typing sound
            if (typingSound != null && typingSound.isPlaying)
            {
                typingSound.Stop();
            }

            // Show full text immediately
            if (cinematicText != null)
            {
                // The message is shown in full during the fade, whether typing finished or not.
                cinematicText.text = cinematicMessage;
            }

            // Fade to black
            float elapsed = 0f;
            while (elapsed < fadeOutDuration)
            {
                elapsed += Time.deltaTime;
                // Alpha rises from 0 to 1. With a 1 second duration, alpha is about 0.5 after half
                // a second.
                float alpha = Mathf.Lerp(0f, 1f, elapsed / fadeOutDuration);
                fadeOverlay.color = new Color(0f, 0f, 0f, alpha);
                yield return null;
            }

            // Ensure fully black
            fadeOverlay.color = Color.black;

            // Load next scene
            TransitionToNextScene();
        }

        /// <summary>
        /// Typewriter effect - reveals text character by character
        /// </summary>
        private IEnumerator TypewriterEffect()
        {
            if (cinematicText == null) yield break;

            // Start typing sound (looping)
            if (typingSound != null)
            {
                typingSound.loop = true;
                typingSound.Play();
            }

            cinematicText.text = "";

            // Reveal text character by character
            for (int i = 0; i < cinematicMessage.Length; i++)
            {
                cinematicText.text += cinematicMessage[i];
                // Typing takes message length times typeSpeed: 28 characters at 0.1 seconds is
                // about 2.8 seconds, which fits inside sceneDisplayTime.
                yield return new WaitForSeconds(typeSpeed);
            }

            // Stop typing sound when done typing
            if (typingSound != null && typingSound.isPlaying)
            {
                typingSound.Stop();
            }

            // Text is now fully displayed
            // Timer will handle transition
        }

        /// <summary>
        /// Timer coroutine that waits for scene display time then transitions
        /// </summary>
        private IEnumerator SceneTimerCoroutine()
        {
            // The timer starts only after the fade-in, so unskipped the scene runs about 0.5 + 5 +
            // 1 = 6.5 seconds before the next scene loads.
            yield return new WaitForSeconds(sceneDisplayTime);

            // Fade out and transition
            StartCoroutine(FadeOutSequence());
        }

        /// <summary>
        /// Allow user to skip with keypress
        /// </summary>
        private void SkipCinematic()
        {
            // This guard and the one in OnSkipIntroClicked share hasSkipped, so only one skip
            // path, key or button, ever runs.
            if (hasSkipped) return;

            // Set before the coroutines stop, so the key check in Update stops calling this on
            // later frames.
            hasSkipped = true;

            // Haptic feedback
            HapticsManager.Instance?.TriggerSelectionFeedback();

            // Stop current coroutines
            if (typewriterCoroutine != null)
            {
                StopCoroutine(typewriterCoroutine);
                typewriterCoroutine = null;
            }

            if (timerCoroutine != null)
            {
                StopCoroutine(timerCoroutine);
                timerCoroutine = null;
            }

            // Go directly to fade out
            StartCoroutine(FadeOutSequence());
        }

        /// <summary>
        /// Transition to the next scene (NewspaperIntro)
        /// </summary>
        private void TransitionToNextScene()
        {
            // Track welcome step completed
            TrackWelcomeStepCompleted(1, "cinematic_intro", hasSkipped);

            if (SceneTransitionManager.Instance != null)
            {
                // The second argument is passed as false to the manager's LoadScene. Its meaning
                // is defined there.
                SceneTransitionManager.Instance.LoadScene("NewspaperIntro", false);
            }
            else
            {
                Log.E("[WelcomeScene1] SceneTransitionManager not found!");
            }
        }

        /// <summary>
        /// Track welcome step completion
        /// </summary>
        private void TrackWelcomeStepCompleted(int stepNumber, string stepName, bool wasSkipped)
        {
            var amplitude = AmplitudeManager.Instance;
            // If there is no analytics manager, the event is dropped and the transition still goes
            // ahead.
            if (amplitude == null) return;

            amplitude.TrackEvent("welcome_step_completed", new Dictionary<string, object>
            {
                { "step_number", stepNumber },
                { "step_name", stepName },
                { "was_skipped", wasSkipped }
            });
        }

        /// <summary>
        /// Handle Skip Intro button clicked
        /// </summary>
        private void OnSkipIntroClicked()
        {
            // Once the button is used, key presses no longer start the fade-out in this scene. The
            // overlay prefab drives the move from here.
            if (hasSkipped) return;
            hasSkipped = true;

            // Haptic feedback
            HapticsManager.Instance?.TriggerSelectionFeedback();

            // Play click sound
            AudioManager.Instance?.PlaySFX("button-click-mk.ogg", 1f);

            // Instantiate skip intro overlay
            if (skipIntroOverlayPrefab != null)
            {
                var overlayInstance = Instantiate(skipIntroOverlayPrefab);
                var skipController = overlayInstance.GetComponent<SkipIntroController>();
                // The overlay gets the step name and destination. With no SkipIntroController on
                // it, nothing is executed.
                skipController?.Execute("cinematic", SkipDestination.Poker);
            }
        }

        /// <summary>
        /// Coroutines on this MonoBehaviour end with it anyway. Stopping the looping sound here
        /// keeps it from carrying on if the AudioSource outlives this object.
        /// </summary>
        void OnDestroy()
        {
            // Stop typing sound
            if (typingSound != null && typingSound.isPlaying)
            {
                typingSound.Stop();
            }

            // Cleanup coroutines
            if (typewriterCoroutine != null)
                StopCoroutine(typewriterCoroutine);

            if (timerCoroutine != null)
                StopCoroutine(timerCoroutine);

            // Cleanup button listener
            if (skipIntroButton != null)
            {
                skipIntroButton.onClick.RemoveListener(OnSkipIntroClicked);
            }
        }
    }
}
