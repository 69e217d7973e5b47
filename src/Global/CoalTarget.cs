/*
 * Animates the colour of a pooled warning marker. It fades from iniCol to maxCol over fadeInTime,
 * then swings between maxCol and minCol, taking 2 * period for a full cycle. Init gives the
 * renderer its own material copy, and Reset restarts the timer.
 */
using Shared;
using UnityEngine;

public class CoalTarget : PooledObject
{
    public Renderer targetRenderer;
    public float fadeInTime = 3f;                              //time to fade in

    public float period = 1f;                               //period of blinking
    public Color iniCol = new Color(1f, 0f, 0f, 0f);        //custom warning color
    public Color minCol = new Color(1f, 0f, 0f, 0.25f);    //custom warning color
    public Color maxCol = new Color(1f, 0f, 0f, 0.75f);    //custom warning color

    private Material mat = null;                            //target material
    private float timer = 0f;                               //blink timer

    private void Update()
    {
        float dT = Time.deltaTime;
        timer += dT;

        //fade in
        Color targetCol;
        // timer is never wrapped, so after the fade it grows without bound and the modulo below
        // folds it into the blink cycle.
        if (timer < fadeInTime)
        {
            float fadeInElapsed = timer / fadeInTime;
            targetCol = Color.Lerp(iniCol, maxCol, fadeInElapsed);
        }
        else
        {
            //blink
            float blinkTimer = (timer - fadeInTime) % (2f * period);
            float lerpTimer;
            // blinkTimer lies in [0, 2*period): the first half raises lerpTimer from 0 to 1 and
            // the second lowers it back; with period 1, 1.5 s past the fade gives (2-1.5)/1 = 0.5.
            if (blinkTimer <= period)
            {
                lerpTimer = blinkTimer / period;
            }
            else
            {
                lerpTimer = (2f * period - blinkTimer) / period;
            }
            targetCol = Color.Lerp(maxCol, minCol, lerpTimer);
        }

        //set target color
        mat.color = targetCol;
    }

    public override void Init(GameObjectPool pool)
    {
        // A private material copy means colour changes do not reach other renderers that share the
        // original.
        mat = new Material(targetRenderer.material);
        targetRenderer.material = mat;
        base.Init(pool);
    }

    public override void Reset()
    {
        timer = 0f;
        
        // mat is null until Init has run, hence the check.
        if (mat != null) mat.color = iniCol;
    }
}
