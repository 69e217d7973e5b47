using UnityEngine;

namespace Shared.Render
{
    // Particle effect that switches its GameObject on to play and off again once stopped and its particles are gone.
    [RequireComponent(typeof(ParticleSystem))]
    public class AutoDisablePartSystem : MonoBehaviour
    {
        ParticleSystem partSystem;
        bool playing;

        // Read lazily: the object may still be inactive (not awake) when it is first stopped
        ParticleSystem PartSystem
        {
            get
            {
                if (partSystem == null)
                {
                    partSystem = GetComponent<ParticleSystem>();
                }
                return partSystem;
            }
        }

        // Can be called every frame: only starts the effect when it is not emitting already
        public void PlayEffect()
        {
            if (playing)
            {
                return;
            }

            gameObject.SetActive(true);
            PartSystem.Play(true);
            playing = true;
        }

        // Stops emitting; the object switches off when the last particle dies
        public void StopEffect()
        {
            if (!playing)
            {
                return;
            }

            PartSystem.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            playing = false;
        }

        public void StopAndDisableEffect()
        {
            PartSystem.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            playing = false;
            gameObject.SetActive(false);
        }

        void Update()
        {
            if (!playing && !PartSystem.IsAlive(true))
            {
                gameObject.SetActive(false);
            }
        }
    }
}
