/*
 * Plays an intro clip into a RenderTexture shown on a RawImage. It fades a black overlay away
 * before playback and back to black after the clip ends, then loads the next scene. Awake creates
 * the texture, and Start wires the player, display, buttons and overlay to it before launching the
 * PlayVideoSequence coroutine. That coroutine prepares the clip, fades in, plays, then polls two
 * flags each frame. The video callbacks set videoFinished and either button sets isNavigating, so
 * a button press cuts the sequence short without its outro fade.
 */
using System.Collections;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace LorlaVo.UI
{
    /// <summary>
    /// Controls the video intro sequence that plays at game start.
    /// Renders the video through a RenderTexture shown on a RawImage.
    /// Video fades in from black, plays, and fades out to black before navigating.
    /// Confirm button allows early navigation with button feedback.
    /// </summary>
    public class VideoIntroController : MonoBehaviour
    {
        [Header("Video Settings")]
        [SerializeField] private VideoPlayer videoPlayer;
        [SerializeField] private RawImage videoDisplay;
        /// <summary>
        /// The clip's pixel size also sizes the render texture in Awake; when null, the texture
        /// defaults to 1920x1080 and the player keeps whatever clip it already has.
        /// </summary>
        [SerializeField] private VideoClip videoClip;

        [Header("Audio Settings")]
        [Tooltip("If true, video audio plays through AudioSource. If false, uses Direct audio output.")]
        [SerializeField] private bool useAudioSource = true;
        /// <summary>
        /// Used only when useAudioSource is true and this is assigned; otherwise the player falls
        /// back to Direct output.
        /// </summary>
        [SerializeField] private AudioSource audioSource;

        [Header("Navigation Button")]
        [SerializeField] private Button confirmButton;

        [Header("Fade Settings")]
        [SerializeField] private Image blackOverlay;
        /// <summary>
        /// A duration of zero or less skips FadeScreen's loop and jumps straight to the target
        /// alpha.
        /// </summary>
        [SerializeField] private float fadeInDuration = 0.5f;
        [SerializeField] private float fadeOutDuration = 0.5f;

        [Header("Skip Intro")]
        [SerializeField] private Button skipIntroButton;
        /// <summary>
        /// Instantiated by the skip button; its SkipIntroController is handed the source "video"
        /// and the Poker destination.
        /// </summary>
        [SerializeField] private GameObject skipIntroOverlayPrefab;

        [Header("Navigation")]
        [Tooltip("Uses SceneTransitionManager.WELCOME_SCENE_2 by default")]
        [SerializeField] private string nextSceneName = "";

        /// <summary>
        /// Set by the end-of-clip callback or the error callback; either ends the wait loop and
        /// leads to the outro fade and navigation.
        /// </summary>
        private bool videoFinished = false;
        /// <summary>
        /// Set by either button handler. It blocks repeated clicks and tells the coroutine to skip
        /// its own fade-out and navigation, since the handler has already taken over.
        /// </summary>
        private bool isNavigating = false;
        /// <summary>
        /// Owned by this component: created in Awake and released and destroyed in OnDestroy.
        /// </summary>
        private RenderTexture renderTexture;

        private void Awake()
        {
            // Awake runs before Start, so the texture exists by the time InitializeScene hands it
            // to the player and the RawImage.
            CreateRenderTexture();
        }

        private void Start()
        {
            InitializeScene();
            StartCoroutine(PlayVideoSequence());
        }

        private void OnDestroy()
        {
            // Release frees the texture's GPU memory; Destroy then removes the object itself.
            if (renderTexture != null)
            {
                renderTexture.Release();
                Destroy(renderTexture);
            }

            if (videoPlayer != null)
            {
                // Unsubscribes the handlers added in InitializeScene.
                videoPlayer.loopPointReached -= OnVideoFinished;
                videoPlayer.errorReceived -= OnVideoError;
            }

            if (confirmButton != null)
            {
                confirmButton.onClick.RemoveListener(OnConfirmButtonClicked);
            }

            if (skipIntroButton != null)
            {
                skipIntroButton.onClick.RemoveListener(OnSkipIntroClicked);
            }
        }

        private void CreateRenderTexture()
        {
            // Create RenderTexture based on video dimensions (or default to 1920x1080)
            int width = 1920;
            int height = 1080;

            if (videoClip != null)
            {
                width = (int)videoClip.width;
                // VideoClip reports its size as unsigned values, hence the casts; a 1280x720 clip
                // gives a 1280x720 texture.
                height = (int)videoClip.height;
            }

            // Depth-buffer bits are 0 because video frames are only drawn as a flat image.
            renderTexture = new RenderTexture(width, height, 0);
            renderTexture.Create();
        }

        private void InitializeScene()
        {
            if (videoPlayer != null)
            {
                // Playback must wait for Prepare and the fade-in in PlayVideoSequence, so the
                // player must not start on its own.
                videoPlayer.playOnAwake = false;
                videoPlayer.renderMode = VideoRenderMode.RenderTexture;
                videoPlayer.targetTexture = renderTexture;
                videoPlayer.isLooping = false;

                if (videoClip != null)
                {
                    videoPlayer.clip = videoClip;
                }

                if (useAudioSource && audioSource != null)
                {
                    // SetTargetAudioSource with index 0 routes the clip's first audio track to the
                    // assigned AudioSource.
                    videoPlayer.audioOutputMode = VideoAudioOutputMode.AudioSource;
                    // Use track index 0 to target the audio track
                    videoPlayer.SetTargetAudioSource((ushort)0, audioSource);
                }
                else
                {
                    videoPlayer.audioOutputMode = VideoAudioOutputMode.Direct;
                }

                videoPlayer.loopPointReached += OnVideoFinished;
                videoPlayer.errorReceived += OnVideoError;
            }
            else
            {
                Log.E("[VideoIntroController] VideoPlayer is not assigned!");
            }

            if (videoDisplay != null)
            {
                videoDisplay.texture = renderTexture;
            }
            else
            {
                Log.E("[VideoIntroController] Video display RawImage is not assigned!");
            }

            if (confirmButton != null)
            {
                confirmButton.onClick.AddListener(OnConfirmButtonClicked);
            }

            if (skipIntroButton != null)
            {
                skipIntroButton.onClick.AddListener(OnSkipIntroClicked);
            }

            if (blackOverlay != null)
            {
                // The overlay starts fully opaque so the display is hidden until the fade-in.
                // Turning off raycastTarget lets clicks reach the buttons beneath it.
                blackOverlay.color = Color.black;
                blackOverlay.raycastTarget = false;
            }
            else
            {
                Log.E("[VideoIntroController] BLACK OVERLAY NOT ASSIGNED! Blue flash will occur. Please assign a black Image to the 'Black Overlay' field.");
            }
        }

        private IEnumerator PlayVideoSequence()
        {
            if (videoPlayer == null)
            {
                // Without a player, the intro is abandoned after a one-second wait.
                Log.E("[VideoIntroController] Cannot play - VideoPlayer is null!");
                yield return new WaitForSeconds(1f);
                NavigateToNextScene();
                yield break;
            }

            // Prepare video
            videoPlayer.Prepare();

            // Wait for preparation with timeout
            float prepareTimeout = 5f;
            float prepareTimer = 0f;
            // The timeout accumulates frame deltas; at 60 fps, 5 seconds is about 300 frames of
            // polling.
            while (!videoPlayer.isPrepared && prepareTimer < prepareTimeout)
            {
                prepareTimer += Time.deltaTime;
                yield return null;
            }

            if (!videoPlayer.isPrepared)
            {
                // A failed preparation navigates at once, with the overlay still opaque black.
                Log.E("[VideoIntroController] Video failed to prepare within timeout!");
                NavigateToNextScene();
                yield break;
            }

            // Fade from black to reveal video
            yield return StartCoroutine(FadeScreen(1f, 0f, fadeInDuration));

            // Play video
            videoPlayer.Play();

            // Wait for video to finish OR user to confirm
            while (!videoFinished && !isNavigating)
            {
                // Polls once per frame until the clip ends, errors, or a button sets isNavigating.
                yield return null;
            }

            // Only run outro fade if video ended naturally (not skipped)
            if (!isNavigating)
            {
                // Fade to black
                yield return StartCoroutine(FadeScreen(0f, 1f, fadeOutDuration));
                // Loading starts only after the screen is fully black.
                NavigateToNextScene();
            }
        }

        private IEnumerator FadeScreen(float from, float to, float duration)
        {
            if (blackOverlay == null)
            {
                // Returning early lets the sequence go on without any fade.
                Log.E("[VideoIntroController] No blackOverlay assigned - cannot fade! Blue screen will show.");
                yield break;
            }
            
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // Linear fade; with duration 0.5 and 0.1 s elapsed, t is 0.2, so a fade from 1 to
                // 0 gives alpha 0.8.
                float t = Mathf.Clamp01(elapsed / duration);
                float alpha = Mathf.Lerp(from, to, t);
                blackOverlay.color = new Color(0f, 0f, 0f, alpha);
                yield return null;
            }
            // Sets the exact target alpha, which also covers a duration of zero or less, where the
            // loop never runs.
            blackOverlay.color = new Color(0f, 0f, 0f, to);
        }

        private void OnVideoFinished(VideoPlayer vp)
        {
            videoFinished = true;
        }

        private void OnVideoError(VideoPlayer vp, string message)
        {
            Log.E($"[VideoIntroController] Video error: {message}");
            // An error is treated like the end of the clip, so the sequence fades out and moves on
            // instead of waiting indefinitely.
            videoFinished = true; // Continue anyway
        }

        private void OnConfirmButtonClicked()
        {
            if (isNavigating) return;

            isNavigating = true;

            // Stop video immediately
            if (videoPlayer != null && videoPlayer.isPlaying)
            {
                // Stopping the player halts its frames and audio before the scene change begins.
                videoPlayer.Stop();
            }

            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.PlaySFX("button-click-mk.ogg");
            }
            HapticsManager.Instance?.TriggerSelectionFeedback();

            // Navigates directly; the coroutine sees isNavigating and ends without its outro fade.
            NavigateToNextScene();
        }

        private void OnSkipIntroClicked()
        {
            if (isNavigating) return;
            isNavigating = true;

            if (videoPlayer != null && videoPlayer.isPlaying)
            {
                videoPlayer.Stop();
            }

            AudioManager.Instance?.PlaySFX("button-click-mk.ogg");
            HapticsManager.Instance?.TriggerSelectionFeedback();

            if (skipIntroOverlayPrefab != null)
            {
                // The skip path never calls NavigateToNextScene; the instantiated
                // SkipIntroController decides what happens next.
                var overlayObj = Instantiate(skipIntroOverlayPrefab);
                var controller = overlayObj.GetComponent<SkipIntroController>();
                controller?.Execute("video", SkipDestination.Poker);
            }
        }

        private void NavigateToNextScene()
        {
            string sceneToLoad = string.IsNullOrEmpty(nextSceneName)
                ? "WelcomeScene2"
                : nextSceneName;

            if (SceneTransitionManager.Instance != null)
            {
                SceneTransitionManager.Instance.LoadScene(sceneToLoad);
            }
            else
            {
                // Without the manager no scene is loaded; the error is logged.
                Log.E("[VideoIntroController] SceneTransitionManager not found!");
            }
        }
    }
}
