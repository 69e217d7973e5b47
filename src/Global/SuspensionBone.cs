/*
 * Aims one local axis of this transform at targetBone every frame. It stretches the scale along
 * that axis by the current distance divided by the distance captured in Start, leaving the other
 * two axes at their rest scale.
 */
using UnityEngine;

public class SuspensionBone : MonoBehaviour {

    public Axis axisOrientated = Axis.Z;
    public Transform targetBone;

    Quaternion defaultLocalRot = Quaternion.identity;
    Vector3 defaultScale = new Vector3(1,1,1);
    float defaultDist = 1f;

    private void Start()
    {
        defaultLocalRot = transform.localRotation;
        defaultScale = transform.localScale;
        // This rest distance counts as a stretch of 1.0, and targetBone must be assigned before
        // Start runs.
        defaultDist = Vector3.Distance(transform.position, targetBone.position);
    }

    void Update()
    {
        Vector3 localTarget = targetBone.position - transform.position;
        float dist = localTarget.magnitude;
        localTarget *= (1.0f/dist);

        // Example: a rest distance of 2 and a current distance of 3 give 1.5, so only the chosen
        // axis is scaled by 1.5.
        float relativeDist = dist / defaultDist;

        transform.localRotation = defaultLocalRot;

        switch (axisOrientated)
        {
            case Axis.X:
                transform.right = localTarget;
                transform.localScale = new Vector3(defaultScale.x * relativeDist, defaultScale.y, defaultScale.z);
            break;
            case Axis.Y:
                transform.up = localTarget;
                transform.localScale = new Vector3(defaultScale.x, defaultScale.y * relativeDist, defaultScale.z);
            break;
            case Axis.Z:
                transform.forward = localTarget;
                transform.localScale = new Vector3(defaultScale.x, defaultScale.y, defaultScale.z * relativeDist);
            break;
        }
    }


}
