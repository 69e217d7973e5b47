// Stand-in for UnityEngine's Collision and ContactPoint, filled by Physics.Simulate (Unity engine is not rebuilt; see README).
namespace UnityEngine
{
    public struct ContactPoint
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal Collider m_ThisCollider;
        internal Collider m_OtherCollider;

        public Vector3 point { get { return m_Point; } }
        public Vector3 normal { get { return m_Normal; } }
        public Collider thisCollider { get { return m_ThisCollider; } }
        public Collider otherCollider { get { return m_OtherCollider; } }
    }

    public class Collision
    {
        internal Collider m_Collider;
        internal Rigidbody m_Rigidbody;
        internal Vector3 m_RelativeVelocity;
        internal ContactPoint[] m_Contacts;

        // The other collider and its body, as seen by the receiver.
        public Collider collider { get { return m_Collider; } }
        public Rigidbody rigidbody { get { return m_Rigidbody; } }
        public GameObject gameObject { get { return m_Rigidbody != null ? m_Rigidbody.gameObject : m_Collider.gameObject; } }
        public Vector3 relativeVelocity { get { return m_RelativeVelocity; } }
        public int contactCount { get { return m_Contacts.Length; } }
        public ContactPoint[] contacts { get { return m_Contacts; } }
    }
}
