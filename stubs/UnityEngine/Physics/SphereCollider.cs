// Stand-in for UnityEngine's SphereCollider (Unity engine is not rebuilt; see README).
namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override void UpdateWorld()
        {
            Transform t = transform;
            Vector3 scale = t.lossyScale;
            kind = ShapeKind.Rounded;
            segA = segB = centre = t.TransformPoint(center);
            worldRadius = System.Math.Abs(radius) * System.Math.Max(System.Math.Abs(scale.x), System.Math.Max(System.Math.Abs(scale.y), System.Math.Abs(scale.z)));
            Vector3 r = new Vector3(worldRadius, worldRadius, worldRadius);
            bmin = centre - r;
            bmax = centre + r;
        }
    }
}
