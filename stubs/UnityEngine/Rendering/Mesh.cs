// Stand-in for UnityEngine's Mesh (Unity engine is not rebuilt; see README).
using System.Collections.Generic;

namespace UnityEngine
{
    // Real vertex and index data (the physics stand-in raycasts it); nothing is uploaded anywhere.
    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector4[] m_Tangents = new Vector4[0];
        private Vector2[] m_UV = new Vector2[0];
        private readonly Dictionary<int, Vector2[]> m_ExtraUVs = new Dictionary<int, Vector2[]>();
        private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        private Bounds m_Bounds;

        public Mesh()
        {
            name = "";
        }

        // Copy made when a MeshFilter hands out its own instance.
        internal Mesh(Mesh source)
        {
            name = source.name;
            m_Vertices = source.vertices;
            m_Normals = source.normals;
            m_Tangents = (Vector4[])source.m_Tangents.Clone();
            m_UV = source.uv;
            foreach (KeyValuePair<int, Vector2[]> pair in source.m_ExtraUVs)
            {
                m_ExtraUVs.Add(pair.Key, (Vector2[])pair.Value.Clone());
            }
            m_SubMeshes = new List<int[]>();
            foreach (int[] indices in source.m_SubMeshes)
            {
                m_SubMeshes.Add((int[])indices.Clone());
            }
            m_Bounds = source.m_Bounds;
        }

        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set { m_Vertices = (Vector3[])value.Clone(); }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])m_Normals.Clone(); }
            set { m_Normals = (Vector3[])value.Clone(); }
        }

        public Vector4[] tangents
        {
            get { return (Vector4[])m_Tangents.Clone(); }
            set { m_Tangents = (Vector4[])value.Clone(); }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])m_UV.Clone(); }
            set { m_UV = (Vector2[])value.Clone(); }
        }

        // All sub-meshes' indices one after the other; setting it leaves a single sub-mesh.
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] indices in m_SubMeshes)
                {
                    all.AddRange(indices);
                }
                return all.ToArray();
            }
            set
            {
                m_SubMeshes = new List<int[]> { (int[])value.Clone() };
                RecalculateBounds();
            }
        }

        public int vertexCount
        {
            get { return m_Vertices.Length; }
        }

        public int subMeshCount
        {
            get { return m_SubMeshes.Count; }
            set
            {
                while (m_SubMeshes.Count > value)
                {
                    m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                }
                while (m_SubMeshes.Count < value)
                {
                    m_SubMeshes.Add(new int[0]);
                }
            }
        }

        public Bounds bounds
        {
            get { return m_Bounds; }
            set { m_Bounds = value; }
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            m_Vertices = inVertices.ToArray();
        }

        public void SetNormals(List<Vector3> inNormals)
        {
            m_Normals = inNormals.ToArray();
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0)
            {
                m_UV = uvs.ToArray();
            }
            else
            {
                m_ExtraUVs[channel] = uvs.ToArray();
            }
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            int[] indices = new int[triangles.Length];
            for (int i = 0; i < indices.Length; i++)
            {
                indices[i] = triangles[i] + baseVertex;
            }
            m_SubMeshes[submesh] = indices;
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetTriangles(triangles.ToArray(), submesh, calculateBounds, baseVertex);
        }

        public int[] GetTriangles(int submesh)
        {
            return (int[])m_SubMeshes[submesh].Clone();
        }

        public void Clear(bool keepVertexLayout = true)
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_Tangents = new Vector4[0];
            m_UV = new Vector2[0];
            m_ExtraUVs.Clear();
            for (int i = 0; i < m_SubMeshes.Count; i++)
            {
                m_SubMeshes[i] = new int[0];
            }
            m_Bounds = new Bounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = new Bounds();
                return;
            }
            Vector3 min = m_Vertices[0];
            Vector3 max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Per-vertex tangents from the triangles' uv gradients (w = handedness).
        public void RecalculateTangents()
        {
            int count = m_Vertices.Length;
            Vector3[] tan = new Vector3[count];
            Vector3[] bitan = new Vector3[count];
            if (m_UV.Length == count)
            {
                int[] tris = triangles;
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 e1 = m_Vertices[b] - m_Vertices[a];
                    Vector3 e2 = m_Vertices[c] - m_Vertices[a];
                    Vector2 d1 = m_UV[b] - m_UV[a];
                    Vector2 d2 = m_UV[c] - m_UV[a];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    float r = Mathf.Abs(det) > 1e-12f ? 1f / det : 0f;
                    Vector3 t = (e1 * d2.y - e2 * d1.y) * r;
                    Vector3 bt = (e2 * d1.x - e1 * d2.x) * r;
                    tan[a] += t; tan[b] += t; tan[c] += t;
                    bitan[a] += bt; bitan[b] += bt; bitan[c] += bt;
                }
            }
            m_Tangents = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 n = i < m_Normals.Length ? m_Normals[i] : Vector3.up;
                Vector3 t = tan[i] - n * Vector3.Dot(n, tan[i]);
                t = t.sqrMagnitude > 1e-12f ? t.normalized : Vector3.right;
                float w = Vector3.Dot(Vector3.Cross(n, t), bitan[i]) < 0f ? -1f : 1f;
                m_Tangents[i] = new Vector4(t.x, t.y, t.z, w);
            }
        }
    }
}
