using UnityEngine;

namespace Shared.Gameplay
{
    // Spins the object around a local axis at a constant angular velocity.
    public class ContinuousRotation : MonoBehaviour
    {
        public Vector3 localAxis = new Vector3(0.0f, 1.0f, 0.0f);
        public float angVelDegs = 90.0f;

        void Update()
        {
            transform.localRotation = transform.localRotation * Quaternion.AngleAxis(angVelDegs * Time.deltaTime, localAxis);
        }
    }
}
