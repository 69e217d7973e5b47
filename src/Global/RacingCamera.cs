using Cinemachine;
using Rewired;
using Shared;
using Shared.Cameras;
using Shared.Maths;
using Shared.Vehicle;
using System;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

[RequireComponent(typeof(Camera))]
public class RacingCamera : MonoBehaviour
{
    public float fullSpeedKmh = 150.0f;

    // Collisions
    [LayerMask]
    public int collisionLayers = ~0;

    [Header("Look Around")] public float lookAroundPitchDegs = 15.0f;
    public float lookAroundDistance = 8.0f;
    public Vector3 lookAroundTargetOffset = new Vector3(0.0f, 1.0f, 0.0f);
    public float lookAroundToNormalDuration = 0.5f;
    public float lookAroundTargetInterpDuration = 0.1f;

    // Generic stuff
    [Header("Generic Stuff")]
    public Vehicle.RaceCar target;

    [Tooltip("The minimum pitch angle (in degs) the camera will have with respect to the target")]
    public float minPitchWhenNotCrashingDegs;

    // Camera transform
    // A - Position
    [Header("Camera Position")]
    [Tooltip("Camera offset in local coordinates of the car when it's stopped")]
    public Vector3 stopCamPos = new Vector3(0.0f, 3.0f, -6.0f);
    [Tooltip("Camera offset in local coordinates of the car when it's going at 'full speed' (defined above)")]
    public Vector3 fullSpeedCamPos = new Vector3(0.0f, 4.0f, -10.0f);
    [Tooltip("Maximum velocity for the camera offset (position defined by the 2 values above) depending only on speed (not acceleration). It's used (with low values) to avoid sudden camera movements when crashing (where velocity goes quickly from high values to 0 and thus the camera offset does the same)")]
    public float maxCamPosSpeed = 500.0f;
    public Vector3 accelToStartOffset = new Vector3(5.0f, 5.0f, 2.0f);
    public Vector3 accelForFullOffset = new Vector3(40.0f, 15.0f, 20.0f);
    public Vector3 maxAccelOffsetStopped = new Vector3(0.5f, 0.0f, -1.0f);
    public Vector3 maxAccelOffsetFullSpeed = new Vector3(2.0f, 0.5f, -1.25f);
    [Tooltip("This is a scale for the acceleration offset when drifting. If drifting the acceleration offset is multiplied by this (modulated by the drift angle). If you want this to have no effect leave it to (1, 1, 1)")]
    public Vector3 accelOffsetDriftFactor = new Vector3(0.1f, 0.1f, 0.5f);
    [Tooltip("Maximum velocity for the camera when applying an acceleration offset.")]
    public float maxCamVel = 10.0f;
    [Tooltip("Maximum acceleration for the camera when applying an acceleration offset. Low values are used to smoothly start moving towards the acceleration offset.")]
    public float camAccel = 20.0f;

    [Tooltip("This parameter controls the maximum angular velocity the camera will move at. It's useful to avoid sudden movements when crashing or landing (then you change velocities and orientations very quickly)")]
    public float cameraMaxAngVel = 360.0f;

    [Header("Target")] 
    public Vector3 stopTargetLocalPos = new Vector3(0.0f, 1.0f, 10.0f);
    public Vector3 fullSpeedTargetLocalPos = new Vector3(0.0f, 1.5f, 25.0f);
    public float targetMaxSpeed = 6.0f;

    [Tooltip(
        "This parameter controls the maximum angular velocity for the axis that we use to calculate what's 'forward' for the camera. This is used to smooth out sudden car movements.")]
    public float maxTargetAngVel = 135.0f;

    [Tooltip(
        "This parameter controls the maximum angular acceleration for the axis that we use to calculate what's 'forward' for the camera. Same as last parameter.")]
    public float maxTargetAngAccel = 720.0f;

    public float maxDriftingTargetOffsetStopped = 3.0f;
    public float maxDriftingTargetOffsetFullSpeed = 6.0f;
    public float driftAngleForNoOffset = 20.0f;
    public float driftAngleForMaxOffset = 50.0f;
    public float driftFullSpeedKmh = 400.0f;
    public float driftMinSpeedKmh = 100.0f;


    [Tooltip("The Hooke's constant for the spring goberning the target movement for (pitch, yaw, roll)")]
    public Vector3 targetSpringK = new Vector3(50.0f, 50.0f, 50.0f);

    [Tooltip("The damping constant for the spring goberning the target movement for (pitch, yaw, roll)")]
    public Vector3 targetSpringDamping = new Vector3(10.0f, 10.0f, 10.0f);

    [Tooltip("The maximum angle difference to keep from the ideal target direction for (pitch, yaw, roll)")]
    public Vector3 targetSpringMaxAngleOffsetDegs = new Vector3(15.0f, 2.0f, 15.0f);

    [Tooltip("The angle difference to ignore the previous limits for (pitch, yaw, roll)")]
    public Vector3 targetSpringIgnoreAngleOffsetDegs = new Vector3(15.0f, 10.0f, 15.0f);
    
    [Header("Drifting Cam Shake")]
    public bool doCamShakeWhenDrifting = false;

    [Header("Camera Transform")]
    public float speedToStartConsiderVelAsForwardKmh = 25.0f;

    public float speedToFullyConsiderVelAsForwardKmh = 50.0f;

    [Header("Shift Gears Cam Shake")]
    public float firstGearCamShakeIntensity = 0.75f;
    public float firstGearCamShakeDuration = 0.75f;
    public float firstGearCamShakeFadeOut = 0.75f;
    public float secondGearCamShakeIntensity = 0.5f;
    public float secondGearCamShakeDuration = 0.25f;
    public float secondGearCamShakeFadeOut = 0.5f;
    public float thirdGearCamShakeIntensity = 0.25f;
    public float thirdGearCamShakeDuration = 0.05f;
    public float thirdGearCamShakeFadeOut = 0.25f;

    public float driftingNoShakeSpeedKmh = 200.0f;
    public float maxDriftingShake = 0.25f;
    public float driftingShakeFadeIn = 0.25f;
    public float driftingShakeDuration = 0.75f;
    public float driftingShakeFadeOut = 0.75f;

    public ParticleSystem normalBoostPartSystem;
    [Header("Boost")] public float boostEffectDuration = 1.0f;
    public float boostEffectFadeOut = 0.25f;
    public Vector3 boostOffset = new Vector3(0.0f, 0.0f, -1.0f);
    public float maxBoostFoVChange = 12.0f;
    public float boostFoVSpeed = 60.0f;
    public float boostFoVDecSpeed = 30.0f;

    [Header("Crash Movement")]
    public bool enableCrashCamMovement = true;
    public float minCrashSpeedForCamMovement = 50.0f;
    public float crashSpeedForMaxCamMovement = 150.0f;
    public float maxCrashMoveDuration = 0.1f;
    public float maxCrashMoveFadeOut = 0.15f;

