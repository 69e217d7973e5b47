/*
 * Drives a networked player's car. While the race is running and the extrapolator is active, it
 * applies the inputs from the last accepted player message and supplies extrapolated physics
 * state; otherwise the car's AI player drives. SetOnlinePlayerController must run first to create
 * the extrapolator. UpdateInfoWithMessage then feeds it each player message and stores the inputs
 * that UpdateInputs applies.
 */
using UnityEngine;
using Vehicle;

/// <summary>
/// OnlineInputController
/// </summary>
public class OnlineInputController : BaseInputController {
    AIPlayer aiPlayer;
    RaceManager raceMgr;
    Online.ExtrapolatorVehicle carExtrapolator;

    private Online.MsgPlayerInputs inputs = new Online.MsgPlayerInputs();

    public override Shared.Inputs.InputType Type => Shared.Inputs.InputType.Online;
    /// <summary>
    /// Gives -1 when there is no car; otherwise the car is cast to RaceCar to read its player
    /// index.
    /// </summary>
    public int PlayerIndex => (car != null) ? ((RaceCar)car).Player.PlayerIndex : -1;
    
    //--------------------------------------------------------------------------------------------------------------
    //	Public	:
    //--------------------------------------------------------------------------------------------------------------

    public OnlineInputController(RaceCar car) :
        base(car) {
        aiPlayer = car.AIPlayer;
        // The race manager is looked up once, here; CanUseCarExtrapolator reads its state on every
        // call.
        raceMgr = Shared.ObjectTracker.GetObject<RaceManager>();
    }

    public void SetOnlinePlayerController(Online.OnlinePlayerController playerCtrl) {
        carExtrapolator = new Online.ExtrapolatorVehicle(car, playerCtrl.OnlineRaceCtrl);
    }

    public override void UpdateInputs() {
        ResetInputs();
        // Network inputs are used only together with extrapolation; in any other state the AI
        // fills every value, as AIInputController does.
        if (CanUseCarExtrapolator()) {
            throttle = inputs.Throttle;
            brake = inputs.Brake;
            steering = inputs.Steering;
            handbrake = inputs.Handbrake;
            triggerPowerUp = inputs.TriggerPowerUp;
            forceRespawn = inputs.ForceRespawn;
        } else {
            steering = aiPlayer.CalculateSteering();
            aiPlayer.CalculateThrottleBrake(out throttle, out brake);

            forceRespawn = aiPlayer.WantToRespawn;
            handbrake = aiPlayer.WantToDrift;
            triggerPowerUp = aiPlayer.UsePowerUp;
        }
    }

    /// <summary>
    /// Only when the extrapolator is usable are all four values overwritten and true returned.
    /// Otherwise they are left untouched, and false tells the caller to keep its own physics
    /// result.
    /// </summary>
    public virtual bool UpdateCarPhysics(ref Vector3 pos, ref Quaternion rot, ref Vector3 vel, ref Vector3 angVel) {
        bool canUseExtrapolator = CanUseCarExtrapolator();
        if (canUseExtrapolator) {
            carExtrapolator.Update(out pos, out rot, out vel, out angVel);
        }
        return canUseExtrapolator;
    }
    private bool CanUseCarExtrapolator() {
        // The null check covers calls made before SetOnlinePlayerController; the race must also be
        // in the InRace state.
        return raceMgr.CurrState == RaceState.InRace && carExtrapolator != null && carExtrapolator.IsActive();
    }

    public void UpdateInfoWithMessage(Online.MsgPlayerInfo playerMsg, int ticks) {
        int index = PlayerIndex;
        // Messages for other players are ignored.
        if (playerMsg.index != index) {
            return;
        }
        
        // Drops messages older than the last one the extrapolator took. With TicksMsg 120, ticks
        // 118 is ignored, while 120 or 125 is applied. carExtrapolator is used without a null
        // check, so SetOnlinePlayerController must run before messages arrive.
        if (carExtrapolator.TicksMsg > ticks) {
            return;
        }

        inputs.CopyFrom(playerMsg.inputs);
        carExtrapolator.StartExtrapolating(ticks, playerMsg);
    }
}
