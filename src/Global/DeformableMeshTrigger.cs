using UnityEngine;

public class DeformableMeshTrigger : MonoBehaviour
{
    private DeformableMesh mesh;
    private int colMask; // ignore some layers

    void Start()
    {
        // These are the layers skipped, not the ones collided with.
        colMask = LayerMask.GetMask("Ground", "Road", "LensFlareCollider");
    }


    private void OnTriggerStay(Collider other) {
        if (other.isTrigger) { return; } // we want to collide with all real colliders exept car power ups which are triggers
        // Looked up lazily and retried on every call while still null.
        if (mesh == null) { mesh = GetComponentInParent<DeformableMesh>(); }
        // if we don't collide with this layer, ignore it
        if (((1 << other.GetComponent<Collider>().gameObject.layer) & colMask) != 0) { return; }

        // notify the mesh a collider is in
        if (mesh != null) {
            mesh.NotifyColliderInsideTrigger(other);
        }
    }
}
