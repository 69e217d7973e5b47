/*
 * Plays a vertex animation baked into the material by setting _AnimTime to a 0 to 1 value. The
 * value comes either from its own timer stepping through numFrames at frameRate, or from the
 * base-layer normalised time of an Animator. The mesh bounds are enlarged at start so culling
 * accounts for the moving vertices. Setting Playing to false freezes the current value.
 */
using UnityEngine;

[RequireComponent(typeof(MeshRenderer))]
public class PerVertexAnimController : MonoBehaviour
{
    public int numFrames = 1;
    public float frameRate = 30.0f;
    public bool syncWithAnimator = false;
    public Animator animator;
    public bool Playing
    {
        get { return playing; }
        set { playing = value; }
    }

    private MeshRenderer meshRender;
    private Material material;

    private bool playing = true;
    private float timer = 0.0f;
    private int animTimeId;

    // Start is called before the first frame update
    void Start()
    {
        meshRender = GetComponent<MeshRenderer>();
        material = new Material(meshRender.sharedMaterial);
        meshRender.material = material;
        animTimeId = Shader.PropertyToID("_AnimTime");

        // Expand mesh bounding box based on anim size
        Mesh mesh = GetComponent<MeshFilter>().mesh;
        // Reading MeshFilter.mesh gives this object its own mesh copy, so the shared asset's
        // bounds stay untouched. The size grows by the full vector, which moves each face of the
        // box out by half of each component.
        Vector4 maxAbsMovement = material.GetVector("_MaxAbsMovement");
        Bounds expandedBounds = mesh.bounds;
        expandedBounds.size += new Vector3(maxAbsMovement.x, maxAbsMovement.y, maxAbsMovement.z);
        mesh.bounds = expandedBounds;
    }

    // Update is called once per frame
    void Update()
    {
        if (!playing)
        {
            return;
        }

        if (!syncWithAnimator || animator == null)
        {
            // Update the timer
            float dt = Time.deltaTime;
            timer += dt;
            float frameTimePassed = timer * frameRate; // Current frame + current time into frame
            // Loops by removing one full cycle. With 10 frames at 30 fps, a timer of 0.35 s gives
            // 10.5 frames, which wraps to 0.5, and the timer drops by 0.333 s. 0.5 / 9 then gives
            // about 0.056, and values from frame 9 onward clamp to 1, holding the last frame.
            if (frameTimePassed >= numFrames)
            {
                frameTimePassed -= numFrames;
                timer -= numFrames / frameRate;
            }

            // Set vertex attribute
            float animTimeIn0_1 = Mathf.Clamp01(frameTimePassed / (numFrames - 1));
            material.SetFloat(animTimeId, animTimeIn0_1);
        }
        else
        {
            AnimatorStateInfo stateInfo = animator.GetCurrentAnimatorStateInfo(0);
            // The integer part of normalised time counts completed loops; % 1 keeps only the
            // position within the current loop.
            float normTime = stateInfo.normalizedTime % 1.0f;
            material.SetFloat(animTimeId, normTime);
        }
    }

    /// <summary>
    /// Restarts timer-driven playback from frame 0. The material is created in Start, so this must
    /// be called after Start.
    /// </summary>
    public void Reset()
    {
        timer = 0;
        material.SetFloat(animTimeId, 0);
    }
}
