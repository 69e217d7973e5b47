namespace Shared.Vehicle
{
    // Which wheels the engine drives
    public enum DriveWheelsType
    {
        FrontWheelDrive,
        RearWheelDrive,
        AllWheelDrive,
    }
}
