// Stand-in for Cinemachine's virtual cameras (Cinemachine package is not rebuilt; see README).
using UnityEngine;

namespace Cinemachine
{
    public class CinemachineVirtualCamera : MonoBehaviour
    {
        public Transform LookAt { get; set; }
        public Transform Follow { get; set; }
    }
}
