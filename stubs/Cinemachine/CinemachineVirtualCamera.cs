// Stand-in for Cinemachine's virtual cameras (Cinemachine package is not rebuilt; see README).
using UnityEngine;

namespace Cinemachine
{
    public class CinemachineVirtualCamera : MonoBehaviour
    {
        public Transform m_LookAt;
        public Transform m_Follow;

        public Transform LookAt { get { return m_LookAt; } set { m_LookAt = value; } }
        public Transform Follow { get { return m_Follow; } set { m_Follow = value; } }
    }
}
