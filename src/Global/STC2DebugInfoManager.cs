/*
 * Project-specific debug controls for a race car. The selected car is held in playerCar, set
 * through PlayerCar or stepped through the RaceManager's car list. Each handler toggles one of the
 * car's debug render flags, resets or respawns it, or switches it between player and AI control.
 * The last two handlers move the selection and point the first race camera at the new car. Start
 * disables the component without running the base Start.
 */
using System;
using UnityEngine;
using Vehicle;
using Shared;
using Shared.DebugInfo;
using Shared.Inputs;

public class STC2DebugInfoManager : DebugInfoManager
{
    Vehicle.RaceCar playerCar;

    public Vehicle.RaceCar PlayerCar
    {
        get
        {
            return playerCar;
        }
        set { playerCar = value; }
    }

    protected override void Start()
    {
        //do not call base.Start();
        enabled = false;
    }

    /// <summary>
    /// Binds keys to the handlers below with their labels; all ten registrations pass the same
    /// three flag values.
    /// </summary>
    void RegisterCustomOptions()
    {
        RegisterDebugInfoOption(KeyCode.T, false, false, true, "Show Vehicle Telemetry", OnShowTelemetry);
        RegisterDebugInfoOption(KeyCode.V, false, false, true, "Show Vehicle Forces", OnShowVehicleForces);
        RegisterDebugInfoOption(KeyCode.D, false, false, true, "Show Vehicle Drifting Info", OnShowDriftingInfo);
        RegisterDebugInfoOption(KeyCode.C, false, false, true, "Show Vehicle Last Collisions", OnShowPlayerCollisions);
        RegisterDebugInfoOption(KeyCode.I, false, false, true, "Show AI Info", OnShowAIInfo);
        RegisterDebugInfoOption(KeyCode.R, false, false, true, "Reset Vehicle to Initial Position", OnResetPlayerCarToStartGrid);

        RegisterDebugInfoOption(KeyCode.A, false, false, true, "Change Vehicle control to AI", OnChangePlayerAI);
        RegisterDebugInfoOption(KeyCode.KeypadPlus, false, false, true, "Move Vehicle to next Progress Trigger", OnGoToNextProgressTrigger);
        RegisterDebugInfoOption(KeyCode.RightArrow, false, false, true, "Select the next vehicle in race", OnGoToNextVehicleInRace);
        RegisterDebugInfoOption(KeyCode.LeftArrow, false, false, true, "Select the previous vehicle in race", OnGoToPrevVehicleInRace);
    }

    public void OnShowTelemetry(DebugInfoOption option)
    {
        // This toggle and the similar ones below do nothing when no car is selected.
        if (playerCar != null)
            playerCar.RenderTelemetry = !playerCar.RenderTelemetry;
    }

    public void OnShowVehicleForces(DebugInfoOption option)
    {
        if (playerCar != null)
            playerCar.RenderVelocityAndForces = !playerCar.RenderVelocityAndForces;
    }

    public void OnShowDriftingInfo(DebugInfoOption option)
    {
        if (playerCar != null)
            playerCar.RenderDriftingInfo = !playerCar.RenderDriftingInfo;
    }

    public void OnShowPlayerCollisions(DebugInfoOption option)
    {
        if (playerCar != null)
            playerCar.DebugRenderCollisions = !playerCar.DebugRenderCollisions;
    }

    public void OnResetPlayerCarToStartGrid(DebugInfoOption option)
    {
        var rm = ObjectTracker.GetObject<RaceManager>();
        if (playerCar != null && rm != null && rm.grid != null)
        {
            // Always uses grid slot 0 and the grid object's own rotation, whatever car is
            // selected; ResetCar runs after the move.
            var pos = rm.grid.GetWorldPos(0);
            playerCar.transform.position = pos;
            playerCar.transform.rotation = rm.grid.transform.rotation;

            playerCar.ResetCar();
        }
    }

    /// <summary>
    /// Pressing A changes the player to AI and vice-versa.
    /// </summary>
    public void OnChangePlayerAI(DebugInfoOption option)
    {
        if (playerCar != null)
            playerCar.DebugSwitchAI();
    }

    public void OnShowAIInfo(DebugInfoOption option)
    {
        if(playerCar != null)
        {
            // Assumes the selected car has both an AIPlayer and a Player.
            playerCar.AIPlayer.DebugRenderAI = !playerCar.AIPlayer.DebugRenderAI;
            playerCar.Player.DebugRenderTrackLogic = !playerCar.Player.DebugRenderTrackLogic;
        }

        // The track-wide AI debug flag toggles even when no car is selected.
        AITrackSection.debugRenderAITrack = !AITrackSection.debugRenderAITrack;
    }

    public void OnGoToNextProgressTrigger(DebugInfoOption option)
    {
        if (playerCar != null)
        {
            Vector3 pos;
            var p = playerCar.Player;
            if (p.NextTrigger != null)
            {
                pos = p.NextTrigger.transform.position;
            }
            else
            {
                // Falls back to the start line once the player has no next trigger.
                var rm = ObjectTracker.GetObject<RaceManager>();
                pos = rm.startLineTrigger.transform.position;
            }

            // Moves the Player component's transform, then resets the player's respawn state
            // before the car's.
            p.transform.position = pos;
            p.ResetAfterRespawn();

            playerCar.ResetCarAfterRespawn(0);
        }
    }

    public void OnGoToNextVehicleInRace(DebugInfoOption option)
    {
        RaceManager rm = ObjectTracker.GetObject<RaceManager>();
        if (rm != null) {
            var allCars = rm.Cars;
            // IndexOf gives -1 when playerCar is null or not in the list, so the step lands on
            // index 0. Example with four cars: index 3 wraps to (3 + 1) % 4 = 0.
            int index = Array.IndexOf(allCars, playerCar);
            index = (index + 1) % allCars.Length;
            playerCar = allCars[index];
            // Only the first race camera is retargeted.
            RacingCamera playerCam = rm.CamMgr.RaceCameras[0];
            if (playerCam != null)
            {
                playerCam.target = playerCar;
            }
        }
    }

    public void OnGoToPrevVehicleInRace(DebugInfoOption option)
    {
        RaceManager rm = ObjectTracker.GetObject<RaceManager>();
        if (rm != null) {
            var allCars = rm.Cars;
            int index = Array.IndexOf(allCars, playerCar);
            // Stepping back from index 0, or from -1 when playerCar is not in the list, wraps to
            // the last car.
            index -= 1;
            if (index < 0)
            {
                index = allCars.Length - 1;
            }
            playerCar = allCars[index];
            RacingCamera playerCam = rm.CamMgr.RaceCameras[0];
            if (playerCam != null)
            {
                playerCam.target = playerCar;
            }
        }
    }
}
