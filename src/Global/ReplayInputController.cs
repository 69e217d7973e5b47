/*
 * Plays back recorded inputs during a replay. While the race is in progress, it reads this car's
 * keyframe from the replay manager's current playback frame, using the player index as the slot.
 * When the race is not running, or the frame has no entry for this car, the AI player drives
 * instead.
 */
using UnityEngine;
using Vehicle;

/// <summary>
/// ReplayInputController
/// </summary>
public class ReplayInputController : BaseInputController {
    // types
    Replay.CarKeyframe	currFrame;

    AIPlayer			aiPlayer;
    RaceManager			raceMgr;
    Replay.ReplayManager replayMgr;
    int					index;

    public override Shared.Inputs.InputType Type { get { return Shared.Inputs.InputType.Replay; } }
    /// <summary>
    /// Refreshed only while the race is in progress: it is null after an in-race update with no
    /// entry, and outside that state it keeps the keyframe from the last in-race update.
    /// </summary>
    public Replay.CarKeyframe CurrFrame => currFrame;

    //--------------------------------------------------------------------------------------------------------------
    //	Public	:
    //--------------------------------------------------------------------------------------------------------------

    public ReplayInputController(RaceCar car, Replay.ReplayManager replayMgr) :
        base(car) {
        this.replayMgr = replayMgr;
        index = car.Player.PlayerIndex;
        aiPlayer = car.AIPlayer;
        raceMgr = replayMgr.RaceMgr;
    }
	
	public override void UpdateInputs() {
        ResetInputs();
        if (raceMgr.CurrState == RaceState.InRace) {
            Replay.RaceKeyframe raceKeyframe = replayMgr.PlaybackFrame;
            currFrame = null;
            // A negative index, or one past the end of the recorded cars, leaves currFrame null
            // and falls back to the AI.
            if (index >= 0 && index < raceKeyframe.cars.Length) {
                currFrame = raceKeyframe.cars[index];
            }
            if (currFrame != null) {
                throttle = currFrame.throttle;
                brake = currFrame.brake;
                steering = currFrame.steering;
                handbrake = currFrame.drift;
                triggerPowerUp = currFrame.usePowerUp;
                forceRespawn = currFrame.respawn;
                // Returning here skips the AI fallback below.
                return;
            }
        }
        steering = aiPlayer.CalculateSteering();
        aiPlayer.CalculateThrottleBrake(out throttle, out brake);

        forceRespawn = aiPlayer.WantToRespawn;
        handbrake = aiPlayer.WantToDrift;
        triggerPowerUp = aiPlayer.UsePowerUp;
    }
}
