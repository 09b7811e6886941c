using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using LorlaVo.API;
using LorlaVo.Storage;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controls Welcome Scene 2 with speech bubbles and typewriter effect (Step 2: Name Entry)
    /// </summary>
    public class WelcomeScene2Controller : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private EditNamePopup editNamePopup;
        [SerializeField] private TextMeshProUGUI welcomeText;
        [SerializeField] private Button continueButton;

        [Header("Speech Bubble References")]
        [SerializeField] private GameObject speechBubble;
        [SerializeField] private TextMeshProUGUI avatarSpeechText1; // First speech
        [SerializeField] private TextMeshProUGUI avatarSpeechText2; // Second speech
        
        [Header("Speech Settings")]
        [SerializeField] private float typeSpeed = 0.03f; // Seconds per character
        [SerializeField] private string speechText1 = "Hi there, I'm Betty, the Paradise City MC and welcome to Paradise City. Fill out your driver's license. If you want to stay under the radar you can use the randomizer dice to choose a first name, nickname and surname.";
        [SerializeField] private string speechText2 = "Great! Now click the button below to continue.";
        
        [Header("Input Field References")]
        [SerializeField] private TMP_InputField firstNameInput;
        [SerializeField] private TMP_InputField nicknameInput;
        [SerializeField] private TMP_InputField surnameInput;
        
        [Header("Fade Settings")]
        [SerializeField] private Image blackOverlay;
        [SerializeField] private float fadeInDuration = 0.5f;
        
        [Header("Audio")]
        [SerializeField] private AudioSource driverLicenseSound; // Sound when driver's license appears
        [SerializeField] private AudioSource typingSound; // Typing sound - loops while text is being revealed
        
        [Header("API Configuration")]
        [SerializeField] private APIConfig apiConfig;
        
        [Header("Skip Intro")]
        [SerializeField] private Button skipIntroButton;
        [SerializeField] private GameObject skipIntroOverlayPrefab;
        
        private Coroutine typewriterCoroutine;
        private string currentFullMessage = "";
        private bool allFieldsFilled = false;
        private bool speech1Complete = false;
        private bool speech2Complete = false;
        private bool isMonitoringFields = false; // Track when to start monitoring fields
        private bool isTyping = false;
        private TextMeshProUGUI currentTextField;
        private System.Action currentOnComplete;
        
        // API Client
        private AvatarAPIClient avatarAPI;
        private string pendingFirstName;
        private string pendingSurname;
        private string pendingNickname;
        private string pendingDisplayName;
        private bool isWaitingForProfileUpdate = false;
        
        private void Start()
        {
            // Initialize API client first, then scene
            InitializeAPIClient();
            Initialize();
        }
        
        /// <summary>
        /// Initialize API client with config and auth
        /// </summary>
        private void InitializeAPIClient()
        {
            // Try to load APIConfig if not assigned
            if (apiConfig == null)
            {
                // Falls back to a Resources asset named "APIConfig" when nothing is assigned in
                // the inspector; if neither exists, avatarAPI stays null and Continue saves
                // locally only.
                apiConfig = Resources.Load<APIConfig>("APIConfig");
            }
            
            if (apiConfig == null)
            {
                Log.E("[WelcomeScene2] APIConfig not found! Name will not be saved to server.");
                return;
            }
            
            // Create API client
            avatarAPI = new AvatarAPIClient(apiConfig);
            
            // Get auth token from secure storage
            var (idToken, refreshToken, playerID) = SecureStorage.LoadAuthTokens();
            // An empty or missing token still builds the client, so UpdateProfile is still called
            // and the outcome arrives through the failure events.
            if (!string.IsNullOrEmpty(idToken))
            {
                avatarAPI.UserToken = idToken;
            }
            else
            {
                Log.W("[WelcomeScene2] No auth token found - profile save will fail");
            }
            
            // Subscribe to API events
            avatarAPI.OnUpdateProfileSuccess.AddListener(OnProfileUpdateSuccess);
            // These listeners are attached once here in Start, but OnDisable removes them; after a
            // disable/enable cycle the API events no longer reach this controller, since OnEnable
            // does not re-add them.
            avatarAPI.OnUpdateProfileFailed.AddListener(OnProfileUpdateFailed);
            avatarAPI.OnDisplayNameTaken.AddListener(OnDisplayNameTaken);
            avatarAPI.OnNameRejected.AddListener(OnNameRejected);
        }
        
        /// <summary>
        /// OnEnable runs before Start, so button and field listeners exist before Initialize hides
        /// the buttons and before the API client exists.
        /// </summary>
        private void OnEnable()
        {
            if (editNamePopup != null)
            {
                editNamePopup.OnNameUpdateConfirmed.AddListener(OnNameConfirmed);
                editNamePopup.OnNameUpdateCancelled.AddListener(OnNameCancelled);
            }
            
            if (continueButton != null)
            {
                continueButton.onClick.AddListener(OnContinueButtonPressed);
            }

            if (skipIntroButton != null)
            {
                skipIntroButton.onClick.AddListener(OnSkipIntroClicked);
            }
            
            // Subscribe to input field changes
            if (firstNameInput != null)
            {
                firstNameInput.onValueChanged.AddListener(OnInputFieldChanged);
            }
            if (nicknameInput != null)
            {
                nicknameInput.onValueChanged.AddListener(OnInputFieldChanged);
            }
            if (surnameInput != null)
            {
                surnameInput.onValueChanged.AddListener(OnInputFieldChanged);
            }
        }
        
        private void OnDisable()
        {
            if (editNamePopup != null)
            {
                editNamePopup.OnNameUpdateConfirmed.RemoveListener(OnNameConfirmed);
                editNamePopup.OnNameUpdateCancelled.RemoveListener(OnNameCancelled);
            }
            
            if (continueButton != null)
            {
                continueButton.onClick.RemoveListener(OnContinueButtonPressed);
            }
            
            // Unsubscribe from input field changes
            if (firstNameInput != null)
            {
                firstNameInput.onValueChanged.RemoveListener(OnInputFieldChanged);
            }
            if (nicknameInput != null)
            {
                nicknameInput.onValueChanged.RemoveListener(OnInputFieldChanged);
            }
            if (surnameInput != null)
            {
                surnameInput.onValueChanged.RemoveListener(OnInputFieldChanged);
            }
            if (skipIntroButton != null)
            {
                skipIntroButton.onClick.RemoveListener(OnSkipIntroClicked);
            }
            
            // Unsubscribe from API events
            if (avatarAPI != null)
            {
                avatarAPI.OnUpdateProfileSuccess.RemoveListener(OnProfileUpdateSuccess);
                avatarAPI.OnUpdateProfileFailed.RemoveListener(OnProfileUpdateFailed);
                avatarAPI.OnDisplayNameTaken.RemoveListener(OnDisplayNameTaken);
                avatarAPI.OnNameRejected.RemoveListener(OnNameRejected);
            }
        }
        
        private void OnDestroy()
        {
            // Stop driver's license sound when changing scenes
            if (driverLicenseSound != null && driverLicenseSound.isPlaying)
            {
                driverLicenseSound.Stop();
            }
            
            // Stop typing sound when changing scenes
            if (typingSound != null && typingSound.isPlaying)
            {
                typingSound.Stop();
            }
            
            // Stop typewriter if it's still running
            if (typewriterCoroutine != null)
            {
                StopCoroutine(typewriterCoroutine);
                typewriterCoroutine = null;
            }
        }
        
        private void Initialize()
        {
            // Start with black overlay
            if (blackOverlay != null)
            {
                blackOverlay.color = Color.black;
                blackOverlay.raycastTarget = false;
            }
            
            // Hide continue button
            if (continueButton != null)
            {
                continueButton.gameObject.SetActive(false);
            }

            if (skipIntroButton != null)
                skipIntroButton.gameObject.SetActive(false);
            
            // Hide speech texts
            if (avatarSpeechText1 != null)
            {
                avatarSpeechText1.text = "";
            }
            if (avatarSpeechText2 != null)
            {
                avatarSpeechText2.text = "";
                avatarSpeechText2.gameObject.SetActive(false);
            }
            
            // Show speech bubble
            if (speechBubble != null)
            {
                speechBubble.SetActive(true); // Keep active but empty
            }
            
            // Hide welcome text initially
            if (welcomeText != null)
            {
                welcomeText.gameObject.SetActive(false);
            }
            
            // Start fade in from black
            StartCoroutine(FadeInFromBlack());
            
            // Play driver's license sound/video loop
            if (driverLicenseSound != null)
            {
                driverLicenseSound.loop = true;
                driverLicenseSound.Play();
            }
        }
        
        private IEnumerator FadeInFromBlack()
        {
            if (blackOverlay == null)
            {
                // No fade overlay - start speech immediately
                StartSpeechSequence();
                yield break;
            }
            
            float elapsed = 0f;
            
            while (elapsed < fadeInDuration)
            {
                elapsed += Time.deltaTime;
                float alpha = Mathf.Clamp01(elapsed / fadeInDuration);
                
                Color overlayColor = blackOverlay.color;
                overlayColor.a = Mathf.Lerp(1f, 0f, alpha);
                blackOverlay.color = overlayColor;
                
                yield return null;
            }
            
            // Ensure fully transparent
            Color finalColor = blackOverlay.color;
            finalColor.a = 0f;
            blackOverlay.color = finalColor;
            blackOverlay.gameObject.SetActive(false);
            
            // Start speech sequence
            StartSpeechSequence();
        }
        
        private void StartSpeechSequence()
        {
            // Start monitoring fields immediately so they can be filled during typewriter
            isMonitoringFields = true;
            // The coroutine handle is kept so a tap can stop exactly this typewriter; it is
            // overwritten when speech 2 starts, so only the latest typewriter can be skipped.
            typewriterCoroutine = StartCoroutine(TypewriterEffect(avatarSpeechText1, speechText1, OnSpeech1Complete));
        }
        
        private IEnumerator TypewriterEffect(TextMeshProUGUI textField, string message, Action onComplete)
        {
            if (textField == null)
            {
                Log.E("[WelcomeScene2] Text field is null for typewriter effect");
                onComplete?.Invoke();
                yield break;
            }
            
            // These fields let SkipTypewriter finish the same message and fire the same callback
            // from outside the coroutine.
            isTyping = true;
            currentFullMessage = message;
            currentTextField = textField;
            currentOnComplete = onComplete;
            
            // Show text field
            textField.gameObject.SetActive(true);
            
            // Start typing sound loop (only plays while this coroutine is running)
            if (typingSound != null)
            {
                typingSound.loop = true;
                typingSound.Play();
            }
            
            // Reveal text character by character
            textField.text = "";
            for (int i = 0; i < message.Length; i++)
            {
                if (!isTyping)
                {
                    // Skipped - should not reach here as skip handler stops the coroutine
                    yield break;
                }
                
                // Appending one character each step rebuilds the string, so cost grows with
                // message length; fine for short speeches.
                textField.text += message[i];
                // At the default 0.03 s per character, a 200-character speech takes about 6
                // seconds; WaitForSeconds uses scaled time, so a zero time scale pauses typing.
                yield return new WaitForSeconds(typeSpeed);
            }
            
            // Text complete naturally - call completion handler
            CompleteTypewriter();
        }
        
        private void CompleteTypewriter()
        {
            isTyping = false;
            
            // Stop typing sound immediately
            if (typingSound != null && typingSound.isPlaying)
            {
                typingSound.Stop();
            }
            
            // Call the onComplete callback
            Action callback = currentOnComplete;
            currentOnComplete = null;
            callback?.Invoke();
        }
        
        private void SkipTypewriter()
        {
            // Guards against taps when nothing is typing, which also keeps a tap during the fade
            // or after speech 2 from doing anything.
            if (!isTyping || currentTextField == null)
            {
                return;
            }
            
            // Stop the typewriter coroutine
            if (typewriterCoroutine != null)
            {
                StopCoroutine(typewriterCoroutine);
                typewriterCoroutine = null;
            }
            
            // Immediately set the full text (ensures it's complete)
            currentTextField.text = currentFullMessage;
            
            // Complete the typewriter effect
            CompleteTypewriter();
        }
        
        private void Update()
        {
            // Handle speech bubble skip
            if (isTyping && (Input.GetMouseButtonDown(0) || (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Began)))
            {
                HapticsManager.Instance?.TriggerSelectionFeedback();
                SkipTypewriter();
            }
        }
        
        private void OnSpeech1Complete()
        {
            speech1Complete = true;
            
            // Check fields now (they may have been filled during typewriter effect)
            CheckAllFieldsFilled();
        }
        
        private void OnSpeech2Complete()
        {
            speech2Complete = true;
            
            // Show continue button
            if (continueButton != null)
            {
                continueButton.gameObject.SetActive(true);
            }

            if (skipIntroButton != null)
                skipIntroButton.gameObject.SetActive(true);
        }
        
        private void OnInputFieldChanged(string value)
        {
            // Only check once monitoring has started
            if (!isMonitoringFields)
            {
                return; // Ignore changes before speech 1 starts
            }
            
            // Check if all fields are filled and speech 1 is complete
            CheckAllFieldsFilled();
        }
        
        private void CheckAllFieldsFilled()
        {
            // Only check if we haven't already triggered speech 2
            if (allFieldsFilled)
            {
                return;
            }
            
            // Only check after speech 1 is complete
            if (!speech1Complete)
            {
                return; // Don't trigger speech 2 until speech 1 is done
            }
            
            // Whitespace-only input counts as empty here, matching the trimmed check done on
            // Continue.
            bool firstNameFilled = firstNameInput != null && !string.IsNullOrWhiteSpace(firstNameInput.text);
            bool nicknameFilled = nicknameInput != null && !string.IsNullOrWhiteSpace(nicknameInput.text);
            bool surnameFilled = surnameInput != null && !string.IsNullOrWhiteSpace(surnameInput.text);
            
            if (firstNameFilled && nicknameFilled && surnameFilled)
            {
                // Wait for any random name animation to complete before showing Speech 2
                if (editNamePopup != null && editNamePopup.IsAnimating)
                {
                    // Wait for animation to complete, then show speech 2
                    StartCoroutine(WaitForAnimationThenTriggerSpeech2());
                }
                else
                {
                    TriggerSpeech2();
                }
            }
        }
        
        private IEnumerator WaitForAnimationThenTriggerSpeech2()
        {
            // Wait for animation to complete
            while (editNamePopup != null && editNamePopup.IsAnimating)
            {
                yield return new WaitForSeconds(0.1f);
            }
            
            // Small additional delay for UI to update
            yield return new WaitForSeconds(0.3f);
            
            if (!allFieldsFilled) // Check flag in case TriggerSpeech2 was called elsewhere
            {
                TriggerSpeech2();
            }
        }
        
        private void TriggerSpeech2()
        {
            // Set first so any pending WaitForAnimation waiter or later field change sees speech 2
            // as already started.
            allFieldsFilled = true;
            
            // Hide first speech text
            if (avatarSpeechText1 != null)
            {
                avatarSpeechText1.gameObject.SetActive(false);
            }
            
            // Start second speech
            if (avatarSpeechText2 != null)
            {
                avatarSpeechText2.gameObject.SetActive(true);
            }
            
            typewriterCoroutine = StartCoroutine(TypewriterEffect(avatarSpeechText2, speechText2, OnSpeech2Complete));
        }
        
        private void OnContinueButtonPressed()
        {
            // Play button click sound
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-click-mk.ogg");
            }
            
            // Trigger haptic feedback for button press
            HapticsManager.Instance?.TriggerSelectionFeedback();
            
            if (editNamePopup != null)
            {
                // Validate and save the names before proceeding
                ValidateAndSaveNames();
            }
            else
            {
                Log.E("[WelcomeScene2] EditNamePopup not assigned!");
            }
        }
        
        /// <summary>
        /// Validate names and save to backend, then proceed to next scene
        /// Now includes all three input fields: First Name, Nickname, Surname
        /// </summary>
        private void ValidateAndSaveNames()
        {
            // Blocks repeated Continue presses from sending a second UpdateProfile while one is in
            // flight.
            if (isWaitingForProfileUpdate)
            {
                Log.W("[WelcomeScene2] Already waiting for profile update");
                return;
            }
            
            // Get all three names from the input fields
            string firstName = firstNameInput != null ? firstNameInput.text.Trim() : "";
            string surname = surnameInput != null ? surnameInput.text.Trim() : "";
            string nickname = nicknameInput != null ? nicknameInput.text.Trim() : "";
            
            // Validate all names are filled
            if (string.IsNullOrEmpty(firstName) || string.IsNullOrEmpty(surname) || string.IsNullOrEmpty(nickname))
            {
                Log.W("[WelcomeScene2] All fields must be filled");
                return; // Don't proceed until all fields are filled
            }
            
            // Validate each name:
            // 1. Check each name individually first (so we can show specific prompt for exactly what's wrong)
            if (!ProfanityFilter.ValidateName(firstName, out string firstNameError))
            {
                OnNameRejected(firstNameError);
                return; // Show prompt: "That first name is not allowed" only - don't check other names
            }
            
            if (!ProfanityFilter.ValidateName(nickname, out string nicknameError))
            {
                OnNameRejected(nicknameError);
                return; // Show prompt: "That nickname is not allowed" only - don't check other names
            }
            
            if (!ProfanityFilter.ValidateName(surname, out string surnameError))
            {
                OnNameRejected(surnameError);
                return; // Show prompt: "That last name is not allowed" only - don't check other names
            }
            
            // Only check the full name if all individual names are valid
            if (ProfanityFilter.ContainsProfanity($"{firstName} {nickname} {surname}"))
            {
                OnNameRejected("That name isn't allowed. Please choose another.");
                return;
            }
            
            // Construct display name for storage
            string displayName = $"{firstName} \"{nickname}\" {surname}";
            
            // Store pending names
            pendingFirstName = firstName;
            pendingSurname = surname;
            pendingNickname = nickname;
            pendingDisplayName = displayName;
            
            // Update local storage immediately
            if (PlayerDataManager.Instance != null)
            {
                // The local save happens before the server call, so the names stay stored locally
                // even if the server rejects them or reports the display name as taken.
                PlayerDataManager.Instance.UpdateNameData(firstName, surname, nickname, displayName);
            }
            
            // Save to backend first
            if (avatarAPI != null)
            {
                isWaitingForProfileUpdate = true;
                avatarAPI.UpdateProfile(firstName, surname, nickname, displayName);
            }
            else
            {
                Log.W("[WelcomeScene2] AvatarAPIClient not initialized - name not saved to backend!");
                // Fallback: Proceed without API save (shouldn't happen, but be safe)
                OnNameConfirmed(firstName, surname, nickname, displayName);
            }
        }
        
        private void OnProfileUpdateSuccess(string firstName, string surname, string nickname, string displayName)
        {
            isWaitingForProfileUpdate = false;
            // Proceed to next scene after backend update succeeds
            OnNameConfirmed(pendingFirstName, pendingSurname, pendingNickname, pendingDisplayName);
        }
        
        private void OnProfileUpdateFailed(string errorMessage)
        {
            Log.E($"[WelcomeScene2] Failed to save profile to backend: {errorMessage}");
            isWaitingForProfileUpdate = false;
            
            // Still proceed - name is saved locally, backend will sync on next session
            Log.W("[WelcomeScene2] Proceeding despite API failure - name saved locally only");
            // A server failure still advances to avatar selection; only a rejection or a taken
            // display name keeps the player here.
            OnNameConfirmed(pendingFirstName, pendingSurname, pendingNickname, pendingDisplayName);
        }
        
        private void OnDisplayNameTaken(string message)
        {
            Log.W($"[WelcomeScene2] Display name taken - staying on screen: {message}");
            isWaitingForProfileUpdate = false;
            // Show error inline - do NOT proceed to next scene
            string errorMessage = !string.IsNullOrEmpty(message) 
                ? message
                : "That name is already taken. Please change one of your names and try again.";
            
            // Display error in the speech text (so WelcomeScene2 keeps its own text intact)
            if (avatarSpeechText2 != null)
            {
                // Errors reuse the speech 2 text field, replacing its message; if a typewriter is
                // still running into that field it will keep appending characters.
                avatarSpeechText2.gameObject.SetActive(true);
                avatarSpeechText2.text = errorMessage;
            }
            // User can modify name and try again
        }
        
        private void OnNameRejected(string message)
        {
            Log.W($"[WelcomeScene2] Name rejected - staying on screen: {message}");
            // Clearing the wait flag lets the player edit and press Continue again.
            isWaitingForProfileUpdate = false;
            // Show error inline - do NOT proceed to next scene
            string errorMessage = !string.IsNullOrEmpty(message) 
                ? message 
                : "That name isn't allowed. Please change one of your names and try again.";
            
            // Display error in the speech text (so WelcomeScene2 keeps its own text intact)
            if (avatarSpeechText2 != null)
            {
                avatarSpeechText2.gameObject.SetActive(true);
                avatarSpeechText2.text = errorMessage;
            }
            // User can modify name and try again
        }
        
        private void OnSkipIntroClicked()
        {
            // Skipping is ignored while a save is in flight so the scene is not left twice.
            if (isWaitingForProfileUpdate) return;
            
            // Play button click sound
            AudioManager.Instance?.PlaySFX("button-click-mk.ogg");
            HapticsManager.Instance?.TriggerSelectionFeedback();
            
            // Stop driver's license sound
            if (driverLicenseSound != null && driverLicenseSound.isPlaying)
            {
                driverLicenseSound.Stop();
            }
            
            string firstName = firstNameInput != null ? firstNameInput.text.Trim() : "";
            string surname = surnameInput != null ? surnameInput.text.Trim() : "";
            string nickname = nicknameInput != null ? nicknameInput.text.Trim() : "";
            
            // Partial names are not saved on skip; all three trimmed fields must be non-empty
            // before local storage is updated.
            if (!string.IsNullOrEmpty(firstName) && !string.IsNullOrEmpty(surname) && !string.IsNullOrEmpty(nickname))
            {
                string displayName = $"{firstName} \"{nickname}\" {surname}";
                PlayerDataManager.Instance?.UpdateNameData(firstName, surname, nickname, displayName);
            }
            
            if (skipIntroOverlayPrefab != null)
            {
                var overlayInstance = Instantiate(skipIntroOverlayPrefab);
                var overlay = overlayInstance.GetComponent<SkipIntroController>();
                // The overlay instance takes over navigation; the names are not validated or sent
                // to the server on this path.
                overlay?.Execute("name_entry", SkipDestination.Poker);
            }
        }

        private void OnNameConfirmed(string firstName, string surname, string nickname, string displayName)
        {
            // Analytics are sent before the scene load so the step is recorded even if the
            // transition manager is missing.
            TrackWelcomeStepCompleted(2, "name_entry");
            // Stop driver's license sound loop (video)
            if (driverLicenseSound != null && driverLicenseSound.isPlaying)
            {
                driverLicenseSound.Stop();
            }
            
            // Transition to avatar selection scene
            if (SceneTransitionManager.Instance != null)
            {
                // Without a SceneTransitionManager the player stays on this screen after a
                // successful save.
                SceneTransitionManager.Instance.LoadScene("WelcomeAvatarSelection", fadeEffect: false);
            }
            else
            {
                Log.E("[WelcomeScene2] SceneTransitionManager not found!");
            }
        }

        private void TrackWelcomeStepCompleted(int stepNumber, string stepName)
        {
            var parameters = new System.Collections.Generic.Dictionary<string, object>
            {
                { "step_number", stepNumber },
                { "step_name", stepName }
            };

            if (editNamePopup != null)
            {
                // The random-name usage fields are added only when the popup is assigned;
                // otherwise the event carries just step number and name.
                parameters["used_random_name"] = editNamePopup.UsedAnyRandomName;
                parameters["random_buttons_used_count"] = editNamePopup.RandomNameButtonsUsedCount;
                parameters["used_random_first_name"] = editNamePopup.UsedRandomFirstName;
                parameters["used_random_surname"] = editNamePopup.UsedRandomSurname;
                parameters["used_random_nickname"] = editNamePopup.UsedRandomNickname;
            }

            AmplitudeManager.Instance?.TrackEvent("welcome_step_completed", parameters);
        }
        
        /// <summary>
        /// Kept only as a listener target for the popup's cancel event; cancelling does nothing
        /// beyond logging.
        /// </summary>
        private void OnNameCancelled()
        {
            // In welcome flow, user can't cancel - they must confirm or edit
            Log.W("[WelcomeScene2] Name update cancelled - unexpected in welcome flow");
        }
    }
}
