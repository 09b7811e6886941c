/*
 * Runs a slot scene's entrance. Begin starts a looping intro track loaded through Addressables,
 * cycles surround-light sprites on an image, and slides the canvas content up from below into
 * place. End, at the first spin, stops the lights and the pan, snaps the layout to its final
 * position, and fades the intro out before calling back. Begin, End and the asynchronous load
 * callback all read the ended flag, so nothing restarts once the entrance is over. Awake must run
 * before Begin, because it fills the frame list and creates the intro AudioSource; OnDestroy
 * releases the clip handle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LorlaVo.Managers;
using LorlaVo.Utilities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

namespace LorlaVo.Slots.UI
{
    /// <summary>Plays the scene's entrance sequence: the RedWhiteAndBlue surround lights
    /// cycle over the reel surround, then the whole cabinet pans up into the play layout.</summary>
    public class SlotEntrancePresenter : MonoBehaviour
    {
        [Header("Entrance lights")]
        [Tooltip("Lights image shown until the first spin. Hidden afterwards so the win surround lights show through.")]
        [SerializeField] private Image entranceLights;

        [Tooltip("Frames cycled in order. Loaded from Resources (rwb1-3) if left empty.")]
        [SerializeField] private Sprite[] entranceLightsFrames;

        [SerializeField] private float lightsFrameSeconds = 0.22f;

        /// <summary>
        /// Each entry is a Resources path built from LightsPath. LightsPath is a const, so this
        /// static initializer can read it even though it is declared further down.
        /// </summary>
        private static readonly string[] LightsFrameNames =
        {
            LightsPath + "slot_luckysaddles_surroundlights_on_rwb1_504x212",
            LightsPath + "slot_luckysaddles_surroundlights_on_rwb2_504x212",
            LightsPath + "slot_luckysaddles_surroundlights_on_rwb3_504x212"
        };
        private const string LightsPath = "Assets by Pages/LuckySaddleSlot/JiraFinal/ReelSurroundLights/RedWhiteAndBlueLights/";

        [Header("Entrance pan")]
        [SerializeField] private bool panEnabled = true;

        [Tooltip("Content to slide. Leave empty to wrap the canvas children in a pan root automatically.")]
        [SerializeField] private RectTransform panRoot;

        [Tooltip("Canvas whose content pans. Falls back to the entrance lights' own canvas.")]
        [SerializeField] private Canvas canvas;

        [Tooltip("Seconds held on the cabinet crown before the pan starts.")]
        [SerializeField] private float panHoldSeconds = 0.35f;

        [SerializeField] private float panSeconds = 1.4f;

        /// <summary>
        /// PanRoutine treats any value of zero or below as "use CanvasHeight", not only exactly
        /// zero.
        /// </summary>
        [Tooltip("Pan travel in canvas units. 0 = one full canvas height (the authored cabinet travel).")]
        [SerializeField] private float panDistance;

        [Header("Intro bed")]
        [Tooltip("Addressables key for the intro track. Loops from scene load until the first SPIN press. Empty = no intro (the casino ambience starts at scene load instead).")]
        [SerializeField] private string introClipKey = "Assets/Addressables/Audio/SFX/luckysaddles_intro-western.ogg";

        [Tooltip("Seconds the intro takes to fade out after the first SPIN press. The casino ambience starts when the fade completes.")]
        [SerializeField] private float introFadeSeconds = 3f;

        [Tooltip("Design-time level for the intro, scaled by the Ambience volume slider.")]
        [SerializeField, Range(0f, 1f)] private float introVolume = 1f;

        private readonly AudioChannelBinder audioBinder = new AudioChannelBinder();

        private Coroutine lightsRoutine;
        private Coroutine panRoutine;
        /// <summary>
        /// Set once by End and never cleared. After that, Begin does nothing and a late clip load
        /// will not start playback.
        /// </summary>
        private bool ended;

        private AudioSource introSource;
        private UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<AudioClip> introHandle;
        /// <summary>
        /// Records that a load was started, so OnDestroy releases only a handle this component
        /// actually requested.
        /// </summary>
        private bool introHandleValid;
        private Coroutine introFadeRoutine;

        private void Awake()
        {
            // Frames are loaded only when none were assigned in the inspector. Missing frames are
            // skipped with a warning, so the array can end up shorter or empty; with zero frames,
            // Begin leaves the lights hidden.
            if (entranceLightsFrames == null || entranceLightsFrames.Length == 0)
            {
                List<Sprite> frames = new List<Sprite>(LightsFrameNames.Length);
                foreach (string frameName in LightsFrameNames)
                {
                    Sprite frame = Resources.Load<Sprite>(frameName);
                    if (frame != null)
                    {
                        frames.Add(frame);
                    }
                    else
                    {
                        Log.W($"[SlotEntrancePresenter] Entrance light frame not found: {frameName}");
                    }
                }
                entranceLightsFrames = frames.ToArray();
            }

            if (entranceLights != null)
            {
                // The lights stay hidden until Begin runs, so nothing flashes before the entrance
                // starts.
                entranceLights.gameObject.SetActive(false);
            }

            // The intro plays on the Ambience channel.
            introSource = gameObject.AddComponent<AudioSource>();
            introSource.loop = true;
            introSource.playOnAwake = false;
            // The source is registered once here, when the component is created. OnEnable and
            // OnDisable only bind and unbind the binder.
            audioBinder.AddSource(introSource, AudioChannelBinder.Channel.Ambience, introVolume);
        }

        private void OnEnable()
        {
            audioBinder.Bind();
        }

        private void OnDisable()
        {
            // Disabling stops the lights, pan and fade coroutines and silences the intro. The
            // ended flag is left unchanged.
            StopRoutines();
            audioBinder.Unbind();
            if (introFadeRoutine != null)
            {
                StopCoroutine(introFadeRoutine);
                introFadeRoutine = null;
            }
            if (introSource != null && introSource.isPlaying)
            {
                introSource.Stop();
            }
        }

        private void OnDestroy()
        {
            // The handle is released only if a load was started and Addressables still reports the
            // handle as valid.
            if (introHandleValid && introHandle.IsValid())
            {
                Addressables.Release(introHandle);
            }
            introHandleValid = false;
        }

        /// <summary>True when an intro track is configured — the scene should wait for its
        /// fade-out (via the onIntroFadedOut callback of End) before arming reel audio.</summary>
        public bool HasIntroAudio => !string.IsNullOrEmpty(introClipKey);

        /// <summary>Kicks off the entrance presentation; non-blocking. The optional callback
        /// fires if the intro track is not configured or could not load, so the scene
        /// never stalls on entrance audio.</summary>
        public void Begin(Action onIntroUnavailable = null)
        {
            if (ended)
            {
                return;
            }
            // The intro starts first. With no key or no source, onIntroUnavailable fires
            // synchronously inside this call; otherwise it fires later, only if the load fails.
            StartIntroAudio(onIntroUnavailable);
            // The frame count must be above zero, because LightsRoutine wraps its index with a
            // modulo on that count.
            if (entranceLights != null && entranceLightsFrames.Length > 0)
            {
                entranceLights.gameObject.SetActive(true);
                lightsRoutine = StartCoroutine(LightsRoutine());
            }
            if (panEnabled)
            {
                // On the first call with no panRoot assigned, ResolvePanRoot reparents every
                // canvas child under a new wrapper.
                RectTransform target = ResolvePanRoot();
                if (target != null)
                {
                    panRoutine = StartCoroutine(PanRoutine(target));
                }
            }
        }

        /// <summary>Called at the first accepted SPIN press: kills both routines instantly
        /// (lights hidden, layout position zeroed — the player sees the finished cabinet),
        /// then fades the intro track out and invokes the callback the moment it is gone —
        /// the caller hands the casino ambience bed over then. Invoked immediately when no
        /// intro track is playing. Safe to call repeatedly.</summary>
        public void End(Action onIntroFadedOut = null)
        {
            if (ended)
            {
                // Already ended and no fade running: report completion straight away.
                if (introFadeRoutine == null && onIntroFadedOut != null)
                {
                    onIntroFadedOut();
                }
                return;
            }
            // The flag is set before anything else, so the pending load callback sees the entrance
            // as over and does not start the loop.
            ended = true;
            StopRoutines();
            if (entranceLights != null)
            {
                entranceLights.gameObject.SetActive(false);
            }
            if (panRoot != null)
            {
                // The layout is zeroed even mid-pan, so the cabinet is shown finished at once. If
                // no pan root was ever resolved, nothing moves.
                panRoot.anchoredPosition = Vector2.zero;
            }
            // A clip still loading is not playing yet, so the callback fires immediately. The
            // later load callback then sees ended and leaves the source silent.
            if (introSource != null && introSource.isPlaying)
            {
                introFadeRoutine = StartCoroutine(IntroFadeOutRoutine(onIntroFadedOut));
            }
            else
            {
                onIntroFadedOut?.Invoke();
            }
        }

        private void StartIntroAudio(Action onUnavailable)
        {
            if (introSource == null || string.IsNullOrEmpty(introClipKey))
            {
                onUnavailable?.Invoke();
                return;
            }
            // The handle is kept in a field so that OnDestroy can release it.
            introHandle = Addressables.LoadAssetAsync<AudioClip>(introClipKey);
            introHandleValid = true;
            introHandle.Completed += (UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<AudioClip> op) =>
            {
                // A failed or empty load reports unavailability even if End has already run.
                if (op.Status != UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded || op.Result == null)
                {
                    Log.W($"[SlotEntrancePresenter] Intro clip not found: {introClipKey} — entering on the casino ambience instead.");
                    onUnavailable?.Invoke();
                    return;
                }
                if (ended || introSource == null)
                {
                    return; // Entrance already over — do not start a ghost loop.
                }
                // The clip is assigned and the binder reapplied before Play is called.
                introSource.clip = op.Result;
                audioBinder.Reapply();
                introSource.Play();
            };
        }

        private IEnumerator IntroFadeOutRoutine(Action onComplete)
        {
            // The fade starts from the source's current level. For example, starting at 0.8 with 3
            // seconds gives 0.4 at 1.5 seconds.
            float startVolume = introSource.volume;
            // The 0.01-second floor avoids dividing by zero when introFadeSeconds is 0 or
            // negative; in that case the fade finishes on its first frame.
            float duration = Mathf.Max(0.01f, introFadeSeconds);
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // Mathf.Lerp clamps its factor, so the last frame's overshoot past the duration
                // still lands exactly on 0.
                introSource.volume = Mathf.Lerp(startVolume, 0f, elapsed / duration);
                yield return null;
            }
            introSource.Stop();
            introSource.clip = null; // Drop the clip so a later Reapply cannot restart the intro.
            audioBinder.Reapply();
            // The field is cleared before the callback runs. A call to End from inside the
            // callback then sees no fade running and reports completion straight away.
            introFadeRoutine = null;
            onComplete?.Invoke();
        }

        private void StopRoutines()
        {
            if (lightsRoutine != null)
            {
                StopCoroutine(lightsRoutine);
                lightsRoutine = null;
            }
            if (panRoutine != null)
            {
                StopCoroutine(panRoutine);
                panRoutine = null;
            }
        }

        private IEnumerator LightsRoutine()
        {
            // Frame time is floored at 0.05 seconds. At the default 0.22, three frames complete a
            // cycle in 0.66 seconds.
            float frame = Mathf.Max(0.05f, lightsFrameSeconds);
            int index = 0;
            while (true)
            {
                entranceLights.sprite = entranceLightsFrames[index];
                // The index wraps through 0, 1, 2, 0 … for three frames. The loop never exits on
                // its own; only StopRoutines or disabling ends it.
                index = (index + 1) % entranceLightsFrames.Length;
                yield return new WaitForSeconds(frame);
            }
        }

        private IEnumerator PanRoutine(RectTransform root)
        {
            // The travel distance is panDistance if positive, otherwise the canvas height.
            float distance = panDistance > 0f ? panDistance : CanvasHeight();
            // CanvasHeight returns 0 when no canvas is known. The pan is then skipped and the
            // layout is left where it is.
            if (distance <= 0f)
            {
                panRoutine = null;
                yield break;
            }
            // Content jumps one travel below its resting place before the hold, so the top of the
            // cabinet is shown first.
            root.anchoredPosition = new Vector2(root.anchoredPosition.x, -distance);
            if (panHoldSeconds > 0f)
            {
                yield return new WaitForSeconds(panHoldSeconds);
            }
            float t = 0f;
            float duration = Mathf.Max(0.01f, panSeconds);
            while (t < 1f)
            {
                t += Time.deltaTime / duration;
                float clamped = Mathf.Clamp01(t);
                // This is a cubic ease-out. At t = 0.5, eased = 1 − 0.5³ = 0.875, so with a
                // distance of 1920 the offset is −1920 × 0.125 = −240.
                float eased = 1f - Mathf.Pow(1f - clamped, 3f);
                root.anchoredPosition = new Vector2(root.anchoredPosition.x, -distance * (1f - eased));
                yield return null;
            }
            // The final frame's value depends on deltaTime, so y is set to exactly 0 afterwards.
            root.anchoredPosition = new Vector2(root.anchoredPosition.x, 0f);
            panRoutine = null;
        }

        private float CanvasHeight()
        {
            if (canvas == null)
            {
                return 0f;
            }
            RectTransform canvasRect = canvas.transform as RectTransform;
            // A rect height of 1 or less is treated as "not laid out yet", and the height is
            // estimated from the screen instead.
            if (canvasRect != null && canvasRect.rect.height > 1f)
            {
                return canvasRect.rect.height;
            }
            // For example, a screen 2160 pixels high at scale factor 2 gives 1080 canvas units; a
            // scale factor of 0 or below gives 0, which skips the pan.
            return canvas.scaleFactor > 0f ? Screen.height / canvas.scaleFactor : 0f;
        }

        private RectTransform ResolvePanRoot()
        {
            // The fallback canvas is stored before the panRoot check, so CanvasHeight can find it
            // even when panRoot was assigned in the inspector.
            if (canvas == null && entranceLights != null)
            {
                canvas = entranceLights.canvas;
            }
            if (panRoot != null)
            {
                return panRoot;
            }
            if (canvas == null)
            {
                Log.W("[SlotEntrancePresenter] No canvas found — entrance pan skipped.");
                return null;
            }
            RectTransform canvasRect = canvas.transform as RectTransform;
            if (canvasRect == null)
            {
                return null;
            }
            // The children are copied into a list before the wrapper exists, so the wrapper does
            // not reparent itself into itself.
            List<Transform> children = new List<Transform>(canvasRect.childCount);
            for (int i = 0; i < canvasRect.childCount; i++)
            {
                children.Add(canvasRect.GetChild(i));
            }
            // Wrap the canvas content in a full-canvas pan root.
            RectTransform wrapper = new GameObject("EntrancePanRoot", typeof(RectTransform)).transform as RectTransform;
            // Stretch anchors with zero offsets make the wrapper fill the canvas exactly. Because
            // worldPositionStays is false, the moved children keep their local layout.
            wrapper.SetParent(canvasRect, false);
            wrapper.anchorMin = Vector2.zero;
            wrapper.anchorMax = Vector2.one;
            wrapper.offsetMin = Vector2.zero;
            wrapper.offsetMax = Vector2.zero;
            wrapper.localScale = Vector3.one;
            foreach (Transform child in children)
            {
                child.SetParent(wrapper, false);
            }
            // The wrapper is cached, so End can zero it and any later call reuses it instead of
            // wrapping again.
            panRoot = wrapper;
            return wrapper;
        }
    }
}
