// Stand-in for Unity.Mathematics' float3 (Unity packages are not rebuilt; see README).
using UnityEngine;

namespace Unity.Mathematics
{
    public struct float3
    {
        public float x;
        public float y;
        public float z;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float3 operator +(float3 lhs, float3 rhs) { return new float3(lhs.x + rhs.x, lhs.y + rhs.y, lhs.z + rhs.z); }
        public static float3 operator -(float3 lhs, float3 rhs) { return new float3(lhs.x - rhs.x, lhs.y - rhs.y, lhs.z - rhs.z); }
        public static float3 operator -(float3 val) { return new float3(-val.x, -val.y, -val.z); }
        public static float3 operator *(float3 lhs, float rhs) { return new float3(lhs.x * rhs, lhs.y * rhs, lhs.z * rhs); }
        public static float3 operator *(float lhs, float3 rhs) { return new float3(lhs * rhs.x, lhs * rhs.y, lhs * rhs.z); }

        public static implicit operator float3(Vector3 v) { return new float3(v.x, v.y, v.z); }
        public static implicit operator Vector3(float3 v) { return new Vector3(v.x, v.y, v.z); }
    }
}
