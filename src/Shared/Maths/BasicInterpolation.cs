using System;

namespace Shared.Maths
{
    public static class BasicInterpolation
    {
        // Steepness of the exponential curves
        const float ExpK = 4.0f;

        // Maps t (0 -> 1) through the curve: every curve gives 0 at t = 0 and 1 at t = 1. t is not clamped.
        public static float Interpolate(InterpolationType type, float t)
        {
            switch (type)
            {
                case InterpolationType.SmoothStep:
                    return t * t * (3.0f - 2.0f * t);

                case InterpolationType.SmoothStep3:
                    // Smoother step: zero first and second derivatives at both ends
                    return t * t * t * (t * (6.0f * t - 15.0f) + 10.0f);

                case InterpolationType.QuadEaseIn:
                    return t * t;

                case InterpolationType.QuadEaseOut:
                case InterpolationType.ParabolaInverted:
                    // 1 - (1 - t)^2: the parabola opening downwards with its top at t = 1
                    return t * (2.0f - t);

                case InterpolationType.EaseOut3:
                {
                    float u = 1.0f - t;
                    return 1.0f - u * u * u;
                }

                case InterpolationType.EaseOutQuintic:
                {
                    float u = 1.0f - t;
                    return 1.0f - u * u * u * u * u;
                }

                case InterpolationType.EaseOutBack:
                {
                    // Overshoots 1 (by 10%) before settling
                    const float c1 = 1.70158f;
                    const float c3 = c1 + 1.0f;
                    float u = t - 1.0f;
                    return 1.0f + c3 * u * u * u + c1 * u * u;
                }

                case InterpolationType.EaseOutXTimes2:
                {
                    // Quadratic ease out run at double speed: reaches 1 at t = 0.5 and stays there
                    float d = Math.Min(1.0f, Math.Max(0.0f, 2.0f * t));
                    return d * (2.0f - d);
                }

                case InterpolationType.ExponentialEaseOut:
                    return t >= 1.0f ? 1.0f : 1.0f - (float)Math.Pow(2.0, -10.0 * t);

                case InterpolationType.ExpPosInOut:
                    // Positive exponent: starts slowly and ends fast
                    return (float)((Math.Exp(ExpK * t) - 1.0) / (Math.Exp(ExpK) - 1.0));

                case InterpolationType.ExpNegInOut:
                    // Negative exponent: starts fast and ends slowly
                    return (float)((1.0 - Math.Exp(-ExpK * t)) / (1.0 - Math.Exp(-ExpK)));

                case InterpolationType.Sin:
                    // Quarter sine wave; past t = 1 it goes back down (0 at t = 2)
                    return (float)Math.Sin(t * Math.PI * 0.5);

                case InterpolationType.Linear:
                default:
                    return t;
            }
        }
    }
}
