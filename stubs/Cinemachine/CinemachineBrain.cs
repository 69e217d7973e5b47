// Stand-in for Cinemachine's CinemachineBrain (Cinemachine package is not rebuilt; see README).
using UnityEngine;

namespace Cinemachine
{
    public class CinemachineBrain : MonoBehaviour
    {
        // The Camera on the brain's GameObject.
        public Camera OutputCamera { get { return GetComponent<Camera>(); } }
    }
}
