namespace Shared.Vehicle
{
    // Index of a wheel in Car.Wheels
    public enum WheelIndex
    {
        FrontLeft,
        FrontRight,
        BackLeft,
        BackRight,
        Count,
    }
}
