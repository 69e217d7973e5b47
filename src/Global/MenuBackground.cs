/*
 * Drives the 3D scene behind the menus. It moves one menu camera between anchor transforms, one
 * per menu screen, either snapping at once or easing over transitionDuration. It also spawns and
 * removes display cars for the single race, online and career screens. Start calls Init once,
 * which makes the per-player car slots and binds each cup gizmo to a cup of a newly created career
 * definition. ChangeCameraPosition stops bobbing on the old scene's anchor, records the new scene,
 * snaps or starts a transition, then starts bobbing on the new anchor. Update advances any running
 * transition, and MenuCamBobbing reads IsCameraTransitioning to wait until it ends.
 */
using UnityEngine;

using Shared;
using Shared.Maths;
using STC2;

public class MenuBackground : MonoBehaviour
{
    /// <summary>
    /// ChangeCameraPosition compares these values as ints and treats everything from CareerMainMenu
    /// up to, but not including, Count as a career scene. So career scenes must stay in that
    /// consecutive block, and other scenes must sit before CareerMainMenu.
    /// </summary>
    public enum BackgroundScene
    {
        // Invalid scene indicates an issue in code, we shouldn't use it
        Invalid = -1,

        InitialScene = 0,
        SingleRaceVehicleSelectionScene,
        ExtrasScene,
        OnlineScene,
        OnlineMainScene,

        // Add scenes from here
        CareerMainMenu,
        CareerSelectCup,
        CareerContinueCup,
        CareerFinishedCup,
        CareerGarage,
        CareerGarageConfigCar,
        CareerGarageBuyUpgrade,

        /* NOTE: some background scenes can be missing. Just don't use this index, and make sure 
         * to move all others to be consecutive to it! I.e., don't leave gaps between indexes   */

        // Helper to count how many scenes we have
        Count,
    }

    [Header("Camera Positions")]
    public new Camera       menuCamera                  = null;
    public Transform        initialSceneCamPos          = null;
    public Transform        singleRaceSelectCarCamPos   = null;
    public Transform        extrasSceneCamPos           = null;
    public Transform        onlineSceneCamPos           = null;
    public Transform        onlineGeneralSceneCamPos    = null;
    public Transform        careerMainMenuCamPos        = null;
    public Transform        careerSelectCupCamPos       = null;
    public Transform        careerContinueCupCamPos     = null;
    public Transform        careerFinishedCupCamPos     = null;
    public Transform        careerGarageCamPos          = null;
    /// <summary>
    /// Index 0 is the pose used when entering CareerGarageConfigCar. TransitionToConfigCarCamPos
    /// moves between all entries, so the array needs at least one element.
    /// </summary>
    public Transform[]      careerGarageConfigCarCamPos = null;
    public Transform        careerGarageBuyUpgradeCamPos = null;
    public Transform[]      careerContinueCupEventPositions = null;
    public Transform        onlineRacePlayerCarPosition = null;
    public CarBaseNameGenerator onlineRaceCarName       = null;

    // Settings for how the initial visuals transition looks when looking around
    public float                transitionDuration  = 1.0f;
    /// <summary>
    /// Used for the smooth moves started by ChangeCameraPosition and TransitionToConfigCarCamPos.
    /// Callers of TransitionCameraToPosition pass their own duration and curve instead.
    /// </summary>
    public InterpolationType    transitionInterpType = InterpolationType.SMOOTH_STEP;

    [Header("Vehicles in Single Race & Online")]
    public Transform[]              singleRacePlayerCarPositions  = new Transform[2];
    public CarBaseNameGenerator[]   singleRaceCarNames = new CarBaseNameGenerator[2];

    [Header("Career Mode")]
    public Transform        careerCarPosition = null;
    /// <summary>
    /// Init reads cupGizmos[0] and pairs gizmo i with career.cups[i]. The array must therefore be
    /// non-empty and no longer than the career's cup list.
    /// </summary>
    public CupGizmo[]       cupGizmos = null;
    public Transform        selectedCupGizmoPos = null;

    #region Runtime Data
    /// <summary>
    /// Starts as Invalid, so the first ChangeCameraPosition call always snaps rather than
    /// transitions.
    /// </summary>
    private BackgroundScene currScene = BackgroundScene.Invalid;
    public BackgroundScene CurrScene => currScene;
    private bool initialized = false;
    public bool Initialized => initialized;

