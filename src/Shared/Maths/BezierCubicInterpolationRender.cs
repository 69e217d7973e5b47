using UnityEngine;

namespace Shared.Maths
{
    public static class BezierCubicInterpolationRender
    {
        // Draws the curve as numSegments gizmo lines
        public static void RenderWithGizmos(BezierCubicInterpolationVector3 spline, Color color, int numSegments)
        {
            Gizmos.color = color;
            Vector3 prev = spline.Get(0.0f);
            for (int i = 1; i <= numSegments; i++)
            {
                Vector3 p = spline.Get((float)i / numSegments);
                Gizmos.DrawLine(prev, p);
                prev = p;
            }
        }
    }
}
