// The car a player races with: vehicle, paintjob and (career only) its upgrades.
public class VehicleSetupInfo
{
    public string vehicleId = "";
    public string paintjobId = "";

    // Upgrade levels applied to the car; null for a car without upgrades
    public VehicleUpgradesInfo upgradesInfo;
}
