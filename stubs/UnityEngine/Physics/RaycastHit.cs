// Stand-in for UnityEngine's RaycastHit (Unity engine is not rebuilt; see README).
namespace UnityEngine
{
    public struct RaycastHit
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;
        internal Vector2 m_UV;
        internal Collider m_Collider;

        public Vector3 point { get { return m_Point; } }
        public Vector3 normal { get { return m_Normal; } }
        public float distance { get { return m_Distance; } }
        public Vector2 textureCoord { get { return m_UV; } }
        public Collider collider { get { return m_Collider; } }
    }
}
