// Stand-in for Unity's UnityEngine.Video (engine not rebuilt): a clip is a blank placeholder that keeps name,
// size and length; the player prepares at once and "plays" on the loop's clock, raising loopPointReached
// when the clip's length has elapsed. Nothing is decoded or shown.
using System;

namespace UnityEngine.Video
{
    public enum VideoRenderMode { CameraFarPlane = 0, CameraNearPlane = 1, RenderTexture = 2, MaterialOverride = 3, APIOnly = 4 }
    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }

    public sealed class VideoClip : Object
    {
        [SerializeField] private uint m_width;
        [SerializeField] private uint m_height;
        [SerializeField] private double m_length;

        private VideoClip() { }

        public uint width => m_width;
        public uint height => m_height;
        public double length => m_length;

        /// <summary>For asset loaders of the stand-in: a blank clip of the given name, size and length.</summary>
        internal static VideoClip Placeholder(string name, uint width = 1920, uint height = 1080, double lengthSeconds = 1.0) =>
            new VideoClip { name = name, m_width = width, m_height = height, m_length = lengthSeconds };
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        [SerializeField] private VideoClip m_clip;
        [SerializeField] private bool m_playOnAwake = true;
        [SerializeField] private bool m_isLooping;
        [SerializeField] private VideoRenderMode m_renderMode = VideoRenderMode.CameraFarPlane;
        [SerializeField] private RenderTexture m_targetTexture;
        [SerializeField] private VideoAudioOutputMode m_audioOutputMode = VideoAudioOutputMode.Direct;

        private AudioSource[] targetAudioSources = new AudioSource[1];
        private bool prepared;
        private bool playing;
        private double position;
        private bool ticking;

        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;

        public VideoClip clip { get => m_clip; set { if (m_clip != value) { Stop(); m_clip = value; } } }
        public bool playOnAwake { get => m_playOnAwake; set => m_playOnAwake = value; }
        public bool isLooping { get => m_isLooping; set => m_isLooping = value; }
        public VideoRenderMode renderMode { get => m_renderMode; set => m_renderMode = value; }
        public RenderTexture targetTexture { get => m_targetTexture; set => m_targetTexture = value; }
        public VideoAudioOutputMode audioOutputMode { get => m_audioOutputMode; set => m_audioOutputMode = value; }
        public bool isPrepared => prepared;
        public bool isPlaying => playing;
        private double length => m_clip != null ? m_clip.length : 0.0;

        public void SetTargetAudioSource(ushort trackIndex, AudioSource source)
        {
            if (trackIndex >= targetAudioSources.Length) Array.Resize(ref targetAudioSources, trackIndex + 1);
            targetAudioSources[trackIndex] = source;
        }

        /// <summary>Prepares at once when there is a clip; without one, reports an error.</summary>
        public void Prepare()
        {
            if (prepared) return;
            if (m_clip == null)
            {
                errorReceived?.Invoke(this, "No video clip set on the VideoPlayer.");
                return;
            }
            prepared = true;
        }

        public void Play()
        {
            if (playing) return;
            Prepare();
            if (!prepared) return;
            playing = true;
            SetTicking(true);
        }

        public void Stop()
        {
            playing = false;
            prepared = false;
            position = 0.0;
            SetTicking(false);
        }

        private void SetTicking(bool on)
        {
            if (on == ticking) return;
            ticking = on;
            if (on) EngineLoop.Frame += Tick; else EngineLoop.Frame -= Tick;
        }

        // Advances playback by the frame's unscaled time while playing and enabled in an active object.
        private void Tick()
        {
            if (destroyed) { SetTicking(false); return; }
            if (!playing || !isActiveAndEnabled) return;
            position += Time.unscaledDeltaTime;
            if (position < length) return;
            if (m_isLooping) position = length > 0.0 ? position % length : 0.0;
            else
            {
                position = length;
                playing = false;
                SetTicking(false);
            }
            loopPointReached?.Invoke(this);
        }
    }
}
