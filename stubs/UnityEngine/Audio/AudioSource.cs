// Stand-in for UnityEngine's AudioSource, AudioClip, AudioListener and AudioMixerGroup (Unity engine is not rebuilt; see README).
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1
    }

    public enum FFTWindow
    {
        Rectangular = 0
    }

    // A clip is only its length here: there is no sample data and no sound output.
    public sealed class AudioClip : Object
    {
        private AudioClip()
        {
        }

        public float length { get; private set; }

        // Unity's factory for clips made in code, for placeholder clips made by the scene builders.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            AudioClip clip = new AudioClip();
            clip.name = name;
            clip.length = frequency > 0 ? (float)lengthSamples / frequency : 0f;
            return clip;
        }
    }

    public sealed class AudioListener : Behaviour
    {
    }

    // Play state without sound output. Playback time runs on the real-time clock (audio ignores Time.timeScale) at the
    // pitch; a non-looping clip stops at its end, and one-shots keep the source playing until theirs.
    public sealed class AudioSource : Behaviour
    {
        [SerializeField] private float m_Pitch = 1f;
        private bool m_Playing;
        private bool m_Paused;
        private float m_PlayedTime;
        private float m_ResumeClock;
        private float m_OneShotEndClock = -1f;

        [field: SerializeField] public AudioClip clip { get; set; }
        [field: SerializeField] public float volume { get; set; } = 1f;
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public bool mute { get; set; }
        [field: SerializeField] public bool playOnAwake { get; set; } = true;
        [field: SerializeField] public bool bypassEffects { get; set; }
        [field: SerializeField] public float dopplerLevel { get; set; } = 1f;
        [field: SerializeField] public float spatialBlend { get; set; }
        [field: SerializeField] public float reverbZoneMix { get; set; } = 1f;
        [field: SerializeField] public float minDistance { get; set; } = 1f;
        [field: SerializeField] public float maxDistance { get; set; } = 500f;
        [field: SerializeField] public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        [field: SerializeField] public AudioMixerGroup outputAudioMixerGroup { get; set; }

        private static float Clock
        {
            get { return Time.realtimeSinceStartup; }
        }

        public float pitch
        {
            get { return m_Pitch; }
            set
            {
                // Later playback runs at the new pitch.
                m_PlayedTime = PlayedTime();
                m_ResumeClock = Clock;
                m_Pitch = value;
            }
        }

        // Seconds of the clip played so far.
        private float PlayedTime()
        {
            float t = m_PlayedTime;
            if (m_Playing && !m_Paused)
            {
                t += (Clock - m_ResumeClock) * Mathf.Abs(m_Pitch);
            }
            return t;
        }

        public bool isPlaying
        {
            get
            {
                if (Clock < m_OneShotEndClock)
                {
                    return true;
                }
                if (!m_Playing || m_Paused || clip == null)
                {
                    return false;
                }
                return loop || PlayedTime() < clip.length;
            }
        }

        // Resumes a paused source, otherwise starts the clip from the beginning.
        public void Play()
        {
            if (clip == null)
            {
                return;
            }
            if (!m_Paused)
            {
                m_PlayedTime = 0f;
            }
            m_Playing = true;
            m_Paused = false;
            m_ResumeClock = Clock;
        }

        public void Pause()
        {
            if (m_Playing && !m_Paused)
            {
                m_PlayedTime = PlayedTime();
                m_Paused = true;
            }
        }

        public void Stop()
        {
            m_Playing = false;
            m_Paused = false;
            m_PlayedTime = 0f;
            m_OneShotEndClock = -1f;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null || m_Pitch == 0f)
            {
                return;
            }
            m_OneShotEndClock = Mathf.Max(m_OneShotEndClock, Clock + clip.length / Mathf.Abs(m_Pitch));
        }

        // Without sound output the spectrum is silent.
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window)
        {
            Array.Clear(samples, 0, samples.Length);
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
