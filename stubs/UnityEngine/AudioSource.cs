// Stand-in for UnityEngine.AudioSource: plays a clip (silently); keeps its settings and whether and how
// long it has been playing.
namespace UnityEngine
{
    /// <summary>
    /// Plays nothing: isPlaying and time are worked out from real time since Play, scaled by the
    /// absolute pitch, unlike Unity, which follows the mixer's real playback.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        bool m_Playing, m_Paused;
        double m_Started, m_PausedAt;

        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public bool mute { get; set; }

        public bool playOnAwake { get; set; } = true;

        public int priority { get; set; } = 128;

        public float spatialBlend { get; set; }

        public float dopplerLevel { get; set; } = 1f;

        public float minDistance { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        public AudioRolloffMode rolloffMode { get; set; }

        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        double Now => Time.realtimeSinceStartupAsDouble;

        double Elapsed => ((m_Paused ? m_PausedAt : Now) - m_Started) * Mathf.Abs(pitch);

        public bool isPlaying
        {
            get
            {
                if (!m_Playing || m_Paused) return false;
                if (!loop && clip != null && clip.length > 0f && Elapsed >= clip.length) m_Playing = false;
                return m_Playing;
            }
        }

        public float time
        {
            get
            {
                if (!m_Playing) return 0f;
                float t = (float)Elapsed;
                return clip != null && clip.length > 0f ? (loop ? t % clip.length : Mathf.Min(t, clip.length)) : t;
            }
            set => m_Started = (m_Paused ? m_PausedAt : Now) - value / Mathf.Max(Mathf.Abs(pitch), 0.0001f);
        }

        public void Play()
        {
            m_Playing = true;
            m_Paused = false;
            m_Started = Now;
        }

        public void PlayDelayed(float delay)
        {
            Play();
            m_Started += delay;
        }

        /// <summary>
        /// This is empty here, whereas Unity ends scheduled playback at this DSP time.
        /// </summary>
        public void SetScheduledEndTime(double time)
        {
        }

        /// <summary>
        /// This and the overload below are empty here, whereas Unity plays the clip once over the
        /// source's current sound, with the second scaled by volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip)
        {
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }

        public void Stop()
        {
            m_Playing = false;
            m_Paused = false;
        }

        public void Pause()
        {
            if (!m_Playing || m_Paused) return;
            m_Paused = true;
            m_PausedAt = Now;
        }

        public void UnPause()
        {
            if (!m_Paused) return;
            m_Started += Now - m_PausedAt;
            m_Paused = false;
        }
    }
}
