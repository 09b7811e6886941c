// Stand-in for Unity's ParticleSystem (engine not rebuilt): only the play state; no particles are made.
namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
        private bool playing;

        public bool isPlaying => playing && gameObject != null && gameObject.activeInHierarchy;
        public void Play() => playing = true;
        public void Stop() => playing = false;
    }
}
