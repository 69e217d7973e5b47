using System;

namespace Shared.Vehicle
{
    // Suspension of a wheel. Positions are distances of the wheel centre below its attach point:
    // upperPos is the fully compressed position, lowerPos the fully extended one.
    [Serializable]
    public struct SuspensionDesc
    {
        public float upperPos;
        public float lowerPos;
        public float spring;            // N/m
        public float damper;            // Damping per kg of car mass
        public float carMassOnSpring;   // kg of the car resting on this wheel
    }
}
