// Stand-in for Cinemachine's virtual cameras (Cinemachine package is not rebuilt; see README).
using UnityEngine;

namespace Cinemachine
{
    public interface ICinemachineCamera
    {
        Transform LookAt { get; set; }
        Transform Follow { get; set; }
    }

    public abstract class CinemachineVirtualCameraBase : MonoBehaviour, ICinemachineCamera
    {
        public abstract Transform LookAt { get; set; }
        public abstract Transform Follow { get; set; }
    }

    public class CinemachineVirtualCamera : CinemachineVirtualCameraBase
    {
        public Transform m_LookAt;
        public Transform m_Follow;

        public override Transform LookAt { get { return m_LookAt; } set { m_LookAt = value; } }
        public override Transform Follow { get { return m_Follow; } set { m_Follow = value; } }
    }
}
