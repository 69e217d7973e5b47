/*
 * Wraps an animated corn object. Deactivation hides the object, reset reapplies the initial state
 * of each active AnimationTimeOffset under this element, and saved state carries the animator's
 * playbackTime.
 */
using UnityEngine;
using Vehicle;

[System.Serializable]
public class CornHalfPipeState : BaseInteractiveElemState
{
    public float animTime;                               //animation current time
}

public class CornHalfPipe : BaseInteractiveElem
{
    public GameObject movingCorn = null;                //corn that will become animated for the half pipe

    private bool isDeactivated = false;                 //is deactivated?
    private Animator cornAnimator = null;               //animator for the helix thing

    public override InteractiveElemType Type => InteractiveElemType.CornHalfPipe;

    public bool IsDeactivated => isDeactivated;

    protected override void Start()
    {
        base.Start();

        // Searching inactive children too, so the animator is found even while disabled; if none
        // exists the field stays null and GetState reports 0.
        cornAnimator = movingCorn.GetComponentInChildren<Animator>(true);
    }

    public override void DeactivateElement()
    {
        isDeactivated = true;
        movingCorn.SetActive(false);
    }

    public override void ResetToInitialState()
    {
        // Without the includeInactive flag, offsets under an inactive object, such as movingCorn
        // after DeactivateElement, are not found.
        AnimationTimeOffset[] animOffsets = GetComponentsInChildren<AnimationTimeOffset>();

        foreach (AnimationTimeOffset animOffset in animOffsets)
        {
            animOffset.ApplyInitialState();
        }
    }

    public override BaseInteractiveElemState GetState()
    {
        return new CornHalfPipeState
        {
            type = Type,
            id = ID,
            active = !isDeactivated,
            animTime = cornAnimator != null ? cornAnimator.playbackTime : 0f,
        };
    }

    public override void ApplyState(BaseInteractiveElemState elemState)
    {
        CornHalfPipeState state = elemState as CornHalfPipeState;

        // Only the animation time is restored; the deactivated flag is left as it is.
        if (cornAnimator != null)
            cornAnimator.playbackTime = state.animTime;
    }
}