    /// <summary>
    /// The start pose is captured once when a transition begins. Lerp and Slerp then run between
    /// fixed endpoints rather than from the camera's moving pose.
    /// </summary>
    private float camTransitionDuration = 1.0f;
    private Vector3 camTransitionIniPos = new Vector3(0.0f, 0.0f, 0.0f);
    private Quaternion camTransitionIniRot = Quaternion.identity;
    private GameObject[] singleRacePlayerCars = null;
    private GameObject careerCar = null;
    private GameObject onlineRacePlayerCar = null;

    private Transform iniGizmosParent = null;
    /// <summary>
    /// World positions recorded in Init. The array stays null until Init runs, and
    /// ResetGizmoPositionToInitial checks for that.
    /// </summary>
    private Vector3[] iniCupGizmoPositions = null;

    /// <summary>
    /// True from a TransitionCameraToPosition call until the frame the timer reaches the duration.
    /// A snap also clears it.
    /// </summary>
    private bool transitionCamera = false;
    public bool IsCameraTransitioning => transitionCamera;
    private Vector3 targetCamPos;
    private Quaternion targetCamRot;
    private float camTransitionTimer = 0.0f;
    private InterpolationType camTransitionInterpType = InterpolationType.LINEAR;
    #endregion

    #region MonoBehaviour
    private void Awake()
    {
        // Registered here and unregistered in OnDestroy, so the tracker only lists live instances.
        ObjectTracker.RegisterObject(this);
    }
    protected virtual void OnDestroy()
    {
        ObjectTracker.UnregisterObject(this);
    }

    private void Start()
    {
        // Init is public and guarded by the initialized flag. Other code may call it before Start,
        // and any later call does nothing.
        Init();
    }

    private void Update()
    {
        float dt = Time.deltaTime;

        UpdateCamera(dt);
    }
    #endregion

    #region Core
    public void Init()
    {
        if (initialized)
            return;

        // Initialize tables
        singleRacePlayerCars = new GameObject[singleRacePlayerCarPositions.Length];
        for (int i = 0; i < singleRacePlayerCars.Length; ++i)
            singleRacePlayerCars[i] = null;

        // Reset career data
        CareerDefinition career = CareerDefinition.Create();

        // Initialize cup gizmos
        iniGizmosParent = cupGizmos[0].transform.parent; // All cups should have the same parent
        iniCupGizmoPositions = new Vector3[cupGizmos.Length];
        for (int i = 0; i < cupGizmos.Length; ++i)
        {
            cupGizmos[i].Init(career.cups[i], i);
            iniCupGizmoPositions[i] = cupGizmos[i].transform.position;
        }

        initialized = true;
    }

