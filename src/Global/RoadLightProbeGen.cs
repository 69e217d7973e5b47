/*
 * Places light probes along the centre, right and left splines of every road link, spaced about
 * distBetweenProbes apart and raised by height along an up vector blended between the link's end
 * nodes. The road is initialised first if it has no nodes yet.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Shared.Maths;
using UnityEngine.Assertions;
using System.Linq;

public class RoadLightProbeGen : BaseLightProbeGen {
    public Road road;
    public float distBetweenProbes = 20.0f;
    public float height = 1.0f;

    protected override void DrawGizmos() {
    }

    public override void GenerateLightProbes(List<Vector3> probes) {
        if (road != null) {
            if (road.Nodes == null || road.Nodes.Length == 0) {
                // Builds the node data on demand so probes can be generated without the road
                // having been set up already.
                road.Init(true);
            }
        }

        // With no road, or still no nodes after Init, no probes are added.
        if (road == null || road.Nodes == null) return;
        
        // get all links
        List<RoadLink> links = new List<RoadLink>(road.Nodes.Length * 2);
        foreach (var node in road.Nodes) {
            // for each link
            foreach (RoadLink link in node.NextRoads) {
                links.Add(link);
            }
        }

        // populate probe list for each side of the road
        foreach (RoadLink link in links) {
            BezierCubicInterpolationVector3 splineCenter = link.CenterSpline;
            BezierCubicInterpolationVector3 splineRight = link.RightSpline;
            BezierCubicInterpolationVector3 splineLeft = link.LeftSpline;

            CalculateProbesInSpline(probes, link, splineCenter);
            CalculateProbesInSpline(probes, link, splineRight);
            CalculateProbesInSpline(probes, link, splineLeft);
        }
    }

    private void CalculateProbesInSpline(List<Vector3> probes, RoadLink link, BezierCubicInterpolationVector3 spline) {
        // Length is the straight-line distance between the end control points, not the arc length.
        // A curved spline therefore gets fewer probes than its real length would give.
        float length = (spline.P0 - spline.P3).magnitude;

        // For example, a length of 100 with spacing 20 gives 5 points; very short splines still
        // get 2.
        int numPoints = Mathf.Max(2, Mathf.RoundToInt(length / distBetweenProbes));
        float[] ts = spline.CreateEvenlyDistributedTs(numPoints);

        // An unset link end falls back to world up.
        Vector3 up1 = link.prev ? link.prev.transform.up : new Vector3(0.0f, 1.0f, 0.0f);
        Vector3 up2 = link.next ? link.next.transform.up : new Vector3(0.0f, 1.0f, 0.0f);

        // The last t is skipped, so 5 evenly spaced ts give 4 probes and the spline's end point is
        // not added here.
        for (int i = 0; i < ts.Length - 1; i++) {
            float t = ts[i];
            Vector3 p = spline.Get(t);

            // add height to probe
            Vector3 up = Vector3.Lerp(up1, up2, t);
            // Normalising is needed because lerping two unit vectors can shorten the result, which
            // would lower the probe.
            up.Normalize();
            p += height * up;

            probes.Add(p);
        }
    }
}
