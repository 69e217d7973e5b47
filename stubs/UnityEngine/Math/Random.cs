// Stand-in for UnityEngine's Random (Unity engine is not rebuilt; see README).
using System;

namespace UnityEngine
{
    // Xorshift128 generator. Unity seeds it randomly at start-up; the stand-in starts from a fixed seed
    // so that runs repeat.
    public static class Random
    {
        // The state of seed 0 (each word = previous * 1812433253 + 1).
        private static uint s0 = 0u;
        private static uint s1 = 1u;
        private static uint s2 = 1812433254u;
        private static uint s3 = 1900727103u;

        private static uint NextUInt()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1;
            s1 = s2;
            s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        // Uniform in [0, 1], both ends included.
        public static float value
        {
            get { return (NextUInt() >> 9) / 8388607f; }
        }

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        // Max is excluded; when max < min the range is (max, min].
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive)
            {
                return minInclusive;
            }
            if (maxExclusive > minInclusive)
            {
                return minInclusive + (int)(NextUInt() % (uint)(maxExclusive - minInclusive));
            }
            return minInclusive - (int)(NextUInt() % (uint)(minInclusive - maxExclusive));
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                // Uniform height and angle give a uniform point on the sphere.
                float z = Range(-1f, 1f);
                float angle = Range(0f, 2f * Mathf.PI);
                float r = (float)Math.Sqrt(1f - z * z);
                return new Vector3(r * (float)Math.Cos(angle), r * (float)Math.Sin(angle), z);
            }
        }
    }
}