    public void ChangeCameraPosition(BackgroundScene scene)
    {
        ChangeCameraPosition(scene, false);
    }
    /// <summary>
    /// Chooses a smooth move only when both the old and new scene are career scenes (ints 5 to 11).
    /// For example, CareerMainMenu (5) to CareerGarage (9) eases, while InitialScene (0) to
    /// CareerMainMenu (5) snaps.
    /// </summary>
    public void ChangeCameraPosition(BackgroundScene scene, bool force)
    {
        bool teleport = true;
        int newSceneInt = (int)scene, currSceneInt = (int)currScene;
        if (newSceneInt >= (int)BackgroundScene.CareerMainMenu && 
            newSceneInt < (int)BackgroundScene.Count &&
            currSceneInt >= (int)BackgroundScene.CareerMainMenu &&
            currSceneInt < (int)BackgroundScene.Count)
        {
            teleport = false;
        }

        ChangeCameraPosition(scene, teleport, force);
    }
    /// <summary>
    /// With force set, the current scene can be applied again, which re-places the camera and
    /// restarts its bobbing. The old scene's bobbing is stopped before currScene is overwritten, so
    /// the call reaches the old anchor.
    /// </summary>
    public void ChangeCameraPosition(BackgroundScene scene, bool teleport, bool force)
    {
        // No need to change if we have the same scene
        if (scene == currScene && !force)
            return;

        // First disable previous scene cam bob
        EnableCamBobbing(currScene, false);

        currScene = scene;
        Vector3 camPos;
        Quaternion camRot;
        switch (scene)
        {
            case BackgroundScene.InitialScene:
                camPos = initialSceneCamPos.position;
                camRot = initialSceneCamPos.rotation;
                break;
            case BackgroundScene.SingleRaceVehicleSelectionScene:
                camPos = singleRaceSelectCarCamPos.position;
                camRot = singleRaceSelectCarCamPos.rotation;
                break;
            case BackgroundScene.ExtrasScene:
                camPos = extrasSceneCamPos.position;
                camRot = extrasSceneCamPos.rotation;
                break;
            case BackgroundScene.OnlineScene:
                camPos = onlineSceneCamPos.position;
                camRot = onlineSceneCamPos.rotation;
                break;
            case BackgroundScene.OnlineMainScene:
                camPos = onlineGeneralSceneCamPos.position;
                camRot = onlineGeneralSceneCamPos.rotation;
                break;
            case BackgroundScene.CareerMainMenu:
                camPos = careerMainMenuCamPos.position;
                camRot = careerMainMenuCamPos.rotation;
                break;
            case BackgroundScene.CareerSelectCup:
                camPos = careerSelectCupCamPos.position;
                camRot = careerSelectCupCamPos.rotation;
                break;
            case BackgroundScene.CareerContinueCup:
                camPos = careerContinueCupCamPos.position;
                camRot = careerContinueCupCamPos.rotation;
                break;
            case BackgroundScene.CareerFinishedCup:
                camPos = careerFinishedCupCamPos.position;
                camRot = careerFinishedCupCamPos.rotation;
                break;
            case BackgroundScene.CareerGarage:
                camPos = careerGarageCamPos.position;
                camRot = careerGarageCamPos.rotation;
                break;
            case BackgroundScene.CareerGarageConfigCar:
                camPos = careerGarageConfigCarCamPos[0].position;
                camRot = careerGarageConfigCarCamPos[0].rotation;
                break;
            case BackgroundScene.CareerGarageBuyUpgrade:
                camPos = careerGarageBuyUpgradeCamPos.position;
                camRot = careerGarageBuyUpgradeCamPos.rotation;
                break;
            // Handles Invalid and Count. The target is the camera's own pose, so a snap leaves it
            // in place.
            default:
                camPos = menuCamera.transform.position;
                camRot = menuCamera.transform.rotation;
                break;
        }

        // Snapping clears any running transition so UpdateCamera does not pull the camera away
        // afterwards. In the smooth case, the bobbing started right after sees
        // IsCameraTransitioning as true, so it skips its own snap and waits.
        if (teleport)
        {
            transitionCamera = false;
            camTransitionTimer = 0.0f;
            menuCamera.transform.position = camPos;
            menuCamera.transform.rotation = camRot;
        }
        else
            TransitionCameraToPosition(camPos, camRot, transitionDuration, transitionInterpType);

        // Then enable the cam bobbing for this scene
        EnableCamBobbing(scene, true);
    }

    /// <summary>
    /// Clamps out-of-range indices: with 3 anchors, index 5 becomes 2 and -1 becomes 0. It then
    /// eases to that anchor and searches each anchor's children, inactive ones included, starting
    /// bobbing on the chosen one and stopping all others.
    /// </summary>
    public void TransitionToConfigCarCamPos(int index)
    {
        index = Mathf.Clamp(index, 0, careerGarageConfigCarCamPos.Length - 1);

        var targetPos = careerGarageConfigCarCamPos[index].position;
        var targetRot = careerGarageConfigCarCamPos[index].rotation;
        TransitionCameraToPosition(targetPos, targetRot, transitionDuration, transitionInterpType);

        for (int i = 0; i < careerGarageConfigCarCamPos.Length; ++i)
        {
            MenuCamBobbing camBobbing = careerGarageConfigCarCamPos[i].GetComponentInChildren<MenuCamBobbing>(true);
            if (camBobbing != null)
            {
                if (i == index)
                    camBobbing.StartBobbing();
                else
                    camBobbing.StopBobbing();
            }
        }
    }

