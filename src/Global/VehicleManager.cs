/*
 * Holds vehicle data and shared tuning for vehicles, power-ups, collisions, crash animations and
 * respawns, grouped into serializable classes that Unity shows as inspector sections on
 * VehicleManager. A single VehicleManager is kept in the static instance field. Create looks one
 * up in the scene, while Start claims the slot, destroys any later duplicate, survives scene loads
 * and builds one GameObjectPool per power-up and effect prefab. The vehicles array backs the
 * lookup and cycling methods, which filter by VehicleClass bit masks. The CSV methods write and
 * read six upgrade lines per vehicle in array order, so export, import and SortVehicles all depend
 * on that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Assertions;
using Rewired;

using Shared;

/// <summary>
/// Prefab references that VehicleManager.Start turns into object pools, one pool per field,
/// including the three effect prefabs.
/// </summary>
[Serializable]
public class PowerUpPrefabs
{
    [Header("Power Up Prefabs")]
    public GameObject ball8Prefab;
    public GameObject missilePrefab;
    public GameObject springTrapPrefab;
    public GameObject shieldPrefab;
    public GameObject empPrefab;
    public GameObject magnetPrefab;
    public GameObject repairPrefab;

    [Header("Power Up FX Prefabs")]
    public GameObject ball8DestructionPrefab;
    public GameObject springTrapTriggerFXPrefab;
    public GameObject missileExplosionPrefab;
}

/// <summary>
/// Inspector data only, with no behavior of its own; the distance defaults ascend 75, 250, 600, and
/// each sits beside a list of PairPowerUpChances.
/// </summary>
[Serializable]
public class PowerUpAssignmentInfo
{
    [Header("Race/Elimination")]
    public List<PairPowerUpChances> firstPosPowerUps = new List<PairPowerUpChances>();
    public float distToConsiderCloseToFirst = 75.0f;
    public List<PairPowerUpChances> closeToFirstPowerUps = new List<PairPowerUpChances>();
    public float mediumDistFromFirst = 250.0f;
    public List<PairPowerUpChances> mediumDistPowerUps = new List<PairPowerUpChances>();
    public float veryFarFromFirst = 600.0f;
    public List<PairPowerUpChances> farFromFirstPowerUps = new List<PairPowerUpChances>();
    public List<PairPowerUpChances> veryFarPowerUps = new List<PairPowerUpChances>();

    [Header("Time Trial")]
    public List<PairPowerUpChances> timeTrialPowerUps = new List<PairPowerUpChances>();

    [Header("Demolition Derby")]
    public List<PairPowerUpChances> destructionDerbyFirstPowerUps = new List<PairPowerUpChances>();
    public List<PairPowerUpChances> destructionDerbyMidPowerUps = new List<PairPowerUpChances>();
    public List<PairPowerUpChances> destructionDerbyLaggingPowerUps = new List<PairPowerUpChances>();

    [Header("Destruction")]
    public List<PairPowerUpChances> destructionEventPowerUps = new List<PairPowerUpChances>();
}

/// <summary>
/// Tuning data only; Unity serializes these public fields, so values saved in a scene or prefab
/// override the initializers written here, and changing a default does not update existing objects.
/// </summary>
[Serializable]
public class CarToCarCollisionInfo
{
    [Header("Car to Car Damage")]
    public float weightDiffCarToCarDmgFactor = 2.0f;
    
    public float speedDiffCarToCarDmgFactor = 1.0f;
    public float maxSpeedDiffCarToCarDmgFactor = 10.0f;

    public float minTimeBetweenCollisionsWithSameCar = 0.2f;

    public float crashedCarDmgFactor = 0.01f;

    public float extraDmgFactorInDemDerby = 2.0f;

    [Header("Car to Car Separation Force")]
    public float maxCarToCarCollisionForceProp = 150.0f;
    public float relVelForCarToCarMaxForceKmh = 300.0f;
    public float relVelToApplyCarToCarForceKmh = 15.0f;
    public Vector3 carToCarForceLocalFactors = new Vector3(1.25f, 1.0f, 0.5f);
    
    public float massDifferenceForceFactor = 2.0f;
    public float timeToApplyCarToCarCollisionForce = 0.5f;
    public float timeToApplyCarToCarCollisionForceWhenHitFromBehind = 0.2f;
    public float sidewaysFrictionFactorAfterCarToCarBehindCol = 0.1f;

    public float extraCarToCarSidewaysForcePropWhenHitInTheBack = 30.0f;
    public float speedDiffCarToCarForceFactor = 1.0f;
    public float maxSpeedDiffCarToCarForceFactor = 10.0f;

    public float crashedForceFactor = 4.0f;
    public float playerSidewaysForceFactor = 0.1f;

    [Header("Modifiers")]
    public float eliminationDmgModifier = 0.25f;
    public float timeTrialDmgModifier = 1.0f;
    public float deathRaceDmgModifier = 0.5f;
}

/// <summary>
/// The default for the no-extra-force angle (75) is larger than the default for the
/// full-extra-force angle (60).
/// </summary>
[Serializable]
public class CarToEnvCollisionInfo
{
    [Header("Collision Info")]
    public float minSpeedToAddExtraForceOnColKmh = 50.0f;
    public float speedForFullExtraForceOnColKmh = 300.0f;
    public float offWallForceOnCollision = 600.0f;
    public float timeToApplySideWallForceAfterCrash = 0.1f;
    public float sideWallsColSidewaysFrictionFactor = 0.5f;
    public float angleForNoExtraForceOnColDegs = 75.0f;
    public float angleForFullExtraForceOnColDegs = 60.0f;
    public float velInOffSidewallDirToStopForce = 10.0f;

    public float minSpeedFwdFactor = 0.5f;
    public float maxSpeedFwdFactor = 0.75f;

    public float angleForMinSidewallTorque = 10.0f;
    public float angleForMaxSidewallTorque = 45.0f;
    public float maxSidewallAngVel = 5.0f;
    public string sidewallsTag = "SideWall";

    [Header("Modifiers")]
    public float eliminationDmgModifier = 0.25f;
    public float timeTrialDmgModifier = 0.25f;
    public float deathRaceDmgModifier = 0.25f;
}

/// <summary>
/// Each crash style pairs a min/max duration with a local force position and direction plus
/// AnimationCurves. AnimationCurve.EaseInOut(0, a, 1, 0) starts at a at time 0 and eases down to 0
/// at time 1, so frontFlipForceWeightFactor, for example, goes from 20 to 0.
/// </summary>
[Serializable]
public class CarCrashAnimationsInfo
{
    public ForceMode crashAnimForceType;
    public float gravityHeightFactorInCrashes = 0.5f;
    public float chancesSpinAndRollVsSpinOutOfControl = 2.0f;

    public float maxForceFactorToRollCar = 20.0f;
    public float forceRollSinePower = 5.0f;
    public float distToApplyRollingForce = 15.0f;

    public float timeInCrashToAllowRespawns = 1.0f;
    public float timeInCrashToForceRespawn = 2.5f;

    [Header("Slow Down")]
    public SlowDownManager.SlowDownConfig slowDownConfig = new SlowDownManager.SlowDownConfig();

    [Header("Front Flip Crash")]
    public float frontFlipCrashAnimMinDuration = 1.0f;
    public float frontFlipCrashAnimMaxDuration = 2.0f;

    public Vector3 frontFlipLocalForcePos = new Vector3(0, 0, -3.0f);
    public Vector3 frontFlipLocalForceDir = new Vector3(0, 1.0f, 0);
    public AnimationCurve frontFlipForceWeightFactor = AnimationCurve.EaseInOut(0, 20.0f, 1, 0.0f);

    public Vector3 frontFlipLocalTorqueDir = new Vector3(1, 0, 0);
    public AnimationCurve frontFlipTorqueWeightFactor = AnimationCurve.EaseInOut(0, 1000.0f, 1.0f, 0.0f);
    public AnimationCurve frontFlipMaxRandomLateralTorqueFactor = AnimationCurve.EaseInOut(0, 300.0f, 1.0f, 0.0f);

    [Header("Front Lateral Flip Crash")]
    public float frontLatFlipCrashMinAnimDuration = 1.25f;
    public float frontLatFlipCrashMaxAnimDuration = 2.0f;

    public Vector3 frontLatFlipLocalForcePos = new Vector3(2.0f, 0, -3.0f);
    public Vector3 frontLatFlipLocalForceDir = new Vector3(1.0f, 0.75f, 0.75f);
    public AnimationCurve frontLatFlipForceWeightFactor = AnimationCurve.EaseInOut(0, 30.0f, 1, 0.0f);

    public float frontLatFlipMinRandomYForceFactor = 0.1f;
    public float frontLatFlipMaxRandomYForceFactor = 2.0f;

    public Vector3 frontLatFlipLocalTorqueDir = new Vector3(0.5f, 0, 1);
    public AnimationCurve frontLatFlipTorqueWeightFactor = AnimationCurve.EaseInOut(0, 1000.0f, 1.0f, 0.0f);
    public AnimationCurve frontLatFlipMaxRandomLateralTorqueFactor = AnimationCurve.EaseInOut(0, 150.0f, 1.0f, 0.0f);

    [Header("Lateral Roll Crash")]
    public float lateralRollCrashMinAnimDuration = 1.5f;
    public float lateralRollCrashMaxAnimDuration = 2.5f;

    public Vector3 lateralRollLocalForcePos = new Vector3(3.0f, 0, 0);
    public Vector3 lateralRollLocalForceDir = new Vector3(-1.0f, 0.5f, 0.0f);
    public AnimationCurve lateralRollForceWeightFactor = AnimationCurve.EaseInOut(0, 30.0f, 1, 0.0f);

    public float lateralRollMinRandomYForceFactor = 0.25f;
    public float lateralRollMaxRandomYForceFactor = 2.0f;

    public Vector3 lateralRollLocalTorqueDir = new Vector3(0, 0, 1);
    public AnimationCurve lateralRollTorqueWeightFactor = AnimationCurve.EaseInOut(0, 1000.0f, 1.0f, 0.0f);
    public AnimationCurve lateralRollMaxRandomLateralTorqueFactor = AnimationCurve.EaseInOut(0, 150.0f, 1.0f, 0.0f);

    [Header("Spin Out of Control")]
    public float spinOutOfControlCrashMinAnimDuration = 1.5f;
    public float spinOutOfControlCrashMaxAnimDuration = 2.5f;

    public Vector3 spinOutOfControlLocalForcePos = new Vector3(0, 0, 0);
    public Vector3 spinOutOfControlLocalForceDir = new Vector3(-0.25f, 0.1f, 1.0f);
    public AnimationCurve spinOutOfControlForceWeightFactor = AnimationCurve.EaseInOut(0, 15.0f, 1, 0.0f);

    public Vector3 spinOutOfControlLocalTorqueDir = new Vector3(0, -1.0f, 0);
    public AnimationCurve spinOutOfControlTorqueWeightFactor = AnimationCurve.EaseInOut(0, 1000.0f, 1.0f, 0.0f);
    public AnimationCurve spinOutOfControlMaxRandomLateralTorqueFactor = AnimationCurve.EaseInOut(0, 150.0f, 1.0f, 0.0f);

    [Header("Spin And Roll")]
    public float spinAndRollCrashMinAnimDuration = 2.0f;
    public float spinAndRollCrashMaxAnimDuration = 2.5f;
    public float spinAndRollAngleToStartRollingDegs = 10.0f;
    public float spinAndRollRandomFactor = 0.25f;
    public float spinAndRollYForceFactor = 0.25f;
}

[Serializable]
public class RespawnInfo
{
    public float timePressingButtonToRespawnNormal = 0.25f;
    public float timePressingButtonToRespawnDemolitionDerby = 1.0f;

    public float defaultRespawnSpeed = 200.0f;
    public float distAheadToRespawnSpeedFactor = -1.0f;
    public float minSpeedToRespawnMoving = 50.0f;
}

[Serializable]
public class VehiclePhysicsParams
{
    public float timeInAirToRemoveSuspensionForces = 0.5f;
    public float suspensionTimeGroundedToAllowDownwardsForce = 0.1f;
}

[Serializable]
public class VehicleVisualParams
{
    public Font playersNameFont;
    public Material lastFrameReflectionsVehicleMat;
    public Material lastFrameReflectionsGlassMat;

    public float distToHideBrakes = 200.0f;
}

public class VehicleManager : MonoBehaviour
{
    /// <summary>
    /// Backing field of Instance. Create sets it when it finds a manager in the scene, and Start
    /// sets it when this object claims the slot, so Instance is null until one of them has run.
    /// </summary>
    private static VehicleManager instance = null;

    public const string UpgradesCSVPath = "StreamingAssets/upgrades.csv";

    [Header("Vehicles")]
    public VehicleInfo[] vehicles = null;            // Array of existing models;
    public GameObject dummyCarPrefab = null;    // Dummy vehicle used for selection (show -> do not use colliders/rigidbody)

    [Header("Common Physics parameters")]
    public VehiclePhysicsParams physicsParams = new VehiclePhysicsParams();

    [Header("Common Visual parameters")]
    public VehicleVisualParams visualParams = new VehicleVisualParams();

    [Header("Respawn Info")]
    public RespawnInfo respawnInfo = new RespawnInfo();

    [Header("PowerUps")]
    public PowerUpPrefabs powerUpPrefabs;
    public float ball8ExtraSpeedKmh = 100.0f;
    public float missileSpeedKmh = 1000.0f;
    public float magnetMaxDistToGrabObject = 100.0f;
    public float magnetExtraSpeedThrowObjectKmh = 500.0f;
    public Color magnetHighlightColor = new Color(1, 1, 1);
    public Color missileHighlightColor = new Color(1, 0.5f, 0.5f);

    [Header("PowerUp Assignment")]
    public PowerUpAssignmentInfo powerUpAssignmentInfo = new PowerUpAssignmentInfo();

    [Header("Collision Info")]
    public CarToCarCollisionInfo carToCarColInfo = new CarToCarCollisionInfo();
    public CarToEnvCollisionInfo carToEnvColInfo = new CarToEnvCollisionInfo();

    [Header("Crash Car Animations")]
    public CarCrashAnimationsInfo crashAnimsConfig = new CarCrashAnimationsInfo();

    [Header("Vehicle Classes Sprites")]
    public Sprite[] vehicleClassSprites;

    // Allow global acces to instance
    public static VehicleManager Instance
    {
        get {return instance;}
    }

    // Create a global accesible instance in the current scene. Returns the created instance
    public static VehicleManager Create()
    {
        // Searches only when no instance is set. FindObjectOfType returns null if the scene has no
        // active VehicleManager, so callers must handle a null result. Finding an object here does
        // not make it persistent; that happens in its Start.
        if (instance == null)
        {
            instance = FindObjectOfType<VehicleManager>();
        }

        return instance;
    }

    /// <summary>
    /// Every pool field stays null until Start runs, so the pool properties return null if they are
    /// read earlier, for example from another object's Awake.
    /// </summary>
    private Shared.GameObjectPool ball8Pool = null;
    public Shared.GameObjectPool Ball8Pool
    {
        get {return ball8Pool;}
    }

    private Shared.GameObjectPool missilePool = null;
    public Shared.GameObjectPool MissilePool
    {
        get {return missilePool;}
    }

    private Shared.GameObjectPool springTrapPool = null;
    public Shared.GameObjectPool SpringTrapPool
    {
        get {return springTrapPool;}
    }

    private Shared.GameObjectPool shieldPool = null;
    public Shared.GameObjectPool ShieldPool
    {
        get {return shieldPool;}
    }

    private Shared.GameObjectPool empPool = null;
    public Shared.GameObjectPool EMPPool
    {
        get {return empPool;}
    }

    private Shared.GameObjectPool magnetPool = null;
    public Shared.GameObjectPool MagnetPool
    {
        get {return magnetPool;}
    }

    private Shared.GameObjectPool repairPool = null;
    public Shared.GameObjectPool RepairPool
    {
        get {return repairPool;}
    }

    private Shared.GameObjectPool ball8DestructionPool = null;
    public Shared.GameObjectPool Ball8DestructionPool
    {
        get {return ball8DestructionPool;}
    }

    private Shared.GameObjectPool springTrapTriggerFXPool = null;
    public Shared.GameObjectPool SpringTrapTriggerFXPool
    {
        get {return springTrapTriggerFXPool;}
    }

    private Shared.GameObjectPool missileExplosionPool = null;
    public Shared.GameObjectPool MissileExplosionPool
    {
        get {return missileExplosionPool;}
    }

    // Use this for initialization
    void Start()
    {
        // If there's an instance already in the scene -> only 1 per scene is allowed
        if(instance != null && instance != this)
        {
            Destroy(gameObject); // delete this object (we already have 1)
            return;
        }

        // If Create already found this same object, instance equals this, so execution reaches
        // here and the object is not destroyed.
        instance = this;
        DontDestroyOnLoad(gameObject); // persist while we change scenes

        // Reads every prefab field of powerUpPrefabs, so those references must be assigned in the
        // inspector before this Start runs.
        ball8Pool = new GameObjectPool(powerUpPrefabs.ball8Prefab, 4, 4);
        missilePool = new GameObjectPool(powerUpPrefabs.missilePrefab, 10, 10);
        springTrapPool = new GameObjectPool(powerUpPrefabs.springTrapPrefab, 8, 8);
        shieldPool = new GameObjectPool(powerUpPrefabs.shieldPrefab, 6, 6);
        empPool = new GameObjectPool(powerUpPrefabs.empPrefab, 4, 4);
        magnetPool = new GameObjectPool(powerUpPrefabs.magnetPrefab, 8, 8);
        repairPool = new GameObjectPool(powerUpPrefabs.repairPrefab, 6, 6);

        ball8DestructionPool = new GameObjectPool(powerUpPrefabs.ball8DestructionPrefab, 4, 4);
        springTrapTriggerFXPool = new GameObjectPool(powerUpPrefabs.springTrapTriggerFXPrefab, 4, 4);
        missileExplosionPool = new GameObjectPool(powerUpPrefabs.missileExplosionPrefab, 4, 4);
    }

    /// <summary>
    /// Case-insensitive linear search: both sides are upper-cased, so "car01" matches "CAR01".
    /// Returns the first match or null, and a null id throws on ToUpper.
    /// </summary>
    public VehicleInfo GetVehicleInfo(string id)
    {
        string id_All_Upper = id.ToUpper();

        VehicleInfo info = null;
        for(int i = 0; i < vehicles.Length; ++i)
        {
            string currId_All_Upper = vehicles[i].id.ToUpper();
            if(id_All_Upper == currId_All_Upper)
            {
                info = vehicles[i];
                break;
            }
        }

        return info;
    }

    public List<VehicleInfo> GetAllVehiclesOfClassMask(VehicleClass mask)
    {
        // Capacity is preset to the full array length so Add never reallocates. The result keeps
        // the order of vehicles and is empty, not null, when nothing matches.
        List<VehicleInfo> newList = new List<VehicleInfo>(vehicles.Length);
        
        for(int i = 0; i < vehicles.Length; ++i)
        {
            VehicleInfo currVeh = vehicles[i];
            if(IsClassAllowed(currVeh.vehicleClass, mask))
            {
                newList.Add(currVeh);
            }
        }

        return newList;
    }

    public int GetVehicleIndex(string id)
    {
        // Unlike GetVehicleInfo, this match is case-sensitive. It returns -1 when no id matches;
        // GetNextVehicleOfType turns that into a start at index 0, and GetPrevVehicleOfType into a
        // start at the last index.
        return Array.FindIndex(vehicles, x => x.id == id);
    }

    /// <summary>
    /// Returns the lowest-index vehicle that shares any flag with validVehicles, or null; the test
    /// is the same as in IsClassAllowed.
    /// </summary>
    public VehicleInfo GetFirstVehicleOfType(VehicleClass validVehicles)
    {
        VehicleInfo first = null;

        for(int i = 0; i < vehicles.Length; ++i)
        {
            VehicleInfo currVeh = vehicles[i];
            if((currVeh.vehicleClass & validVehicles)!= 0) // If allowed
            {
                first = currVeh;
                break;
            }
        }

        return first;
    }

    public VehicleInfo GetNextVehicleOfType(VehicleInfo info, VehicleClass validVehicles)
    {
        // Starts one past the current vehicle and wraps; with 5 vehicles and info at index 3, the
        // loop checks 4, 0, 1, 2 and finally 3 itself, visiting each index once.
        int currIndex = (GetVehicleIndex(info.id) + 1) % vehicles.Length;
        int remaining = 0;
        while(remaining < vehicles.Length)
        {
            VehicleInfo currVeh = vehicles[currIndex];
            if((currVeh.vehicleClass & validVehicles) != 0) // If allowed
            {
                return currVeh;
            }

            remaining++;
            currIndex = (currIndex + 1) % vehicles.Length; // Cycle
        }

        // If none found, there's only 1 valid vehicle and it is active: So leave as it was
        return info;
    }

    public VehicleInfo GetPrevVehicleOfType(VehicleInfo info, VehicleClass validVehicles)
    {
        int currIndex = GetVehicleIndex(info.id);
        // Steps backward with wrap-around; with 5 vehicles and info at index 1, it checks 0, 4, 3,
        // 2, then 1. A start index of 0, or -1 for an unknown id, begins at the last element.
        currIndex = (currIndex > 0) ? (currIndex - 1) : (vehicles.Length - 1);
        
        for(int i = 0; i < vehicles.Length; ++i)
        {
            VehicleInfo currVeh = vehicles[currIndex];
            if((currVeh.vehicleClass & validVehicles) != 0) // If allowed
            {
                return currVeh;
            }

            currIndex = (currIndex > 0) ? (currIndex - 1) : (vehicles.Length - 1); // Cycle to vehicles.Length - 1 if currIndex = 0. 
        }

        // If none found, there's only 1 valid vehicle and it is active: So leave as it was
        return info;
    }

    /// <summary>
    /// Flags are tested in a fixed order, so a mask with several flags gets the sprite of the first
    /// match (WhackyCars before MuscleCars, and so on). vehicleClassSprites needs an entry at each
    /// index that can be reached, up to index 4. Null is returned when none of the listed flags is
    /// set.
    /// </summary>
    public Sprite GetSpriteForVehicleClass(VehicleClass vehClass)
    {
        Sprite icon = null;

        // Cars
        if((vehClass & VehicleClass.WhackyCars) != 0)
        {
            icon = vehicleClassSprites[0];
        }
        else if((vehClass & VehicleClass.MuscleCars) != 0)
        {
            icon = vehicleClassSprites[1];
        }
        else if((vehClass & VehicleClass.GranTurismo) != 0)
        {
            icon = vehicleClassSprites[2];
        }
        else if((vehClass & VehicleClass.Supercars) != 0)
        {
            icon = vehicleClassSprites[3];
        }

        // Bikes
        else if((vehClass & VehicleClass.SingleSeaters) != 0)
        {
            icon = vehicleClassSprites[4];
        }

        return icon;
    }

    /// <summary>
    /// Writes the header from VehicleUpgradeConfig.GetCSVHeader, then six lines per vehicle in
    /// array order: engine, tyres, boost, gearbox, weight, drift. ImportUpgradesFromCSV reads them
    /// back by position, so this order and the vehicles order must match between export and import;
    /// 3 vehicles, for example, give 1 + 18 lines.
    /// </summary>
    public void ExportUpgradesToCSV(string path)
    {
        FileStream stream = null;

        try
        {
            stream = new FileStream(path, FileMode.Create, FileAccess.Write); // Erase old content if any
            StreamWriter writer = new StreamWriter(stream);

            // Header first
            string header = VehicleUpgradeConfig.GetCSVHeader();
            writer.WriteLine(header);

            // Then one line per vehicle/upgrade type
            foreach(VehicleInfo currVehicle in vehicles)
            {
                string currId = currVehicle.id;

                // Engine
                header = currVehicle.engineUpgrades.GetCSVLine(currId);
                writer.WriteLine(header);

                // Tyres
                header = currVehicle.tyresUpgrades.GetCSVLine(currId);
                writer.WriteLine(header);

                // Boost
                header = currVehicle.boostUpgrades.GetCSVLine(currId);
                writer.WriteLine(header);

                // Gearbox
                header = currVehicle.gearboxUpgrades.GetCSVLine(currId);
                writer.WriteLine(header);

                // Weight
                header = currVehicle.weightUpgrades.GetCSVLine(currId);
                writer.WriteLine(header);

                // Drift
                header = currVehicle.driftUpgrades.GetCSVLine(currId);
                writer.WriteLine(header);

                writer.Flush(); // Write kinda bit by bit, in case it fails
            }
        }
        catch (Exception exc)
        {
            // Any failure, such as a bad path or missing directory, is only logged as a warning
            // and not rethrown, so callers cannot tell success from failure.
            UnityEngine.Debug.LogWarningFormat(
                "Error exporting upgrades to [{0}]: {1}",
                path, exc.ToString());
        }
        finally
        {
            // Closing the FileStream in finally releases the file even after an exception; lines
            // reach the stream through the per-vehicle Flush calls.
            if (stream != null)
                stream.Close();
        }
    }

    /// <summary>
    /// Reads the layout written by ExportUpgradesToCSV: the first ReadLine discards the header,
    /// then each vehicle in array order consumes its six upgrade configs' ReadCSVLine calls in the
    /// same order. Lines are matched to vehicles by position, not by any id in the file.
    /// </summary>
    public void ImportUpgradesFromCSV(string path)
    {
        FileStream stream = null;

        try
        {
            // FileMode.Open throws when the file is missing; the catch below logs that, and no
            // vehicle's upgrades are touched.
            stream = new FileStream(path, FileMode.Open, FileAccess.Read);
            StreamReader reader = new StreamReader(stream);

            // We assume that there are as many lines as vehicles and each 1 matches the other
            // Skip header first
            string currLine = reader.ReadLine();
            // EndOfStream is checked only before each vehicle, not between its six reads. Once the
            // file runs out, the loop ends and the remaining vehicles keep their current values.
            for(int i = 0; i < vehicles.Length && !reader.EndOfStream; ++i)
            {
                VehicleInfo currVehicle = vehicles[i];
                string currId = currVehicle.id;

                // Engine
                currVehicle.engineUpgrades.ReadCSVLine(reader);

                // Tyres
                currVehicle.tyresUpgrades.ReadCSVLine(reader);

                // Boost
                currVehicle.boostUpgrades.ReadCSVLine(reader);

                // Gearbox
                currVehicle.gearboxUpgrades.ReadCSVLine(reader);

                // Weight
                currVehicle.weightUpgrades.ReadCSVLine(reader);

                // Drift
                currVehicle.driftUpgrades.ReadCSVLine(reader);
            }
        }
        catch (Exception exc)
        {
            UnityEngine.Debug.LogWarningFormat(
                "Error exporting upgrades to [{0}]: {1}",
                path, exc.ToString());
        }
        finally
        {
            if (stream != null)
                stream.Close();
        }
    }

    /// <summary>
    /// True when the two masks share at least one flag; a class of MuscleCars against a mask of
    /// MuscleCars | Supercars passes, while a mask with no flags set lets nothing pass.
    /// </summary>
    public static bool IsClassAllowed(VehicleClass vehClass, VehicleClass mask)
    {
        return (vehClass & mask) != 0;
    }

    /// <summary>
    /// Exchange sort into descending showPriority, in place, with O(n²) comparisons. For example,
    /// priorities [1, 3, 2] become [3, 1, 2] after i = 0 and [3, 2, 1] after i = 1. Reordering
    /// vehicles changes the next/prev cycling order and the line order used by the CSV methods.
    /// </summary>
    public void SortVehicles()
    {
        for (int i = 0; i < vehicles.Length; ++i)
        {
            for (int j = i + 1; j < vehicles.Length; ++j)
            {
                VehicleInfo tempVehicleInfo = vehicles[j];
                // tempVehicleInfo holds vehicles[j] before the comparison, so the swap can
                // overwrite vehicles[j] first without losing it.
                if (vehicles[i].showPriority < tempVehicleInfo.showPriority)
                {
                    vehicles[j] = vehicles[i];
                    vehicles[i] = tempVehicleInfo;
                }
            }
        }
    }
}
