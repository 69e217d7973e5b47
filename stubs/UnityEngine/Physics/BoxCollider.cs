// Stand-in for UnityEngine's BoxCollider (Unity engine is not rebuilt; see README).
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        internal override void UpdateWorld()
        {
            Transform t = transform;
            Quaternion rot = t.rotation;
            Vector3 scale = t.lossyScale;
            kind = ShapeKind.Box;
            centre = t.TransformPoint(center);
            axisX = rot * new Vector3(1f, 0f, 0f);
            axisY = rot * new Vector3(0f, 1f, 0f);
            axisZ = rot * new Vector3(0f, 0f, 1f);
            ext = 0.5f * new Vector3(System.Math.Abs(size.x * scale.x), System.Math.Abs(size.y * scale.y), System.Math.Abs(size.z * scale.z));
            Vector3 half = new Vector3(
                System.Math.Abs(axisX.x) * ext.x + System.Math.Abs(axisY.x) * ext.y + System.Math.Abs(axisZ.x) * ext.z,
                System.Math.Abs(axisX.y) * ext.x + System.Math.Abs(axisY.y) * ext.y + System.Math.Abs(axisZ.y) * ext.z,
                System.Math.Abs(axisX.z) * ext.x + System.Math.Abs(axisY.z) * ext.y + System.Math.Abs(axisZ.z) * ext.z);
            bmin = centre - half;
            bmax = centre + half;
        }
    }
}
