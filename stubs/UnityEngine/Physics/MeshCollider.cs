// Stand-in for UnityEngine's MeshCollider: the mesh's triangles, one-sided like Unity's (Unity engine is not rebuilt; see README).
namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        Mesh m_Mesh;
        bool baked;
        Vector3[] localVerts;
        Vector2[] uvs;
        Matrix4x4 worldMatrix;

        // World-space triangles: vertices, indices, unit normals and per-triangle bounds.
        internal Vector3[] verts;
        internal int[] tris;
        internal Vector3[] triNormal, triMin, triMax;

        public Mesh sharedMesh
        {
            get { return m_Mesh; }
            set
            {
                m_Mesh = value;
                baked = false;
            }
        }

        internal override void UpdateWorld()
        {
            kind = ShapeKind.Mesh;
            if (!baked)
            {
                Bake();
            }
            Matrix4x4 m = transform.localToWorldMatrix;
            if (verts == null || m != worldMatrix)
            {
                worldMatrix = m;
                ToWorld(m);
            }
        }

        // Reads the mesh once (like Unity's cooking on assignment); a missing mesh falls back to the MeshFilter's.
        void Bake()
        {
            baked = true;
            verts = null;
            if (m_Mesh == null)
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                m_Mesh = filter != null ? filter.sharedMesh : null;
            }
            localVerts = m_Mesh != null ? m_Mesh.vertices : new Vector3[0];
            tris = m_Mesh != null ? m_Mesh.triangles : new int[0];
            uvs = m_Mesh != null ? m_Mesh.uv : null;
            if (uvs != null && uvs.Length != localVerts.Length)
            {
                uvs = null;
            }
        }

        void ToWorld(Matrix4x4 m)
        {
            verts = new Vector3[localVerts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                verts[i] = m.MultiplyPoint(localVerts[i]);
            }
            int count = tris.Length / 3;
            triNormal = new Vector3[count];
            triMin = new Vector3[count];
            triMax = new Vector3[count];
            Vector3 big = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            bmin = big;
            bmax = -big;
            for (int i = 0; i < count; i++)
            {
                Vector3 v0 = verts[tris[3 * i]], v1 = verts[tris[3 * i + 1]], v2 = verts[tris[3 * i + 2]];
                triNormal[i] = Vector3.Cross(v1 - v0, v2 - v0).normalized;
                triMin[i] = Vector3.Min(v0, Vector3.Min(v1, v2));
                triMax[i] = Vector3.Max(v0, Vector3.Max(v1, v2));
                bmin = Vector3.Min(bmin, triMin[i]);
                bmax = Vector3.Max(bmax, triMax[i]);
            }
            if (count == 0)
            {
                bmin = bmax = transform.position;
            }
        }

        // Nearest front-facing triangle hit (Moller-Trumbore), with the barycentric UV.
        internal bool RayMesh(Vector3 origin, Vector3 dir, float maxDistance, out float best, out Vector3 normal, out Vector2 uv)
        {
            best = float.PositiveInfinity;
            normal = new Vector3(0f, 0f, 0f);
            uv = new Vector2(0f, 0f);
            Vector3 end = origin + dir * System.Math.Min(maxDistance, 1e6f);
            Vector3 segMin = Vector3.Min(origin, end), segMax = Vector3.Max(origin, end);
            for (int i = 0; i < triNormal.Length; i++)
            {
                if (!PhysicsShapes.Overlap(segMin, segMax, triMin[i], triMax[i]))
                {
                    continue;
                }
                int i0 = tris[3 * i], i1 = tris[3 * i + 1], i2 = tris[3 * i + 2];
                Vector3 e1 = verts[i1] - verts[i0], e2 = verts[i2] - verts[i0];
                Vector3 p = Vector3.Cross(dir, e2);
                float det = Vector3.Dot(e1, p);
                if (det <= 1e-12f)
                {
                    continue;
                }
                Vector3 s = origin - verts[i0];
                float u = Vector3.Dot(s, p) / det;
                if (u < 0f || u > 1f)
                {
                    continue;
                }
                Vector3 q = Vector3.Cross(s, e1);
                float v = Vector3.Dot(dir, q) / det;
                if (v < 0f || u + v > 1f)
                {
                    continue;
                }
                float t = Vector3.Dot(e2, q) / det;
                if (t < 0f || t >= best)
                {
                    continue;
                }
                best = t;
                normal = triNormal[i];
                if (uvs != null)
                {
                    uv = uvs[i0] * (1f - u - v) + uvs[i1] * u + uvs[i2] * v;
                }
            }
            return best <= maxDistance;
        }
    }
}
