/*
 * Plays a race car's sounds: engine loops from a list of RPM slabs, a drift and skid loop,
 * gear-shift one-shots, random exhaust pops when revs start to fall, and crash events. Start
 * creates child objects that hold the audio sources, gives the engine object to each slab, and
 * subscribes to gearbox and damage events. Update then feeds drift and engine state every frame
 * while audio is enabled. Cars that are not local players keep their engine slabs, but their
 * drift, gearbox and misc sources are muted, drift updates and exhaust pops are skipped, and they
 * get no gear-shift handlers. The volume read once in Start scales the engine, gear, pop and
 * drift-angle sounds.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

using Shared;
using Shared.Audio;
using Shared.Inputs;
using Shared.Maths;
using Shared.Vehicle;
using Vehicle;

public class RaceCarAudio : MonoBehaviour
{
    [Header("Engine")]
    public AudioMixerGroup engineAudioMixer;

    /// <summary>
    /// Each slab adds its own looping AudioSource in Start, and UpdateEngineAudio sets its volume
    /// and pitch from the current RPM.
    /// </summary>
    public List<RaceCarEngineSlabAudio> engineSlabs = new List<RaceCarEngineSlabAudio>();

    [Header("Gear Shifting")]
    public AudioClip gearShiftUpClip;
    public AudioClip gearShiftDownClip;
    public float gearShiftUpVol = 1.0f;
    public float gearShiftDownVol = 1.0f;

    [Header("Exhaust Popping")]
    public AudioClip[] exhaustPopClips;
    public float exhaustPopVol = 1.0f;
    /// <summary>
    /// Measured against timer, which only advances while audio is enabled, so the cooldown does not
    /// run down while audio is off.
    /// </summary>
    public float minTimeBetweenExhaustPops = 0.25f; // @NOTE: Currently just for exhaust popping, but applies generally.
    /// <summary>
    /// Chance per attempt at the engine's min RPM; the high value applies at max RPM, and
    /// chancesInterpType shapes the curve between them. The result is compared with Random.value,
    /// so 0 never pops and 1 always does before the speed factor.
    /// </summary>
    public float exhaustPoppingChancesLow = 0.0f;
    public float exhaustPoppingChancesHigh = 0.5f;
    public InterpolationType chancesInterpType = InterpolationType.Linear;
    /// <summary>
    /// At this ground speed and above, the pop chance is multiplied by
    /// exhaustHighSpeedChancesFactor. At zero speed it is left unchanged, and speeds in between
    /// lerp the multiplier.
    /// </summary>
    public float exhaustHighSpeedKmh = 400f;
    public float exhaustHighSpeedChancesFactor = 0.25f;

    [Header("Drifting")]
    public AudioClip driftSound;
    public float driftVolumeIdealAngle = 0.8f;
    public float driftVolumeMaxAngle = 1.0f;
    /// <summary>
    /// Forward slip ratio on the drive wheels is mapped linearly from this value (silent) to
    /// fwdSlipRatioForMaxSkid (full skidDriftVolume).
    /// </summary>
    public float minFwdSlipRatioToSkid = 0.4f;
    public float fwdSlipRatioForMaxSkid = 0.8f;
    public float skidDriftVolume = 0.75f;

    [Header("Crashing")]
    public float damageToConsiderBigCrash = 50.0f;
    public string minorCrashSFX = "MinorCarCrash";
    public string bigCrashSFX = "BigCarCrash";
    public string carDestroyedSFX = "CarDestroyed";

    // Private members
    private RaceCar car;
    private RaceManager raceMgr;
    /// <summary>
    /// Seconds accumulated in Update while audio is enabled. Used only for the exhaust-pop
    /// cooldown.
    /// </summary>
    private float timer;
    private bool isLocalPlayer;
    private AudioSource driftSource;
    private AudioSource gearboxSource;
    private AudioSource miscSource;
    /// <summary>
    /// The louder of the skid and drift-angle volumes from the last UpdateDriftingSound.
    /// </summary>
    private float driftingVol;
    private float timeLastExhaustPop;
    /// <summary>
    /// Starts at 0, so the first update sees a rising RPM.
    /// </summary>
    private float lastRPM;
    /// <summary>
    /// Stays at 1 when the scene has no STC2SFXManager.
    /// </summary>
    private float volume = 1.0f;
    private bool enableAudio = true;
    private bool rpmGoingUp = true;

    // Properties
    public RaceCar Car
    {
        get
        {
            return car;
        }
    }
    public float Volume
    {
        get
        {
            return volume;
        }
    }
    public bool IsLocalPlayer
    {
        get
        {
            return isLocalPlayer;
        }
    }
    public bool EnableAudio
    {
        get
        {
            return enableAudio;
        }
        set
        {
            // SetEnableAudio only runs on a real change, so repeated sets do not restart paused
            // sources.
            if (enableAudio != value)
                SetEnableAudio(value);
        }
    }

    //----

    void Start()
    {
        car = GetComponent<RaceCar>();

        // Decides muting, 2D or 3D engine audio and event subscriptions for the rest of Start. It
        // is not re-evaluated later.
        isLocalPlayer = GamepadInputs.IsLocalPlayer(car.InputType);

        STC2SFXManager gameMgr = FindObjectOfType<STC2SFXManager>();
        if (gameMgr != null)
            volume = gameMgr.volume;

        raceMgr = FindObjectOfType<RaceManager>();

        // Audio Sources
        GameObject sources = new GameObject("Car Audio Sources");
        sources.transform.parent = this.transform;
        sources.transform.localPosition = new Vector3(0.0f, 0.0f, 0.0f);
        sources.transform.localRotation = Quaternion.identity;
        sources.transform.localScale = new Vector3(1.0f, 1.0f, 1.0f);

        driftSource = sources.AddComponent<AudioSource>();
        gearboxSource = sources.AddComponent<AudioSource>();
        miscSource = sources.AddComponent<AudioSource>();

        GameObject engineAudioSources = new GameObject("Engine Audio Sources");
        engineAudioSources.transform.parent = this.transform;
        engineAudioSources.transform.localPosition = new Vector3(0.0f, 0.0f, 0.0f);
        engineAudioSources.transform.localRotation = Quaternion.identity;
        engineAudioSources.transform.localScale = new Vector3(1.0f, 1.0f, 1.0f);

        // drift
        driftSource.playOnAwake = false;
        driftSource.clip = driftSound;
        driftSource.volume = 0.0f;
        driftSource.loop = true;
        // Muted rather than left unconfigured, because non-local cars still own these sources and
        // SetEnableAudio may still play the drift source.
        driftSource.mute = !isLocalPlayer;

        // gearbox
        gearboxSource.playOnAwake = false;
        gearboxSource.clip = null; // just in case
        gearboxSource.volume = volume;
        gearboxSource.loop = false;
        gearboxSource.mute = !isLocalPlayer;

        // misc
        miscSource.playOnAwake = false;
        miscSource.clip = null; // just in case
        miscSource.volume = volume;
        miscSource.loop = false;
        miscSource.mute = !isLocalPlayer;

        // Engine audio
        foreach (RaceCarEngineSlabAudio slab in engineSlabs)
            slab.Init(engineAudioSources, this);

        if (isLocalPlayer)
        {
            car.gearbox.GearShiftedUp += OnShiftGearUp;
            car.gearbox.GearShiftedDown += OnShiftGearDown;
        }

        // Crash sounds are hooked only when the car has a RaceCarDestruction component, and for
        // local and remote cars alike.
        RaceCarDestruction destruction = car.GetComponent<RaceCarDestruction>();
        if (destruction != null)
            destruction.CarReceivedDamage += OnCarReceivedDamage;
    }

    void Update()
    {
        if (enableAudio)
        {
            float dt = Time.deltaTime;

            timer += dt;

            UpdateDriftingSound();

            float carRevs = car.engine.RPM;
            UpdateEngineAudio(carRevs);
        }
    }

    void OnCollisionEnter(Collision collision)
    {
        CustomCrashAudio customCrashAudio = collision.collider.GetComponent<CustomCrashAudio>();
        if (customCrashAudio != null)
            customCrashAudio.PlayCarCollisionSound();
    }

    //----

    public void SetEnableAudio(bool enable)
    {
        // Resuming plays the drift source and slabs only when their volume is above zero, so
        // sources that were silent stay stopped until the next update raises them.
        enableAudio = enable;

        if (enable)
        {
            if (driftSource != null && driftSource.volume > 0.0f)
                driftSource.Play();

            for (int i = 0; i < engineSlabs.Count; ++i)
                engineSlabs[i].Resume();
        }
        else
        {
            if (driftSource != null)
                driftSource.Pause();

            for (int i = 0; i < engineSlabs.Count; ++i)
                engineSlabs[i].Pause();
        }
    }

    //----

    void UpdateDriftingSound()
    {
        if (!isLocalPlayer)
            return;

        float driftVol = 0.0f;

        if (car.IsDrifting)
        {
            // DriftAngle is converted from radians to degrees. Abs makes left and right drifts
            // sound the same.
            float driftAngleDeg = Mathf.Abs(Mathf.Rad2Deg * car.DriftAngle);

            if (driftAngleDeg <= car.idealDriftAngleDegs)
            {
                // Ramps from 0 at angleToStopDriftingDegs to driftVolumeIdealAngle at the ideal
                // angle. Example: stop 10°, ideal 30°, angle 20° gives 0.5 × 0.8 = 0.4.
                driftVol = Mathf.Clamp01((driftAngleDeg - car.angleToStopDriftingDegs) / (car.idealDriftAngleDegs - car.angleToStopDriftingDegs)) * driftVolumeIdealAngle;
            }
            else
            {
                // Past the ideal angle, the volume lerps toward driftVolumeMaxAngle and reaches it
                // at maxDriftAngleDegs. Larger angles are clamped there.
                float driftVolLerp = Mathf.Clamp01((driftAngleDeg - car.idealDriftAngleDegs) / (car.maxDriftAngleDegs - car.idealDriftAngleDegs));
                driftVol = Mathf.Lerp(driftVolumeIdealAngle, driftVolumeMaxAngle, driftVolLerp);
            }

            driftVol *= volume;
        }

        // skid sound
        float skidVol = Mathf.Clamp01((car.GetDriveWheelsAvgFwdSlipRatio() - minFwdSlipRatioToSkid) / (fwdSlipRatioForMaxSkid - minFwdSlipRatioToSkid)) * skidDriftVolume;

        driftingVol = Mathf.Max(skidVol, driftVol);

        driftSource.volume = driftingVol;

        // Pause instead of Stop keeps the loop's position, so a restarted skid continues where it
        // left off.
        if (driftingVol > 0.0f && !driftSource.isPlaying)
        {
            driftSource.Play();
        }
        else if (driftingVol <= 0.0f && driftSource.isPlaying)
        {
            driftSource.Pause();
        }
    }

    public void UpdateEngineAudio(float engineRevs)
    {
        for (int i = 0; i < engineSlabs.Count; ++i)
            engineSlabs[i].Update(engineRevs);

        float rpmDelta = engineRevs - lastRPM;
        // A pop test runs only on the first frame RPM drops after rising. The flag then stays
        // false until RPM climbs again, so a long deceleration triggers at most one test. An
        // unchanged RPM neither sets nor clears a rise.
        if (rpmGoingUp)
        {
            if (rpmDelta < 0)
            {
                // RPMs going down
                TestTriggerExhaustPopSound(engineRevs);
                rpmGoingUp = false;
            }
        }
        else
        {
            rpmGoingUp = rpmDelta > 0;
        }

        lastRPM = engineRevs;
    }

    private void TestTriggerExhaustPopSound(float rpm)
    {
        if (exhaustPopClips == null ||
            exhaustPopClips.Length == 0 ||
            !isLocalPlayer)
            return;

        // Cooldown from the last attempt, not the last pop, because timeLastExhaustPop is updated
        // even when the roll fails.
        if (timer - timeLastExhaustPop < minTimeBetweenExhaustPops)
            return;

        // Example: min 1000, max 7000 and rpm 5800 give 0.8. With Linear interpolation and the
        // defaults, the chance becomes lerp(0, 0.5, 0.8) = 0.4.
        float normRPM = Mathf.Clamp01((rpm - car.engine.minEngineRPM) / (car.engine.maxEngineRPM - car.engine.minEngineRPM));

        float chancesFactor = BasicInterpolation.Interpolate(chancesInterpType, normRPM);

        float finalChance = Mathf.Lerp(exhaustPoppingChancesLow, exhaustPoppingChancesHigh, chancesFactor);

        // Continuing the example: 200 km/h against a 400 km/h threshold gives 0.5, so the
        // multiplier is lerp(1, 0.25, 0.5) = 0.625 and the final chance is 0.25.
        float speedFactorNormal = Mathf.Clamp01(Utils.MsToKmh(car.GroundSpeed) / exhaustHighSpeedKmh);
        float speedFactor = Mathf.Lerp(1, exhaustHighSpeedChancesFactor, speedFactorNormal);
        finalChance *= speedFactor;

        // RNG
        if (UnityEngine.Random.value < finalChance)
        {
            // Play exhaust pop
            int idx = UnityEngine.Random.Range(0, exhaustPopClips.Length);
            AudioClip clip = exhaustPopClips[idx];
            miscSource.PlayOneShot(clip, exhaustPopVol * volume);
        }

        timeLastExhaustPop = timer;
    }

    //----

    public void OnShiftGearUp(Gearbox gearbox)
    {
        // No shift sound plays when the gearbox reports gear 0 after the shift.
        if (gearbox.CurrentGear != 0)
            gearboxSource.PlayOneShot(gearShiftUpClip, gearShiftUpVol * volume);
    }

    public void OnShiftGearDown(Gearbox gearbox)
    {
        if (gearbox.CurrentGear != 0)
            gearboxSource.PlayOneShot(gearShiftDownClip, gearShiftDownVol * volume);
    }

    public void OnCarReceivedDamage(float dmg, bool carDestroyed)
    {
        SFXManager sfxManager = ObjectTracker.GetObject<SFXManager>();
        if (sfxManager == null)
            return;

        // Destruction takes priority over the damage amount. With no SFXManager registered,
        // nothing plays.
        if (carDestroyed)
        {
            sfxManager.TriggerSFXEvent(carDestroyedSFX, transform);
        }
        else if (dmg > damageToConsiderBigCrash)
        {
            sfxManager.TriggerSFXEvent(bigCrashSFX, transform);
        }
        else
        {
            sfxManager.TriggerSFXEvent(minorCrashSFX, transform);
        }
    }
}
