using System;

namespace Shared.Vehicle
{
    // Tyre grip of a car. Slips are the units of WheelSim (slip ratio forwards, tangent of the slip angle sideways),
    // values are friction coefficients. Speeds are in km/h, times in seconds.
    // Defaults are the middle of RaceCarHandlingConfig's ranges.
    [Serializable]
    public class TyreConfig
    {
        public float forwardExtremumSlip = 0.4f;
        public float forwardFrictionExtremumValue = 1.5f;
        public float forwardAsymptoteSlip = 0.8f;
        public float forwardFrictionAsymptoteValue = 0.75f;

        public float sidewaysExtremumSlip = 0.1f;
        public float sidewaysAsymptoteSlip = 0.625f;
        // Sideways grip goes from the Max values when stopped to the Min values at speedForMinSidewaysFriction
        public float sidewaysFrictionExtremumMaxValue = 0.75f;
        public float sidewaysFrictionExtremumMinValue = 0.625f;
        public float sidewaysFrictionAsymptoteMaxValue = 1.0f;
        public float sidewaysFrictionAsymptoteMinValue = 0.5f;
        public float speedForMinSidewaysFriction = 150.0f;
        // The handbrake takes the rear wheels to the minimum asymptote grip, fully at this speed
        public float speedForMinHandbrakeFriction = 150.0f;

        // Steering the same way for a while gives the front wheels more grip (up to this factor), so the car turns in
        public float constantSteeringFrictionFactor = 2.0f;
        public float timeSteeringToStartConstantSteering = 0.25f;
        public float timeSteeringForMaxConstantSteering = 0.625f;

        // Extra rear sideways grip while not steering, to come out of slides
        public float extraLateralFrictionNoSteering = 0.5625f;
    }
}
