// Stand-in for UnityEngine's CapsuleCollider (Unity engine is not rebuilt; see README).
namespace UnityEngine
{
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;    // 0 X, 1 Y, 2 Z

        internal override void UpdateWorld()
        {
            Transform t = transform;
            Matrix4x4 m = t.localToWorldMatrix;
            Vector3 scale = WorldScale(m);
            Vector3 axis = new Vector3(0f, 0f, 0f);
            axis[direction] = 1f;
            float axisScale = scale[direction];
            float radialScale = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (i != direction)
                {
                    radialScale = System.Math.Max(radialScale, scale[i]);
                }
            }
            kind = ShapeKind.Rounded;
            centre = m.MultiplyPoint(center);
            worldRadius = System.Math.Abs(radius) * radialScale;
            float half = System.Math.Max(0.5f * System.Math.Abs(height) * axisScale - worldRadius, 0f);
            Vector3 worldAxis = t.rotation * axis;
            segA = centre - worldAxis * half;
            segB = centre + worldAxis * half;
            Vector3 r = new Vector3(worldRadius, worldRadius, worldRadius);
            bmin = Vector3.Min(segA, segB) - r;
            bmax = Vector3.Max(segA, segB) + r;
        }
    }
}
