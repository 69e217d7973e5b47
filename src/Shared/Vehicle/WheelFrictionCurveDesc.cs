using System;
using Shared.Maths;

namespace Shared.Vehicle
{
    // Tyre friction against slip: rises linearly to the extremum, then eases to the asymptote and stays there.
    // Values are friction coefficients (force / wheel load), scaled by stiffness.
    [Serializable]
    public struct WheelFrictionCurveDesc
    {
        public float extremumSlip;
        public float extremumValue;
        public float asymptoteSlip;
        public float asymptoteValue;
        public float stiffness;

        public WheelFrictionCurveDesc(float extremumSlip, float extremumValue, float asymptoteSlip, float asymptoteValue, float stiffness)
        {
            this.extremumSlip = extremumSlip;
            this.extremumValue = extremumValue;
            this.asymptoteSlip = asymptoteSlip;
            this.asymptoteValue = asymptoteValue;
            this.stiffness = stiffness;
        }

        public float Evaluate(float slip)
        {
            slip = Math.Abs(slip);
            float value;
            if (slip <= extremumSlip)
            {
                value = extremumValue * slip / extremumSlip;
            }
            else if (slip < asymptoteSlip)
            {
                float t = BasicInterpolation.Interpolate(InterpolationType.SmoothStep, (slip - extremumSlip) / (asymptoteSlip - extremumSlip));
                value = extremumValue + (asymptoteValue - extremumValue) * t;
            }
            else
            {
                value = asymptoteValue;
            }

            return value * stiffness;
        }
    }
}
