using System;
using System.Collections.Generic;

namespace Shared.Maths
{
    // Chain of cubic Bezier segments through a list of points, each with its tangent (the control handle: the segment
    // leaving point i is pulled towards point + tangent, the one arriving at it comes from point - tangent).
    // t runs from 0 to MaxT; segment i covers [i, i + 1].
    public abstract class BezierSpline<T>
    {
        public struct PairPointTangent
        {
            public T point;
            public T tangent;

            public PairPointTangent(T point, T tangent)
            {
                this.point = point;
                this.tangent = tangent;
            }
        }

        PairPointTangent[] points = new PairPointTangent[0];

        public bool Valid { get { return points.Length >= 2; } }

        public float MaxT { get { return Math.Max(0, points.Length - 1); } }

        public void Set(List<PairPointTangent> points)
        {
            this.points = points.ToArray();
        }

        public T Get(float t)
        {
            int i;
            float u;
            Locate(t, out i, out u);

            T a, b, c, d;
            ControlPoints(i, out a, out b, out c, out d);
            float v = 1.0f - u;
            return Add(Add(Scale(a, v * v * v), Scale(b, 3.0f * v * v * u)), Add(Scale(c, 3.0f * v * u * u), Scale(d, u * u * u)));
        }

        // Derivative of the curve with respect to t
        public T GetTangent(float t)
        {
            int i;
            float u;
            Locate(t, out i, out u);

            T a, b, c, d;
            ControlPoints(i, out a, out b, out c, out d);
            float v = 1.0f - u;
            T ab = Add(b, Scale(a, -1.0f));
            T bc = Add(c, Scale(b, -1.0f));
            T cd = Add(d, Scale(c, -1.0f));
            return Add(Add(Scale(ab, 3.0f * v * v), Scale(bc, 6.0f * v * u)), Scale(cd, 3.0f * u * u));
        }

        protected abstract T Add(T a, T b);
        protected abstract T Scale(T a, float s);

        void Locate(float t, out int segment, out float u)
        {
            t = Math.Min(Math.Max(t, 0.0f), MaxT);
            segment = Math.Min((int)Math.Floor(t), points.Length - 2);
            u = t - segment;
        }

        void ControlPoints(int segment, out T a, out T b, out T c, out T d)
        {
            PairPointTangent start = points[segment];
            PairPointTangent end = points[segment + 1];
            a = start.point;
            b = Add(start.point, start.tangent);
            c = Add(end.point, Scale(end.tangent, -1.0f));
            d = end.point;
        }
    }
}
