// Stand-in for UnityEngine's SphereCollider (Unity engine is not rebuilt; see README).
namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override void UpdateWorld()
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 scale = WorldScale(m);
            kind = ShapeKind.Rounded;
            segA = segB = centre = m.MultiplyPoint(center);
            worldRadius = System.Math.Abs(radius) * System.Math.Max(scale.x, System.Math.Max(scale.y, scale.z));
            Vector3 r = new Vector3(worldRadius, worldRadius, worldRadius);
            bmin = centre - r;
            bmax = centre + r;
        }
    }
}
