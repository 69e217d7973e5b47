using UnityEngine;

public class MaterialDeformableMesh : MonoBehaviour
{
    public float maxCrashProgressPerSec = 100.0f;

    // renderer
    protected Material[] mats;
    // deformation
    protected float targetCrashProgress = 0.0f;
    private float crashProgress = 0.0f;
    public float TargetCrashProgress {
        get { return targetCrashProgress; }
        // Target is kept in 0..1.
        set { targetCrashProgress = Mathf.Clamp01(value); }
    }


    private void Start() {
        Init();
    }

    private void Update() {
        float dt = Time.deltaTime;
        DoUpdate(dt);
    }
    private void FixedUpdate() {
        float dt = Time.fixedDeltaTime;
        DoFixedUpdate(dt);
    }

    public virtual void Init() {
        Renderer meshRenderer = GetComponent<Renderer>();
        // Outside play mode mats stays null, so progress updates return early.
        if (Application.isPlaying) { 
            mats = meshRenderer.materials;
            for (int i = 0; i < mats.Length; i++) {
                // Per-renderer copies, so _CrashProgress on one mesh leaves other users of the
                // asset untouched.
                mats[i] = new Material(mats[i]);
            }
            meshRenderer.materials = mats; // assign the new renderers
        }
    }

    protected virtual void DoUpdate(float dt) {
        UpdateMaterialCrashProgress(dt);
    }

    protected virtual void DoFixedUpdate(float dt) { }

    public virtual void ResetMesh() {
        // just go back to a certain amount, although all of these will deal with it and update from like 10s ago :)
        // still a chance to have two cars crashing one after another before it resets, but for now it's fine
        targetCrashProgress = 0.0f;
        // Both are zeroed so the forced update below writes 0 at once.
        crashProgress = 0.0f;
        UpdateMaterialCrashProgress(0.0f, true);
    }

    protected virtual void UpdateMaterialCrashProgress(float dt, bool force=false) {
        if (mats == null) { return; }

        float crashDelta = targetCrashProgress - crashProgress;

        // Normal updates only raise progress toward a higher target; a lower target takes effect
        // only when forced.
        if ((dt > 0.0f && crashDelta > Mathf.Epsilon) || force) {
            // At 100 per second and dt 0.02 the step cap is 2, so a 0..1 target is reached in one
            // frame; forcing removes the cap entirely.
            float maxDelta = (!force ? maxCrashProgressPerSec * dt : float.MaxValue);
            crashDelta = Mathf.Min(crashDelta, maxDelta);
            crashProgress += crashDelta;
            // update dynamically, avoid making a new material instance for each bumper, that would be hard to control
            for (int i = 0; i < mats.Length; i++) {
                mats[i].SetFloat("_CrashProgress", crashProgress);
            }
        }
    }

    /// <summary>
    /// Sets progress directly without touching the target or clamping it.
    /// </summary>
    public void ForceCrashProgress(float progress) {
        crashProgress = progress;
        for (int i = 0; i < mats.Length; i++) {
            mats[i].SetFloat("_CrashProgress", crashProgress);
        }
    }
}
