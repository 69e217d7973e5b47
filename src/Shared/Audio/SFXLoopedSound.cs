using UnityEngine;

namespace Shared.Audio
{
    // A looping sound effect on its own AudioSource (made by SFXManager.CreateLoopedSound).
    public class SFXLoopedSound
    {
        readonly AudioSource source;
        bool paused;

        public AudioSource Source { get { return source; } }

        public SFXLoopedSound(AudioSource source)
        {
            this.source = source;
        }

        public void Play()
        {
            paused = false;
            if (!source.isPlaying)
            {
                source.Play();
            }
        }

        public void Stop()
        {
            paused = false;
            source.Stop();
        }

        // Used by SFXManager to pause and resume every looped sound
        public void Pause()
        {
            if (source.isPlaying)
            {
                source.Pause();
                paused = true;
            }
        }

        public void Resume()
        {
            if (paused)
            {
                // Play resumes a paused source where it was
                source.Play();
                paused = false;
            }
        }
    }
}
