/*
 * Lets a player carry a missile power-up that, on every frame until it fires, picks the best car
 * ahead as its target and highlights that car through the racing camera. The candidates are the
 * other race cars and, in destruction races, the active dummy cars. Each candidate within range
 * and inside the cone gets a score, and the lowest score wins. Firing goes through the base class
 * first. It then pops a missile from the pool, places it ahead of and above the car relative to
 * the car's gravity, and hands it the target's player and the owner car. Last, it removes the
 * power-up, plays a sound and clears the highlight.
 */
using System;

using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using Shared;
using Shared.Audio;

using Vehicle;

public class MissilePowerUp : BasePowerUp {
    public override PowerUpType Type { get { return PowerUpType.Missile; } }

    public const float DistAheadToSpawn = 5.0f;
    public const float SpawnHeight = 3.5f;
    public const float TargetDirHeight = 1.5f;
    public const float MaxDistanceToTarget = 500.0f;
    //max angle to find target
    public const float MaxAngleToTarget = 60.0f;
    public const float DistScoreFactor = 1.0f;
    public const float AngleScoreFactor = 10.0f;
    public const float MinExtraSpeedUp = 15.0f;
    public const float MaxExtraSpeedUp = 30.0f;
    public const float DistForMinMissileAngle = 20.0f;
    /// <summary>
    /// Sums to 100 and is the divisor when distance is mapped to the missile's extra speed, so the
    /// factor reaches 1 at 20 + 100 = 120 units.
    /// </summary>
    public const float DistForMaxMissileAngle = 80.0f + DistForMinMissileAngle;

    /// <summary>
    /// Recomputed on each Update while the power-up is not triggered; it is null when no car is
    /// inside both the range and the cone.
    /// </summary>
    private RaceCar target = null;

    private RaceManager raceMgr;

    //When active has target
    public RaceCar Target { get { return target; } internal set { target = value; } }

    public MissilePowerUp(LogicPlayer player) : base(player) {
        raceMgr = ObjectTracker.GetObject<RaceManager>();
    }

    public override void Update(float dt) {
        // Once the base class marks the power-up as triggered, targeting stops and target keeps
        // its last choice.
        if (triggered) return;

        Vector3 pos = player.transform.position;
        Vector3 playerDir = player.transform.forward;

        target = null;
        // Any car that passes both filters scores below 500 * 1 + 60 * 10 = 1100, so this starting
        // value lets every candidate compete.
        const float MaxScore = 1100.0f;
        float minScore = MaxScore;

        for (int carIdx = 0; carIdx < raceMgr.Cars.Length; carIdx++) {
            var car = raceMgr.Cars[carIdx];
            if (car == player.Car) continue;

            Vector3 toCarDir = car.transform.position - pos;
            float dist = toCarDir.magnitude;
            if (dist < MaxDistanceToTarget) {
                toCarDir *= (1.0f / dist);
                float angle = Vector3.Angle(playerDir, toCarDir);

                if (angle < MaxAngleToTarget) {
                    // Lower is better, and each degree weighs as much as ten units of distance. A
                    // car 100 away at 10 degrees scores 200 and beats a car 50 away at 30 degrees,
                    // which scores 350.
                    float score = dist * DistScoreFactor + angle * AngleScoreFactor;
                    if (score < minScore) {
                        target = car;
                        minScore = score;
                    }
                }
            }
        }

        // Dummy cars are scored by the same rules and compete against the best race car found
        // above.
        if (raceMgr.RaceType == RaceType.Destruction && raceMgr.DummyCarMgr != null) {
            var activeDummyCars = raceMgr.DummyCarMgr.ActiveCars;
            for (int i = 0; i < activeDummyCars.Count; i++) {
                var car = activeDummyCars[i];

                Vector3 toCarDir = car.transform.position - pos;
                float dist = toCarDir.magnitude;
                if (dist < MaxDistanceToTarget) {
                    toCarDir *= (1.0f / dist);
                    float angle = Vector3.Angle(playerDir, toCarDir);

                    if (angle < MaxAngleToTarget) {
                        float score = dist * DistScoreFactor + angle * AngleScoreFactor;
                        if (score < minScore) {
                            target = car;
                            minScore = score;
                        }
                    }
                }
            }
        }

        if (player.RacingCam != null && player.RacingCam.HighlightController != null) {
            var vehicleMgr = VehicleManager.Instance;
            var highlightController = player.RacingCam.HighlightController;
            // Set on every frame so the highlight follows the current choice, and cleared when no
            // car qualifies.
            highlightController.SelectedObj = target != null ? target.gameObject : null;
            highlightController.fillCol = vehicleMgr.missileHighlightColor;
            highlightController.highlightCol = vehicleMgr.missileHighlightColor;
        }
    }

    public override void PowerUpAcquired(LogicPlayer player) {
        VehicleEffectsController effectsController = player.VehicleFXController;
        if (effectsController != null && effectsController.coatFX != null) {
            effectsController.coatFX.StartMissileAcquiredFX();
        }

        target = null;
    }

    public override bool TriggerPowerUp() {
        bool fired = base.TriggerPowerUp();
        if (fired) {
            CreateMissile();

            player.RemovePowerUp();

            //Trigger missile sfx
            var sfx = ObjectTracker.GetObject<SFXManager>();
            sfx.TriggerSFXEvent("MissileFired", player.transform, player.gameObject);

            //Make sure to reset the highlighted target after the missile has been fired
            if (player.RacingCam != null && player.RacingCam.HighlightController != null) {
                player.RacingCam.HighlightController.SelectedObj = null;
            }
        }

        return fired;
    }

    private void CreateMissile() {
        GameObject missileObj = VehicleManager.Instance.MissilePool.Pop();

        RaceCar playerCar = player.GetComponent<RaceCar>();

        Vector3 playerPos = player.transform.position;
        // Up is taken as the opposite of the car's gravity, so the spawn offset and the missile's
        // orientation follow a car driving on walls or loops.
        Vector3 upDir = -playerCar.Gravity.normalized;
        Vector3 spawnPos = playerPos + playerCar.transform.forward * DistAheadToSpawn + SpawnHeight * upDir;
        Vector3 playerFwd = playerCar.transform.forward;

        // With no target, the unit forward vector is used instead. Its length of 1 clamps the
        // distance factor to 0, which gives the minimum extra speed.
        Vector3 toTargetVec = (target != null ? (target.transform.position - spawnPos) : playerFwd);
        float toTargetVecMag = toTargetVec.magnitude;
        // Example: a target 70 units from the spawn point gives (70 - 20) / 100 = 0.5, so the
        // extra speed is 22.5. At 20 units or closer it is 15, and at 120 or farther it is 30.
        float distFactor = Mathf.Clamp01((toTargetVecMag - DistForMinMissileAngle) / DistForMaxMissileAngle);
        float extraSpeedUp = Mathf.Lerp(MinExtraSpeedUp, MaxExtraSpeedUp, distFactor);

        Rigidbody missileRb = missileObj.GetComponent<Rigidbody>();

        missileObj.transform.position = spawnPos;
        missileObj.transform.LookAt(spawnPos + playerFwd, upDir);
        Vector3 playerVelocity = playerCar.GroundSpeed * playerFwd;
        // The missile starts with the car's ground speed along the car's forward axis, plus the
        // distance-scaled speed along the up direction.
        missileRb.velocity = playerVelocity + extraSpeedUp * upDir;

        //Initialize target
        Missile missile = missileObj.GetComponent<Missile>();
        // The missile gets the target car's player, or null when nothing was selected.
        missile.Target = target != null ? target.Player : null;
        missile.Owner = player.Car;

    }
}
