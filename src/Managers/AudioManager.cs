/*
 * Plays music, one-shot and looping sound effects, and ambience, each on AudioSource components
 * that Awake creates unless they were assigned in the Inspector, from one object that persists
 * across scene loads. Clips are requested by id and looked up in per-category caches. On a miss,
 * the call starts an Addressables load with a Resources folder as fallback and returns at once;
 * the completion callback plays the clip only if it is still the pending request. Music changes
 * share one fade coroutine for fade-in, crossfade and fade-out, and it takes the saved PlayerPrefs
 * music volume as its target. Setters update the sources, mark preferences dirty and raise change
 * events; the dirty flag is saved on app pause or quit.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using System.Collections.Generic;
using System;
using System.Collections;
using LorlaVo.Utilities;

namespace LorlaVo.Managers
{
    public class AudioManager : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake of the first instance and cleared in its OnDestroy; a later AudioManager
        /// that finds it set destroys its own GameObject in Awake.
        /// </summary>
        private static AudioManager _instance;
        public static AudioManager Instance
        {
            get
            {
                // AddComponent runs Awake on the new component before returning, so Awake has
                // already set _instance, built the sources and applied settings by the time the
                // next line assigns it again.
                if (_instance == null)
                {
                    var go = new GameObject("AudioManager");
                    _instance = go.AddComponent<AudioManager>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        [Header("Audio Sources")]
        [SerializeField] private AudioSource musicSource;
        [SerializeField] private AudioSource crossfadeSource;
        /// <summary>
        /// Filled with ten non-looping sources in InitializeAudioSources and never added to
        /// afterwards; GetAvailableSFXSource picks one-shot sources from it.
        /// </summary>
        private List<AudioSource> sfxPool = new List<AudioSource>();
        private const int SFX_POOL_SIZE = 10; // Pre-create 10 SFX sources for concurrent playback
        /// <summary>
        /// A single source for looping effects, so starting a different loop replaces whatever loop
        /// is playing.
        /// </summary>
        private AudioSource loopingSFXSource;
        private string currentLoopingSFXId = "";
        /// <summary>
        /// One-slot record of a looping effect whose clip is still loading; a later PlayLoopingSFX
        /// that also misses the cache overwrites it, and PlaySFXImmediate uses it to send the
        /// loaded clip to the looping source at pendingLoopingSFXVolume.
        /// </summary>
        private string pendingLoopingSFXId = "";
        private float pendingLoopingSFXVolume = 1f;

        // Audio clip cache
        private Dictionary<string, AudioClip> loadedMusic = new Dictionary<string, AudioClip>();
        private Dictionary<string, AudioClip> loadedSFX = new Dictionary<string, AudioClip>();
        
        // Addressables cache with handles
        private Dictionary<string, AsyncOperationHandle<AudioClip>> musicHandles = new Dictionary<string, AsyncOperationHandle<AudioClip>>();
        /// <summary>
        /// These handle maps are keyed by the id exactly as the caller passed it, extension
        /// included. An entry means a load was started for that id, and the Load*Async methods
        /// return early when one exists, so concurrent requests for one id share a single load.
        /// </summary>
        private Dictionary<string, AsyncOperationHandle<AudioClip>> sfxHandles = new Dictionary<string, AsyncOperationHandle<AudioClip>>();

        // Events
        public event Action<string> OnMusicStarted;
        public event Action<string> OnMusicStopped;
        public event Action<float> OnMusicVolumeChanged;
        public event Action<bool> OnMusicMutedChanged;
        public event Action<float> OnSFXVolumeChanged;
        public event Action<bool> OnSFXMutedChanged;
        public event Action<float> OnAmbienceVolumeChanged;
        public event Action<bool> OnAmbienceMutedChanged;

        /// <summary>
        /// Set when a track actually starts: immediately, at the start of a fade-in, or midway
        /// through a crossfade. Cleared when music stops; PlayMusic compares against it so the same
        /// track is not restarted.
        /// </summary>
        private string currentTrackId = "";
        /// <summary>
        /// True only while a fade-in or crossfade coroutine runs; a fade-out does not set it.
        /// </summary>
        private bool isTransitioning = false;
        public bool IsTransitioning => isTransitioning;
        // Crossfade settings
        private const float CROSSFADE_DURATION = 2.5f; // total seconds (half fade out + half fade in)
        /// <summary>
        /// Fades advance by Time.deltaTime, so these durations are in scaled game time: at
        /// Time.timeScale 0.5 a 2 s fade takes 4 real seconds, and at 0 it does not advance.
        /// </summary>
        private const float FADE_IN_DURATION = 2f; // seconds
        private const float FADE_OUT_DURATION = 2f; // seconds
        
        // Addressables mode
        private const bool USE_ADDRESSABLES = true;
        /// <summary>
        /// Both music and ambience keys are built from this prefix plus '/', the extensionless name
        /// and '.ogg'.
        /// </summary>
        private const string ADDRESSABLES_MUSIC_PREFIX = "Assets/Addressables/Audio/Music";
        private const string ADDRESSABLES_SFX_PREFIX = "Assets/Addressables/Audio/SFX";

        /// <summary>
        /// Starts at the same 0.4 default used for the saved SFX volume until LoadSettings replaces
        /// it; PlaySFX and the looping path multiply each request's volume by it.
        /// </summary>
        private float cachedSFXVolume = 0.4f;
        private bool cachedSFXMuted = false;
        /// <summary>
        /// Set by every setter call that writes PlayerPrefs; OnApplicationPause and
        /// OnApplicationQuit save only when it is true and then clear it.
        /// </summary>
        private bool prefsDirty = false;

        // Preference keys
        private const string MUSIC_VOLUME_KEY = "MusicVolume";
        private const string MUSIC_MUTED_KEY = "MusicMuted";
        private const string SFX_VOLUME_KEY = "SFXVolume";
        private const string SFX_MUTED_KEY = "SFXMuted";
        private const string AMBIENCE_VOLUME_KEY = "AmbienceVolume";
        private const string AMBIENCE_MUTED_KEY = "AmbienceMuted";

        // Ambience (looping background sounds: rain, fire, etc.)
        private AudioSource ambienceSource;
        private Dictionary<string, AudioClip> loadedAmbience = new Dictionary<string, AudioClip>();
        private Dictionary<string, AsyncOperationHandle<AudioClip>> ambienceHandles = new Dictionary<string, AsyncOperationHandle<AudioClip>>();
        private string currentAmbienceTrack = "";

        // App lifecycle state tracking
        private bool wasMusicPlaying = false;
        /// <summary>
        /// Snapshots taken by PauseAllAudio before it pauses anything; ResumeAllAudio unpauses only
        /// the sources whose flag is true, so a source that was already stopped stays stopped.
        /// </summary>
        private bool wasAmbiencePlaying = false;
        private bool wasLoopingSFXPlaying = false;
        /// <summary>
        /// Makes repeated pause or resume calls no-ops, so a second pause cannot overwrite the
        /// snapshots with an all-paused state.
        /// </summary>
        private bool isPausedByLifecycle = false;

        // Pending track queue (for tracks loaded async)
        private string pendingMusicTrack = "";
        /// <summary>
        /// Unlike pendingMusicTrack, which holds only the latest request, this is a set: several
        /// PlaySFX calls for one id during a load produce a single playback when it completes.
        /// </summary>
        private HashSet<string> pendingSFX = new HashSet<string>();

        private void Awake()
        {
            // Destroying the duplicate's GameObject also runs its OnDestroy, which leaves
            // _instance alone because it is not this.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            DontDestroyOnLoad(gameObject);

            // The sources must exist before LoadSettings, because the setters it calls write
            // straight to musicSource, crossfadeSource, the pool and the ambience source.
            InitializeAudioSources();
            LoadSettings();
        }

        /// <summary>
        /// Runs for the surviving instance on teardown, and for a duplicate destroyed in Awake,
        /// whose caches are empty. The ids are blanked before ClearCache because ClearCache spares
        /// music and ambience handles that match the current or pending id; with those ids empty,
        /// every handle is released.
        /// </summary>
        private void OnDestroy()
        {
            // Reset state
            currentTrackId = "";
            currentAmbienceTrack = "";
            pendingMusicTrack = "";
            pendingAmbienceTrack = "";
            
            // Clear all Addressables caches
            ClearCache();
            
            // Clear the singleton instance
            if (_instance == this)
            {
                _instance = null;
            }
            
            // Stop any running coroutines
            if (fadeCoroutine != null)
            {
                StopCoroutine(fadeCoroutine);
            }
        }
        
        private Coroutine fadeCoroutine;

        /// <summary>
        /// Sources assigned in the Inspector are kept as they are; missing ones are added to this
        /// GameObject with looping on and playOnAwake off. The one-shot pool is built on each call,
        /// ten sources.
        /// </summary>
        private void InitializeAudioSources()
        {
            // Create music source if not assigned
            if (musicSource == null)
            {
                musicSource = gameObject.AddComponent<AudioSource>();
                musicSource.loop = true;
                musicSource.playOnAwake = false;
            }

            // Create crossfade source
            if (crossfadeSource == null)
            {
                crossfadeSource = gameObject.AddComponent<AudioSource>();
                crossfadeSource.loop = true;
                crossfadeSource.playOnAwake = false;
            }

            // Pre-create SFX pool
            for (int i = 0; i < SFX_POOL_SIZE; i++)
            {
                var sfxSource = gameObject.AddComponent<AudioSource>();
                sfxSource.loop = false;
                sfxSource.playOnAwake = false;
                sfxPool.Add(sfxSource);
            }

            // Create looping SFX source
            if (loopingSFXSource == null)
            {
                loopingSFXSource = gameObject.AddComponent<AudioSource>();
                loopingSFXSource.loop = true;
                loopingSFXSource.playOnAwake = false;
            }

            // Create ambience source
            if (ambienceSource == null)
            {
                ambienceSource = gameObject.AddComponent<AudioSource>();
                ambienceSource.loop = true;
                ambienceSource.playOnAwake = false;
            }
        }

        /// <summary>
        /// Each value is read with 0.4 volume and unmuted as defaults, so with no saved keys all
        /// three channels start at 0.4. The values are applied with saveToPrefs false, so nothing
        /// is rewritten and prefsDirty stays false, though the change events still fire.
        /// </summary>
        private void LoadSettings()
        {
            float musicVolume = PlayerPrefs.GetFloat(MUSIC_VOLUME_KEY, 0.4f);
            bool musicMuted = PlayerPrefs.GetInt(MUSIC_MUTED_KEY, 0) == 1;
            float sfxVolume = PlayerPrefs.GetFloat(SFX_VOLUME_KEY, 0.4f);
            bool sfxMuted = PlayerPrefs.GetInt(SFX_MUTED_KEY, 0) == 1;
            float ambienceVolume = PlayerPrefs.GetFloat(AMBIENCE_VOLUME_KEY, 0.4f);
            bool ambienceMuted = PlayerPrefs.GetInt(AMBIENCE_MUTED_KEY, 0) == 1;

            SetMusicVolume(musicVolume, false);
            SetMusicMuted(musicMuted, false);
            SetSFXVolume(sfxVolume, false);
            SetSFXMuted(sfxMuted, false);
            SetAmbienceVolume(ambienceVolume, false);
            SetAmbienceMuted(ambienceMuted, false);
        }

        /// <summary>
        /// Play music track
        /// </summary>
        public void PlayMusic(string trackId, bool crossfade = false, bool fadeIn = false)
        {
            if (string.IsNullOrEmpty(trackId))
            {
                Log.W("[AudioManager] Attempted to play null/empty track");
                return;
            }

            // If already playing this track, don't restart
            if (trackId == currentTrackId && musicSource.isPlaying)
            {
                return;
            }

            // Try to load from cache or Addressables
            AudioClip clip = LoadMusicClip(trackId);
            if (clip == null)
            {
                // Queue for async load
                pendingMusicTrack = trackId;
                return;
            }

            // Clearing the pending id keeps an earlier track that is still loading from starting
            // over this one when its load finishes.
            pendingMusicTrack = "";

            // Crossfade needs a playing track to fade out; with nothing playing, the request falls
            // through to fade-in or immediate play.
            if (crossfade && musicSource.isPlaying)
            {
                StartCrossfade(clip, trackId);
            }
            else if (fadeIn)
            {
                StartFadeIn(clip, trackId);
            }
            else
            {
                PlayMusicImmediate(clip, trackId);
            }
        }

        private void PlayMusicImmediate(AudioClip clip, string trackId)
        {
            // An interrupted fade leaves musicSource.volume wherever its last frame put it,
            // possibly 0, so the saved volume is restored before playing; with no fade running,
            // the current volume is kept.
            if (fadeCoroutine != null)
            {
                StopCoroutine(fadeCoroutine);
                fadeCoroutine = null;
                isTransitioning = false;
                musicSource.volume = PlayerPrefs.GetFloat(MUSIC_VOLUME_KEY, 0.4f);
            }

            if (musicSource.isPlaying)
                musicSource.Stop();

            musicSource.clip = clip;
            musicSource.Play();
            currentTrackId = trackId;

            OnMusicStarted?.Invoke(trackId);
        }

        /// <summary>
        /// Any running fade, including a fade-out or crossfade, is stopped first, since two
        /// coroutines would both write musicSource.volume every frame.
        /// </summary>
        private void StartFadeIn(AudioClip clip, string trackId)
        {
            if (fadeCoroutine != null)
                StopCoroutine(fadeCoroutine);

            fadeCoroutine = StartCoroutine(FadeInCoroutine(clip, trackId));
        }

        private IEnumerator FadeInCoroutine(AudioClip clip, string trackId)
        {
            isTransitioning = true;
            // The target comes from PlayerPrefs, not from musicSource.volume, so it is the saved
            // setting. A SetMusicVolume call during the fade is overwritten on the next frame, and
            // a volume set with saveToPrefs false is not used as the target.
            float targetVolume = PlayerPrefs.GetFloat(MUSIC_VOLUME_KEY, 0.4f);

            // Ensure the music source is completely stopped and reset
            if (musicSource.isPlaying)
                musicSource.Stop();

            // Set up the new track
            musicSource.volume = 0f;
            musicSource.clip = clip;
            musicSource.Play();
            currentTrackId = trackId;

            OnMusicStarted?.Invoke(trackId);

            // Mathf.Lerp clamps its fraction to 0..1, so the frame that pushes elapsed past 2 s
            // still lands exactly on the target; with a 0.4 target, elapsed 1 s gives 0.2.
            float elapsed = 0f;
            while (elapsed < FADE_IN_DURATION)
            {
                elapsed += Time.deltaTime;
                musicSource.volume = Mathf.Lerp(0f, targetVolume, elapsed / FADE_IN_DURATION);
                yield return null;
            }

            // OnMusicStarted fired when the clip started at volume 0; OnMusicTransitionComplete
            // fires below, once the full volume is reached.
            musicSource.volume = targetVolume;
            isTransitioning = false;
            fadeCoroutine = null;
            OnMusicTransitionComplete?.Invoke(trackId);
        }

        /// <summary>
        /// Only musicSource takes part: the old track fades out and stops before the new one
        /// starts, so the two never sound together.
        /// </summary>
        private void StartCrossfade(AudioClip newClip, string newTrackId)
        {
            if (fadeCoroutine != null)
                StopCoroutine(fadeCoroutine);

            fadeCoroutine = StartCoroutine(CrossfadeCoroutine(newClip, newTrackId));
        }

        /// <summary>
        /// Raised only at the end of a fade-in or crossfade; immediate plays, including those
        /// started by a completed async load, raise just OnMusicStarted.
        /// </summary>
        public event Action<string> OnMusicTransitionComplete;

        private IEnumerator CrossfadeCoroutine(AudioClip newClip, string newTrackId)
        {
            isTransitioning = true;

            // Crossfade: fade out over half the duration, then fade in over the other half
            // Phase 1: Fade out old track
            float halfDuration = CROSSFADE_DURATION / 2f;
            // The saved music volume is the fade-in target, so the new track ends at the user's
            // setting even if the old one was partly faded.
            float startVolume = musicSource.volume;
            float targetVolume = PlayerPrefs.GetFloat(MUSIC_VOLUME_KEY, 0.4f);
            // With CROSSFADE_DURATION 2.5 each phase lasts 1.25 s. Starting from 0.4, the volume
            // is 0.2 at 0.625 s into phase 1, and the new track reaches the saved volume 1.25 s
            // after it starts.
            float elapsed = 0f;
            
            while (elapsed < halfDuration)
            {
                elapsed += Time.deltaTime;
                musicSource.volume = Mathf.Lerp(startVolume, 0f, elapsed / halfDuration);
                yield return null;
            }

            // Stop old track completely
            musicSource.volume = 0f;
            // The source is stopped at volume 0, so the clip swap below is silent; isTransitioning
            // stays true through both phases.
            musicSource.Stop();

            // Phase 2: Start new track and fade in
            musicSource.clip = newClip;
            musicSource.Play();
            // currentTrackId changes only here, midway. Until then, PlayMusic with the old id
            // finds it current and playing and returns early.
            currentTrackId = newTrackId;

            OnMusicStarted?.Invoke(newTrackId);

            elapsed = 0f;
            while (elapsed < halfDuration)
            {
                elapsed += Time.deltaTime;
                musicSource.volume = Mathf.Lerp(0f, targetVolume, elapsed / halfDuration);
                yield return null;
            }

            musicSource.volume = targetVolume;
            isTransitioning = false;
            fadeCoroutine = null;
            OnMusicTransitionComplete?.Invoke(newTrackId);
        }

        /// <summary>
        /// Stop music with optional fade out
        /// </summary>
        public void StopMusic(bool fadeOut = false)
        {
            // Clearing the pending id first means a track still loading will not start when its
            // load completes, even when nothing is playing and the method returns below.
            pendingMusicTrack = "";

            // Returns here when music is already stopped, so OnMusicStopped never fires twice for
            // one track.
            if (!musicSource.isPlaying)
                return;

            // A fade-out replaces any running fade-in or crossfade. The track id is kept until the
            // fade finishes, so OnMusicStopped reports the track that was faded out.
            if (fadeOut)
            {
                if (fadeCoroutine != null)
                    StopCoroutine(fadeCoroutine);
                fadeCoroutine = StartCoroutine(FadeOutCoroutine());
            }
            else
            {
                musicSource.Stop();
                OnMusicStopped?.Invoke(currentTrackId);
                currentTrackId = "";
            }
        }

        /// <summary>
        /// The fade starts from the current level, which may be partway through another fade, so it
        /// always takes 2 s of game time but its slope varies; from 0.4 the volume drops 0.2 per
        /// second.
        /// </summary>
        private IEnumerator FadeOutCoroutine()
        {
            float startVolume = musicSource.volume;
            float elapsed = 0f;

            while (elapsed < FADE_OUT_DURATION)
            {
                elapsed += Time.deltaTime;
                musicSource.volume = Mathf.Lerp(startVolume, 0f, elapsed / FADE_OUT_DURATION);
                yield return null;
            }

            musicSource.volume = 0f;
            musicSource.Stop();
            // Restores the saved music volume so the next immediate play is not silent.
            musicSource.volume = PlayerPrefs.GetFloat(MUSIC_VOLUME_KEY, 0.4f); // Reset for next play

            OnMusicStopped?.Invoke(currentTrackId);
            currentTrackId = "";
            fadeCoroutine = null;
        }

        /// <summary>
        /// Play sound effect
        /// </summary>
        public void PlaySFX(string sfxId, float volume = 1f)
        {
            if (string.IsNullOrEmpty(sfxId))
            {
                Log.W("[AudioManager] Attempted to play null/empty SFX");
                return;
            }

            // The mute check comes before any loading, so a muted request neither plays, nor
            // starts a load, nor queues a pending play.
            if (cachedSFXMuted)
            {
                return;
            }

            // On a miss the id joins pendingSFX, and the completion plays it at cachedSFXVolume
            // alone; the volume passed to this call is not kept.
            AudioClip clip = LoadSFXClip(sfxId);
            if (clip == null)
            {
                // Queue for async load
                pendingSFX.Add(sfxId);
                return;
            }

            AudioSource sfxSource = GetAvailableSFXSource();
            if (sfxSource == null)
            {
                Log.W("[AudioManager] No available SFX source in pool");
                return;
            }

            // Each request sets the chosen source's volume: 0.5 at a channel volume of 0.4 gives
            // 0.2, and 3 gives 1.2, clamped to 1.
            sfxSource.volume = Mathf.Clamp01(volume * cachedSFXVolume);
            sfxSource.PlayOneShot(clip);
        }

        /// <summary>
        /// Takes the first pool source that is not playing, in pool order. When all ten report
        /// playing it returns source 0, and the new one-shot is layered onto what that source is
        /// already playing, so the method returns a source once the pool is filled.
        /// </summary>
        private AudioSource GetAvailableSFXSource()
        {
            // Find a non-playing source
            foreach (var source in sfxPool)
            {
                if (!source.isPlaying)
                    return source;
            }

            // All busy, reuse the first one
            Log.W("[AudioManager] All SFX sources busy, reusing first source");
            return sfxPool[0];
        }

        /// <summary>
        /// Play looping SFX (e.g., ambient sounds). Only one looping SFX can play at a time.
        /// </summary>
        public void PlayLoopingSFX(string sfxId, float volume = 1f)
        {
            if (string.IsNullOrEmpty(sfxId))
                return;

            if (cachedSFXMuted)
                return;

            // If already playing this loop, don't restart
            if (sfxId == currentLoopingSFXId && loopingSFXSource != null && loopingSFXSource.isPlaying)
                return;

            // A cached clip starts the loop now. Otherwise the id and volume go into the single
            // pending-loop slot and into pendingSFX; the set entry makes the load callback call
            // PlaySFXImmediate, which then takes the looping branch.
            AudioClip clip = LoadSFXClip(sfxId);
            if (clip != null)
            {
                PlayLoopingSFXImmediate(sfxId, clip, volume);
            }
            else
            {
                pendingLoopingSFXId = sfxId;
                pendingLoopingSFXVolume = volume;
                pendingSFX.Add(sfxId);
            }
        }

        /// <summary>
        /// Stop the currently playing looping SFX.
        /// </summary>
        public void StopLoopingSFX()
        {
            // Clearing pendingLoopingSFXId keeps a loop that is still loading from starting on the
            // looping source after this stop.
            if (loopingSFXSource != null && loopingSFXSource.isPlaying)
            {
                loopingSFXSource.Stop();
            }
            currentLoopingSFXId = "";
            pendingLoopingSFXId = "";
        }

        /// <summary>
        /// Check if a looping SFX is currently playing.
        /// </summary>
        public bool IsLoopingSFXPlaying => loopingSFXSource != null && loopingSFXSource.isPlaying;

        /// <summary>
        /// Swaps the clip on the single looping source and restarts it, so a different loop
        /// replaces the current one. Volume is scaled as in PlaySFX: 0.5 at a channel volume of 0.4
        /// plays at 0.2.
        /// </summary>
        private void PlayLoopingSFXImmediate(string sfxId, AudioClip clip, float volume)
        {
            if (loopingSFXSource == null)
                return;

            loopingSFXSource.clip = clip;
            loopingSFXSource.volume = Mathf.Clamp01(volume * cachedSFXVolume);
            loopingSFXSource.Play();
            currentLoopingSFXId = sfxId;
        }

        /// <summary>
        /// Load music clip from cache, Resources, or Addressables
        /// </summary>
        private AudioClip LoadMusicClip(string trackId)
        {
            // The cache and handle maps use the raw id, while the asset name drops every '.ogg',
            // '.mp3' and '.wav'. So 'theme.mp3' and 'theme' both load the asset name 'theme' but
            // become two cache entries with two loads. Cached clips come from either Addressables
            // or the Resources fallback.
            if (loadedMusic.ContainsKey(trackId))
                return loadedMusic[trackId];

            // Remove file extension
            string trackName = trackId.Replace(".ogg", "").Replace(".mp3", "").Replace(".wav", "");
            
            // Async load
            LoadMusicClipAsync(trackId, trackName);
            
            return null; // Will be loaded async
        }

        /// <summary>
        /// Load music asynchronously and queue pending playback
        /// </summary>
        private void LoadMusicClipAsync(string trackId, string trackName)
        {
            // Build Addressables key: Assets/Addressables/Audio/Music/<Track>.ogg
            string key = ADDRESSABLES_MUSIC_PREFIX + "/" + trackName + ".ogg";
            // When a handle already exists for the id, the method returns, so repeated requests
            // share one load. A load that failed both ways also keeps its handle here, so later
            // requests for that id neither reload nor play until ClearCache removes the entry.
            if (musicHandles.ContainsKey(trackId)) return;
            
            var handle = Addressables.LoadAssetAsync<AudioClip>(key);
            musicHandles[trackId] = handle;

            // The track plays only if it is still the pending one; a track replaced by another
            // PlayMusic call or cleared by StopMusic is cached but not played.
            handle.Completed += (op) => {
                if (op.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                {
                    loadedMusic[trackId] = op.Result;
                    
                    // Play pending track
                    if (pendingMusicTrack == trackId)
                    {
                        PlayMusicImmediate(op.Result, trackId);
                        pendingMusicTrack = "";
                    }
                }
                else
                {
                    // Fallback to Resources if Addressables fails
                    Log.W($"[AudioManager] Addressables failed for music: {trackId}, trying Resources fallback");
                    // Resources is tried synchronously inside the callback; on success the clip is
                    // cached in loadedMusic even when nothing is waiting for it.
                    AudioClip fallbackClip = LoadMusicClipFromResources(trackId, trackName);
                    if (fallbackClip != null && pendingMusicTrack == trackId)
                    {
                        PlayMusicImmediate(fallbackClip, trackId);
                        pendingMusicTrack = "";
                    }
                }
            };
        }

        /// <summary>
        /// Fallback: Load music directly from local Resources folder
        /// </summary>
        private AudioClip LoadMusicClipFromResources(string trackId, string trackName)
        {
            // Looks in the Resources folder named Music with the extensionless name, so
            // 'theme.ogg' loads Resources/Music/theme. A miss logs an error and returns null
            // without caching anything.
            string resourcesPath = "Music/" + trackName;
            AudioClip clip = Resources.Load<AudioClip>(resourcesPath);
            
            if (clip != null)
            {
                loadedMusic[trackId] = clip;
            }
            else
            {
                Log.E($"[AudioManager] Music not found at: Resources/{resourcesPath}");
            }
            
            return clip;
        }

        /// <summary>
        /// Load SFX clip from cache, Resources, or Addressables
        /// </summary>
        private AudioClip LoadSFXClip(string sfxId)
        {
            // Keyed like LoadMusicClip: the cache uses the raw id and the asset path uses the
            // stripped name.
            if (loadedSFX.ContainsKey(sfxId))
                return loadedSFX[sfxId];

            // Remove file extension
            string sfxName = sfxId.Replace(".ogg", "").Replace(".mp3", "").Replace(".wav", "");
            
            // Async load
            LoadSFXClipAsync(sfxId, sfxName);
            
            return null; // Will be loaded async
        }

        /// <summary>
        /// Load SFX asynchronously and queue pending playback
        /// </summary>
        private void LoadSFXClipAsync(string sfxId, string sfxName)
        {
            // Addressables SFX path
            string path = ADDRESSABLES_SFX_PREFIX + "/" + sfxName + ".ogg";
            // An existing handle, whether still loading or already replaced by the .wav attempt,
            // makes further requests return here, so one id never has two loads in flight.
            if (sfxHandles.ContainsKey(sfxId)) return;
            
            var handle = Addressables.LoadAssetAsync<AudioClip>(path);
            sfxHandles[sfxId] = handle;

            string localSfxId = sfxId;
            string localSfxName = sfxName;
            
            // Success caches the clip and plays it if the id is pending; failure moves on to .wav.
            // An id is tried in three places in order: '<name>.ogg' under the SFX prefix,
            // '<name>.wav' there, then Resources/SFX/<name>.
            handle.Completed += (op) => {
                if (op.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                {
                    loadedSFX[localSfxId] = op.Result;
                    
                    // Play pending SFX
                    if (pendingSFX.Contains(localSfxId))
                    {
                        PlaySFXImmediate(localSfxId, op.Result);
                        pendingSFX.Remove(localSfxId);
                    }
                }
                else
                {
                    // Try the .wav variant if the .ogg is missing
                    LoadSFXClipAsyncWav(localSfxId, localSfxName);
                }
            };
        }

        /// <summary>
        /// Load SFX as .wav from Addressables, falling back to Resources
        /// </summary>
        private void LoadSFXClipAsyncWav(string sfxId, string sfxName)
        {
            // For the id 'chip.ogg', the stripped name 'chip' gives the SFX prefix plus
            // '/chip.wav' here.
            string path = ADDRESSABLES_SFX_PREFIX + "/" + sfxName + ".wav";

            // Release the failed .ogg handle
            if (sfxHandles.ContainsKey(sfxId) && sfxHandles[sfxId].IsValid())
            {
                Addressables.Release(sfxHandles[sfxId]);
            }

            var handle = Addressables.LoadAssetAsync<AudioClip>(path);
            sfxHandles[sfxId] = handle;

            string localSfxId = sfxId;
            string localSfxName = sfxName;

            handle.Completed += (op) => {
                if (op.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                {
                    loadedSFX[localSfxId] = op.Result;

                    // Play pending SFX
                    if (pendingSFX.Contains(localSfxId))
                    {
                        PlaySFXImmediate(localSfxId, op.Result);
                        pendingSFX.Remove(localSfxId);
                    }
                }
                else
                {
                    // Fallback to Resources if Addressables fails
                    Log.W($"[AudioManager] Addressables failed for SFX: {localSfxId}, trying Resources fallback");
                    // Resources is the last step. If it also misses, the id stays in pendingSFX
                    // and its .wav handle stays in sfxHandles.
                    AudioClip fallbackClip = LoadSFXClipFromResources(localSfxId, localSfxName);
                    if (fallbackClip != null && pendingSFX.Contains(localSfxId))
                    {
                        PlaySFXImmediate(localSfxId, fallbackClip);
                        pendingSFX.Remove(localSfxId);
                    }
                }
            };
        }

        /// <summary>
        /// Fallback: Load SFX directly from local Resources folder
        /// </summary>
        private AudioClip LoadSFXClipFromResources(string sfxId, string sfxName)
        {
            // Loads Resources/SFX/<name>; a miss logs an error and caches nothing.
            string resourcesPath = "SFX/" + sfxName;
            AudioClip clip = Resources.Load<AudioClip>(resourcesPath);
            
            if (clip != null)
            {
                loadedSFX[sfxId] = clip;
            }
            else
            {
                Log.E($"[AudioManager] SFX not found at: Resources/{resourcesPath}");
            }
            
            return clip;
        }

        /// <summary>
        /// Play SFX immediately when loaded
        /// </summary>
        private void PlaySFXImmediate(string sfxId, AudioClip clip)
        {
            // Muting while a load was in flight drops the queued play here; the calling callback
            // still removes the id from pendingSFX afterwards.
            if (cachedSFXMuted)
                return;

            // Check if this was a looping SFX request
            if (sfxId == pendingLoopingSFXId)
            {
                PlayLoopingSFXImmediate(sfxId, clip, pendingLoopingSFXVolume);
                pendingLoopingSFXId = "";
                return;
            }

            AudioSource sfxSource = GetAvailableSFXSource();
            if (sfxSource == null)
                return;

            sfxSource.volume = cachedSFXVolume;
            sfxSource.PlayOneShot(clip);
        }

        /// <summary>
        /// Set music volume (0-1)
        /// </summary>
        public void SetMusicVolume(float volume, bool saveToPrefs = true)
        {
            // Both music sources get the clamped value, so 1.3 becomes 1 and -0.2 becomes 0. A
            // running fade overrides this every frame until it ends, and fades target only the
            // saved value, so a volume set with saveToPrefs false lasts only until the next fade
            // or interrupted fade restores the saved one.
            volume = Mathf.Clamp01(volume);
            musicSource.volume = volume;
            crossfadeSource.volume = volume;

            if (saveToPrefs)
            {
                PlayerPrefs.SetFloat(MUSIC_VOLUME_KEY, volume);
                prefsDirty = true;
            }

            OnMusicVolumeChanged?.Invoke(volume);
        }

        /// <summary>
        /// Reports the live source level, which during a fade is the fade's current value rather
        /// than the setting.
        /// </summary>
        public float GetMusicVolume()
        {
            return musicSource.volume;
        }

        /// <summary>
        /// Set music muted state
        /// </summary>
        public void SetMusicMuted(bool muted, bool saveToPrefs = true)
        {
            musicSource.mute = muted;
            crossfadeSource.mute = muted;

            if (saveToPrefs)
            {
                PlayerPrefs.SetInt(MUSIC_MUTED_KEY, muted ? 1 : 0);
                prefsDirty = true;
            }

            OnMusicMutedChanged?.Invoke(muted);
        }

        /// <summary>
        /// Flips the music source's current mute flag and saves the new value to PlayerPrefs.
        /// </summary>
        public bool ToggleMusicMute()
        {
            bool newMuted = !musicSource.mute;
            SetMusicMuted(newMuted, true);
            return newMuted;
        }

        public bool IsMusicMuted()
        {
            return musicSource.mute;
        }

        /// <summary>
        /// Set SFX volume (0-1)
        /// </summary>
        public void SetSFXVolume(float volume, bool saveToPrefs = true)
        {
            volume = Mathf.Clamp01(volume);
            cachedSFXVolume = volume;

            foreach (var source in sfxPool)
            {
                source.volume = volume;
            }

            if (saveToPrefs)
            {
                PlayerPrefs.SetFloat(SFX_VOLUME_KEY, volume);
                prefsDirty = true;
            }

            OnSFXVolumeChanged?.Invoke(volume);
        }

        /// <summary>
        /// Reads pool source 0, whose volume PlaySFX overwrites with each call's scaled level, so
        /// after a one-shot this can differ from the channel setting; GetSFXChannelVolume returns
        /// the setting itself.
        /// </summary>
        public float GetSFXVolume()
        {
            if (sfxPool.Count > 0)
                return sfxPool[0].volume;
            return 1f;
        }

        /// <summary>
        /// Get cached SFX channel volume without walking the pool.
        /// </summary>
        public float GetSFXChannelVolume()
        {
            return cachedSFXVolume;
        }

        /// <summary>
        /// Get cached SFX channel mute state without walking the pool.
        /// </summary>
        public bool GetSFXChannelMuted()
        {
            return cachedSFXMuted;
        }

        /// <summary>
        /// Set SFX muted state
        /// </summary>
        public void SetSFXMuted(bool muted, bool saveToPrefs = true)
        {
            // PlaySFX and PlayLoopingSFX check the cached flag; the source mute flags also silence
            // one-shots and a loop that are already playing.
            cachedSFXMuted = muted;

            foreach (var source in sfxPool)
            {
                source.mute = muted;
            }

            if (loopingSFXSource != null)
                loopingSFXSource.mute = muted;

            if (saveToPrefs)
            {
                PlayerPrefs.SetInt(SFX_MUTED_KEY, muted ? 1 : 0);
                prefsDirty = true;
            }

            OnSFXMutedChanged?.Invoke(muted);
        }

        /// <summary>
        /// Reads pool source 0's mute flag, which SetSFXMuted keeps equal to cachedSFXMuted; before
        /// Awake fills the pool it reports false.
        /// </summary>
        public bool IsSFXMuted()
        {
            if (sfxPool.Count > 0)
                return sfxPool[0].mute;
            return false;
        }

        /// <summary>
        /// Set ambience volume (0-1)
        /// </summary>
        public void SetAmbienceVolume(float volume, bool saveToPrefs = true)
        {
            // Ambience volume goes straight onto ambienceSource, with no per-call scaling. When
            // the source does not exist yet, the value is still saved and the event still fires.
            volume = Mathf.Clamp01(volume);

            if (ambienceSource != null)
                ambienceSource.volume = volume;

            if (saveToPrefs)
            {
                PlayerPrefs.SetFloat(AMBIENCE_VOLUME_KEY, volume);
                prefsDirty = true;
            }

            OnAmbienceVolumeChanged?.Invoke(volume);
        }

        public float GetAmbienceVolume()
        {
            if (ambienceSource != null)
                return ambienceSource.volume;
            // With no source, it falls back to the saved value, default 0.4.
            return PlayerPrefs.GetFloat(AMBIENCE_VOLUME_KEY, 0.4f);
        }

        /// <summary>
        /// Set ambience muted state
        /// </summary>
        public void SetAmbienceMuted(bool muted, bool saveToPrefs = true)
        {
            if (ambienceSource != null)
                ambienceSource.mute = muted;

            if (saveToPrefs)
            {
                PlayerPrefs.SetInt(AMBIENCE_MUTED_KEY, muted ? 1 : 0);
                prefsDirty = true;
            }

            OnAmbienceMutedChanged?.Invoke(muted);
        }

        public bool ToggleAmbienceMute()
        {
            // With no ambience source the result is false (unmuted), and that value is then saved.
            bool newMuted = ambienceSource != null ? !ambienceSource.mute : false;
            SetAmbienceMuted(newMuted, true);
            return newMuted;
        }

        public bool IsAmbienceMuted()
        {
            return ambienceSource != null && ambienceSource.mute;
        }

        private string pendingAmbienceTrack = "";

        /// <summary>
        /// Play ambience (looping background sound like rain, fire, city)
        /// </summary>
        public void PlayAmbience(string trackId, bool fadeIn = true)
        {
            if (string.IsNullOrEmpty(trackId))
            {
                Log.W("[AudioManager] Attempted to play null/empty ambience track");
                return;
            }

            // A matching id returns early only while the source is playing, so a stopped or paused
            // track with the same id is started again with Play.
            if (trackId == currentAmbienceTrack && ambienceSource != null && ambienceSource.isPlaying)
                return;

            // A miss stores the id as the single pending ambience track; its load callback plays
            // it only if it is still pending then.
            AudioClip clip = LoadAmbienceClip(trackId);
            if (clip == null)
            {
                pendingAmbienceTrack = trackId;
                return;
            }

            pendingAmbienceTrack = "";
            PlayAmbienceImmediate(clip, trackId);
        }

        /// <summary>
        /// Stop ambience
        /// </summary>
        public void StopAmbience()
        {
            // currentAmbienceTrack is cleared only when the source was playing, but the pending id
            // is always cleared, so a track still loading will not start later.
            if (ambienceSource != null && ambienceSource.isPlaying)
            {
                ambienceSource.Stop();
                currentAmbienceTrack = "";
            }
            pendingAmbienceTrack = "";
        }

        private AudioClip LoadAmbienceClip(string trackId)
        {
            if (loadedAmbience.ContainsKey(trackId))
                return loadedAmbience[trackId];

            string trackName = trackId.Replace(".ogg", "").Replace(".mp3", "").Replace(".wav", "");
            LoadAmbienceClipAsync(trackId, trackName);
            return null;
        }

        /// <summary>
        /// Ambience uses the music prefix, so 'rain' becomes the music prefix plus '/rain.ogg'. It
        /// keeps its own cache and handle map, so one file requested as both music and ambience
        /// goes through two handles.
        /// </summary>
        private void LoadAmbienceClipAsync(string trackId, string trackName)
        {
            // Try Addressables first (same prefix as music since ambience is a type of music)
            string key = ADDRESSABLES_MUSIC_PREFIX + "/" + trackName + ".ogg";
            if (ambienceHandles.ContainsKey(trackId)) return;

            var handle = Addressables.LoadAssetAsync<AudioClip>(key);
            ambienceHandles[trackId] = handle;

            handle.Completed += (op) => {
                if (op.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                {
                    loadedAmbience[trackId] = op.Result;
                    if (pendingAmbienceTrack == trackId)
                    {
                        PlayAmbienceImmediate(op.Result, trackId);
                        pendingAmbienceTrack = "";
                    }
                }
                else
                {
                    Log.W($"[AudioManager] Addressables failed for ambience: {trackId}, trying Resources fallback");
                    AudioClip fallbackClip = LoadAmbienceClipFromResources(trackId, trackName);
                    if (fallbackClip != null && pendingAmbienceTrack == trackId)
                    {
                        PlayAmbienceImmediate(fallbackClip, trackId);
                        pendingAmbienceTrack = "";
                    }
                }
            };
        }

        /// <summary>
        /// Searches Resources/Music, then Resources/Ambience, then Resources/SFX with the
        /// extensionless name and keeps the first hit. A total miss logs a warning, where the music
        /// and SFX fallbacks log an error.
        /// </summary>
        private AudioClip LoadAmbienceClipFromResources(string trackId, string trackName)
        {
            // Try Music folder first (ambience is often stored with music)
            AudioClip clip = null;
            string resourcesPath = "Music/" + trackName;
            clip = Resources.Load<AudioClip>(resourcesPath);

            // Fallback to Ambience folder
            if (clip == null)
            {
                resourcesPath = "Ambience/" + trackName;
                clip = Resources.Load<AudioClip>(resourcesPath);
            }

            // Fallback to SFX folder (some ambience may be stored there)
            if (clip == null)
            {
                resourcesPath = "SFX/" + trackName;
                clip = Resources.Load<AudioClip>(resourcesPath);
            }

            if (clip != null)
            {
                loadedAmbience[trackId] = clip;
            }
            else
            {
                Log.W($"[AudioManager] Ambience not found in Resources for: {trackName}");
            }

            return clip;
        }

        /// <summary>
        /// Sets the clip and calls Play on the looping ambience source with no fade; nothing
        /// happens when the source is missing.
        /// </summary>
        private void PlayAmbienceImmediate(AudioClip clip, string trackId)
        {
            if (ambienceSource != null)
            {
                ambienceSource.clip = clip;
                ambienceSource.Play();
                currentAmbienceTrack = trackId;
            }
        }

        /// <summary>
        /// Check if ambience is playing
        /// </summary>
        public bool IsAmbiencePlaying()
        {
            return ambienceSource != null && ambienceSource.isPlaying;
        }

        /// <summary>
        /// Get current ambience track
        /// </summary>
        public string GetCurrentAmbienceTrack()
        {
            return currentAmbienceTrack;
        }

        /// <summary>
        /// Check if music is playing
        /// </summary>
        public bool IsMusicPlaying()
        {
            return musicSource.isPlaying;
        }

        /// <summary>
        /// Get current track
        /// </summary>
        public string GetCurrentTrack()
        {
            return currentTrackId;
        }

        /// <summary>
        /// Preload a track asynchronously
        /// </summary>
        public void PreloadMusic(string trackId)
        {
            // Preloading only starts the load and does not set the pending track, so the clip is
            // cached without playing.
            LoadMusicClip(trackId);
        }

        /// <summary>
        /// Preload SFX asynchronously
        /// </summary>
        public void PreloadSFX(string sfxId)
        {
            LoadSFXClip(sfxId);
        }

        /// <summary>
        /// Preload multiple SFX asynchronously
        /// </summary>
        public void PreloadSFXBatch(params string[] sfxIds)
        {
            // Each id goes through LoadSFXClip, so ids that are already cached or already loading
            // are skipped, and none are queued to play.
            foreach (var sfxId in sfxIds)
            {
                LoadSFXClip(sfxId);
            }
        }

        /// <summary>
        /// Preload commonly used SFX
        /// </summary>
        public void PreloadCommonSFX()
        {
            PreloadSFXBatch("button-click-mk", "button-standard-click2", "general-clickbutton", "short-click1", "short-click2", "short-ping2", "short-tick");
        }

        /// <summary>
        /// Preload card game SFX
        /// </summary>
        public void PreloadPokerSFX()
        {
            PreloadSFXBatch("card-deal-hit", "card-deal-one-card-v3", "card-reveal", "chip-handling-short1", "chip-handling-short3", "chip-handling-medium1", "chip-handling-single-chip", "bet_chips", "call_chips", "win_pot", "heartbeat");
        }

        /// <summary>
        /// Preload blackjack SFX
        /// </summary>
        public void PreloadBlackjackSFX()
        {
            PreloadSFXBatch("card-deal-hit", "card-deal-one-card-v3", "card-reveal", "chip-handling-short1", "chip-handling-medium1", "double", "split", "hit1", "hit2", "hit3", "stand1", "stand2");
        }

        /// <summary>
        /// Clear Addressables cache
        /// </summary>
        public void ClearCache()
        {
            int releasedCount = 0;
            
            // Release music handles
            var toRemoveMusic = new List<string>();
            foreach (var kvp in musicHandles)
            {
                // Handles for the current and pending track are kept, so a playing or awaited clip
                // is not released; every other music entry is released if valid and removed from
                // both maps. With handles for 'a' and 'b' while 'a' plays, only 'b' goes.
                if (kvp.Key != currentTrackId && kvp.Key != pendingMusicTrack)
                {
                    // Check IsValid before releasing
                    AsyncOperationHandle<AudioClip> handle = kvp.Value;
                    if (handle.IsValid())
                    {
                        Addressables.Release(kvp.Value);
                        releasedCount++;
                    }
                    // An entry whose handle is no longer valid is still removed from both maps.
                    toRemoveMusic.Add(kvp.Key);
                }
            }
            
            // Removal happens in a second loop because a Dictionary cannot be modified while it is
            // being enumerated.
            foreach (var key in toRemoveMusic)
            {
                musicHandles.Remove(key);
                loadedMusic.Remove(key);
            }

            // Release SFX handles
            foreach (var kvp in sfxHandles)
            {
                // Every SFX handle is released, and both SFX maps are cleared, so the next request
                // for any id starts a fresh load.
                AsyncOperationHandle<AudioClip> handle = kvp.Value;
                if (handle.IsValid())
                {
                    Addressables.Release(kvp.Value);
                    releasedCount++;
                }
            }
            sfxHandles.Clear();
            loadedSFX.Clear();

            // Release ambience handles
            var toRemoveAmbience = new List<string>();
            foreach (var kvp in ambienceHandles)
            {
                // Ambience follows the music rule: the current and pending ambience entries
                // survive.
                if (kvp.Key != currentAmbienceTrack && kvp.Key != pendingAmbienceTrack)
                {
                    AsyncOperationHandle<AudioClip> handle = kvp.Value;
                    if (handle.IsValid())
                    {
                        Addressables.Release(kvp.Value);
                        releasedCount++;
                    }
                    toRemoveAmbience.Add(kvp.Key);
                }
            }
            foreach (var key in toRemoveAmbience)
            {
                ambienceHandles.Remove(key);
                loadedAmbience.Remove(key);
            }
        }

        /// <summary>
        /// Get cache statistics
        /// </summary>
        public string GetCacheStats()
        {
            // The handle count includes loads still in flight and loads that failed, so it can
            // exceed the clip count.
            return $"Music: {loadedMusic.Count}, SFX: {loadedSFX.Count}, Ambience: {loadedAmbience.Count}, " +
                   $"Handles: {musicHandles.Count + sfxHandles.Count + ambienceHandles.Count}";
        }

        /// <summary>
        /// Pause all audio playback (for app backgrounding)
        /// Preserves mute states and current playback position
        /// </summary>
        public void PauseAllAudio()
        {
            if (isPausedByLifecycle)
                return;

            isPausedByLifecycle = true;

            // Track what was playing before pause
            wasMusicPlaying = musicSource != null && musicSource.isPlaying;
            // The flags are read before any Pause call, because a paused source reports isPlaying
            // as false.
            wasAmbiencePlaying = ambienceSource != null && ambienceSource.isPlaying;
            wasLoopingSFXPlaying = loopingSFXSource != null && loopingSFXSource.isPlaying;

            // Pause looping SFX
            if (loopingSFXSource != null && loopingSFXSource.isPlaying)
            {
                loopingSFXSource.Pause();
            }

            // Pause music (uses Unity AudioSource.Pause which preserves position)
            if (musicSource != null && musicSource.isPlaying)
            {
                musicSource.Pause();
            }

            // Pause crossfade source
            if (crossfadeSource != null && crossfadeSource.isPlaying)
            {
                crossfadeSource.Pause();
            }

            // Pause ambience
            if (ambienceSource != null && ambienceSource.isPlaying)
            {
                ambienceSource.Pause();
            }

            // Stop all SFX (one-shots don't need pausing)
            foreach (var source in sfxPool)
            {
                // Stopped one-shots are not brought back by ResumeAllAudio.
                if (source.isPlaying)
                    source.Stop();
            }
        }

        /// <summary>
        /// Resume all audio playback (for app foregrounding)
        /// </summary>
        public void ResumeAllAudio()
        {
            if (!isPausedByLifecycle)
                return;

            isPausedByLifecycle = false;

            // Resume music if it was playing
            if (wasMusicPlaying && musicSource != null)
            {
                // UnPause resumes from the position where Pause left the clip.
                musicSource.UnPause();
            }

            // Resume crossfade source if it was paused
            if (crossfadeSource != null && crossfadeSource.clip != null)
            {
                // The crossfade source is unpaused whenever it holds a clip, not according to a
                // recorded flag.
                crossfadeSource.UnPause();
            }

            // Resume ambience if it was playing
            if (wasAmbiencePlaying && ambienceSource != null)
            {
                ambienceSource.UnPause();
            }

            // Resume looping SFX if it was playing
            if (wasLoopingSFXPlaying && loopingSFXSource != null)
            {
                loopingSFXSource.UnPause();
            }
        }

        /// <summary>
        /// Check if audio is currently paused due to app lifecycle
        /// </summary>
        public bool IsPausedByLifecycle => isPausedByLifecycle;

        /// <summary>
        /// Save preferences on app pause/quit to ensure settings persist
        /// </summary>
        private void OnApplicationPause(bool pause)
        {
            // Saves only when the app is going into pause and a setter has written PlayerPrefs
            // since the last save. This handler does not pause any audio; that is done by
            // PauseAllAudio.
            if (pause && prefsDirty)
            {
                PlayerPrefs.Save();
                prefsDirty = false;
            }
        }

        private void OnApplicationQuit()
        {
            // On quit, any settings still unsaved are written, such as those changed after the
            // last pause.
            if (prefsDirty)
            {
                PlayerPrefs.Save();
                prefsDirty = false;
            }
        }
    }
}