    /// <summary>
    /// Looks for the bobbing component on the anchor itself. Anchors without one, and the Count
    /// value, leave camBobbing null, so nothing happens.
    /// </summary>
    private void EnableCamBobbing(BackgroundScene scene, bool enable)
    {
        MenuCamBobbing camBobbing = null;
        switch (scene)
        {
            case BackgroundScene.InitialScene:
                camBobbing = initialSceneCamPos.GetComponent<MenuCamBobbing>();
                break;
            case BackgroundScene.SingleRaceVehicleSelectionScene:
                camBobbing = singleRaceSelectCarCamPos.GetComponent<MenuCamBobbing>();
                break;
            case BackgroundScene.ExtrasScene:
                camBobbing = extrasSceneCamPos.GetComponent<MenuCamBobbing>();
                break;
            case BackgroundScene.OnlineScene:
                camBobbing = onlineSceneCamPos.GetComponent<MenuCamBobbing>();
                break;
            case BackgroundScene.OnlineMainScene:
                camBobbing = onlineGeneralSceneCamPos.GetComponent<MenuCamBobbing>();
                break;
            case BackgroundScene.CareerMainMenu:
                camBobbing = careerMainMenuCamPos.GetComponent<MenuCamBobbing>();
                break;
            case BackgroundScene.CareerSelectCup:
                camBobbing = careerSelectCupCamPos.GetComponent<MenuCamBobbing>();
                break;
            case BackgroundScene.CareerContinueCup:
                camBobbing = careerContinueCupCamPos.GetComponent<MenuCamBobbing>();
                break;
            case BackgroundScene.CareerFinishedCup:
                camBobbing = careerFinishedCupCamPos.GetComponent<MenuCamBobbing>();
                break;
            case BackgroundScene.CareerGarage:
                camBobbing = careerGarageCamPos.GetComponent<MenuCamBobbing>();
                break;
            case BackgroundScene.CareerGarageConfigCar:
                camBobbing = careerGarageConfigCarCamPos[0].GetComponent<MenuCamBobbing>();
                // On disable, every config-car anchor is stopped, not just index 0, because
                // TransitionToConfigCarCamPos may have started a different one.
                if (!enable)
                    DisableAllConfigCarCamBobbing();
                break;
            case BackgroundScene.CareerGarageBuyUpgrade:
                camBobbing = careerGarageBuyUpgradeCamPos.GetComponent<MenuCamBobbing>();
                break;

            case BackgroundScene.Invalid:
                // Nothing to do here, we shouldn't be here
                break;
        }

        if (camBobbing != null)
        {
            if (enable)
                camBobbing.StartBobbing();
            else
                camBobbing.StopBobbing();
        }
    }
    private void DisableAllConfigCarCamBobbing()
    {
        for (int i = 0; i < careerGarageConfigCarCamPos.Length; ++i)
        {
            MenuCamBobbing camBobbing = careerGarageConfigCarCamPos[i].GetComponentInChildren<MenuCamBobbing>(true);
            if (camBobbing != null)
                camBobbing.StopBobbing();
        }
    }

    /// <summary>
    /// Starting a new transition during one restarts from the camera's current pose with the timer
    /// at zero.
    /// </summary>
    public void TransitionCameraToPosition(Transform target, float duration, InterpolationType interpType)
    {
        TransitionCameraToPosition(target.position, target.rotation, duration, interpType);
    }
    public void TransitionCameraToPosition(Vector3 targetPos, Quaternion targetRot, float duration, InterpolationType interpType)
    {
        transitionCamera = true;
        targetCamPos = targetPos;
        targetCamRot = targetRot;
        camTransitionDuration = duration;
        camTransitionTimer = 0.0f;
        camTransitionInterpType = interpType;
        camTransitionIniPos = menuCamera.transform.position;
        camTransitionIniRot = menuCamera.transform.rotation;
    }

    /// <summary>
    /// The elapsed fraction is clamped to 0..1 and then reshaped by the chosen curve. For example,
    /// with a 1.0 s duration after 0.25 s, n = 0.25. On the last frame n is clamped to 1, so the
    /// camera lands exactly on the target before the flag clears.
    /// </summary>
    private void UpdateCamera(float dt)
    {
        if (transitionCamera)
        {
            camTransitionTimer += dt;
            float n = Mathf.Clamp01(camTransitionTimer / camTransitionDuration);
            float evalTime = BasicInterpolation.Interpolate(camTransitionInterpType, n);
            menuCamera.transform.position = Vector3.Lerp(camTransitionIniPos, targetCamPos, evalTime);
            menuCamera.transform.rotation = Quaternion.Slerp(camTransitionIniRot, targetCamRot, evalTime);

            if (camTransitionTimer >= camTransitionDuration)
            {
                camTransitionTimer = 0.0f;
                transitionCamera = false;
            }
        }
    }

    /// <summary>
    /// Reattaches the gizmo to its original parent, clears its local rotation and restores its
    /// recorded world position. It does nothing before Init has filled iniCupGizmoPositions.
    /// </summary>
    public void ResetGizmoPositionToInitial(int index)
    {
        if (iniCupGizmoPositions != null)
        {
            cupGizmos[index].transform.parent = iniGizmosParent;
            cupGizmos[index].transform.localRotation = Quaternion.identity;
            cupGizmos[index].transform.position = iniCupGizmoPositions[index];
        }
    }

