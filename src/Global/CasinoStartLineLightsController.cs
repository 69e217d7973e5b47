/*
 * Animates a start-line sign in a repeating cycle. Six letters light one at a time, every
 * timePerLetter seconds. The border then flashes numBorderFlashes times, and the cycle restarts
 * with no letters lit. Each frame the letter and border levels are written to one material shared
 * by all the lights. Separately, a neon-tube value ping-pongs between 0 and 1 over neonTubesPeriod
 * and is eased by the chosen interpolation curve.
 */
using Shared;
using Shared.Maths;
using UnityEngine;

public class CasinoStartLineLightsController : MonoBehaviour
{
    public MeshRenderer[] lights;
    public MeshRenderer neonTubes;

    public InterpolationType neonInterpType;

    public float timePerLetter = 0.5f;
    public float timePerBorderFlash = 0.3f;
    public int numBorderFlashes = 3;
    public float neonTubesPeriod = 1.0f;

    private Material lightsMat;
    private Material neonTubesMat;

    private int numLettersLit = 0;
    private int numFlashes = 0;
    private float timer = 0;
    private float neonTimer;
    private bool neonGoingUp = true;

    private int lettersIllumId = -1;
    private int borderIllumId = -1;
    private int neonProgressId = -1;
    
    /// <summary>
    /// Indexed by numLettersLit from 0 to 6, giving the fraction of the lettering that is lit. The
    /// seven entries cover no letters through all six.
    /// </summary>
    public static readonly float[] LetterProps = { 0.0f, 0.18f, 0.36f, 0.5f, 0.586f, 0.796f, 1.0f };

    private void Start()
    {
        // One material copy is assigned to every light, so each SetFloat in Update drives them all
        // at once. The lights array needs at least one entry.
        lightsMat = new Material(lights[0].material);
        for (int i = 0; i < lights.Length; i++)
        {
            lights[i].material = lightsMat;
        }

        neonTubesMat = new Material(neonTubes.material);
        neonTubes.material = neonTubesMat;

        lettersIllumId = Shader.PropertyToID("_LettersIllum");
        borderIllumId = Shader.PropertyToID("_BorderIllum");
        neonProgressId = Shader.PropertyToID("_NeonTubesProp");
    }


    void Update()
    {
        float tDelta = Time.deltaTime;
        timer += tDelta;

        // While letters remain unlit, the timer counts toward the next letter. Once all six are
        // lit, it counts border flashes instead. LetterProps is never indexed past 6.
        if (numLettersLit < 6)
        {
            UpdateLetters();
        }
        else
        {
            UpdateBorder();
        }

        float lettersIlluminationVal = LetterProps[numLettersLit];
        float borderIlluminationVal = 1.0f;
        // Within each flash period the border is dark for the first half and lit for the second:
        // with 0.3 s it is off for 0.15 s, then on. While letters are still lighting, the border
        // stays fully on.
        if (numLettersLit == 6)
        {
            // Then we flash on and off around 3 times during the border's illumination
            borderIlluminationVal = (timer >= 0.5f * timePerBorderFlash) ? 1.0f : 0.0f;
        }

        lightsMat.SetFloat(lettersIllumId, lettersIlluminationVal);
        lightsMat.SetFloat(borderIllumId, borderIlluminationVal);

        // Handle neon tubes
        if (neonGoingUp)
        {
            // The timer runs up to neonTubesPeriod and back down to 0. The direction flips on the
            // frame the timer passes either end, so it can overshoot slightly.
            neonTimer += tDelta;
            neonGoingUp = neonTimer < neonTubesPeriod;
        }
        else
        {
            neonTimer -= tDelta;
            neonGoingUp = neonTimer <= 0;
        }

        // Clamp01 removes that overshoot before the 0 to 1 progress goes through the easing curve.
        float progress = Mathf.Clamp01(neonTimer / neonTubesPeriod);
        float interpProgress = BasicInterpolation.Interpolate(neonInterpType, progress);
        neonTubesMat.SetFloat(neonProgressId, interpProgress);
    }

    private void UpdateLetters()
    {
        if (timer >= timePerLetter)
        {
            numLettersLit++;
            timer = 0;
        }
    }

    private void UpdateBorder()
    {
        if (timer >= timePerBorderFlash)
        {
            numFlashes++;
            timer = 0;
            // After the last flash the cycle restarts with no letters lit. The timer was just
            // zeroed, so the first letter gets its full timePerLetter.
            if (numFlashes >= numBorderFlashes)
            {
                numFlashes = 0;
                numLettersLit = 0;
            }
        }
    }
}
