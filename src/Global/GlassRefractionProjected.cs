/*
 * Writes the reflection probe's world position into the _ProjectionCenter property of every child
 * material that has it, once at start, and then disables the component.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class GlassRefractionProjected : MonoBehaviour
{
    public ReflectionProbe reflectionProbe;

    private int projectionCenterPropertyId;

    // Start is called before the first frame update
    void Start()
    {
        projectionCenterPropertyId = Shader.PropertyToID("_ProjectionCenter");
        Vector3 probePos = reflectionProbe.transform.position;
        // A w of 1 marks this as a position rather than a direction.
        Vector4 probePos4 = new Vector4(probePos.x, probePos.y, probePos.z, 1);

        Renderer[] renderers = GetComponentsInChildren<Renderer>();

        foreach (Renderer r in renderers)
        {
            if (r != null && r.materials != null)
            {
                for (int i = 0; i < r.materials.Length; i++)
                {
                    Material mat = r.materials[i];
                    if (mat.HasProperty(projectionCenterPropertyId))
                    {
                        mat.SetVector(projectionCenterPropertyId, probePos4);
                    }
                }
            }
        }

        // The probe position is read only here, so later moves of the probe are not followed.
        enabled = false;
    }
}
