/*
 * Hands any AIPlayer whose collider enters this trigger to CheckStartDrifting along with this
 * trigger's settings, and draws the BoxCollider volume as a translucent gizmo in the object's
 * local space.
 */
using UnityEngine;

public class DriftAITrigger : MonoBehaviour
{
    public float   minSpeedForDriftingKmh = 250.0f;
	public bool    driftRight = false;
    public float   timeToKeepHandbrakePressed = 1.0f;


    void OnTriggerEnter(Collider other)
    {
        AIPlayer ai = other.GetComponentInParent<AIPlayer>();
        if (ai != null)
        {
            ai.CheckStartDrifting(this);
        }
    }

    private void OnDrawGizmos()
    {
        BoxCollider box = GetComponent<BoxCollider>();
        if(box != null)
        {
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.color = new Color(1.0f, 0.4f, 0.35f, 0.5f);
            Gizmos.DrawCube(box.center, box.size);
            // Resetting the matrix keeps later gizmo draws from inheriting this object's
            // transform.
            Gizmos.matrix = Matrix4x4.identity;
        }
    }
}
