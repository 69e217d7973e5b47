using UnityEngine;

namespace Shared.Maths
{
    // The segment from p0 (t = 0) to p1 (t = 1) and the line through them.
    public struct Line2D
    {
        Vector2 p0;
        Vector2 p1;

        public Line2D(Vector2 p0, Vector2 p1)
        {
            this.p0 = p0;
            this.p1 = p1;
        }

        // Parameter of the projection of p on the line (not clamped); NaN if the segment has no length
        public float GetT(Vector2 p)
        {
            Vector2 d = p1 - p0;
            return Vector2.Dot(p - p0, d) / Vector2.Dot(d, d);
        }

        public float MinDistanceSegmentToPoint(Vector2 p)
        {
            Vector2 d = p1 - p0;
            float lengthSq = Vector2.Dot(d, d);
            float t = lengthSq > 0.0f ? Mathf.Clamp01(Vector2.Dot(p - p0, d) / lengthSq) : 0.0f;
            return (p - (p0 + t * d)).magnitude;
        }

        // Intersection of the vertical segment a (both ends share x) with the segment b. tA and tB are the parameters
        // of the crossing point on each; true only if it lies on both segments. A vertical b never intersects.
        public static bool IntersectVerticalSegments(Line2D a, Line2D b, out float tA, out float tB, out Vector2 point)
        {
            tA = 0.0f;
            tB = 0.0f;
            point = Vector2.zero;

            float x = a.p0.x;
            float bdx = b.p1.x - b.p0.x;
            if (bdx == 0.0f)
            {
                return false;
            }

            tB = (x - b.p0.x) / bdx;
            float y = b.p0.y + tB * (b.p1.y - b.p0.y);
            tA = (y - a.p0.y) / (a.p1.y - a.p0.y);
            point = new Vector2(x, y);

            return tB >= 0.0f && tB <= 1.0f && tA >= 0.0f && tA <= 1.0f;
        }
    }
}
