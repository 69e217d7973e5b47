using UnityEngine;
using Shared.Maths;

namespace Shared
{
    // A behaviour that shows and hides itself over fadeDuration seconds. UpdateFading gets how much of it is
    // shown (0 hidden, 1 visible, through interpType) every frame; StartFadingIn/Out turn around a fade midway.
    public abstract class BaseFadableBehaviour : MonoBehaviour
    {
        public enum FadeState
        {
            Hidden,
            Showing,
            ShowingCompleted,
            Hiding,

            FadingIn = Showing,
            Visible = ShowingCompleted,
            Open = ShowingCompleted,
            FadingOut = Hiding
        }

        public float fadeDuration = 0.25f;
        public InterpolationType interpType = InterpolationType.Linear;

        protected FadeState fadeState = FadeState.Hidden;

        // Linear amount shown, 0..1
        private float fadeT = 0.0f;

        public virtual void Start()
        {
            UpdateFading(InterpolatedFade());
        }

        public virtual void Update()
        {
            switch (fadeState)
            {
                case FadeState.Hidden:
                    UpdateHidden();
                    break;
                case FadeState.Showing:
                    UpdateFadingIn();
                    break;
                case FadeState.ShowingCompleted:
                    UpdateVisible();
                    break;
                case FadeState.Hiding:
                    UpdateFadingOut();
                    break;
            }
        }

        public virtual void StartFadingIn()
        {
            if (fadeState == FadeState.Hidden || fadeState == FadeState.Hiding)
            {
                fadeState = FadeState.Showing;
            }
        }

        public virtual void StartFadingOut()
        {
            if (fadeState == FadeState.ShowingCompleted || fadeState == FadeState.Showing)
            {
                fadeState = FadeState.Hiding;
            }
        }

        public void ForceHidden()
        {
            fadeT = 0.0f;
            fadeState = FadeState.Hidden;
            UpdateFading(InterpolatedFade());
        }

        public void ForceVisible()
        {
            fadeT = 1.0f;
            fadeState = FadeState.ShowingCompleted;
            UpdateFading(InterpolatedFade());
        }

        // Shows the object as much as fadeT says (already interpolated)
        protected abstract void UpdateFading(float fadeT);

        protected virtual void FinishFadingIn()
        {
            fadeT = 1.0f;
            fadeState = FadeState.ShowingCompleted;
        }

        protected virtual void FinishFadingOut()
        {
            fadeT = 0.0f;
            fadeState = FadeState.Hidden;
        }

        // Hidden and visible objects keep their resting look
        protected virtual void UpdateHidden()
        {
            UpdateFading(InterpolatedFade());
        }

        protected virtual void UpdateVisible()
        {
            UpdateFading(InterpolatedFade());
        }

        protected virtual void UpdateFadingOut()
        {
            fadeT = Mathf.Max(fadeT - FadeStep(), 0.0f);
            UpdateFading(InterpolatedFade());
            if (fadeT <= 0.0f)
            {
                FinishFadingOut();
            }
        }

        private void UpdateFadingIn()
        {
            fadeT = Mathf.Min(fadeT + FadeStep(), 1.0f);
            UpdateFading(InterpolatedFade());
            if (fadeT >= 1.0f)
            {
                FinishFadingIn();
            }
        }

        private float FadeStep()
        {
            return fadeDuration > 0.0f ? Time.deltaTime / fadeDuration : 1.0f;
        }

        private float InterpolatedFade()
        {
            return BasicInterpolation.Interpolate(interpType, fadeT);
        }
    }
}
