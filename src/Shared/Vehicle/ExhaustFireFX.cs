using UnityEngine;

namespace Shared.Vehicle
{
    // Exhaust flame: fades in, burns for a while (a duration of 0: until it is told to fade out, as in a boost) and
    // fades out. The flame grows and shrinks with its intensity and its particle systems emit while it burns.
    public class ExhaustFireFX : MonoBehaviour
    {
        private enum State
        {
            Stopped,
            FadingIn,
            Burning,
            FadingOut,
        }

        private ParticleSystem[] particleSystems;
        private Vector3 iniScale;
        private State state = State.Stopped;
        private float timer;
        private float burnDuration;
        private float fadeInDuration;
        private float fadeOutDuration;

        public void Play(float duration, float fadeIn, float fadeOut)
        {
            CacheComponents();
            burnDuration = duration;
            fadeInDuration = fadeIn;
            fadeOutDuration = fadeOut;
            state = (fadeIn > 0.0f) ? State.FadingIn : State.Burning;
            timer = 0.0f;

            foreach (ParticleSystem ps in particleSystems)
            {
                ps.Play();
            }

            SetIntensity((state == State.Burning) ? 1.0f : 0.0f);
        }

        public void Stop()
        {
            CacheComponents();
            state = State.Stopped;
            timer = 0.0f;

            foreach (ParticleSystem ps in particleSystems)
            {
                ps.Stop();
            }

            SetIntensity(0.0f);
        }

        public void StartFadeOut(float duration)
        {
            if (state == State.Stopped || state == State.FadingOut)
            {
                return;
            }

            fadeOutDuration = duration;
            state = State.FadingOut;
            timer = 0.0f;

            foreach (ParticleSystem ps in particleSystems)
            {
                ps.Stop();
            }
        }

        private void Update()
        {
            if (state == State.Stopped)
            {
                return;
            }

            timer += Time.deltaTime;

            switch (state)
            {
                case State.FadingIn:
                    SetIntensity(Mathf.Clamp01(timer / fadeInDuration));
                    if (timer >= fadeInDuration)
                    {
                        state = State.Burning;
                        timer = 0.0f;
                    }
                    break;

                case State.Burning:
                    SetIntensity(1.0f);
                    if (burnDuration > 0.0f && timer >= burnDuration)
                    {
                        StartFadeOut(fadeOutDuration);
                    }
                    break;

                case State.FadingOut:
                    if (timer >= fadeOutDuration)
                    {
                        Stop();
                    }
                    else
                    {
                        SetIntensity(1.0f - timer / fadeOutDuration);
                    }
                    break;
            }
        }

        private void CacheComponents()
        {
            if (particleSystems == null)
            {
                particleSystems = GetComponentsInChildren<ParticleSystem>(true);
                iniScale = transform.localScale;
            }
        }

        private void SetIntensity(float intensity)
        {
            transform.localScale = intensity * iniScale;
        }
    }
}
