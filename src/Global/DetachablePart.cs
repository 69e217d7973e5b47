/*
 * On destruction, swaps the normal visuals for a separate destroyedVisuals object that has its own
 * Rigidbody. It unparents that object and gives it the car's velocity plus an optional extra
 * force. Renderers in hiddenUntilDetached are enabled only while the part is detached. For
 * skeletal parts, Update copies the flying piece's world pose onto the hidden normal visuals.
 * ResetPart reparents the piece and restores every captured pose.
 */
using System.Collections.Generic;
using UnityEngine;

public class DetachablePart : BaseCarPart
{
    public ForceMode initialExtraForceMode = ForceMode.Acceleration;
    public Vector3 initialExtraForceWorld = new Vector3(0.0f, 0.0f, 0.0f);
    public Vector3 initialExtraForceLocal = new Vector3(0.0f, 0.0f, 0.0f);
    public Vector3 initialExtraForceLocalPos = new Vector3(0.0f, 0.0f, 0.0f);
    public GameObject destroyedVisuals;
    public List<Renderer> hiddenUntilDetached = new List<Renderer>();

    protected Rigidbody destroyedRB;
    protected Vector3 defaultDestroyedPos;
    protected Quaternion defaultDestroyedRot;

    protected override void Update() {
        if (isSkeletal && IsDestroyed) {
            // transfer parent's local trans to child, to use for deformating offset
            Transform visTransform = normalVisuals.transform;
            Transform destTransform = destroyedVisuals.transform;
            visTransform.SetPositionAndRotation(destTransform.position, destTransform.rotation);
        }
    }

    public override void Init() {
        // Returning early keeps a second call from hiding the renderers again or capturing the
        // detached piece's pose as its default.
        if (initialized) { return; }

        base.Init();

        // hide renderers to not show special materials that would be replacable by skinned mesh parent
        foreach (var renderer in hiddenUntilDetached) {
            renderer.enabled = false;
        }

        // These are local to this part; ResetPart restores them after reparenting.
        defaultDestroyedPos = destroyedVisuals.transform.localPosition;
        defaultDestroyedRot = destroyedVisuals.transform.localRotation;
        destroyedRB = destroyedVisuals.GetComponent<Rigidbody>();
    }


    public override void TriggerPartDestruction() {
        // do normal behaviour
        base.TriggerPartDestruction();
        // detach visual bumper
        normalVisuals.SetActive(false);
        foreach (var renderer in hiddenUntilDetached) {
            renderer.enabled = true;
        }
        destroyedVisuals.SetActive(true);
        destroyedVisuals.transform.parent = null; // "detach" it
        // add car velocity
        destroyedRB.velocity = car.Velocity;
        // add some extra random force
        if (initialExtraForceLocal.sqrMagnitude > Mathf.Epsilon) {
            Transform bodyTransform = destroyedRB.transform;
            // The application point is given in the detached body's local space.
            Vector3 extraForceWorldPos = bodyTransform.TransformPoint(initialExtraForceLocalPos); 
            Vector3 extraForce = initialExtraForceWorld + bodyTransform.TransformDirection(initialExtraForceLocal);
            destroyedRB.AddForceAtPosition(extraForce, extraForceWorldPos, initialExtraForceMode);
        }
    }

    public override void ResetPart() {
        base.ResetPart();

        // hide destroyed visual and re-activate normal one
        normalVisuals.SetActive(true);
        // Update moved the skeletal visuals while the part was destroyed, so their captured local
        // pose is restored.
        if (isSkeletal) {
            normalVisuals.transform.localPosition = iniLocalPos;
            normalVisuals.transform.localRotation = iniLocalRot;
            normalVisuals.transform.localScale = iniLocalScale;
        }        
        foreach (var renderer in hiddenUntilDetached) {
            renderer.enabled = false;
        }
        // Reparent first so the following local values are relative to this part again.
        destroyedVisuals.transform.parent = transform;
        destroyedVisuals.transform.localPosition = defaultDestroyedPos;
        destroyedVisuals.transform.localRotation = defaultDestroyedRot;
        destroyedVisuals.SetActive(false);
    }
}
