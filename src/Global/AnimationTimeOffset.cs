/*
 * Starts the Animator's current base-layer state part-way through its loop, so copies of one
 * animation can run out of step by timeOffset seconds.
 */
using UnityEngine;

public class AnimationTimeOffset : MonoBehaviour
{
    public Animator animator;
    public float timeOffset;
    // Start is called before the first frame update
    void Start()
    {
        ApplyInitialState();
    }

    public void ApplyInitialState()
    {
        AnimatorStateInfo stateInfo = animator.GetCurrentAnimatorStateInfo(0);
        // The offset wraps into a single loop: a 3.0 s offset on a 2.0 s clip gives a normalised
        // time of 0.5.
        float normTime = ((timeOffset / stateInfo.length) % 1.0f);
        animator.Play(stateInfo.fullPathHash, 0, normTime);
    }
}
