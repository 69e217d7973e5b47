/*
 * Rotates its visuals around one chosen local axis and pulls cars that drive on it. Update adds
 * rotationSpeed * deltaTime degrees to a cached Euler vector and writes it to the visuals; saved
 * state carries only that axis's angle. HandleCarOnObject builds a target velocity from the car's
 * horizontal offset from the center. When the car roughly follows it and is barely throttling, its
 * velocity is blended toward that target; otherwise a force scaled down with ground speed is
 * applied.
 */
using Shared;
using Shared.Gameplay;
using UnityEngine;
using Vehicle;

[System.Serializable]
public class DrivableRouletteState : BaseInteractiveElemState
{
    public float currAngle;
}

public class DrivableRoulette : BaseInteractiveElem
{
    #region Inspector

    //rotation
    public Axis rotationAxis = Axis.Z;
    /// <summary>
    /// Degrees per second about rotationAxis; also used in radians as the angular speed when
    /// computing the car's target velocity.
    /// </summary>
    public float rotationSpeed = -15f;
    //physics
    [Header("Physics")]
    public float speedMinForceKmh = 200f;
    public float maxForceProp = 0.25f;
    public float minForceProp = 0.01f;
    /// <summary>
    /// Scales the radial term of the target velocity; with a negative value that term points toward
    /// the center.
    /// </summary>
    public float centripetalForceFactor = -1f;
    /// <summary>
    /// Blend rate per second toward the target velocity, applied as a per-step fraction capped at
    /// 1.
    /// </summary>
    public float velToRouletteFactor = 4f;
    /// <summary>
    /// Margin in km/h around the target speed within which velocity blending is used instead of a
    /// force.
    /// </summary>
    public float maxSpeedToStartLerpingVel = 50f;

    //visuals
    [Header("Visuals")]
    public Transform rouletteVisuals = null;

    #endregion

    #region State

    private bool isDeactivated = false;                 //is deactivated?

    /// <summary>
    /// Kept and accumulated here instead of read back from the transform, so the stored angle can
    /// grow past 360.
    /// </summary>
    private Vector3 eulerAngles;

    #endregion

    #region PublicAPI

    public override InteractiveElemType Type => InteractiveElemType.Roulette;

    public bool IsDeactivated => isDeactivated;

    #endregion

    #region Monobehaviour
    protected override void Start()
    {
        base.Start();
        // Starts from the authored rotation, although ResetToInitialState later sets the chosen
        // axis to 0.
        eulerAngles = rouletteVisuals.localEulerAngles;
    }

    private void Update()
    {
        if (isDeactivated)
            return;

        float deltaTime = Time.deltaTime;
        float angle = rotationSpeed * deltaTime;

        switch (rotationAxis)
        {
            case Axis.X:
                eulerAngles.x += angle;
                break;
            case Axis.Y:
                eulerAngles.y += angle;
                break;
            case Axis.Z:
                eulerAngles.z += angle;
                break;
        }
        rouletteVisuals.localEulerAngles = eulerAngles;
    }
    #endregion

    public override void DeactivateElement()
    {
        isDeactivated = true;

        // Child rotators are included even when inactive, and each is both zeroed and disabled.
        ContinuousRotation[] contRotations = GetComponentsInChildren<ContinuousRotation>(true);

        foreach (ContinuousRotation contRot in contRotations)
        {
            contRot.angVelDegs = 0f;
            contRot.enabled = false;
        }
    }

    public override void ResetToInitialState()
    {
        // Going through GetState and ApplyState zeroes only the chosen axis and keeps the other
        // two; the visuals take the change on the next Update.
        DrivableRouletteState rouletteState = GetState() as DrivableRouletteState;

        rouletteState.currAngle = 0f;

        ApplyState(rouletteState);
    }

    public override void HandleCarOnObject(RaceCar car, int numWheelsOnObj)
    {
        // Uses the fixed step, so this is expected to be called during physics updates.
        float deltaTime = Time.fixedDeltaTime;
        if (isDeactivated || deltaTime <= 0f)
            return;

        float maxSpeedToStartLerpingVelMs = Utils.KmhToMs(maxSpeedToStartLerpingVel);

        //get central point and direction from center
        Vector3 centerPoint = car.transform.position - transform.position;
        // Keeps only the horizontal offset of the car from the roulette center.
        centerPoint.y = 0f;
        var centerDist = centerPoint.magnitude;

        // (z, -x) is the horizontal perpendicular, times the angular speed in rad/s; with
        // rotationSpeed -15, offset (10,0,0) and factor -1, ω ≈ -0.262 and desiredVel ≈ (-2.62, 0,
        // 2.62), with the radial part pointing at the center.
        Vector3 desiredVel = Mathf.Deg2Rad * rotationSpeed * new Vector3(centerPoint.z, 0f, -centerPoint.x) - centripetalForceFactor * Mathf.Deg2Rad * rotationSpeed * centerPoint;
        var centerMag = desiredVel.magnitude;
        var centerDir = desiredVel * (1f / centerMag);

        Vector3 iniVel = car.Velocity;
        var iniMag = Vector3.Dot(iniVel, centerDir);

        // Blending applies when the car's speed along the target direction lies between -margin
        // and centerMag+margin m/s (50 km/h is about 13.9 m/s) and throttle is under 0.1.
        if (iniMag >= -maxSpeedToStartLerpingVelMs && iniMag <= centerMag + maxSpeedToStartLerpingVelMs && car.Throttle < 0.1f)
        {
            Vector3 carVelParallel = iniMag * centerDir;
            Vector3 carVelPerp = iniVel - carVelParallel;

            // For example, factor 4 with a 0.02 s step moves 8% of the way toward the target per
            // step.
            var lerpVal = Mathf.Min(1f, velToRouletteFactor * deltaTime);
            Vector3 targetVel = Vector3.Lerp(carVelParallel, desiredVel, lerpVal);
            // Writes the rigidbody velocity directly, keeping the component perpendicular to the
            // target direction unchanged.
            car.RB.velocity = targetVel + carVelPerp;
        }
        else
        {
            //apply force
            float currSpeedKmh = Mathf.Clamp01(Utils.MsToKmh(car.GroundSpeed) / speedMinForceKmh);
            float forceMag = Mathf.Lerp(maxForceProp, minForceProp, currSpeedKmh);

            if (forceMag > 0f)
            {
                // The force scales with the car's mass and with the target velocity, not with the
                // velocity difference.
                Vector3 rouletteForce = forceMag * car.mass * desiredVel;
                car.ApplyExternalInteractiveElemForce(rouletteForce);
            }
        }
    }

    public override BaseInteractiveElemState GetState()
    {
        var state = new DrivableRouletteState();
        state.type = Type;
        state.id = ID;
        state.active = !isDeactivated;

        switch (rotationAxis)
        {
            case Axis.X:
                state.currAngle = eulerAngles.x;
                break;
            case Axis.Y:
                state.currAngle = eulerAngles.y;
                break;
            case Axis.Z:
                state.currAngle = eulerAngles.z;
                break;
        }

        return state;
    }

    public override void ApplyState(BaseInteractiveElemState elemState)
    {
        DrivableRouletteState state = elemState as DrivableRouletteState;

        // Only the cached vector changes; the visuals are updated on the next Update, which is
        // skipped while deactivated.
        switch (rotationAxis)
        {
            case Axis.X:
                eulerAngles.x = state.currAngle;
                break;
            case Axis.Y:
                eulerAngles.y = state.currAngle;
                break;
            case Axis.Z:
                eulerAngles.z = state.currAngle;
                break;
        }
    }
}
