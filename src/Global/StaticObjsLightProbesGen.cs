/*
 * Finds each active MeshRenderer in the loaded scenes and adds a probe at the centre of its
 * world-space bounds for every renderer that both MustAnalyzeObj and MustAddLightProbe accept. The
 * probe list built so far is passed to the second check.
 */
using System.Collections.Generic;
using UnityEngine;

public class StaticObjsLightProbesGen : BaseLightProbeGen {
    public float maxDistanceToNearstLightProbe = 100.0f;

    public override void GenerateLightProbes(List<Vector3> probes) {
        MeshRenderer[] meshRenderers = FindObjectsOfType<MeshRenderer>();
        foreach (var meshRend in meshRenderers) {
            if (MustAnalyzeObj(meshRend.gameObject) && MustAddLightProbe(meshRend, probes)) {
                // new light probe position
                Vector3 probePos = meshRend.bounds.center;
                probes.Add(probePos);
            }
        }
    }

    bool MustAnalyzeObj(GameObject obj) {
        return false;
    }

    bool MustAddLightProbe(MeshRenderer renderer, List<Vector3> probes) {
        return false;
    }
}
