// Stand-in for Unity's AudioClip and AudioSource (engine not rebuilt): clips are blank placeholders that keep
// name and length; a source keeps its settings and tracks play state on the loop's clock — no sound is made.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        [SerializeField] private float m_length;

        private AudioClip() { }

        /// <summary>Length in seconds.</summary>
        public float length => m_length;

        /// <summary>For asset loaders of the stand-in: a silent clip of the given name and length.</summary>
        internal static AudioClip Placeholder(string name, float lengthSeconds = 1f) =>
            new AudioClip { name = name, m_length = lengthSeconds };
    }

    /// <summary>Play state follows unscaled loop time (audio ignores Time.timeScale, as in Unity): a started
    /// clip plays until Stop, or until its length has elapsed unless it loops.</summary>
    public sealed class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip m_clip;
        [SerializeField] private float m_volume = 1f;
        [SerializeField] private float m_pitch = 1f;
        [SerializeField] private bool m_loop;
        [SerializeField] private bool m_mute;
        [SerializeField] private bool m_playOnAwake = true;

        private bool started;          // Play was called and not stopped
        private bool paused;
        private float startedAt;       // loop time at which position 0 was (shifted on pause/resume)
        private float pausedPosition;
        private float oneShotsEndAt;

        public AudioClip clip { get => m_clip; set { if (m_clip != value) Stop(); m_clip = value; } }
        public float volume { get => m_volume; set => m_volume = Mathf.Clamp01(value); }
        public float pitch { get => m_pitch; set => m_pitch = value; }
        public bool loop { get => m_loop; set => m_loop = value; }
        public bool mute { get => m_mute; set => m_mute = value; }
        public bool playOnAwake { get => m_playOnAwake; set => m_playOnAwake = value; }

        private static float Now => Time.unscaledTime;
        private float ClipLength => m_clip != null ? m_clip.length : 0f;
        private float Rate => Mathf.Abs(m_pitch) > 0f ? Mathf.Abs(m_pitch) : 0f;

        /// <summary>Playback position in seconds within the clip.</summary>
        public float time
        {
            get
            {
                if (!started) return 0f;
                float pos = paused ? pausedPosition : (Now - startedAt) * Rate;
                float len = ClipLength;
                if (len <= 0f) return 0f;
                return m_loop ? pos % len : Mathf.Min(pos, len);
            }
            set
            {
                float rate = Rate > 0f ? Rate : 1f;
                if (paused) pausedPosition = value;
                else startedAt = Now - value / rate;
            }
        }

        public bool isPlaying
        {
            get
            {
                if (Now < oneShotsEndAt) return true;
                if (!started || paused) return false;
                if (m_loop && ClipLength > 0f) return true;
                if ((Now - startedAt) * Rate >= ClipLength) { started = false; return false; }
                return true;
            }
        }

        public void Play()
        {
            if (m_clip == null) return;
            started = true;
            paused = false;
            startedAt = Now;
        }

        public void Stop()
        {
            started = false;
            paused = false;
            oneShotsEndAt = 0f;
        }

        public void Pause()
        {
            if (!started || paused) return;
            pausedPosition = (Now - startedAt) * Rate;
            paused = true;
        }

        public void UnPause()
        {
            if (!started || !paused) return;
            paused = false;
            float rate = Rate > 0f ? Rate : 1f;
            startedAt = Now - pausedPosition / rate;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            float rate = Rate > 0f ? Rate : 1f;
            oneShotsEndAt = Mathf.Max(oneShotsEndAt, Now + clip.length / rate);
        }
    }
}