    /// <summary>
    /// A null vehicle or a vehicle without a menu prefab empties the slot. Otherwise the old car is
    /// destroyed and the prefab is spawned as a child of the slot's position transform. The name
    /// texture is only reprinted when a car is spawned.
    /// </summary>
    public void SetCarForPlayerInSingleRace(int playerIndex, VehicleInfo vehicle)
    {
        if (vehicle == null || vehicle.menuPrefab == null)
        {
            // Remove if we wanted to burry this car
            if (singleRacePlayerCars[playerIndex] != null)
                Destroy(singleRacePlayerCars[playerIndex]);
            singleRacePlayerCars[playerIndex] = null;
            return;
        }

        // First remove current one
        if (singleRacePlayerCars[playerIndex] != null)
            Destroy(singleRacePlayerCars[playerIndex]);

        singleRacePlayerCars[playerIndex] = Instantiate(vehicle.menuPrefab, singleRacePlayerCarPositions[playerIndex]);

        singleRaceCarNames[playerIndex].PrintNameInBaseTexture(vehicle.LocalizedName);
    }
    /// <summary>
    /// Does nothing when the slot is empty, the car has no RaceCarVisuals, or paintjobIndex is
    /// outside vehicle.paintjobs. vehicle is only dereferenced after visuals is found.
    /// </summary>
    public void SetCarPaintjobForPlayerInSingleRace(int playerIndex, VehicleInfo vehicle, int paintjobIndex)
    {
        GameObject playerCar = singleRacePlayerCars[playerIndex];
        var visuals = playerCar != null ? playerCar.GetComponent<Vehicle.RaceCarVisuals>() : null;

        if (visuals != null && paintjobIndex >= 0 && paintjobIndex < vehicle.paintjobs.Length)
        {
            var paintjobInfo = vehicle.paintjobs[paintjobIndex];
            visuals.AssignPaintjob(paintjobInfo, changeSharedMat: false);
        }
    }
    /// <summary>
    /// Empties every slot but keeps the array, so slots can be filled again without calling Init.
    /// </summary>
    public void DestroySingleRacePlayerCars()
    {
        for (int i = 0; i < singleRacePlayerCars.Length; ++i)
        {
            if (singleRacePlayerCars[i] != null)
                Destroy(singleRacePlayerCars[i]);
            singleRacePlayerCars[i] = null;
        }
    }

    /// <summary>
    /// Works like the single race version, but with one slot and one name label.
    /// </summary>
    public void SetCarForPlayerInOnlineRace(VehicleInfo vehicle)
    {
        if (vehicle == null || vehicle.menuPrefab == null)
        {
            // Remove if we wanted to burry this car
            if (onlineRacePlayerCar != null)
                Destroy(onlineRacePlayerCar);
            onlineRacePlayerCar = null;
            return;
        }

        // First remove current one
        if (onlineRacePlayerCar != null)
            Destroy(onlineRacePlayerCar);

        onlineRacePlayerCar = Instantiate(vehicle.menuPrefab, onlineRacePlayerCarPosition);

        onlineRaceCarName.PrintNameInBaseTexture(vehicle.LocalizedName);
    }
    public void SetCarPaintjobForPlayerInOnlineRace(VehicleInfo vehicle, int paintjobIndex)
    {
        var visuals = onlineRacePlayerCar != null ? onlineRacePlayerCar.GetComponent<Vehicle.RaceCarVisuals>() : null;

        if (visuals != null && paintjobIndex >= 0 && paintjobIndex < vehicle.paintjobs.Length)
        {
            var paintjobInfo = vehicle.paintjobs[paintjobIndex];
            visuals.AssignPaintjob(paintjobInfo, changeSharedMat: false);
        }
    }
    public void DestroyOnlineRacePlayerCar()
    {
        if (onlineRacePlayerCar != null)
            Destroy(onlineRacePlayerCar);
        onlineRacePlayerCar = null;
    }

    /// <summary>
    /// Always destroys the current career car and spawns a new one, even for the same vehicle. A
    /// null paintjobInfo leaves the prefab's own paint.
    /// </summary>
    public void SetCareerCarPaintjob(VehicleInfo vehicle, PaintjobInfo paintjobInfo)
    {
        // First remove current one
        DestroyCareerCar();

        if (vehicle != null && vehicle.menuPrefab != null)
        {
            careerCar = Instantiate(vehicle.menuPrefab, careerCarPosition);

            var visuals = careerCar != null ? careerCar.GetComponent<Vehicle.RaceCarVisuals>() : null;
            if (visuals != null && paintjobInfo != null)
                visuals.AssignPaintjob(paintjobInfo, changeSharedMat: false);
        }
    }
    public void DestroyCareerCar()
    {
        if (careerCar != null)
            Destroy(careerCar);
        careerCar = null;
    }
    #endregion
}
