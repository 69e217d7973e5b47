// Stand-in for Unity.Mathematics' math functions (Unity packages are not rebuilt; see README).
#pragma warning disable CS8981 // Unity.Mathematics names its types in lower case.
using System;

namespace Unity.Mathematics
{
    public static class math
    {
        public static float3 cross(float3 x, float3 y)
        {
            return new float3(x.y * y.z - x.z * y.y, x.z * y.x - x.x * y.z, x.x * y.y - x.y * y.x);
        }

        public static float dot(float3 x, float3 y)
        {
            return x.x * y.x + x.y * y.y + x.z * y.z;
        }

        public static float length(float3 x)
        {
            return sqrt(dot(x, x));
        }

        // Like Unity.Mathematics, a zero vector is not guarded against.
        public static float3 normalize(float3 x)
        {
            return x * (1f / length(x));
        }

        public static float min(float x, float y)
        {
            return x < y ? x : y;
        }

        public static float sqrt(float x)
        {
            return (float)Math.Sqrt(x);
        }
    }
}
