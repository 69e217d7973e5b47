// Stand-in for Unity.Mathematics' quaternion (Unity packages are not rebuilt; see README).
#pragma warning disable CS8981 // Unity.Mathematics names its types in lower case.
using UnityEngine;

namespace Unity.Mathematics
{
    public struct quaternion
    {
        private Quaternion m_Value;

        // Forward and up are unit length and not parallel, as Unity.Mathematics requires.
        public static quaternion LookRotation(float3 forward, float3 up)
        {
            float3 right = math.normalize(math.cross(up, forward));
            return Quaternion.FromAxes(right, math.cross(forward, right), forward);
        }

        public static implicit operator quaternion(Quaternion q) { return new quaternion { m_Value = q }; }
        public static implicit operator Quaternion(quaternion q) { return q.m_Value; }
    }
}
