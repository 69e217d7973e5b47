namespace Shared.Maths
{
    // Curves of BasicInterpolation.Interpolate. The files spell some curves several ways: those names are aliases.
    public enum InterpolationType
    {
        Linear,
        LINEAR = Linear,
        Lerp = Linear,
        SmoothStep,
        SMOOTH_STEP = SmoothStep,
        Smoothstep = SmoothStep,
        SmoothStep3,
        QuadEaseIn,
        QuadEaseOut,
        QuadraticEaseOut = QuadEaseOut,
        EaseOut = QuadEaseOut,
        EaseOut3,
        EaseOutQuintic,
        EaseOutBack,
        EaseOutXTimes2,
        ExponentialEaseOut,
        ExpPosInOut,
        ExpNegInOut,
        ParabolaInverted,
        Sin
    }
}
