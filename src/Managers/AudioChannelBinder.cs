using System.Collections.Generic;
using UnityEngine;

namespace LorlaVo.Managers
{
    /// <summary>
    /// Keeps AudioSources that live outside AudioManager in step with one of its channels: each
    /// source plays at its own base volume times the channel volume and follows the channel mute.
    /// Owners add their sources, Bind on enable and Unbind on disable; the sources stay
    /// registered across Unbind.
    /// </summary>
    public class AudioChannelBinder
    {
        public enum Channel
        {
            SFX,
            Ambience
        }

        private class Entry
        {
            public AudioSource source;
            public Channel channel;
            public float baseVolume;
        }

        private readonly List<Entry> entries = new List<Entry>();
        private AudioManager boundManager;

        /// <summary>
        /// Registers a source on a channel. Adding a source again updates its channel and base
        /// volume instead of registering it twice. A null source is ignored.
        /// </summary>
        public void AddSource(AudioSource source, Channel channel, float baseVolume = 1f)
        {
            if (source == null) return;

            Entry entry = entries.Find(e => e.source == source);
            if (entry == null)
            {
                entry = new Entry { source = source };
                entries.Add(entry);
            }
            entry.channel = channel;
            entry.baseVolume = baseVolume;

            if (boundManager != null)
            {
                Apply(entry);
            }
        }

        /// <summary>
        /// Applies the current channel levels and follows later volume and mute changes.
        /// </summary>
        public void Bind()
        {
            if (boundManager != null) return;

            boundManager = AudioManager.Instance;
            boundManager.OnSFXVolumeChanged += HandleVolumeChanged;
            boundManager.OnSFXMutedChanged += HandleMutedChanged;
            boundManager.OnAmbienceVolumeChanged += HandleVolumeChanged;
            boundManager.OnAmbienceMutedChanged += HandleMutedChanged;
            Reapply();
        }

        /// <summary>
        /// Stops following channel changes. Sources keep their last levels and stay registered.
        /// </summary>
        public void Unbind()
        {
            // The manager bound to is used rather than AudioManager.Instance, which would create a
            // new manager during shutdown.
            if (boundManager != null)
            {
                boundManager.OnSFXVolumeChanged -= HandleVolumeChanged;
                boundManager.OnSFXMutedChanged -= HandleMutedChanged;
                boundManager.OnAmbienceVolumeChanged -= HandleVolumeChanged;
                boundManager.OnAmbienceMutedChanged -= HandleMutedChanged;
            }
            boundManager = null;
        }

        /// <summary>
        /// Writes the channel volume and mute to every registered source again, e.g. after the
        /// owner changed a source's volume itself.
        /// </summary>
        public void Reapply()
        {
            foreach (Entry entry in entries)
            {
                Apply(entry);
            }
        }

        private void HandleVolumeChanged(float volume)
        {
            Reapply();
        }

        private void HandleMutedChanged(bool muted)
        {
            Reapply();
        }

        private void Apply(Entry entry)
        {
            // Destroyed sources are skipped.
            if (entry.source == null) return;

            AudioManager manager = boundManager != null ? boundManager : AudioManager.Instance;
            float channelVolume;
            bool channelMuted;
            if (entry.channel == Channel.Ambience)
            {
                channelVolume = manager.GetAmbienceVolume();
                channelMuted = manager.IsAmbienceMuted();
            }
            else
            {
                channelVolume = manager.GetSFXChannelVolume();
                channelMuted = manager.GetSFXChannelMuted();
            }

            entry.source.volume = entry.baseVolume * channelVolume;
            entry.source.mute = channelMuted;
        }
    }
}
