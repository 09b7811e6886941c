/*
 * Runs the skip-intro flow. Execute records where the skip came from and which game to open,
 * builds API clients from the stored auth tokens, shows a blocking overlay with an animated
 * loading label, and starts a coroutine sequence. That sequence saves a random name if the player
 * has none, retrying with a new name for up to five attempts when the server reports it taken. It
 * then marks the welcome step complete on the server and locally, sends analytics and loads the
 * chosen game scene. Each server call is awaited by polling flags that its callbacks set, with a
 * five-second timeout after which the flow carries on anyway.
 */
using System.Collections;
using UnityEngine;
using TMPro;
using LorlaVo.Storage;
using LorlaVo.API;
using LorlaVo.Managers;
using LorlaVo.Utilities;

namespace LorlaVo.UI
{
    /// <summary>
    /// Selects the scene to load, the PlayerPrefs keys that get reset, the loading text and the
    /// analytics destination value; any value other than Blackjack is handled as Poker.
    /// </summary>
    public enum SkipDestination
    {
        Poker,
        Blackjack
    }

    /// <summary>
    /// Handles the skip intro flow with overlay and silent API call.
    /// </summary>
    public class SkipIntroController : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private TextMeshProUGUI loadingText;
        [SerializeField] private CanvasGroup canvasGroup;

        [Header("API Configuration")]
        [SerializeField] private APIConfig apiConfig;

        [Header("Settings")]
        [SerializeField] private float dotAnimationSpeed = 0.4f;

        /// <summary>
        /// Both clients stay null when InitializeAPIs finds no APIConfig; MarkWelcomeCompleted
        /// checks authAPI for null and then marks completion only locally.
        /// </summary>
        private AvatarAPIClient avatarAPI;
        private AuthAPIClient authAPI;
        private string skipSource;
        private SkipDestination skipDestination = SkipDestination.Poker;

        // Auto-generated profile info
        private string randomFirstName;
        private string randomSurname;
        private string randomNickname;
        /// <summary>
        /// Set by the avatar API callbacks and polled by SaveProfile, which clears all three at the
        /// start of each call; its wait ends as soon as any of them is true.
        /// </summary>
        private bool profileSaved = false;
        private bool profileFailed = false;
        private bool profileNameTaken = false;

        /// <summary>
        /// Set from the MarkWelcomeCompleted callback and cleared at the start of that method, so a
        /// result from an earlier run cannot end the new wait.
        /// </summary>
        private bool welcomeMarked = false;
        private bool welcomeFailed = false;

        /// <summary>
        /// Kept so OnDestroy can stop the dot loop, which never ends by itself.
        /// </summary>
        private Coroutine dotAnimCoroutine;

        /// <summary>
        /// Execute the skip intro flow.
        /// </summary>
        /// <param name="source">Source of the skip (title_screen, pause_menu, tutorial, etc.)</param>
        public void Execute(string source, SkipDestination destination = SkipDestination.Poker)
        {
            skipSource = source;
            skipDestination = destination;
            // Clients are built before the sequence starts because SaveProfile and
            // MarkWelcomeCompleted use them; the overlay is shown first so the label is in place
            // while the sequence waits on the server.
            InitializeAPIs();
            ShowOverlay();
            StartCoroutine(SkipIntroSequence());
        }

        private string GetLoadingBaseText()
        {
            // Shared by ShowOverlay and AnimateDots, so the first label and the animated frames
            // start from the same text.
            return skipDestination == SkipDestination.Blackjack
                ? "Seating you at a blackjack table"
                : "Seating you at a poker table";
        }

        private void InitializeAPIs()
        {
            // Load APIConfig
            if (apiConfig == null)
            {
                // Falls back to a resource named APIConfig when none is assigned in the inspector;
                // if that also fails, the method returns before creating any client.
                apiConfig = Resources.Load<APIConfig>("APIConfig");
            }

            if (apiConfig == null)
            {
                Log.E("[SkipIntro] APIConfig not found!");
                return;
            }

            // Get auth tokens
            var (userToken, refreshToken, _) = SecureStorage.LoadAuthTokens();

            // Initialize API clients
            avatarAPI = new AvatarAPIClient(apiConfig);
            authAPI = new AuthAPIClient(apiConfig);

            // Tokens are attached only when a user token exists; otherwise the clients are created
            // without credentials and only a warning is logged.
            if (!string.IsNullOrEmpty(userToken))
            {
                avatarAPI.UserToken = userToken;
                authAPI.UserToken = userToken;
                authAPI.RefreshToken = refreshToken;
            }
            else
            {
                Log.W("[SkipIntro] No auth token found");
            }
        }

