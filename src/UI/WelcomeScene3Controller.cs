/*
 * Runs a short intro sequence: a fade from black, a typed speech line, an ATM credit animation
 * from zero up to the player's balances, a second typed line, then a Continue button that reports
 * completion and loads MainHub. Control moves by callbacks. FadeInFromBlack starts the first
 * typewriter, its completion schedules the ATM half a second later, the ATM's
 * OnTransactionCompleted event starts the second typewriter, and that line's completion reveals
 * the button. Only one typewriter runs at a time, and Update shares its state (isTyping,
 * currentFullMessage, currentOnComplete) so a tap can reveal the whole line at once. The balances
 * are read once in Initialize and reused for the ATM and for every analytics event.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using LorlaVo.Storage;
using LorlaVo.API;
using System.Collections;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controls WelcomeScene3 speech bubbles and ATM display sequence
    /// Handles typewriter text effect, ATM animation, and scene transition
    /// </summary>
    public class WelcomeScene3Controller : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private ATMDisplayController atmDisplay;
        [SerializeField] private Button continueButton;
        [SerializeField] private TextMeshProUGUI titleText;

        [Header("Speech Bubble References")]
        [SerializeField] private GameObject speechBubble;
        [SerializeField] private TextMeshProUGUI speechText;

        [Header("Speech Settings")]
        [SerializeField] private float typeSpeed = 0.03f;
        [SerializeField] private string speechText1 = "You'll need some walkaround money to get started in Paradise City. Here's a little something to get you going.";
        [SerializeField] private string speechText2 = "Perfect! You're all set with your starting balance. Click continue to proceed.";

        [Header("Fade Settings")]
        [SerializeField] private Image blackOverlay;
        /// <summary>
        /// Seconds for the overlay alpha to go from 1 to 0; zero or less skips the fade loop and
        /// clears the overlay at once.
        /// </summary>
        [SerializeField] private float fadeInDuration = 0.5f;

        [Header("Audio")]
        [SerializeField] private AudioSource atmAmbientSound;
        [SerializeField] private AudioSource typingSound;

        /// <summary>
        /// Fallback only: Initialize replaces it with PlayerDataManager.Instance.Balance whenever
        /// that instance exists.
        /// </summary>
        [Header("Starting Balances")]
        [Tooltip("Starting chip balance (default: 10000 from backend)")]
        [SerializeField] private int startingChips = 10000;

        /// <summary>
        /// Fallback only, replaced by PlayerDataManager.Instance.Gems when that instance exists.
        /// </summary>
        [Tooltip("Starting gem/flash balance (default: 500 from backend)")]
        [SerializeField] private int startingGems = 500;

        [Header("API Configuration")]
        [SerializeField] private APIConfig apiConfig;

        [Header("Skip Intro")]
        [SerializeField] private Button skipIntroButton;
        [SerializeField] private GameObject skipIntroOverlayPrefab;

        /// <summary>
        /// Handle of the running typewriter, kept so SkipTypewriter and OnDestroy can stop it; each
        /// new typewriter overwrites it.
        /// </summary>
        private Coroutine typewriterCoroutine;
        private bool speech1Complete = false;
        private bool atmComplete = false;

        // Track actual balances for analytics
        private long actualChips = 0;
        /// <summary>
        /// Set once in Initialize along with actualChips, then passed to the ATM animation and
        /// attached to every analytics event.
        /// </summary>
        private long actualGems = 0;

        // API clients
        private AuthAPIClient authAPI;

        // Typewriter state
        private bool isTyping;
        /// <summary>
        /// Full text of the line being typed, written out in one go when a tap skips.
        /// </summary>
        private string currentFullMessage = "";
        /// <summary>
        /// Callback for the line being typed; it is cleared before it runs so it fires once.
        /// </summary>
        private System.Action currentOnComplete;

        /// <summary>
        /// Unity runs OnEnable before Start, so the ATM and button listeners are already attached
        /// when the sequence begins.
        /// </summary>
        private void Start()
        {
            Initialize();
        }

        /// <summary>
        /// Listeners are added here and removed in OnDisable, so a disable/enable cycle never
        /// leaves duplicate handlers.
        /// </summary>
        private void OnEnable()
        {
            if (atmDisplay != null)
            {
                atmDisplay.OnTransactionCompleted.AddListener(OnATMTransactionCompleted);
                atmDisplay.OnInfoDisplayed.AddListener(OnATMInfoDisplayed);
            }

            if (continueButton != null)
            {
                continueButton.onClick.AddListener(OnContinueButtonPressed);
            }

            if (skipIntroButton != null)
            {
                skipIntroButton.onClick.AddListener(OnSkipIntroClicked);
            }
        }

        private void OnDisable()
        {
            if (atmDisplay != null)
            {
                atmDisplay.OnTransactionCompleted.RemoveListener(OnATMTransactionCompleted);
                atmDisplay.OnInfoDisplayed.RemoveListener(OnATMInfoDisplayed);
            }

            if (continueButton != null)
            {
                continueButton.onClick.RemoveListener(OnContinueButtonPressed);
            }

            if (skipIntroButton != null)
            {
                skipIntroButton.onClick.RemoveListener(OnSkipIntroClicked);
            }
        }

        /// <summary>
        /// Stops the looping audio and the typewriter so nothing keeps playing or writing to the
        /// text after teardown.
        /// </summary>
        private void OnDestroy()
        {
            // Stop ambient sound
            if (atmAmbientSound != null && atmAmbientSound.isPlaying)
            {
                atmAmbientSound.Stop();
            }

            // Stop typing sound
            if (typingSound != null && typingSound.isPlaying)
            {
                typingSound.Stop();
            }

            if (typewriterCoroutine != null)
            {
                StopCoroutine(typewriterCoroutine);
                typewriterCoroutine = null;
            }
        }

        /// <summary>
        /// The overlay is made opaque before the first frame renders, and the balances are read
        /// before the fade starts because the ATM and analytics steps use them later.
        /// </summary>
        private void Initialize()
        {
            // Initialize API client
            InitializeAPIClient();

            // Initialize black overlay
            if (blackOverlay != null)
            {
                blackOverlay.color = Color.black;
                // Raycasts are off so the overlay never blocks taps or button clicks while it
                // fades.
                blackOverlay.raycastTarget = false;
            }

            // Hide continue button initially
            if (continueButton != null)
            {
                continueButton.gameObject.SetActive(false);
            }

            // Show speech bubble with empty text
            if (speechText != null)
            {
                speechText.text = "";
            }
            if (speechBubble != null)
            {
                speechBubble.SetActive(true);
            }

            // Play ATM ambient sound
            if (atmAmbientSound != null)
            {
                atmAmbientSound.loop = true;
                atmAmbientSound.Play();
            }

            // Initialize actual values from PlayerDataManager (or use defaults)
            actualChips = startingChips;
            actualGems = startingGems;

            // Get actual balance from PlayerDataManager if available
            if (PlayerDataManager.Instance != null)
            {
                // Example: the defaults give 10000 and 500, but a PlayerDataManager reporting
                // 12000 chips makes the ATM credit 12000.
                actualChips = PlayerDataManager.Instance.Balance;
                actualGems = PlayerDataManager.Instance.Gems;
            }
            else
            {
                Log.W("[WelcomeScene3] PlayerDataManager not found, using default starting balances");
            }

            // Start with fade-in from black
            StartCoroutine(FadeInFromBlack());
        }

        /// <summary>
        /// Tries the serialized config, then a Resources asset named APIConfig. If both are
        /// missing, authAPI stays null and TransitionToNextScene takes its local-only branch.
        /// </summary>
        private void InitializeAPIClient()
        {
            if (apiConfig == null)
            {
                apiConfig = Resources.Load<APIConfig>("APIConfig");
            }

            if (apiConfig == null)
            {
                Log.E("[WelcomeScene3] APIConfig not found! Welcome completion will not be saved to server.");
                return;
            }

            authAPI = new AuthAPIClient(apiConfig);

            // Get auth tokens (use tuple deconstruction)
            (string token, string refresh, string refreshExp) = SecureStorage.LoadAuthTokens();
            // Tokens are attached only when an access token exists; otherwise the client is still
            // created, just without them.
            if (!string.IsNullOrEmpty(token))
            {
                authAPI.UserToken = token;
                authAPI.RefreshToken = refresh;
            }
            else
            {
                Log.W("[WelcomeScene3] No auth tokens found - welcome completion may not save");
            }
        }

        /// <summary>
        /// Interpolates the alpha from 1 to 0 over fadeInDuration, then starts the first line; with
        /// no overlay the speech begins immediately.
        /// </summary>
        private IEnumerator FadeInFromBlack()
        {
            if (blackOverlay == null)
            {
                StartSpeechSequence();
                yield break;
            }

            float elapsed = 0f;

            // Fade black overlay to transparent to reveal scene
            while (elapsed < fadeInDuration)
            {
                elapsed += Time.deltaTime;
                // Example: with a 0.5 s duration and 0.25 s elapsed, progress is 0.5 and alpha
                // 0.5; Clamp01 keeps the last frame at exactly 0 even when deltaTime overshoots.
                float progress = Mathf.Clamp01(elapsed / fadeInDuration);
                float alpha = Mathf.Lerp(1f, 0f, progress);
                blackOverlay.color = new Color(0f, 0f, 0f, alpha);
                yield return null;
            }

            // Covers a zero duration, where the loop never runs, before the overlay is switched
            // off.
            blackOverlay.color = new Color(0f, 0f, 0f, 0f);
            blackOverlay.gameObject.SetActive(false);

            // Start speech sequence
            StartSpeechSequence();
        }

        /// <summary>
        /// Storing the handle lets a tap stop this coroutine mid-line.
        /// </summary>
        private void StartSpeechSequence()
        {
            // Start first speech bubble
            typewriterCoroutine = StartCoroutine(TypewriterEffect(speechText1, OnSpeech1Complete));
        }

        /// <summary>
        /// Passes zero as the current balances and the player's balances as credits, so the display
        /// starts from nothing and adds the full amounts.
        /// </summary>
        private void StartATMAnimation(long chips, long gems)
        {
            // Start ATM animation sequence immediately (no delay)
            if (atmDisplay != null)
            {
                // Start animation sequence with actual balance numbers (not 0 to 0)
                atmDisplay.DisplayTransaction(
                    currentChips: 0L,
                    currentFlash: 0L,
                    creditChips: chips,
                    creditFlash: gems
                );
            }
            else
            {
                Log.E("[WelcomeScene3] ATMDisplay not assigned!");
            }
        }

        /// <summary>
        /// If speechText is missing, the callback runs at once so the sequence still moves on to
        /// the ATM and the button. Otherwise the state is recorded first so SkipTypewriter can
        /// finish the line, then one character is appended per wait. An empty message goes straight
        /// to completion.
        /// </summary>
        private IEnumerator TypewriterEffect(string message, System.Action onComplete)
        {
            if (speechText == null)
            {
                Log.E("[WelcomeScene3] Speech text field is null for typewriter effect");
                onComplete?.Invoke();
                yield break;
            }

            isTyping = true;
            currentFullMessage = message;
            currentOnComplete = onComplete;

            // Start typing sound
            if (typingSound != null)
            {
                typingSound.loop = true;
                typingSound.Play();
            }

            // Clear text
            speechText.text = "";

            // Type out character by character
            for (int i = 0; i < message.Length; i++)
            {
                // Check if skip requested
                if (!isTyping)
                {
                    // Guard for the case where isTyping was cleared elsewhere; a skip normally
                    // also stops this coroutine outright.
                    yield break; // Exit coroutine, skip was triggered
                }

                speechText.text += message[i];
                // WaitForSeconds uses scaled time, so a zero timeScale would stall the typing.
                yield return new WaitForSeconds(typeSpeed);
            }

            CompleteTypewriter();
        }

        /// <summary>
        /// Shared end point for both a natural finish and a skip: stops the typing sound and fires
        /// the stored callback.
        /// </summary>
        private void CompleteTypewriter()
        {
            isTyping = false;

            // Stop typing sound
            if (typingSound != null && typingSound.isPlaying)
            {
                typingSound.Stop();
            }

            // Call completion callback
            if (currentOnComplete != null)
            {
                // The callback is detached before it runs. If it started another typewriter
                // synchronously, clearing it afterwards would erase that typewriter's callback,
                // and a second call here finds nothing to fire.
                var temp = currentOnComplete;
                currentOnComplete = null;
                temp();
            }
        }

        /// <summary>
        /// Does nothing unless a line is mid-typing, so stray taps after a line ends are ignored.
        /// </summary>
        private void SkipTypewriter()
        {
            if (!isTyping || speechText == null)
            {
                return;
            }

            // Stop coroutine
            if (typewriterCoroutine != null)
            {
                StopCoroutine(typewriterCoroutine);
                typewriterCoroutine = null;
            }

            // Show full message immediately
            speechText.text = currentFullMessage;

            // Complete
            CompleteTypewriter();
        }

        private void Update()
        {
            // Skip typewriter on tap/click
            if (isTyping)
            {
                // Any press anywhere counts, including the press that begins a click on the
                // skip-intro button.
                if (Input.GetMouseButtonDown(0) || (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Began))
                {
                    HapticsManager.Instance?.TriggerSelectionFeedback();
                    SkipTypewriter();
                }
            }
        }

        /// <summary>
        /// Runs when the first line finishes or is skipped; the ATM then starts half a second
        /// later.
        /// </summary>
        private void OnSpeech1Complete()
        {
            speech1Complete = true;

            // Start ATM animation sequence after a brief pause
            StartCoroutine(StartATMAfterDelay());
        }

        /// <summary>
        /// Uses the balances captured in Initialize; the pause is in scaled time.
        /// </summary>
        private IEnumerator StartATMAfterDelay()
        {
            // Brief pause before ATM runs
            yield return new WaitForSeconds(0.5f);

            // Start ATM animation sequence now
            StartATMAnimation(actualChips, actualGems);
        }

        /// <summary>
        /// Last link of the chain: the continue button appears only after the second line is typed
        /// or skipped.
        /// </summary>
        private void OnSpeech2Complete()
        {
            // Show continue button after speech2 completes
            if (continueButton != null)
            {
                continueButton.gameObject.SetActive(true);
            }
        }

        private void OnATMInfoDisplayed()
        {
            // Don't start speech2 yet - wait for transaction to complete
        }

        /// <summary>
        /// Fires when the ATM reports its transaction finished. It replaces the stored handle with
        /// the second typewriter, which ends in OnSpeech2Complete.
        /// </summary>
        private void OnATMTransactionCompleted()
        {
            atmComplete = true;

            // Start speech2 typing when balance counting finishes
            typewriterCoroutine = StartCoroutine(TypewriterEffect(speechText2, OnSpeech2Complete));
        }

        /// <summary>
        /// The ambient sound is stopped here because with a server client the scene change only
        /// happens after the reply arrives.
        /// </summary>
        private void OnContinueButtonPressed()
        {
            // Play button click SFX
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-click-mk.ogg", 1f);
            }

            // Trigger haptic feedback
            HapticsManager.Instance?.TriggerSelectionFeedback();

            // Stop ambient sound
            if (atmAmbientSound != null && atmAmbientSound.isPlaying)
            {
                atmAmbientSound.Stop();
            }

            // Transition to next scene (ATM is the final step)
            TransitionToNextScene();
        }

        /// <summary>
        /// Stops the ambient sound and hands off to a SkipIntroController on a newly created
        /// overlay; without the prefab, only the sound stops and the scene stays. This path skips
        /// the completion tracking and the server call in TransitionToNextScene.
        /// </summary>
        private void OnSkipIntroClicked()
        {
            AudioManager.Instance?.PlaySFX("button-click-mk.ogg", 1f);
            HapticsManager.Instance?.TriggerSelectionFeedback();

            if (atmAmbientSound != null && atmAmbientSound.isPlaying)
                atmAmbientSound.Stop();

            if (skipIntroOverlayPrefab != null)
            {
                var overlay = Instantiate(skipIntroOverlayPrefab);
                var skipCtrl = overlay.GetComponent<SkipIntroController>();
                skipCtrl?.Execute("atm", SkipDestination.Poker);
            }
        }

        /// <summary>
        /// Step 4 is tracked first, then completion is sent to the server if a client exists. Both
        /// outcomes of the call track completion and navigate inside the callback, so the scene
        /// stays until the reply. Only success sets the local welcome flag and clears the signup
        /// flag. Without a client, the local flags are set and navigation happens immediately.
        /// </summary>
        private void TransitionToNextScene()
        {
            // Track completion for this step (ATM/Balances is step 4)
            TrackWelcomeStepCompleted(4, "atm_balances");

            // Call API to mark welcome as completed
            if (authAPI != null)
            {
                authAPI.MarkWelcomeCompleted((success, message) =>
                {
                    if (success)
                    {
                        // Final completion event
                        TrackWelcomeCompleted();

                        // Mark welcome as completed in PlayerDataManager and clear signup flag
                        if (PlayerDataManager.Instance != null)
                        {
                            PlayerDataManager.Instance.SetWelcomeCompleted();
                            PlayerDataManager.Instance.ClearSignupFlag();
                        }
                    }
                    else
                    {
                        Log.W($"[WelcomeScene3] Failed to save welcome_completed to server: {message}");
                        // Still track completion even if API fails (non-critical)
                        TrackWelcomeCompleted();
                    }

                    // Proceed to MainHub directly (do NOT chain to other intros)
                    NavigateToMainHub();
                });
            }
            else
            {
                Log.W("[WelcomeScene3] AuthAPIClient not available - welcome_completed not saved to server");
                TrackWelcomeCompleted();
                // Mark as completed in PlayerDataManager anyway for local session and clear signup flag
                if (PlayerDataManager.Instance != null)
                {
                    PlayerDataManager.Instance.SetWelcomeCompleted();
                    PlayerDataManager.Instance.ClearSignupFlag();
                }

                // Proceed to MainHub (do NOT chain to other intros)
                NavigateToMainHub();
            }
        }

        /// <summary>
        /// Sends the step number, step name and captured balances as event properties; does nothing
        /// if the AmplitudeManager instance is absent.
        /// </summary>
        private void TrackWelcomeStepCompleted(int stepNumber, string stepName)
        {
            var amplitude = AmplitudeManager.Instance;
            amplitude?.TrackEvent("welcome_step_completed", new System.Collections.Generic.Dictionary<string, object>
            {
                { "step_number", stepNumber },
                { "step_name", stepName },
                { "starting_chips", actualChips },
                { "starting_gems", actualGems }
            });
        }

        /// <summary>
        /// Runs on every path through TransitionToNextScene, so the two permission requests below
        /// are made whether or not the server call succeeded.
        /// </summary>
        private void TrackWelcomeCompleted()
        {
            var amplitude = AmplitudeManager.Instance;
            amplitude?.TrackEvent("welcome_completed", new System.Collections.Generic.Dictionary<string, object>
            {
                { "starting_chips", actualChips },
                { "starting_gems", actualGems }
            });

            WonderPushManager.Instance?.RequestPermissionFromWelcomeIntro();
            AppsFlyerManager.Instance?.RequestTrackingAuthorization();
        }

        /// <summary>
        /// Loads MainHub through SceneTransitionManager; if that manager is absent, only an error
        /// is logged and the player stays on this scene.
        /// </summary>
        private void NavigateToMainHub()
        {
            var streakPopupManager = LoginStreakPopupManager.Instance;

            if (SceneTransitionManager.Instance != null)
            {
                SceneTransitionManager.Instance.LoadScene("MainHub", false);
            }
            else
            {
                Log.E("[WelcomeScene3] SceneTransitionManager not found!");
            }
        }
    }
}
