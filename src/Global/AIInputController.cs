/*
 * Drives a car from its AI player: each UpdateInputs clears the previous values, then copies
 * steering, throttle, brake, respawn, drift and power-up requests from the AIPlayer taken from the
 * car at construction.
 */
using UnityEngine;
using Vehicle;

/// <summary>
/// AIInputController
/// </summary>
public class AIInputController : BaseInputController {
    AIPlayer aiPlayer;

    public override Shared.Inputs.InputType Type { get { return Shared.Inputs.InputType.AI; } }

    //--------------------------------------------------------------------------------------------------------------
    //	Public	:
    //--------------------------------------------------------------------------------------------------------------

    public AIInputController(RaceCar car) :
        base(car) {
        aiPlayer = car.AIPlayer;
    }

    public override void UpdateInputs() {
        // Clearing first keeps values from the previous update out of this one.
        ResetInputs();
        steering = aiPlayer.CalculateSteering();
        aiPlayer.CalculateThrottleBrake(out throttle, out brake);

        forceRespawn = aiPlayer.WantToRespawn;
        handbrake = aiPlayer.WantToDrift;
        triggerPowerUp = aiPlayer.UsePowerUp;
    }
}