        private void ShowOverlay()
        {
            // Show overlay with fade
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 1f;
                // Blocking raycasts makes the overlay swallow input meant for the UI underneath
                // while the flow runs.
                canvasGroup.blocksRaycasts = true;
            }

            // Set loading text
            if (loadingText != null)
            {
                loadingText.text = GetLoadingBaseText();
            }

            // Start dot animation
            dotAnimCoroutine = StartCoroutine(AnimateDots());
        }

        private IEnumerator SkipIntroSequence()
        {
            // Save random profile for skip users who have no name yet
            bool alreadyHasName = !string.IsNullOrEmpty(PlayerDataManager.Instance?.GetFirstName());
            // Only players without a first name get a generated one; a missing PlayerDataManager
            // yields null, which counts as having no name.
            if (!alreadyHasName)
            {
                const int MaxAttempts = 5;
                for (int attempt = 1; attempt <= MaxAttempts; attempt++)
                {
                    randomFirstName = RandomNameGenerator.GetRandomFirstName();
                    randomSurname = RandomNameGenerator.GetRandomSurname();
                    randomNickname = RandomNameGenerator.GetRandomNickname();
                    string displayName = RandomNameGenerator.FormatDisplayName(randomFirstName, randomNickname, randomSurname);

                    // Waiting for SaveProfile to finish lets the profileNameTaken check below see
                    // this attempt's result. Success, failure, rejection and timeout all stop the
                    // loop; only a taken name leads to a new name. After five collisions the loop
                    // ends and the flow continues with the last name already written to the local
                    // cache.
                    yield return StartCoroutine(SaveProfile(randomFirstName, randomSurname, randomNickname, displayName));

                    if (!profileNameTaken)
                    {
                        break;
                    }

                    Log.W($"[SkipIntro] Auto-generated name collided, regenerating (attempt {attempt})");
                }
            }

            // Mark welcome completed on server
            yield return StartCoroutine(MarkWelcomeCompleted());

            // Stop welcome music before entering the app
            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.StopMusic(fadeOut: true);
            }

            // Track welcome_skipped and welcome_completed
            TrackWelcomeSkipped();

            // Request tracking authorization after skip completes
            AppsFlyerManager.Instance?.RequestTrackingAuthorization();
            _ = LoginStreakPopupManager.Instance; // ensure singleton exists

            // Transition to gameplay scene directly (no API confirmation wait)
            // Reset selection so next return shows stake selection
            if (skipDestination == SkipDestination.Blackjack)
            {
                PlayerPrefs.SetInt("Blackjack_SelectedTableId", 0);
                // Saving before LoadScene writes the reset values to storage before the scene
                // changes.
                PlayerPrefs.Save();

                SceneTransitionManager.Instance.LoadScene("BlackjackScene");
            }
            else
            {
                PlayerPrefs.SetInt("Poker_SelectedTableId", 0);
                PlayerPrefs.SetInt("Poker_LastPlayedStake", 0);
                PlayerPrefs.Save();

                SceneTransitionManager.Instance.LoadScene("PokerScene");
            }
        }

        private IEnumerator SaveProfile(string firstName, string surname, string nickname, string displayName)
        {
            // Clearing the flags stops a name collision from the previous attempt from ending this
            // attempt's wait at once.
            profileSaved = false;
            profileFailed = false;
            profileNameTaken = false;

            // Update local cache
            PlayerDataManager.Instance?.UpdateNameData(firstName, surname, nickname, displayName);

            // Subscribe to callbacks
            avatarAPI.OnUpdateProfileSuccess.AddListener(OnProfileSaved);
            // A rejected name uses the same handler as a failure, so it ends the wait and is not
            // retried with a new name.
            avatarAPI.OnUpdateProfileFailed.AddListener(OnProfileFailed);
            avatarAPI.OnDisplayNameTaken.AddListener(OnProfileNameTaken);
            avatarAPI.OnNameRejected.AddListener(OnProfileFailed);

            // Call API to save profile
            avatarAPI.UpdateProfile(
                firstName,
                surname,
                nickname,
                displayName  // Send displayName so server can cache it
            );

            // Wait for completion with timeout
            float timeout = 5f;
            float elapsed = 0f;
            // Checks every frame; the wait ends on the first flag set or once the summed frame
            // times reach five seconds.
            while (!profileSaved && !profileFailed && !profileNameTaken && elapsed < timeout)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }

            // Unsubscribe
            avatarAPI.OnUpdateProfileSuccess.RemoveListener(OnProfileSaved);
            // Removing the listeners means a response that arrives after a timeout no longer
            // reaches these handlers or changes the flags.
            avatarAPI.OnUpdateProfileFailed.RemoveListener(OnProfileFailed);
            avatarAPI.OnDisplayNameTaken.RemoveListener(OnProfileNameTaken);
            avatarAPI.OnNameRejected.RemoveListener(OnProfileFailed);

            if (!profileSaved)
            {
                // A failed save does not stop the flow; the local cache already holds the name.
                Log.W("[SkipIntro] Profile save failed or timed out - proceeding anyway");
            }
        }

        private void OnProfileSaved(string firstName, string surname, string nickname, string displayName)
        {
            profileSaved = true;
        }

        private void OnProfileFailed(string error)
        {
            Log.W($"[SkipIntro] Profile save failed: {error}");
            profileFailed = true;
        }

        private void OnProfileNameTaken(string message)
        {
            Log.W($"[SkipIntro] Auto-generated name taken: {message}");
            profileNameTaken = true;
        }

        private IEnumerator MarkWelcomeCompleted()
        {
            welcomeMarked = false;
            welcomeFailed = false;

            if (authAPI == null)
            {
                Log.W("[SkipIntro] No AuthAPIClient - marking locally only");
                PlayerDataManager.Instance?.SetWelcomeCompleted();
                PlayerDataManager.Instance?.ClearSignupFlag();
                yield break;
            }

            // The callback sets exactly one of the two flags; the loop below polls them.
            authAPI.MarkWelcomeCompleted((success, message) =>
            {
                if (success)
                {
                    welcomeMarked = true;
                }
                else
                {
                    Log.W($"[SkipIntro] Failed to mark welcome completed: {message}");
                    welcomeFailed = true;
                }
            });

            // Wait for completion with timeout
            float timeout = 5f;
            float elapsed = 0f;
            while (!welcomeMarked && !welcomeFailed && elapsed < timeout)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }

            // Mark completed locally after the server response (or timeout fallback)
            PlayerDataManager.Instance?.SetWelcomeCompleted();
            PlayerDataManager.Instance?.ClearSignupFlag();
        }

        /// <summary>
        /// Sends two events. name_auto_generated is read from the first name stored at this point,
        /// after the save step, so it is true whenever any name is stored. starting_chips and
        /// starting_gems fall back to 10000 and 500 when no PlayerDataManager exists.
        /// </summary>
        private void TrackWelcomeSkipped()
        {
            // Track skip event
            AmplitudeManager.Instance?.TrackEvent("welcome_skipped", new System.Collections.Generic.Dictionary<string, object>
            {
                { "skip_source", skipSource },
                { "destination", skipDestination == SkipDestination.Blackjack ? "blackjack" : "poker" },
                { "name_auto_generated", !string.IsNullOrEmpty(PlayerDataManager.Instance?.GetFirstName()) }
            });

            // Track as completed with skip flag
            AmplitudeManager.Instance?.TrackEvent("welcome_completed", new System.Collections.Generic.Dictionary<string, object>
            {
                { "skipped", true },
                { "skip_source", skipSource },
                { "starting_chips", PlayerDataManager.Instance?.Balance ?? 10000 },
                { "starting_gems", PlayerDataManager.Instance?.Gems ?? 500 }
            });
        }

        private IEnumerator AnimateDots()
        {
            string baseText = GetLoadingBaseText();
            string[] dotFrames = { "", ".", "..", "..." };
            int frame = 0;

            while (true)
            {
                if (loadingText != null)
                {
                    loadingText.text = baseText + dotFrames[frame];
                }

                // Steps through the frames 0, 1, 2, 3, 0 and so on, so the label shows zero to
                // three dots. At the default 0.4 seconds per frame, one full cycle takes 1.6
                // seconds.
                frame = (frame + 1) % dotFrames.Length;
                yield return new WaitForSeconds(dotAnimationSpeed);
            }
        }

        private void OnDestroy()
        {
            // Cleanup coroutine
            if (dotAnimCoroutine != null)
            {
                StopCoroutine(dotAnimCoroutine);
            }
        }
    }
}
