using Unity.Mathematics;
using UnityEngine;

namespace Shared.Vehicle
{
    // Suspension state of a wheel (distances below the attach point, see SuspensionDesc)
    public class WheelSuspension
    {
        public float Displacement { get; set; }         // Displacement used by the spring this tick
        public float LastDisplacement { get; set; }
        public float Speed { get; set; }                // Extension speed (m/s, positive when the wheel moves away from the car)
        public float ActualDisplacement { get; set; }   // Where the ground puts the wheel, unclamped
        public float IdealDisplacement { get; set; }    // ActualDisplacement clamped to the suspension travel
        public float DistToGround { get; set; }         // Gap between the fully extended wheel and the ground

        private readonly WheelSim wheel;

        public WheelSuspension(WheelSim wheel)
        {
            this.wheel = wheel;
        }

        // Applies a suspension force at the wheel's attach point
        public void ApplySuspensionForce(float3 force)
        {
            Vector3 f = force;
            wheel.SetSuspensionForce(f);
            wheel.Vehicle.RB.AddForceAtPosition(f, wheel.Position, ForceMode.Force);
        }

        internal void Reset(float lowerPos)
        {
            Displacement = lowerPos;
            LastDisplacement = lowerPos;
            Speed = 0.0f;
            ActualDisplacement = lowerPos;
            IdealDisplacement = lowerPos;
            DistToGround = 0.0f;
        }
    }
}
