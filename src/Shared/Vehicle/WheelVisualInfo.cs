using UnityEngine;

namespace Shared.Vehicle
{
    // Placed on each visual wheel of the car prefab. The object itself follows the suspension and the steering,
    // the wheel mesh also spins. Brakes steer but do not spin.
    public class WheelVisualInfo : MonoBehaviour
    {
        public Transform wheel;
        public Transform brake;
        public Transform brakePad;
    }
}