    public float maxCrashMoveOffset = 2.5f;
    public float relSpeedFactorWhenStuckToGround = 0.25f;

    [Header("Crashes Cam Shake")]
    public bool enableCrashCamShake = true;
    public float minTimeBetweenCrashShakes = 0.5f;
    public float relSpeedWheelsCrashFactor = 0.25f;
    public float relSpeedGroundCrashFactor = 0.5f;
    public float minRelSpeedForShake = 60.0f;
    public float relSpeedForMaxShake = 120.0f;
    public float maxCrashShakeIntensity = 1.0f;
    public float crashShakeFadeIn = 0.05f;
    public float crashShakeDuration = 0.45f;
    public float crashShakeFadeOut = 0.25f;

    [Header("Special Circumstances")]
    public Vector3 inGrassCamPos = new Vector3(0.0f, 7.0f, -18.0f);
    public float timeInGrassForFullOffset = 1.0f;

    public const string GearShiftCamShakeChannelName = "GearShift";
    public const string DriftingCamShakeChannelName = "Drifting";
    public const string CrashCamShakeChannelName = "Crashes";

    public const string SidewallTag = "SideWall";

    public const float MinLookDirSizeToLookAround = 0.7f;
    public const float MinLookDirSizeToLookAroundSq = MinLookDirSizeToLookAround * MinLookDirSizeToLookAround;
    public const float MinTimeLookDirToStartLooking = 0.1f;

    /////////////////////////////////////
    // Debug info
    //

    public const int NumDebugLastTargetInfoToStore = 150;

    public static bool DoDebugRender = false;

    //
    // Debug info
    /////////////////////////////////////
    
    public enum RacingCamState
    {
        Normal,
        Looking,
        LookToNormal,
        Count
    }
    
    private float defaultFoV = 60.0f;

    public const float TransformVectorsSize = 100.0f;

    private Vector3 targetVel = new Vector3(0.0f, 0.0f, 0.0f);

    private Vector3 crashOffset = new Vector3(0.0f, 0.0f, 0.0f);
    private Vector3 maxCrashOffset = new Vector3(0.0f, 0.0f, 0.0f);

    // Private
    Camera cam;
    private CameraShake camShake;
    private CameraPostProController postProController;
    private FadeController fadeController;
    Volume postProVolume;
    private LogicPlayer targetPlayer;
    private HighlightObjectController highlightCtrl;
    
    // Info for camera movement
    private float fullSpeed;
    private float speedToStartConsiderVelAsForward;
    private float speedToFullyConsiderVelAsForward;
    private float driftFullSpeed;
    private float driftMinSpeed;
    private float lookAroundPitch;
    RacingCamState state;
    float timer;

    private Vector3 carLocalAccel = new Vector3();
    private float lookAroundAngle = 0.0f;
    private float lookAroundTimer = 0.0f;
    private Vector3 idealPos;
    private Vector3 idealPosVel;
    private Vector3 posOffset;
    private Vector3 pos;
    private float   currCamSpeed;
    private Vector3 lastCamPosOffset;

    private Vector3 idealTargetPos;
    private Vector3 targetPos;
    private Vector3 finalTargetPos;
    private Vector3 targetOffset;
    private Vector3 idealTargetOffset;
    private Vector3 carPos;
    private Vector3 fwd;
    private Vector3 up;
    private Vector3 right;
    private float   targetYawVel;
    private float   targetPitchVel;
    private float   targetRollVel;
    private bool    ignoringMaxAngleYaw;

    private float crashTimer;
    private float crashDuration;
    private float crashFadeOut;

    private float lastCrashCamShakeTime;

    private float timeInGrass;

    public Camera Cam
    {
        get { return cam; }
    }

    public HighlightObjectController HighlightController
    {
        get { return highlightCtrl; }
    }

    public FadeController FadeController
    {
        get { return fadeController; }
    }

    public bool IsBoosting
    {
        get
        {
            return targetPlayer != null && targetPlayer.IsBoosting;
        }
    }

    int gearShiftCamShakeChannel = -1;
    int driftingCamShakeChannel = -1;
    int crashCamShakeChannel = -1;
    
    int wheelsLayer = 13;
    int groundLayer = 12;

    float driftingNoShakeSpeed = 60.0f;
    
    // Use this for initialization
    void Start()
    {
        cam = GetComponent<Camera>();
        camShake = GetComponent<CameraShake>();
        postProController = GetComponent<CameraPostProController>();
        fadeController = GetComponent<FadeController>();

        if (target == null)
        {
            target = UnityEngine.Object.FindObjectOfType<Vehicle.RaceCar>();
        }

        postProVolume = UnityEngine.Object.FindObjectOfType<Volume>();
        highlightCtrl = GetComponent<HighlightObjectController>();
        defaultFoV = cam.fieldOfView;

        wheelsLayer = LayerMask.NameToLayer("Wheels");
        groundLayer = LayerMask.NameToLayer("Ground");

        UpdateMsParameters();

        if (camShake != null)
        {
            gearShiftCamShakeChannel = camShake.DefineChannel(GearShiftCamShakeChannelName);
            driftingCamShakeChannel = camShake.DefineChannel(DriftingCamShakeChannelName);
            crashCamShakeChannel = camShake.DefineChannel(CrashCamShakeChannelName);
        }

        ConfigurePostProcessing();

        RegisterToTargetEvents();

        Reset();

        if (GraphicsOptions.Instance.Reflections != GraphicsOptions.ReflectionsQuality.Off && !cam.enabled)
        {
            cam.enabled = true;
        }
    }

    RaycastHit[] hitInfo = new RaycastHit[5];

    float boostTimer = 1000.0f;
    float fov = 60.0f;

    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;

