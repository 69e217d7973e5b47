// Stand-in for UnityEngine's Mesh (Unity engine is not rebuilt; see README).
using System.Collections.Generic;

namespace UnityEngine
{
    // Real vertex and index data (the physics stand-in raycasts it); nothing is uploaded anywhere, so what only
    // shaders read (tangents, extra uv channels) is not kept.
    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector2[] m_UV = new Vector2[0];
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
            m_UV = source.uv;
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
            m_UV = new Vector2[0];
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

        public void RecalculateTangents()
        {
        }
    }
}
