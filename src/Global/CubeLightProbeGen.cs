/*
 * Fills a box that is centred and oriented on the transform with an evenly spaced 3D grid of light
 * probes; the gizmo draws the same box.
 */
using System.Collections.Generic;
using UnityEngine;

public class CubeLightProbeGen : BaseLightProbeGen {
    public Vector3 size = new Vector3(10.0f, 10.0f, 10.0f);
    public Vector3 distBetweenProbes = new Vector3(10.0f, 10.0f, 10.0f);

    protected override void DrawGizmos() {
        Gizmos.color = new Color(0.9f, 0.75f, 0.25f);
        Gizmos.matrix = transform.localToWorldMatrix;
        Gizmos.DrawWireCube(new Vector3(0.0f, 0.0f, 0.0f), size);
        Gizmos.matrix = Matrix4x4.identity;
    }

    public override void GenerateLightProbes(List<Vector3> probes) {
        // The count per axis is size divided by spacing, rounded, with a minimum of 2 so that both
        // faces get probes. For example, size 10 with spacing 3 gives round(3.33) = 3 probes.
        int numProbesX = Mathf.Max(2, Mathf.RoundToInt(size.x / distBetweenProbes.x));
        int numProbesY = Mathf.Max(2, Mathf.RoundToInt(size.y / distBetweenProbes.y));
        int numProbesZ = Mathf.Max(2, Mathf.RoundToInt(size.z / distBetweenProbes.z));

        // The spacing is recomputed so probes sit exactly on both faces: 10 / (3 - 1) = 5 puts
        // them at -5, 0 and 5. The minimum of 2 keeps the divisor at least 1.
        float between_x = size.x / (numProbesX - 1);
        float between_y = size.y / (numProbesY - 1);
        float between_z = size.z / (numProbesZ - 1);

        Vector3 startPos = -0.5f * size;
        for (int i = 0; i < numProbesX; i++) {
            float x = startPos.x + i * between_x;
            for (int j = 0; j < numProbesY; j++) {
                float y = startPos.y + j * between_y;
                for (int k = 0; k < numProbesZ; k++) {
                    float z = startPos.z + k * between_z;
                    // Points are built in local space and then converted, so the grid follows the
                    // transform's rotation and scale.
                    Vector3 p = transform.TransformPoint(new Vector3(x, y, z));
                    probes.Add(p);
                }
            }
        }
    }
}
