/*
 * Handles a glass car part whose glass cracks once, after damage takes its health below
 * healthToCrackGlass without destroying it. For a non-skeletal part, a coroutine slides the
 * "_DestructionProgress" shader value on a per-part material copy from GlassProgressClean to
 * GlassProgressDestroyed over crackDuration. A skeletal part is destroyed outright at that point
 * instead. ResetPart stops the animation and writes the clean value back.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class BreakableGlassPart : DestructiblePart
{
    public float healthToCrackGlass = 50.0f; // after this, glass will always crack at the end
    public float crackDuration = 0.10f; // glass shatter anim duration

    public const float GlassProgressClean = 1.1f;
    public const float GlassProgressDestroyed = -2.0f;
    private Material glassMat = null;
    private float glassDestruction = GlassProgressClean;
    private bool glassDestroyed = false;
    private int destructionProgressHash;


    public override void Init() {
        base.Init();
        destructionProgressHash = Shader.PropertyToID("_DestructionProgress");
        Renderer renderer = normalVisuals.GetComponent<Renderer>();
        if (renderer != null && renderer.sharedMaterial.HasProperty(destructionProgressHash)) {
            // The copy is assigned to this renderer only, so later SetFloat calls change this
            // glass and not others sharing the material.
            glassMat = new Material(renderer.sharedMaterial);
            renderer.material = glassMat;
        }
    }


    public override float DoDamage(float dmg) {
        float dmgDone = base.DoDamage(dmg);
        // With totalHealth 100 and healthToCrackGlass 50, a 60 hit leaves 40 and cracks; a 100 hit
        // leaves 0 and takes the destruction path instead.
        if (!IsDestroyed && !glassDestroyed && health < healthToCrackGlass) {
            glassDestroyed = true;
            if (!isSkeletal) {
                StartCoroutine(CrackGlassAnimation());
            }
            else {
                TriggerPartDestruction();
            }
        }
        return dmgDone;
    }
    public override void ResetPart() {
        base.ResetPart();
        StopAllCoroutines();
        glassDestruction = GlassProgressClean;
        glassDestroyed = false;
        if (glassMat != null) {
            glassMat.SetFloat(destructionProgressHash, glassDestruction);
        }
    }

    private IEnumerator CrackGlassAnimation() {
        if (glassMat != null) {
            float timer = 0.0f;
            while (timer < crackDuration) {
                yield return null;
                timer += Time.deltaTime;
                float ratio = Mathf.Clamp01(timer / crackDuration);
                // Halfway, ratio 0.5 gives 1.1 + (-2.0 - 1.1) * 0.5 = -0.45.
                glassDestruction = Mathf.Lerp(GlassProgressClean, GlassProgressDestroyed, ratio);
                glassMat.SetFloat(destructionProgressHash, glassDestruction);
            }
        }
    }
}
