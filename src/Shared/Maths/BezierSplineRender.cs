using UnityEngine;

namespace Shared.Maths
{
    public static class BezierSplineRender
    {
        // Draws the spline with segmentsPerUnit gizmo lines per unit of t (per Bezier segment)
        public static void RenderWithGizmos(BezierSplineVector3 spline, Color color, int segmentsPerUnit)
        {
            if (!spline.Valid)
            {
                return;
            }

            Gizmos.color = color;
            int numSegments = Mathf.CeilToInt(spline.MaxT * segmentsPerUnit);
            Vector3 prev = spline.Get(0.0f);
            for (int i = 1; i <= numSegments; i++)
            {
                Vector3 p = spline.Get(spline.MaxT * i / numSegments);
                Gizmos.DrawLine(prev, p);
                prev = p;
            }
        }
    }
}