        DoUpdate(dt);
    }

    void OnDrawGizmos()
    {
        Gizmos.color = new Color(0.0f, 0.5f, 1.0f);
        Gizmos.DrawWireSphere(idealPos, 0.5f);

        Gizmos.color = new Color(0.7f, 0.5f, 0.15f);
        if (target != null)
        {
            Gizmos.DrawLine(carPos, idealTargetPos);
        }

        Gizmos.color = new Color(0.1f, 0.35f, 0.7f);
        Gizmos.DrawWireSphere(pos, 0.75f);
        Gizmos.DrawLine(pos, idealPos);

        Gizmos.color = new Color(0.75f, 0.6f, 0.25f);
        Gizmos.DrawWireSphere(finalTargetPos, 0.5f);

        Gizmos.DrawLine(idealTargetPos, finalTargetPos);
        Gizmos.color = new Color(0.75f, 0.2f, 0.5f);
        Gizmos.DrawSphere(idealTargetPos, 0.4f);

        Shared.Utils.DrawGizmosArrow(pos, finalTargetPos, 0.2f);

        Gizmos.color = new Color(0.1f, 0.2f, 0.8f);
        Gizmos.DrawWireSphere(idealTargetPos - targetOffset, 0.5f);
        Gizmos.DrawLine(idealTargetPos - targetOffset, finalTargetPos);

        Gizmos.color = new Color(0.8f, 0.2f, 0.7f);
        Gizmos.DrawWireSphere(idealTargetPos - targetOffset + idealTargetOffset, 0.5f);
        Gizmos.DrawLine(idealTargetPos - targetOffset, idealTargetPos - targetOffset + idealTargetOffset);

        Gizmos.color = Color.blue;
        Shared.Utils.DrawGizmosArrow(carPos, carPos + TransformVectorsSize * 0.05f * fwd, 0.15f);

        Gizmos.color = Color.green;
        Shared.Utils.DrawGizmosArrow(carPos, carPos + TransformVectorsSize * 0.05f * up, 0.15f);

        Gizmos.color = Color.red;
        Shared.Utils.DrawGizmosArrow(carPos, carPos + TransformVectorsSize * 0.05f * right, 0.15f);
    }

    public void RegisterToTargetEvents()
    {
        if (target != null)
        {
            if (postProController == null)
            {
                postProController = GetComponent<CameraPostProController>();
            }

            targetPlayer = target.GetComponent<LogicPlayer>();

            postProController.Target = target;

            target.gearbox.GearShiftedUp -= OnGearShiftedUp;
            target.gearbox.GearShiftedUp += OnGearShiftedUp;

            target.DriftStarted -= OnStartDrifting;
            target.DriftStarted += OnStartDrifting;

            target.CollisionEnter -= OnCarEntersCollision;
            target.CollisionEnter += OnCarEntersCollision;
            
            target.CarAffectedByExplosion -= OnCarAffectedByExplosion;
            target.CarAffectedByExplosion += OnCarAffectedByExplosion;

            targetPlayer.RacingCam = this;

            targetPlayer.CarRespawned -= OnCarRespawned;
            targetPlayer.CarRespawned += OnCarRespawned;
        }
    }

    public void Reset()
    {
        if (target == null)
        {
            return;
        }

        UpdateMsParameters();

        fov = defaultFoV;

        idealPosVel = idealPos;
        pos = idealPos;
        targetPos = idealTargetPos;
        posOffset = new Vector3(0.0f, 0.0f, 0.0f);
        targetOffset = new Vector3(0.0f, 0.0f, 0.0f);
        idealTargetOffset = new Vector3(0.0f, 0.0f, 0.0f);
        timeInGrass = 0.0f;

        targetYawVel = 0.0f;
        targetPitchVel = 0.0f;
        targetRollVel = 0.0f;
        targetVel = new Vector3(0.0f, 0.0f, 0.0f);

        crashTimer = 0.0f;
        crashDuration = 0.0f;
        crashFadeOut = 0.0f;

        crashOffset = new Vector3(0.0f, 0.0f, 0.0f);
        maxCrashOffset = new Vector3(0.0f, 0.0f, 0.0f);

        RecalculateTargetTransform(-1.0f);
        UpdateIdealCamPosAndTarget(0.0f);

        pos = idealPosVel;
        transform.position = pos;
        transform.LookAt(idealTargetPos, up);

        if (cam != null)
        {
            cam.fieldOfView = fov;
        }

        if (target != null)
        {
            LogicPlayer player = target.GetComponent<LogicPlayer>();
            player.RacingCam = this;
        }
    }

    private void ConfigurePostProcessing()
    {
        GraphicsOptions options = GraphicsOptions.Instance;
        if (postProVolume != null && options != null)
        {
            // Get rid of all effects that have an option to toggle on/off
            foreach (var volCmpt in postProVolume.profile.components)
            {
                var dof = volCmpt as DepthOfField;
                var mblur = volCmpt as MotionBlur;
                if (dof != null)
                {
                    dof.active = false;
                }
                if (mblur != null)
                {
                    mblur.active = options.UseMotionBlur;
                }
            }
        }
    }

    void DoUpdate(float dt)
    {
        if (target == null)
        {
            return;
        }

        timer += dt;
        crashTimer += dt;

        target.CacheMultithreadAttribs(dt);

        RecalculateTargetTransform(dt);

        switch (state)
        {
            case RacingCamState.Normal:
                UpdateNormal(dt);
                break;
            case RacingCamState.Looking:
                UpdateLooking(dt);
                break;
            case RacingCamState.LookToNormal:
                UpdateLookToNormal(dt);
                break;
        }

        transform.position = pos;

        if (state == RacingCamState.Normal)
        {
            // Don't use UnityEngine.Quaternion.FromToRotation as it gives offsets around the axis;
            // we care more about the up axis and don't want it to look far off to the left or right
            
            Quaternion origRot = transform.rotation;
            transform.LookAt(finalTargetPos, up);

            float maxRotThisStep = cameraMaxAngVel * dt;

            Quaternion desiredRot = transform.rotation;
            float angleDesiredRot = Quaternion.Angle(origRot, desiredRot);
            if (angleDesiredRot > maxRotThisStep)
            {
                float t = maxRotThisStep / angleDesiredRot;
                Quaternion clampedRot = Quaternion.Slerp(origRot, desiredRot, t);
                transform.rotation = clampedRot;
            }
        }
        else
        {
            transform.LookAt(finalTargetPos, up);
        }

        cam.fieldOfView = fov;
    }

    void UpdateMsParameters()
    {
        fullSpeed = Shared.Utils.KmhToMs(fullSpeedKmh);
        speedToStartConsiderVelAsForward = Shared.Utils.KmhToMs(speedToStartConsiderVelAsForwardKmh);
        speedToFullyConsiderVelAsForward = Shared.Utils.KmhToMs(speedToFullyConsiderVelAsForwardKmh);
        driftingNoShakeSpeed = Shared.Utils.KmhToMs(driftingNoShakeSpeedKmh);
        driftFullSpeed = Shared.Utils.KmhToMs(driftFullSpeedKmh);
        driftMinSpeed = Shared.Utils.KmhToMs(driftMinSpeedKmh);

        lookAroundPitch = Mathf.Deg2Rad * lookAroundPitchDegs;
    }

    
    void UpdateNormal(float dt)
    {
        Profiler.BeginSample("RacingCamera.UpdateNormal");

        UpdateIdealCamPosAndTarget(dt);
        UpdateIdealTargetDrifting(dt);
        UpdateBoostPos(dt);

        UpdateCamPos(dt);
        UpdateTargetPos(dt);
        UpdateCrashMovement(dt);

        finalTargetPos = UpdateCamShake(targetPos);

        FindSafeCamPos();

        Vector2 lookDir = target.InputController.LookDir;
        if (lookDir.sqrMagnitude > MinLookDirSizeToLookAroundSq)
        {
            lookAroundTimer += dt;
            if (lookAroundTimer >= MinTimeLookDirToStartLooking)
            {
                Logger.LogFormat(LogChannels.GameLogic,
                    "Changing the camera from Normal to Looking because the look dir is ({0}, {1}) (sqrMg = {2})",
                    lookDir.x, lookDir.y, lookDir.sqrMagnitude);
                state = RacingCamState.Looking;
            }
        }
        else
        {
            lookAroundTimer = 0.0f;
        }

        Profiler.EndSample();
    }

    void UpdateLooking(float dt)
    {
        Vector2 lookDir = target.InputController.LookDir;
        if (lookDir.sqrMagnitude >= MinLookDirSizeToLookAroundSq)
        {
            lookAroundAngle = Mathf.Atan2(-lookDir.x, -lookDir.y);
        }
        else
        {
            state = RacingCamState.LookToNormal;
            lookAroundTimer = 0.0f;
        }

        // Compute camera position
        Vector3 lookAroundCamPos = CalculateLocalLookAroundCamPos(lookAroundPitch, lookAroundAngle, lookAroundDistance);

        // Compute the target pos
        idealTargetPos = carPos + lookAroundTargetOffset.x * right
            + lookAroundTargetOffset.y * up
            + lookAroundTargetOffset.z * fwd;
        targetPos = idealTargetPos;
        finalTargetPos = targetPos;
        targetOffset = new Vector3(0.0f, 0.0f, 0.0f);

        // Compute the ideal pos
        Vector3 camPosOffset = lookAroundCamPos.x * right
            + lookAroundCamPos.y * up
            + lookAroundCamPos.z * fwd;
        idealPos = targetPos + camPosOffset;
        idealPosVel = idealPos;
        pos = idealPos;
        posOffset = new Vector3(0.0f, 0.0f, 0.0f);
        currCamSpeed = 0.0f;
    }

    void UpdateLookToNormal(float dt)
    {
        lookAroundTimer += dt;

        // Set the ideal pose
        UpdateIdealCamPosAndTarget(dt);
        UpdateIdealTargetDrifting(dt);

        Vector3 lookAroundTargetPos = carPos + lookAroundTargetOffset.x * right
            + lookAroundTargetOffset.y * up
            + lookAroundTargetOffset.z * fwd;

        Vector3 lookDir = idealPosVel - lookAroundTargetPos;
        float idealPitch, idealYaw;
        CalculateIdealPitchYaw(lookDir, out idealPitch, out idealYaw);

        float interpLerpT = Mathf.Clamp01(lookAroundTimer / lookAroundToNormalDuration);
        if (interpLerpT < 1.0f)
        {
            float deltaPitch = MathUtils.NormalizeAngle(idealPitch - lookAroundPitch);
            float newPitch = lookAroundPitch + interpLerpT * deltaPitch;

            float deltaYaw = MathUtils.NormalizeAngle(idealYaw - lookAroundAngle);
            if (Mathf.Abs(lookAroundAngle) < 0.01f && deltaYaw < 0.0f)
            {
                // This avoids the camera for going clock-wise from 280 degs with yaw to 360/0 degs and then going back to 280, because
                // the MathUtils.NormalizeAngle(280 - 0) == -80, and that -80 would be what's lerped towards 0. If the lookAroundAngle
                // is 0 we then force deltaYaw to be equal to 92 - 360 = 358 degs (keeping the rotation the same).
                // But if the player moves the stick instantly to the other direction, like that the current yaw is 280 but the 
                // lerp angle is 95 degs, we need to lerp back the rotation again, that's the reason to use 0.01 degs and not just == 0
                deltaYaw += 2.0f * Mathf.PI;
            }
            float newYaw = lookAroundAngle + interpLerpT * deltaYaw;

            float currPosOffset = Vector3.Distance(lookAroundTargetPos, idealPos);
            float lerpedDist = Mathf.Lerp(lookAroundDistance, currPosOffset, interpLerpT);

            Vector3 lookAroundCamPos = CalculateLocalLookAroundCamPos(newPitch, newYaw, lerpedDist);
            this.pos = lookAroundTargetPos + lookAroundCamPos.x * right
                + lookAroundCamPos.y * up
                + lookAroundCamPos.z * fwd;
        }

        idealPos = idealPosVel;
        posOffset = new Vector3(0.0f, 0.0f, 0.0f);

        targetOffset = new Vector3(0.0f, 0.0f, 0.0f);

        if (lookAroundTimer >= lookAroundToNormalDuration)
        {
            // If the look around duration ended we start makin the camera interpolate back to a normal racing camera (the one that looks
            // at the target). To avoid sudden camera movements the interpolation has to be "additive", ie we are already rendering
            // the target from a different angle (because the player moved the RS), so we need to also interpolate the target position
            // to make it smooth
            UpdateCamPos(dt);

            float lerpT = Mathf.Clamp01((lookAroundTimer - lookAroundToNormalDuration) / lookAroundTargetInterpDuration);
            targetPos = Vector3.Lerp(lookAroundTargetPos, idealTargetPos, lerpT);
            finalTargetPos = targetPos;

            if (lookAroundTimer >= lookAroundToNormalDuration + lookAroundTargetInterpDuration)
            {
                // Need to map the state back to normal, as the interp has ended
                state = RacingCamState.Normal;
                lookAroundTimer = 0.0f;
            }
        }
        else
        {
            targetPos = lookAroundTargetPos;
            finalTargetPos = lookAroundTargetPos;
            currCamSpeed = 0.0f;
        }

        Vector2 lookDirFx = target.InputController.LookDir;
        if (lookDirFx.sqrMagnitude > MinLookDirSizeToLookAroundSq)
        {
            state = RacingCamState.Looking;
        }
    }

    void CalculateIdealPitchYaw(Vector3 offset, out float idealPitch, out float idealYaw)
    {
        // Calculate the angles in local coordinates
        Vector3 localSpaceVec;
        localSpaceVec.x = Vector3.Dot(offset, right);
        localSpaceVec.y = Vector3.Dot(offset, up);
        localSpaceVec.z = Vector3.Dot(offset, fwd);
        localSpaceVec.Normalize();

        idealPitch = MathUtils.NormalizeAngle(Mathf.Asin(localSpaceVec.y));
        idealYaw = MathUtils.NormalizeAngle( Mathf.Atan2(localSpaceVec.x, localSpaceVec.z));
    }

    Vector3 CalculateLocalLookAroundCamPos(float pitch, float yaw, float dist)
    {
        float sinYaw = Mathf.Sin(yaw);
        float cosYaw = Mathf.Cos(yaw);
        float sinPitch = Mathf.Sin(pitch);
        float cosPitch = Mathf.Cos(pitch);

        Vector3 lookAroundDir = new Vector3(cosPitch * sinYaw, sinPitch, cosPitch * cosYaw);
        return lookAroundDir * dist;
    }

    void RecalculateTargetTransform(float dt)
    {
        Vector3 lastFwd = fwd;
        Vector3 lastUp = up;
        Vector3 lastRight = right;

        // First select which is the target forward
        // I'm gonna use the velocity, but only if it's going in the same direction as the car
        // When we crash the camera will move a bit to get the point of view right after crashing
        Vector3 vel = target.Velocity;
        Vector3 carFwd = target.transform.forward;
        if (Vector3.Dot(vel, carFwd) >= 0.0f || target.InCrash)
        {
            float velForwardLerpT = Mathf.Clamp01((target.GroundSpeed - speedToStartConsiderVelAsForward) / (speedToFullyConsiderVelAsForward - speedToStartConsiderVelAsForward));

            if (crashDuration > 0.0f)
            {
                float crashTargetLerpT = Mathf.Clamp01(crashTimer / crashDuration);
                velForwardLerpT *= crashTargetLerpT;
            }

            Vector3 normVel = vel.normalized;
            fwd = Vector3.Lerp(carFwd, normVel, velForwardLerpT);
            fwd.Normalize();
        }
        else if (target.InFlippingAnim)
        {
            Vector3 normGrav = target.FlippingGrav.normalized;
            float velAlongGrav = Vector3.Dot(vel, normGrav);
            Vector3 vel2D = vel - velAlongGrav * normGrav;
            if (vel2D.sqrMagnitude > 1.0f)
            {
                fwd = vel2D;
            }
            fwd.Normalize();
        }
        else
        {
            fwd = carFwd;
        }

        // Calculate which targetUp will be used
        up = GetTargetIdealUp(fwd);

        // Can't just use fwd, as there's some numerical error and we shouldn't assume fwd and up are perpendicular to each other
        right = Vector3.Cross(up, fwd);
        right.Normalize();

        fwd = Vector3.Cross(right, up);
        fwd.Normalize();

        // This is used to smooth out sudden angular movements that fwd might have
        SmoothTargetFwdAndUp(dt, lastFwd, lastUp, lastRight, ref fwd, ref up);

        // After smoothing we need to re-calculate the right vector (as we don't use the vector coming from the car - which we assume
        // is always right and not float around at all
        right = Vector3.Cross(up, fwd);
        right.Normalize();
        // Up is recalculated from fwd and right, but maybe we don't wanna do this? I think that this is good as it doesn't mess with the
        // old up/fwd vectors (used for calculating yaw/roll/pitch)
        up = Vector3.Cross(fwd, right);
        up.Normalize();

        // Accel is given with respect to what the target has as fwd and up, not what were the previous ones (before smoothing)
        Vector3 accel = target.Acceleration;
        carLocalAccel.x = Vector3.Dot(accel, right);
        carLocalAccel.y = Vector3.Dot(accel, up);
        carLocalAccel.z = Vector3.Dot(accel, fwd);

        // Now that we have the target axis, let's calculate the car pos for these axis
        carPos = new Vector3(0.0f, 0.0f, 0.0f);
        for (int i = 0; i < target.Wheels.Length; ++i)
        {
            Vector3 wheelPos = target.Wheels[i].wheelCol.WheelPos;
            carPos += wheelPos;
        }
        carPos *= (1.0f / (target.Wheels.Length));
    }

    Vector3 GetTargetIdealUp(Vector3 fwd)
    {
        // We'll use gravity for this, as it's the best metric that will always have sense
        return -target.Gravity.normalized;
    }

    void SmoothTargetFwdAndUp(float dt, Vector3 lastFwd, Vector3 lastUp, Vector3 lastRight, ref Vector3 fwd, ref Vector3 up)
    {
        // Be careful with possible divisions by zero
        if (dt > 0.0f)
        {
            // To do this we calculate the ideal ones to the ones we're gonna have in this frame (first frame these are the ones that the car has)
            // and calculate the pitch/roll/yaw, and apply some springs to see how far it should move from the last one to the next one
            // (cool results when the difference is high - for example when drifting)
            float lastYaw = CalculateAngle(lastFwd, lastRight, fwd);
            float lastPitch = CalculateAngle(lastFwd, lastUp, fwd);

            // Now calculate the pitch/roll (outside this function, as we need to consider only some part of the pitch and yaw) and apply
            // the spring next
            // Pitch is applied on fwd and up, whereas yaw is only applied to fwd
            // Yaw is important when drifting as that's the sign of lag
            float maxIgnoreYawRad = Mathf.Deg2Rad * targetSpringIgnoreAngleOffsetDegs.y;
            float maxYawRad = Mathf.Deg2Rad * targetSpringMaxAngleOffsetDegs.y;

            float currYaw;
            ApplySpringDampingToAngVel(dt, lastYaw, targetSpringDamping.y, targetSpringK.y, maxIgnoreYawRad, maxYawRad, ref ignoringMaxAngleYaw, ref targetYawVel, out currYaw);
            float currPitch;
            ApplySpringDampingToAngVel(dt, lastPitch, targetSpringDamping.x, targetSpringK.x, ref targetPitchVel, out currPitch);

            float sinYaw = Mathf.Sin(currYaw);
            float cosYaw = Mathf.Cos(currYaw);
            float sinPitch = Mathf.Sin(currPitch);
            float cosPitch = Mathf.Cos(currPitch);

            // To calculate the fwd what we do is to first add the yaw, then add the pitch
            fwd = cosYaw * cosPitch * lastFwd + sinYaw * cosPitch * lastRight + sinPitch * lastUp;

            // Now to calculate the roll what we do is calculate the vector perpendicular to up and fwd (no rolling around)
            // and calculate the angle between the last obtained vector and the up vector
            Vector3 newRight = Vector3.Cross(lastUp, fwd);
            newRight.Normalize();
            Vector3 newUp = Vector3.Cross(fwd, newRight);
            newUp.Normalize();

            float lastRoll = CalculateAngle(newUp, newRight, up);
            float currRoll;
            ApplySpringDampingToAngVel(dt, lastRoll, targetSpringDamping.z, targetSpringK.z, ref targetRollVel, out currRoll);

            float sinRoll = Mathf.Sin(currRoll);
            float cosRoll = Mathf.Cos(currRoll);

            up = cosRoll * newUp + sinRoll * newRight;

            // We'll recalculate right (and fwd a bit) outside this function
        }
        else
        {
            targetYawVel = 0.0f;
            targetPitchVel = 0.0f;
            targetRollVel = 0.0f;
            ignoringMaxAngleYaw = false;
        }
    }

    // Yaw uses this one for this
    void ApplySpringDampingToAngVel(float dt, float origAngleOffset, float damping, float springK,
        float ignoreAngleDiff, float maxAngleDiff,
        ref bool ignoringMaxAngle, ref float angVel, out float angleOffset)
    {
        // Apply the damping factor first
        float dampFactor = Mathf.Max(0.0f, 1.0f - dt * damping);
        angVel *= dampFactor;

        // Apply the spring, to move angVel towards the angle we wanted to have
        float extraAngVel = origAngleOffset * springK;
        angVel += extraAngVel * dt;

        // Now get the new angle
        angleOffset = angVel * dt;

        if (!ignoringMaxAngle)
        {
            // If we're close enough to the 'target'(the camera vectors, not the racing line) then we run the algorithm to limit angle 'jumps' when we take an impact or when we
            // start drifting (or hit a wall while drifting - works well for speedy drifts towards a wall), as then we don:t want the stop way far away
            // from the ideal orientation
            // Note that this only works for things like impacts from side walls, it isn't useful for a car landing (as it's above the ideal orientation)
            if (Mathf.Abs(origAngleOffset) < ignoreAngleDiff)
            {
                ignoringMaxAngle = true;

                if (angleOffset - origAngleOffset > maxAngleDiff)
                {
                    angleOffset = origAngleOffset + maxAngleDiff;
                }
                else if (angleOffset - origAngleOffset < -maxAngleDiff)
                {
                    angleOffset = origAngleOffset - maxAngleDiff;
                }
            }
        }
        else
        {
            ignoringMaxAngle = Mathf.Abs(angleOffset - origAngleOffset) > maxAngleDiff;
        }
    }

    // Pitch and roll use this one for this
    void ApplySpringDampingToAngVel(float dt, float origAngleOffset, float damping, float springK, ref float angVel, out float angleOffset)
    {
        // Apply the damping factor first
        float dampFactor = Mathf.Max(0.0f, 1.0f - dt * damping);
        angVel *= dampFactor;

        // Apply the spring, to move angVel towards the angle we wanted to have
        float extraAngVel = origAngleOffset * springK;
        angVel += extraAngVel * dt;

        // Now get the new angle
        angleOffset = angVel * dt;
    }

    // Returns result in radians
    float CalculateAngle(Vector3 fwd, Vector3 right, Vector3 newFwd)
    {
        float dotFwd = Vector3.Dot(newFwd, fwd);
        return MathUtils.NormalizeAngle(Mathf.Atan2(Vector3.Dot(newFwd, right), dotFwd));
    }

    void UpdateIdealCamPosAndTarget(float dt)
    {
        float groundSpeed = target.GroundSpeed;
        float fullSpeedLerpT = Mathf.Clamp01(groundSpeed / fullSpeed);

        // First, the ideal camera position
        Vector3 speedCamPos = Vector3.Lerp(stopCamPos, fullSpeedCamPos, fullSpeedLerpT);

        // If we're in the grass we add another offset
        float idealInGrassLerpT = timeInGrassForFullOffset * ((float)target.NumWheelsInGrass / (float)target.Wheels.Length);
        if (timeInGrass < idealInGrassLerpT)
        {
            timeInGrass = Mathf.Min(idealInGrassLerpT, timeInGrass + dt);
        }
        else if (timeInGrass > idealInGrassLerpT)
        {
            timeInGrass = Mathf.Max(idealInGrassLerpT, timeInGrass - dt);
        }

        float inGrassLerpT = timeInGrass / timeInGrassForFullOffset;
        speedCamPos = Vector3.Lerp(speedCamPos, inGrassCamPos, inGrassLerpT);

        Vector3 accelOffsetDir;
        accelOffsetDir.x = (carLocalAccel.x >= 0.0f ? 1.0f : -1.0f) * Mathf.Clamp01((Mathf.Abs(carLocalAccel.x) - accelToStartOffset.x) / (accelForFullOffset.x - accelToStartOffset.x));
        accelOffsetDir.y = (carLocalAccel.y >= 0.0f ? 1.0f : -1.0f) * Mathf.Clamp01((Mathf.Abs(carLocalAccel.y) - accelToStartOffset.y) / (accelForFullOffset.y - accelToStartOffset.y));
        accelOffsetDir.z = (carLocalAccel.z >= 0.0f ? 1.0f : -1.0f) * Mathf.Clamp01((Mathf.Abs(carLocalAccel.z) - accelToStartOffset.z) / (accelForFullOffset.z - accelToStartOffset.z));

        Vector3 accelOffsetScale = Vector3.Lerp(maxAccelOffsetStopped, maxAccelOffsetFullSpeed, fullSpeedLerpT);
        Vector3 accelOffset = Vector3.Scale(accelOffsetDir, accelOffsetScale);

        float driftLerpT = Mathf.Clamp01((Mathf.Rad2Deg * Mathf.Abs(target.DriftAngle) - driftAngleForNoOffset) / (driftAngleForMaxOffset - driftAngleForNoOffset));
        if (driftLerpT > 0.0f)
        {
            Vector3 currAccelOffsetDriftFactor = Vector3.Lerp(new Vector3(1.0f, 1.0f, 1.0f), accelOffsetDriftFactor, driftLerpT);
            accelOffset = Vector3.Scale(accelOffset, currAccelOffsetDriftFactor);
        }

        Vector3 idealPosOffset = speedCamPos.x * right + speedCamPos.y * up + speedCamPos.z * fwd;

        // Limit the speed at which the ideal target pos moves depending on how fast the car is (as the transforms assume that the car is
        // at max speed forward and not accelerating up/down/left/right/backwards)
        if (dt > 0.0f)
        {
            Vector3 posOffsetDeltaMove = idealPosOffset - lastCamPosOffset;

            float currMaxCamPosMoveSpeed = maxCamPosSpeed * dt;
            posOffsetDeltaMove = Vector3.ClampMagnitude(posOffsetDeltaMove, currMaxCamPosMoveSpeed);

            idealPosOffset = lastCamPosOffset + posOffsetDeltaMove;

            lastCamPosOffset = idealPosOffset;
        }
        else
        {
            // Reset the last pos offset
            lastCamPosOffset = idealPosOffset;
        }

        idealPosVel = carPos + idealPosOffset;
        idealPos = idealPosVel + accelOffset.x * right + accelOffset.y * up + accelOffset.z * fwd;

        Vector3 targetLocalPos = Vector3.Lerp(stopTargetLocalPos, fullSpeedTargetLocalPos, fullSpeedLerpT);
        idealTargetPos = carPos + targetLocalPos.x * right + targetLocalPos.y * up + targetLocalPos.z * fwd;
    }

    void UpdateCamPos(float dt)
    {
        if (dt <= 0.0f)
        {
            return;
        }

        currCamSpeed = Mathf.Min(currCamSpeed + camAccel * dt, maxCamVel);

        // Start at current position, with the offset we calculated previously
        Vector3 lastPosNoOffset = idealPosVel;
        Vector3 lastPos = lastPosNoOffset + posOffset;

        // We need to calculate the new posOffset

        // Start with the vector which points from the previous position with offset to the ideal one with offset
        Vector3 move = idealPos - lastPos;

        // Max move depends on acceleration, current speed and time passed
        float currMaxMove = currCamSpeed * dt;
        move = Vector3.ClampMagnitude(move, currMaxMove);

        // That gives us our new offset
        posOffset += move;

        // Final position is no-offset plus offset
        pos = idealPosVel + posOffset;

        // Now we need to calculate the deltaOffset (current - last position with offset) and divide by dt, that gives us our camera speed
        currCamSpeed = move.magnitude / dt;
    }

    void UpdateTargetPos(float dt)
    {
        targetPos = idealTargetPos;
    }

    public void UpdateIdealTargetDrifting(float dt)
    {
        idealTargetOffset = new Vector3(0.0f, 0.0f, 0.0f);

        // No look-ahead feeling when going backwards
        if (target.RelativeVelocity.z >= 0.0f)
        {
            float angleDrift = Mathf.Rad2Deg * target.DriftAngle;

            // This take care of the speed offset
            float driftLerpT = Mathf.Clamp01((Mathf.Abs(angleDrift) - driftAngleForNoOffset) / (driftAngleForMaxOffset - driftAngleForNoOffset));

            float vel = target.GroundSpeed;
            float driftFullLerpT = Mathf.Clamp01((vel - driftMinSpeed) / (driftFullSpeed - driftMinSpeed));
            float maxDriftingTargetOffset = Mathf.Lerp(maxDriftingTargetOffsetStopped, maxDriftingTargetOffsetFullSpeed, driftFullLerpT);

            if (vel < driftMinSpeed)
            {
                maxDriftingTargetOffset *= Mathf.Clamp01(vel / driftMinSpeed);
            }

            // This is the simple part, move the target towards the side we're drifting
            float targetOffset = -Mathf.Sign(angleDrift) * driftLerpT * maxDriftingTargetOffset;
            idealTargetOffset = targetOffset * right;
        }

        Vector3 move = idealTargetOffset - targetOffset;
        float currMaxMove = targetMaxSpeed * dt;
        move = Vector3.ClampMagnitude(move, currMaxMove);

        targetOffset += move;

        idealTargetPos += targetOffset;
    }

    void UpdateBoostPos(float dt)
    {
        Vector3 offset;

        if (!IsBoosting)
        {
            boostTimer += dt;
            fov = Mathf.Max(fov - dt * boostFoVDecSpeed, defaultFoV);
            offset = (1.0f - Mathf.Clamp01(boostTimer / boostEffectFadeOut)) * boostOffset;

            // Turn off boost fx
            if (normalBoostPartSystem.isEmitting)
            {
                normalBoostPartSystem.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }
        else
        {
            boostTimer = 0.0f;

            float targetBoost = GetTargetBoost();
            fov = Mathf.Min(fov + dt * boostFoVSpeed, targetBoost);
            offset = boostOffset;

            if (targetPlayer.BoostState == LogicPlayer.BoostType.NormalBoost &&
                !normalBoostPartSystem.isPlaying)
            {
                normalBoostPartSystem.Play();
            }
        }

        idealPos += offset.x * right + offset.y * up + offset.z * fwd;
    }

    float GetTargetBoost()
    {
        float fovValue = defaultFoV;

        LogicPlayer.BoostType boostType = targetPlayer.BoostState;
        switch (boostType)
        {
            case LogicPlayer.BoostType.DriftBoostTier1:
                fovValue += 0.25f * maxBoostFoVChange;
                break;
            case LogicPlayer.BoostType.DriftBoostTier2:
                fovValue += 0.5f * maxBoostFoVChange;
                break;
            case LogicPlayer.BoostType.DriftBoostTier3:
                fovValue += 0.75f * maxBoostFoVChange;
                break;
            case LogicPlayer.BoostType.NormalBoost:
                fovValue += 1.0f * maxBoostFoVChange;
                break;
            case LogicPlayer.BoostType.SpeedUpBoost:
                float speedUpBoostFovFactor = Mathf.Clamp01(targetPlayer.SpeedUpBoostForce.magnitude / targetPlayer.normalBoostForce);
                fovValue += speedUpBoostFovFactor * maxBoostFoVChange;
                break;
        }

        return fovValue;
    }

    void UpdateCrashMovement(float dt)
    {
        crashOffset = new Vector3(0.0f, 0.0f, 0.0f);

        if (crashTimer >= crashDuration + crashFadeOut)
        {
            return;
        }

        if (!enableCrashCamMovement)
        {
            return;
        }

        if (crashTimer < crashDuration)
        {
            crashOffset = maxCrashOffset;
        }
        else
        {
            float crashLerpT = Mathf.Clamp01(1.0f - (crashTimer - crashDuration) / crashFadeOut);
            crashOffset = crashLerpT * maxCrashOffset;
        }

        pos += crashOffset.x * right
            + crashOffset.y * up
            + crashOffset.z * fwd;
    }

    void CalculateCrashMovement(Collision collision, float relSpeed)
    {
        if (!enableCrashCamMovement)
        {
            return;
        }

        if (relSpeed < minCrashSpeedForCamMovement)
        {
            return;
        }

        // Mix new offset with previous offsets
        int numContacts = collision.contactCount;
        if (numContacts == 0)
        {
            return;
        }

        float prevCrashCamMovePower = 0.0f;
        if (crashTimer < crashDuration)
        {
            prevCrashCamMovePower = maxCrashOffset.magnitude;
        }
        else if (crashTimer < crashDuration + crashFadeOut)
        {
            prevCrashCamMovePower = Mathf.Clamp01(1.0f - (crashTimer - crashDuration) / crashFadeOut) * maxCrashOffset.magnitude;
        }

        float relSpeedLerpT = Mathf.Clamp01(relSpeed / crashSpeedForMaxCamMovement);

        float currCrashCamMovePower = relSpeedLerpT * maxCrashMoveOffset;

        if (currCrashCamMovePower < prevCrashCamMovePower)
        {
            // Don't want to update the move value if this impact's move value is lower
            // than the previous one that's still on-going
            return;
        }

        // Make timings depend on impact strenght
        crashDuration = relSpeedLerpT * maxCrashMoveDuration;
        crashFadeOut = relSpeedLerpT * maxCrashMoveFadeOut;

        Vector3 normal = collision.contacts[0].normal;
        for (int i = 1; i < numContacts; ++i)
        {
            normal += collision.contacts[i].normal;
        }
        normal.Normalize();

        float moveX = Vector3.Dot(normal, right);
        float moveY = Vector3.Dot(normal, up);
        float moveFwd = Vector3.Dot(normal, fwd);
        maxCrashOffset = new Vector3(-currCrashCamMovePower * moveX, currCrashCamMovePower * (moveY - 0.8f * moveFwd), 0.2f * currCrashCamMovePower * moveFwd);
        crashTimer = 0.0f;
    }

    Vector3 UpdateCamShake(Vector3 pos)
    {
        if (camShake == null)
        {
            return pos;
        }

        Vector3 camShakeOffset = camShake.Offset;

        pos += camShakeOffset;
        return pos;
    }

    void OnGearShiftedUp(Gearbox gearbox)
    {
        if (camShake == null)
        {
            return;
        }

        if (!gameObject.activeInHierarchy)
        {
            return;
        }

        float duration = 0.0f, intensity = 0.0f, fadeOut = 0.0f;
        switch (gearbox.CurrentGear)
        {
            case 1:
                intensity = firstGearCamShakeIntensity;
                duration = firstGearCamShakeDuration;
                fadeOut = firstGearCamShakeFadeOut;
                break;
            case 2:
                intensity = secondGearCamShakeIntensity;
                duration = secondGearCamShakeDuration;
                fadeOut = secondGearCamShakeFadeOut;
                break;
            case 3:
                intensity = thirdGearCamShakeIntensity;
                duration = thirdGearCamShakeDuration;
                fadeOut = thirdGearCamShakeFadeOut;
                break;
        }

        if (intensity > 0.0f)
        {
            camShake.AddShakeEvent(gearShiftCamShakeChannel, intensity, 0.0f, duration, fadeOut);
        }
    }

    public void OnStartDrifting(Car car)
    {
        float speed = car.GroundSpeed;

        if (!doCamShakeWhenDrifting) return;

        if (!gameObject.activeInHierarchy)
        {
            return;
        }

        if (camShake == null)
        {
            return;
        }

        if (speed >= driftingNoShakeSpeed)
        {
            return;
        }

        float currShake = Mathf.Clamp01(1.0f - speed / driftingNoShakeSpeed) * maxDriftingShake;
        camShake.AddShakeEvent(driftingCamShakeChannel, currShake, driftingShakeFadeIn, driftingShakeDuration, driftingShakeFadeOut);
    }

    public void OnCarEntersCollision(Collision collision, Car car)
    {
        float relSpeed = collision.relativeVelocity.magnitude;
        if (collision.contacts.Length > 0)
        {
            if (collision.contacts[0].thisCollider.gameObject.layer == wheelsLayer)
            {
                relSpeed *= relSpeedWheelsCrashFactor;
            }
            else if (collision.contacts[0].otherCollider.gameObject.layer == groundLayer)
            {
                relSpeed *= relSpeedGroundCrashFactor;

                if (target.MustStickToGround)
                {
                    relSpeed *= relSpeedFactorWhenStuckToGround;
                }
            }
        }

        Rigidbody otherCarRB = collision.rigidbody;
        if (otherCarRB != null)
        {
            float massRatio = Mathf.Min(otherCarRB.mass / target.RB.mass, 1.0f);
            relSpeed *= massRatio;
        }

        CalculateCrashMovement(collision, relSpeed);

        if (!enableCrashCamShake)
        {
            return;
        }

        if (timer - lastCrashCamShakeTime < minTimeBetweenCrashShakes)
        {
            return;
        }

        if (relSpeed > minRelSpeedForShake)
        {
            float currShake = Mathf.Clamp01((relSpeed - minRelSpeedForShake) / (relSpeedForMaxShake - minRelSpeedForShake)) * maxCrashShakeIntensity;
            camShake.AddShakeEvent(crashCamShakeChannel, currShake, crashShakeFadeIn, crashShakeDuration, crashShakeFadeOut);
            lastCrashCamShakeTime = timer;
        }
    }

    public void OnCarAffectedByExplosion(Vehicle.RaceCar car)
    {
        // Use max intensity for this
        float duration = car.ExplosionTimer;
        float currShake = maxCrashShakeIntensity;
        camShake.AddShakeEvent(crashCamShakeChannel, currShake, 0.0f, duration, crashShakeFadeOut);
    }

    void OnCarRespawned(LogicPlayer player)
    {
        Reset();
        camShake.Reset();
    }

    void FindSafeCamPos()
    {
        Vector3 start = target.transform.position + 0.5f * up;
        Vector3 end = pos;
        Vector3 toTarget = end - start;
        toTarget = toTarget * 0.9f; // Shave a bit, in case the raycast hits the sidewall 
        start = end - toTarget;
        float distToTarget = toTarget.magnitude;
        if (distToTarget > Mathf.Epsilon)
        {
            toTarget *= (1.0f / distToTarget);

            int numHits = Physics.RaycastNonAlloc(start, toTarget, hitInfo, distToTarget, collisionLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < numHits; ++i)
            {
                Collider col = hitInfo[i].collider;

                if (IsTargetDynamic(col) || IsSidewall(col))
                {
                    continue;
                }

                pos = hitInfo[i].point;
                break;
            }
        }

        // We shouldn't try to prevent this in these cases
        // Note how we still want to check for collision with the sidewalls when the car is flipping, as we don't
        // want to see what's outside the map when flipping over (like th metal thing)
        if (target.InCrash || target.InFlippingAnim)
        {
            return;
        }

        // Clamp the camera at a minimum pitch to make sure that:
        // - the camera doesn't go under the floor (for example in the full pipe, there are some points where the camera with offsets has a negative
        // pitch with the floor
        // - the camera doesn't look at axis-aligned directions with the gravity when there are ramps (so the camera doesn't flip)
        Vector3 carUp = target.transform.up;
        Vector3 camOffset = pos - target.transform.position;
        float currUpCarAmount = Vector3.Dot(camOffset, carUp);
        float camOffsetMag = camOffset.magnitude;
        float angXZ = Mathf.Asin(currUpCarAmount / camOffsetMag);

        float minAngRad = Mathf.Deg2Rad * minPitchWhenNotCrashingDegs;
        if (angXZ < minAngRad)
        {
            // Don't use the normalize method here, reduces bugs when going from impossible to fix camera offsets (when flipping
            // in the stunts) to less impossible ones, can lead to visible camera flips going from
            // (0, 3.5, -18) to (0, 3.45, -17.98)
            Vector3 xzOffsetWithoutPitch = camOffset - currUpCarAmount * carUp;
            xzOffsetWithoutPitch.Normalize();
            camOffset = xzOffsetWithoutPitch * Mathf.Cos(minAngRad) + carUp * Mathf.Sin(minAngRad);

            // Set the max distance for this case as a bit more than the distance the cam offset has when the car is in full speed
            Vector3 maxOffset = fullSpeedCamPos + maxAccelOffsetFullSpeed;
            float validMaxDist = 1.2f * maxOffset.magnitude;
            camOffsetMag = Mathf.Min(camOffsetMag, validMaxDist);

            camOffset *= camOffsetMag;
            pos = target.transform.position + camOffset;
        }
    }

    bool IsTargetCar(Collider col)
    {
        bool found = false;
        Transform targetT = target.transform;
        Transform currT = col.transform;
        while (!found && currT != null)
        {
            found = currT == targetT;
            currT = currT.parent;
        }
        return found;
    }

    bool IsTargetDynamic(Collider col)
    {
        return col.GetComponentInParent<Rigidbody>() != null;
    }

    bool IsSidewall(Collider col)
    {
        return col.CompareTag(SidewallTag);
    }
}
