using UnityEngine;

namespace Shared.Maths
{
    // A cubic Bezier curve: from P0 to P3, pulled by the control points P1 and P2.
    public class BezierCubicInterpolationVector3
    {
        // Arc length samples per output point in CreateEvenlyDistributedTs
        const int LengthSamplesPerPoint = 32;

        Vector3 p0, p1, p2, p3;

        public Vector3 P0 { get { return p0; } }
        public Vector3 P1 { get { return p1; } }
        public Vector3 P3 { get { return p3; } }

        public void Set(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
        {
            this.p0 = p0;
            this.p1 = p1;
            this.p2 = p2;
            this.p3 = p3;
        }

        public Vector3 Get(float t)
        {
            float u = 1.0f - t;
            return (u * u * u) * p0 + (3.0f * u * u * t) * p1 + (3.0f * u * t * t) * p2 + (t * t * t) * p3;
        }

        // numPoints values of t, from 0 to 1, whose points are evenly spaced along the curve
        public float[] CreateEvenlyDistributedTs(int numPoints)
        {
            int numSamples = LengthSamplesPerPoint * (numPoints - 1);
            float[] lengths = new float[numSamples + 1];
            Vector3 prev = p0;
            for (int i = 1; i <= numSamples; i++)
            {
                Vector3 p = Get((float)i / numSamples);
                lengths[i] = lengths[i - 1] + (p - prev).magnitude;
                prev = p;
            }

            float[] ts = new float[numPoints];
            int sample = 0;
            for (int k = 0; k < numPoints; k++)
            {
                float target = lengths[numSamples] * k / (numPoints - 1);
                while (sample < numSamples - 1 && lengths[sample + 1] < target)
                {
                    sample++;
                }

                float segLength = lengths[sample + 1] - lengths[sample];
                float frac = segLength > 0.0f ? Mathf.Clamp01((target - lengths[sample]) / segLength) : 0.0f;
                ts[k] = (sample + frac) / numSamples;
            }
            return ts;
        }
    }
}
