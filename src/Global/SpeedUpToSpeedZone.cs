/*
 * Boost zone variant that pulls a car's speed along the zone direction toward targetSpeedKmh. Cars
 * below minSpeedToReachTargetSpeedKmh, or already at or above the target, get the base class force
 * instead. Cars in between are ramped by setting their velocity component along the zone directly,
 * and each entry expires as in the base class.
 */
using System.Collections.Generic;
using UnityEngine;

using Vehicle;

using Shared;

public class SpeedUpToSpeedZone : SpeedUpZone {
    public float minSpeedToReachTargetSpeedKmh = 200.0f;
    public float targetSpeedKmh = 600.0f;

    private List<RaceCar> carsLeftTrigger = new List<RaceCar>();

    protected override void FixedUpdate() {
        float dt = Time.fixedDeltaTime;

        UpdateSpeedUpMat(dt);

        for (int carIdx = carsBeingBoosted.Count - 1; carIdx >= 0; --carIdx) {
            CarTimeBoosted tmp = carsBeingBoosted[carIdx];
            tmp.timeLeftToBoost -= dt;
            
            float carSpeedKmh = GetSpeedKmhInZoneDirection(tmp.car);
            if (carSpeedKmh >= targetSpeedKmh || carSpeedKmh < minSpeedToReachTargetSpeedKmh) {
                ApplyBoostForceToCar(tmp.car, tmp.player);
            }
            else {
                AdaptSpeedToTarget(tmp.car, tmp.timeLeftToBoost);
            }

            if (tmp.timeLeftToBoost <= 0.0f) {
                carsBeingBoosted.RemoveAt(carIdx);
            }
            else {
                carsBeingBoosted[carIdx] = tmp;
            }
        }
    }

    /// <summary>
    /// t grows from 0 to 1 as the boost time runs out. Example with timeToApplyForce 0.06 and a
    /// 0.02 step: timeLeft 0.04 gives t = 1/3, so a car at 300 km/h is set to 400 km/h; timeLeft 0
    /// gives t = 1 and exactly the target speed. Only the component along the zone direction
    /// changes, and sideways velocity is kept.
    /// </summary>
    protected void AdaptSpeedToTarget(Vehicle.RaceCar car, float timeLeft) {
        Vector3 carVel = car.RB.velocity;
        Vector3 carForce = transform.TransformDirection(localForceToApply);
        Vector3 carForceDir = carForce.normalized;
        float currMag = Vector3.Dot(carVel, carForceDir);

        float currKmh = Utils.MsToKmh(currMag);

        float t = Mathf.Clamp01((1.0f - timeLeft / timeToApplyForce));
        Vector3 diffMag = (Utils.KmhToMs(Mathf.Lerp(currKmh, targetSpeedKmh, t)) - currMag) * carForceDir;
        
        carVel += diffMag;
        car.RB.velocity = carVel;
    }

    /// <summary>
    /// The result is signed: a car moving against the zone direction gets a negative speed, which
    /// falls below the minimum.
    /// </summary>
    protected float GetSpeedKmhInZoneDirection(Vehicle.RaceCar car) {
        Vector3 carVel = car.RB.velocity;
        Vector3 carForce = transform.TransformDirection(localForceToApply);
        Vector3 carForceDir = carForce.normalized;
        float currMag = Vector3.Dot(carVel, carForceDir);

        return Utils.MsToKmh(currMag);
    }

}
