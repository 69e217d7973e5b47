using UnityEngine;

[RequireComponent(typeof(Joint))]
public class DeformableMeshJoint : MonoBehaviour
{
    private MaterialDeformableMesh mesh;
    void Start()
    {
        // each joint box should have a child with the deformable mesh
        mesh = GetComponentInChildren<MaterialDeformableMesh>();
        if (mesh == null) {
            Logger.LogWarning(LogChannels.Vehicles, "A deformabe mesh joint that has no deformable mesh? Something odd is happening here");
        }
    }

    /// <summary>
    /// Unity calls this when the Joint on this object breaks; RequireComponent ensures one exists.
    /// </summary>
    private void OnJointBreak(float force) {
        // joints that break don't do explosions or such effects, just show a very broken deformable mesh version
        if (mesh != null) {
            // Only DeformableMesh has StopDeformation; other subtypes just get their progress
            // forced.
            DeformableMesh castedMesh = mesh as DeformableMesh;
            if (castedMesh != null) {
                castedMesh.StopDeformation();
            }
            // move to instant total crash
            mesh.ForceCrashProgress(1.0f);
        }
    }
}
