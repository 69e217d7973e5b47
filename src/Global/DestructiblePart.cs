/*
 * Hides a destroyed part's visuals and shows them again on reset.
 */
using UnityEngine;

public class DestructiblePart : BaseCarPart
{
    public override void TriggerPartDestruction() {
        base.TriggerPartDestruction();

        // Skeletal visuals are scaled to zero instead of deactivated; reset restores the
        // iniLocalScale captured in Init.
        if (!isSkeletal) {
            // turn off the visuals
            normalVisuals.SetActive(false);
        } else {
            // set scale 0,0,0
            normalVisuals.transform.localScale = new Vector3(0.0f, 0.0f, 0.0f);
        }
    }

    public override void ResetPart() {
        base.ResetPart();
        
        if (!isSkeletal) {
            normalVisuals.SetActive(true);
        } else {
            // reset scale
            normalVisuals.transform.localScale = iniLocalScale;
        }
    }
}
