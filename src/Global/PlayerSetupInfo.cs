using Shared.Inputs;
using Shared.Networking;

// One player of the next race: who controls the car and which car it is.
public class PlayerSetupInfo
{
    public int index;
    public string name = "";
    public InputType inputType = InputType.AI;

    // AI driving skill, 0 (worst) to 1 (best)
    public float skill = 0.5f;

    public global::Rewired.Player rewiredPlayer;
    public NetworkPlayer networkPlayer;
    public VehicleSetupInfo vehicleInfo = new VehicleSetupInfo();

    // An AI player with average skill in the first car the current event allows
    public void GenerateDefaultInfo()
    {
        name = string.Format("Player {0}", index + 1);
        inputType = InputType.AI;
        skill = 0.5f;
        rewiredPlayer = null;
        networkPlayer = null;
        vehicleInfo = new VehicleSetupInfo();

        VehicleManager vehicleMgr = VehicleManager.Instance;
        if (vehicleMgr == null)
        {
            return;
        }

        GameSetupInfo setupInfo = GameSetupInfo.Instance;
        VehicleClass validCars = setupInfo != null ? setupInfo.eventSetup.validCars : VehicleClass.AllCategories;
        VehicleInfo vehicle = vehicleMgr.GetFirstVehicleOfType(validCars);
        if (vehicle != null)
        {
            vehicleInfo.vehicleId = vehicle.id;
            if (vehicle.paintjobs.Length > 0)
            {
                vehicleInfo.paintjobId = vehicle.paintjobs[0].name;
            }
        }
    }
}
