/*
 * Adds one light probe at the object's position, drawn as a one-unit sphere when selected in the
 * editor.
 */
using System.Collections.Generic;
using UnityEngine;

public class PointLightProbeGen : BaseLightProbeGen {
    protected override void DrawGizmos() {
        Gizmos.color = new Color(0.8f, 0.25f, 0.9f);
        Gizmos.DrawSphere(transform.position, 1.0f);
    }

    public override void GenerateLightProbes(List<Vector3> probes) {
        probes.Add(transform.position);
    }
}
