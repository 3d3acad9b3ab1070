// Stand-in for UnityEngine.AudioClip, AudioSource and AudioListener: clips keep their samples; a source plays its
// clip for the clip's length at its pitch in game time, held while the listener is paused. No sound is made.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        float[] m_Data;

        /// <summary>
        /// Samples, channels, frequency and length are internal here, while Unity's AudioClip
        /// exposes them as public read-only properties.
        /// </summary>
        internal int samples { get; private set; }
        internal int channels { get; private set; }
        internal int frequency { get; private set; }
        internal float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// The stream argument is ignored here, while Unity uses it to make a streamed clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                m_Data = new float[lengthSamples * channels],
            };
        }

        // Writes interleaved samples from the frame offsetSamples on, wrapping round to the start past the end.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int at = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) m_Data[(at + i) % m_Data.Length] = data[i];
            return true;
        }
    }

    public class AudioListener : Behaviour
    {
        static float s_Volume = 1f;

        public static bool pause { get; set; }
        public static float volume { get => s_Volume; set => s_Volume = Mathf.Clamp01(value); }
    }

    public sealed class AudioSource : Behaviour
    {
        static readonly List<AudioSource> s_Playing = new List<AudioSource>();

        static AudioSource() => EngineLoop.Updated += TickAll;

        float m_Volume = 1f, m_SpatialBlend, m_At;
        bool m_Playing;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float pitch { get; set; } = 1f;
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Mathf.Clamp01(value); }
        public bool isPlaying => m_Playing;

        public void Play()
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            if (clip == null) return;
            m_At = 0f;
            if (!m_Playing) s_Playing.Add(this);
            m_Playing = true;
        }

        /// <summary>
        /// Stop is internal here, while Unity's AudioSource.Stop is public and can be called by
        /// scripts.
        /// </summary>
        internal void Stop()
        {
            m_Playing = false;
            m_At = 0f;
            s_Playing.Remove(this);
        }

        // Play on awake: when the source comes alive with a clip (a copy made by Instantiate, an object activated).
        internal override void OnAdded()
        {
            m_Playing = false;
            if (playOnAwake && isActiveAndEnabled && clip != null) Play();
        }

        internal override void OnRemoved() => Stop();

        internal override void OnActiveChanged(bool nowActive)
        {
            if (!nowActive) Stop();
            else if (playOnAwake && enabled && clip != null) Play();
        }

        internal override void OnEnabledChanged(bool value)
        {
            if (!value) Stop();
            else if (playOnAwake && isActiveAndEnabled && clip != null) Play();
        }

        static void TickAll()
        {
            if (AudioListener.pause) return;
            foreach (var s in s_Playing.ToArray()) s.Tick(Time.deltaTime);
        }

        void Tick(float dt)
        {
            float len = clip != null ? clip.length : 0f;
            m_At += dt * Mathf.Abs(pitch);
            if (len > 0f && m_At < len) return;
            if (loop && len > 0f) m_At %= len;
            else Stop();
        }
    }
}
