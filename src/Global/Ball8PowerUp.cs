/*
 * Turns the eight-ball power-up into a launched Ball8. On the first trigger it pops a ball from
 * VehicleManager's pool and places it ahead of and above the player. It launches the ball along
 * the aiming direction at the car's ground speed plus a configured bonus, then removes the
 * power-up from the player. Acquiring the power-up starts a coat effect when the vehicle has an
 * effects controller with a coat.
 */
using Shared;
using UnityEngine;
using Vehicle;

public class Ball8PowerUp : BasePowerUp
{
    public const float DistAheadToSpawnBall = 10.0f;
    public const float SpawnBallHeight = 3.0f;

    override public PowerUpType Type { get { return PowerUpType.EightBall; } }

    public Ball8PowerUp(LogicPlayer player) : base(player)
    {

    }

    override public bool TriggerPowerUp()
    {
        // The base returns true only on the first call, so repeated triggers neither spawn more
        // balls nor remove the power-up again.
        bool first = base.TriggerPowerUp();

        if (first)
        {
            Create8Ball();

            player.RemovePowerUp();
        }

        return first;
    }

    public override void PowerUpAcquired(LogicPlayer player)
    {
        VehicleEffectsController vfxController = player.VehicleFXController;

        if (vfxController != null && vfxController.coatFX != null)
        {
            vfxController.coatFX.StartBall8AcquiredFX();
        }
    }

    private void Create8Ball()
    {
        VehicleManager vehManager = VehicleManager.Instance;
        GameObject eightBallGO = vehManager.Ball8Pool.Pop();

        CameraManager camManager = ObjectTracker.GetObject<CameraManager>();

        RaceCar playerCar = player.GetComponent<RaceCar>();
        Vector3 shootDir;

        // The racing camera's forward wins when a camera exists; otherwise the car's look input
        // decides the direction.
        if (player.RacingCam != null)
        {
            shootDir = player.RacingCam.transform.forward;
        }
        else
        {
            // Default to the look-dir if the player doesn't have a racing-cam.
            Vector2 lookDir = playerCar.InputController.LookDir;
            // Look input shorter than 0.5 (squared 0.25) counts as no input and the car's forward
            // is used. For example, lookDir (0.3, 0.3) has sqrMagnitude 0.18 and falls back to
            // forward.
            if (lookDir.sqrMagnitude < 0.25f)
            {
                shootDir = playerCar.transform.forward;
            }
            else
            {
                // Maps the 2D look vector into the car's frame, with x along its right and y along
                // its forward. For example, (1, 0) shoots straight to the right.
                shootDir = lookDir.x * playerCar.transform.right + lookDir.y * playerCar.transform.forward;
                shootDir.Normalize();
            }
        }

        Vector3 centrePos = player.transform.position;
        // Up is taken opposite the car's own gravity, so the spawn height follows the car's
        // gravity direction rather than world up.
        Vector3 upDir = -playerCar.Gravity.normalized;
        // The ball starts 10 units along shootDir and 3 units along upDir from the player's
        // position.
        Vector3 spawnPos = centrePos + shootDir * DistAheadToSpawnBall + SpawnBallHeight * upDir;

        // Both terms are in m/s; the configured bonus is stored in km/h and converted here.
        float launchSpeed = playerCar.GroundSpeed + Utils.KmhToMs(vehManager.ball8ExtraSpeedKmh);
        Vector3 launchVelocity = shootDir * launchSpeed;

        Rigidbody eight_Rb = eightBallGO.GetComponent<Rigidbody>();
        Ball8 eightBall = eightBallGO.GetComponent<Ball8>();

        eightBall.Owner = player.Car;
        eightBallGO.transform.position = spawnPos;
        // The velocity is set after the position so the ball leaves from the spawn point with the
        // full launch speed.
        eight_Rb.velocity = launchVelocity;

        Shared.Audio.SFXManager sfxMgr = Shared.ObjectTracker.GetObject<Shared.Audio.SFXManager>();
        if (sfxMgr != null)
        {
            sfxMgr.TriggerSFXEvent(eightBall.ball8RollSFX, eightBall.transform, eightBallGO);
        }
    }
}
