// Stand-in for UnityEngine's Renderer, its kinds and MeshFilter (Unity engine is not rebuilt; see README).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        [SerializeField] private ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        private bool m_OwnsMaterials;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public ShadowCastingMode shadowCastingMode
        {
            get { return m_CastShadows; }
            set { m_CastShadows = value; }
        }

        // World-space box around the mesh's local bounds under the transform; a point where there is no mesh.
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                Matrix4x4 m = transform.localToWorldMatrix;
                Bounds local = mesh.bounds;
                Vector3 e = local.extents;
                Vector3 extents = new Vector3(
                    Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                    Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                    Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
                return new Bounds(m.MultiplyPoint3x4(local.center), extents * 2f);
            }
        }

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set { sharedMaterials = new Material[] { value }; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set
            {
                m_Materials = (Material[])value.Clone();
                m_OwnsMaterials = false;
            }
        }

        // First access copies the shared materials into this renderer's own instances, as Unity does.
        public Material material
        {
            get
            {
                Material[] mats = materials;
                return mats.Length > 0 ? mats[0] : null;
            }
            set { materials = new Material[] { value }; }
        }

        public Material[] materials
        {
            get
            {
                if (!m_OwnsMaterials)
                {
                    for (int i = 0; i < m_Materials.Length; i++)
                    {
                        if (m_Materials[i] != null)
                        {
                            Material copy = new Material(m_Materials[i]);
                            copy.name = m_Materials[i].name + " (Instance)";
                            m_Materials[i] = copy;
                        }
                    }
                    m_OwnsMaterials = true;
                }
                return (Material[])m_Materials.Clone();
            }
            set
            {
                m_Materials = (Material[])value.Clone();
                m_OwnsMaterials = true;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Transform[] m_Bones = new Transform[0];

        public Transform[] bones
        {
            get { return (Transform[])m_Bones.Clone(); }
            set { m_Bones = (Transform[])value.Clone(); }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;
        private bool m_OwnsMesh;

        public Mesh sharedMesh
        {
            get { return m_Mesh; }
            set
            {
                m_Mesh = value;
                m_OwnsMesh = false;
            }
        }

        // First access copies the shared mesh into this filter's own instance (or makes an empty one), as Unity does.
        public Mesh mesh
        {
            get
            {
                if (!m_OwnsMesh || m_Mesh == null)
                {
                    m_Mesh = m_Mesh != null ? new Mesh(m_Mesh) : new Mesh();
                    m_OwnsMesh = true;
                }
                return m_Mesh;
            }
            set
            {
                m_Mesh = value;
                m_OwnsMesh = true;
            }
        }
    }
}
