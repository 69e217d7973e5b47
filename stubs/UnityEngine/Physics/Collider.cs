// Stand-in for UnityEngine's Collider, base of the box, sphere, capsule and mesh colliders (Unity engine is not rebuilt; see README).
namespace UnityEngine
{
    // World-space shape kinds used by the queries and the contact generation.
    internal enum ShapeKind
    {
        None,
        Rounded,    // segment a-b swept by radius (sphere when a == b, capsule otherwise)
        Box,        // oriented box: centre, unit axes, half extents
        Mesh        // world-space triangles
    }

    public class Collider : Component
    {
        bool m_Enabled = true;

        // World shape, refreshed by UpdateWorld() before every query and physics step.
        internal ShapeKind kind;
        internal Vector3 segA, segB;
        internal float worldRadius;
        internal Vector3 centre;
        internal Vector3 axisX, axisY, axisZ;
        internal Vector3 ext;
        internal Vector3 bmin, bmax;

        // Rigidbody found for this collider at the start of the current physics step.
        internal Rigidbody stepBody;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public bool isTrigger { get; set; }

        public PhysicMaterial material { get; set; }

        public Rigidbody attachedRigidbody
        {
            get { return GetComponentInParent<Rigidbody>(); }
        }

        public Bounds bounds
        {
            get
            {
                UpdateWorld();
                return new Bounds((bmin + bmax) * 0.5f, bmax - bmin);
            }
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            UpdateWorld();
            return RayTest(ray.origin, ray.direction.normalized, maxDistance, out hitInfo);
        }

        // Live for physics: enabled and on an active object.
        internal bool IsLive
        {
            get { return m_Enabled && gameObject.activeInHierarchy; }
        }

        // Recomputes the world shape and its bounds from the transform (no shape: a point at the transform).
        internal virtual void UpdateWorld()
        {
            kind = ShapeKind.None;
            bmin = bmax = transform.position;
        }

        // Nearest hit along a normalised direction within maxDistance; rays starting inside a solid shape miss (as in Unity).
        internal bool RayTest(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = new RaycastHit();
            float t;
            Vector3 normal;
            Vector2 uv = new Vector2(0f, 0f);
            switch (kind)
            {
                case ShapeKind.Rounded:
                    if (!PhysicsShapes.RayRounded(origin, dir, segA, segB, worldRadius, out t, out normal))
                    {
                        return false;
                    }
                    break;
                case ShapeKind.Box:
                    if (!PhysicsShapes.RayBox(origin, dir, this, out t, out normal))
                    {
                        return false;
                    }
                    break;
                case ShapeKind.Mesh:
                    if (!((MeshCollider)this).RayMesh(origin, dir, maxDistance, out t, out normal, out uv))
                    {
                        return false;
                    }
                    break;
                default:
                    return false;
            }
            if (t > maxDistance)
            {
                return false;
            }
            hit.m_Point = origin + dir * t;
            hit.m_Normal = normal;
            hit.m_Distance = t;
            hit.m_UV = uv;
            hit.m_Collider = this;
            return true;
        }

        // Scale factors of the transform along its local axes.
        internal Vector3 WorldScale(Matrix4x4 m)
        {
            return new Vector3(m.MultiplyVector(new Vector3(1f, 0f, 0f)).magnitude,
                m.MultiplyVector(new Vector3(0f, 1f, 0f)).magnitude,
                m.MultiplyVector(new Vector3(0f, 0f, 1f)).magnitude);
        }
    }
}
