/*
 * Runs a screen fade on top of the base fadable behaviour: FadeToColor and FadeFromColor store the
 * requested duration and interpolation, snap the fade to the opposite end state, then start the
 * base fade in or out. Init only sets a flag, so it takes effect once, from Start or the first
 * fade call.
 */
using Shared;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Shared.Maths;

public class FadeController : BaseFadableBehaviour
{
    public InterpolationType defaultFadeType;

    private Volume postProVolume;

    private bool initialized = false;
    public bool Initialized
    {
        get { return initialized; }
    }

    public override void Start()
    {
        if (!initialized)
        {
            Init();
        }
        base.Start();
    }

    protected override void UpdateFading(float fadeT)
    {
    }

    public override void StartFadingIn()
    {
        base.StartFadingIn();
    }

    public override void StartFadingOut()
    {
        base.StartFadingOut();
    }

    protected override void FinishFadingOut()
    {
        base.FinishFadingOut();
    }

    private void Init()
    {
        if (initialized)
        {
            return;
        }

        initialized = true;
    }

    public void FadeToColor(Color col, float duration)
    {
        // Overloads without a curve use defaultFadeType.
        FadeToColor(col, duration, defaultFadeType);
    }

    public void FadeToColor(Color col, float duration, InterpolationType interpType)
    {
        if (!initialized)
        {
            Init();
        }

        // These are set before the fade starts so that the new fade uses this call's duration and
        // curve.
        fadeDuration = duration;
        this.interpType = interpType;

        // Snapping to Hidden makes the fade in start from its beginning even when the previous
        // fade was visible or partway through.
        if (fadeState != FadeState.Hidden)
        {
            ForceHidden();
        }

        StartFadingIn();
    }

    public void FadeFromColor(Color col, float duration)
    {
        FadeFromColor(col, duration, defaultFadeType);
    }

    public void FadeFromColor(Color col, float duration, InterpolationType interpType)
    {
        if (!initialized)
        {
            Init();
        }

        fadeDuration = duration;
        this.interpType = interpType;

        // Snapping to Visible gives the fade out a full starting point.
        if (fadeState != FadeState.Visible)
        {
            ForceVisible();
        }

        StartFadingOut();
    }
}
