/*
 * Drives a per-camera desaturation effect from the followed car's events and state. Init builds a
 * private local Volume child whose own profile holds a ColorAdjustments override. Each Update runs
 * a small state machine that picks a target desaturation, lets the elimination rule raise it,
 * limits how fast it changes and writes the result to saturation. Assigning Target moves the
 * explosion and damage subscriptions to the new car, and those handlers switch state; the timer
 * restarts on each real state change and times the hold and fade phases.
 */
using UnityEngine;
using Vehicle;
using Shared;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Class that handles special post processing based on car events.
/// </summary>
public class CameraPostProController : MonoBehaviour
{
    public const string PostProVolumeName = "Gameplay Post Pro Volume";

    //Internal info
    private State state = State.Disabled;
    Color desaturationCol = new Color(1.0f, 1.0f, 1.0f);

    /// <summary>
    /// Properties of the general and normal desaturation
    /// </summary>
    [Header("General Info")]
    public float maxDesaturationChangeSpeed = 2.0f;
    public Color normalDesaturationCol = new Color(1.0f, 1.0f, 1.0f);
    public float maxNormalDesaturation = 0.25f;
    public float damagePropToStartDesaturation = 0.25f;
    [Header("Normal Info")]
    public bool enableNormalDesaturationBasedOnHealth = false;

    /// <summary>
    /// Properties of the damage controller
    /// </summary>
    [Header("Damage Info")]
    public bool enableDamageDesaturation = true;
    public Color damageDesaturationCol = new Color(1.0f, 1.0f, 1.0f);
    public float maxDamageDesaturation = 0.5f;
    public float maxDamageDesaturationDuration = 0.05f;
    public float damageDesaturationFadeOut = 0.45f;
    public float minDamageToUseDesaturation = 25;
    public float damageForMaxDesaturation = 200;

    /// <summary>
    /// Properties of the crashed controller
    /// </summary>
    [Header("Crashed Info")]
    public Color crashedDesaturationCol = new Color(1.0f, 1.0f, 1.0f);
    public float crashedDesaturation = 0.5f;

    /// <summary>
    /// Properties of the explosion controller
    /// </summary>
    [Header("Explosion Info")]
    public Color explosionDesaturationCol = new Color(1f, 0.95f, 0.7f);
    public float explosionMaxDesaturation = 1.0f;
    public float explosionMaxDesaturationDuration = 0.2f;
    public float explosionDesaturationFadeOut = 0.3f;

    /// <summary>
    /// Properties of the elimination event controller
    /// </summary>
    [Header("Elimination Event Info")]
    public float maxEliminationDesaturation = 0.75f;
    public float timeToEliminationToStartDesaturation = 5.0f;
    public float timeToEliminationForMaxDesaturation = 2.0f;

    RaceCar target;
    LogicPlayer targetPlayer;
    RaceCarDestruction targetDestruction;

    /// <summary>
    /// Volume pro references
    /// </summary>
    Volume postProVolume;
    VolumeProfile postProProfile;
    ColorAdjustments colorAdjustments;

    //Internal accessors
    bool initialized = false;
    /// <summary>
    /// Seconds spent in the current state; reset only when CurrState actually changes.
    /// </summary>
    float timer = 0.0f;
    /// <summary>
    /// Fraction where 0 leaves colours unchanged and 1 removes all saturation; Update writes -100
    /// times this value as the saturation.
    /// </summary>
    float desaturation = 0.0f;

    //Internal variables
    private float damageDuration;
    /// <summary>
    /// Fade time of the current Damage state, scaled from the hit in OnCarReceivedDamage;
    /// damageDuration above is its hold time.
    /// </summary>
    private float damageFadeOut;

    //Accessors
    public RaceCar Target
    {
        get { return target; }
        set {
            // The old car's events are dropped before the field changes, because
            // UnregisterToTargetEvents works on the current target. Assigning the same car does
            // nothing, so it is never subscribed twice.
            if (target != value)
            {
                UnregisterToTargetEvents();
                target = value;
                if (target != null)
                {
                    targetPlayer = target.Player;
                    targetDestruction = target.DestructionController;
                }
                else
                {
                    targetPlayer = null;
                    targetDestruction = null;
                }
                RegisterToTargetEvents();
            }
        }
    }
    public bool Initialized { get { return initialized; } }
    
    /// <summary>
    /// The order matters: the event handlers compare states with &lt; and &lt;=, so an event never
    /// moves the effect to an earlier state, e.g. a damage hit is ignored while an explosion or
    /// crash effect plays.
    /// </summary>
    public enum State
    {
        Disabled = -1,
        Normal,
        Damage,
        Explosion,
        Crashed,

        Count
    }
    private State CurrState
    {
        get { return state; }
        set // Set when you want to control the internal state (just change state)
        {
            // Only a real change resets timer, so a repeated explosion event while already in
            // Explosion keeps the running hold and fade instead of restarting them.
            if (state != value)
            {
                state = value;
                timer = 0.0f;
            }
        }
    }

    private void OnEnable()
    {
        // OnEnable runs before Start, so the volume normally exists after this call and the call
        // in Start does nothing.
        if (!initialized)
            Init();

        // Re-enabling after OnDisable resumes in Normal with the effect cleared.
        if (state == State.Disabled)
        {
            CurrState = State.Normal;
            SetDefaultNormalDesaturationSettings(0);
        }
    }

    private void OnDisable()
    {
        CurrState = State.Disabled;
    }

    private void Start()
    {
        if (!initialized)
            Init();
    }

    private void Update()
    {
        float deltaTime = Time.deltaTime;
        timer += deltaTime;
        // Kept so the change can be limited after the state update and the elimination rule have
        // set a new target.
        float oldDesaturation = desaturation;

        //Main controller update
        switch (state)
        {
            case State.Disabled:
                UpdateDisabled();
                break;
            case State.Normal:
                UpdateNormal();
                break;
            case State.Damage:
                UpdateDamage();
                break;
            case State.Explosion:
                UpdateExplosion();
                break;
            case State.Crashed:
                UpdateCrashed();
                break;
        }

        //Event specific updates
        UpdateEventSpecificPostPro();

        // With maxDesaturationChangeSpeed 2 and a 0.016 s frame the value moves at most 0.032, so
        // going from 0 to 0.5 takes about 0.25 s even when a state jumps there at once.
        float newDesatChange = desaturation - oldDesaturation;
        float maxChange = maxDesaturationChangeSpeed * deltaTime;
        newDesatChange = Mathf.Clamp(newDesatChange, -maxChange, maxChange);
        desaturation = oldDesaturation + newDesatChange;

        //Post process application
        colorAdjustments.active = (desaturation > 0);
        // A desaturation of 0.5 gives a saturation of -50; at zero the override is switched off.
        colorAdjustments.saturation.value = -100.0f * desaturation;
        colorAdjustments.saturation.overrideState = true;
    }

    private void Init()
    {
        if (initialized)
            return;

        //First we search for an old post process volume child
        Transform ppvts = transform.Find(PostProVolumeName);
        // A child volume from an earlier Init is destroyed; Destroy takes effect at the end of the
        // frame, so both objects briefly coexist.
        if (ppvts != null)
        {
            Destroy(ppvts.gameObject); //Removing old gameobject
        }

        //Create root volume game object
        GameObject rootVolume = new GameObject(PostProVolumeName);
        rootVolume.layer = LayerMask.NameToLayer("TransparentFX");
        postProVolume = rootVolume.AddComponent<Volume>();
        postProVolume.transform.parent = transform;
        postProVolume.transform.localPosition = new Vector3(0, 0, 0);
        postProVolume.transform.localRotation = Quaternion.identity;
        postProVolume.transform.localScale = new Vector3(1.0f, 1.0f, 1.0f);
        BoxCollider volCol = rootVolume.AddComponent<BoxCollider>();
        volCol.isTrigger = true;
        postProVolume.priority = 100;
        // Being non-global, the volume only acts on cameras inside its trigger collider, a unit
        // box at this object's position, and priority 100 lets it win over lower-priority
        // overlapping volumes.
        postProVolume.isGlobal = false;

        //Create one clone instance of the volume profile for this post pro instance
        postProProfile = ScriptableObject.CreateInstance<VolumeProfile>();
        // The profile is created at runtime for this instance, so writing its saturation never
        // touches a shared profile asset or another camera's effect.
        postProProfile.name = name + "-PostPro Profile";
        // Passing false leaves every parameter override off; saturation is then switched on
        // explicitly.
        colorAdjustments = postProProfile.Add<ColorAdjustments>(false);
        colorAdjustments.active = true;
        colorAdjustments.saturation.overrideState = true;
        colorAdjustments.saturation.value = 0;
        postProVolume.profile = postProProfile;

        initialized = true;
    }

    private void RegisterToTargetEvents()
    {
        if (target != null)
        {
            target.CarAffectedByExplosion += OnCarAffectedByExplosion;
            // The damage event comes from the RaceCarDestruction component looked up on the car,
            // and unregistering looks it up the same way so the same handler is removed.
            target.GetComponent<RaceCarDestruction>().CarReceivedDamage += OnCarReceivedDamage;
        }
    }

    private void UnregisterToTargetEvents()
    {
        if (target != null)
        {
            target.CarAffectedByExplosion -= OnCarAffectedByExplosion;
            target.GetComponent<RaceCarDestruction>().CarReceivedDamage -= OnCarReceivedDamage;
        }
    }

    private void SetDefaultNormalDesaturationSettings(float forceDesaturation)
    {
        // When called inside Update, the rate limit there still eases the visible value from where
        // the frame started.
        desaturation = forceDesaturation;
        colorAdjustments.active = (forceDesaturation > 0);
        colorAdjustments.saturation.value = -forceDesaturation * 100.0f;
        colorAdjustments.saturation.overrideState = true;
    }

    private void UpdateNormalDesaturationValues(out float outDesaturation, out Color outColor)
    {
        float healthProp = targetDestruction.Health / targetDestruction.totalHealth;

        outColor = normalDesaturationCol;
        // Returns zero while the health option is off or health is above the threshold, but still
        // hands back the normal colour.
        if (!enableNormalDesaturationBasedOnHealth || healthProp > (1.0f-damagePropToStartDesaturation))
        {
            outDesaturation = 0;
            return;
        }

        // With damagePropToStartDesaturation 0.25 the effect starts below 0.75 health; at 0.375 it
        // gives 1 - 0.375/0.75 = 0.5, times maxNormalDesaturation 0.25 = 0.125, reaching the
        // maximum at zero health.
        float normalDesatProp = Mathf.Clamp01(1.0f - (healthProp / (1.0f - damagePropToStartDesaturation)));
        outDesaturation = normalDesatProp * maxNormalDesaturation;
    }

    #region Private_Updates_Methods

    private void UpdateDisabled()
    {
        // Drives the target to zero; Update still limits how fast the visible value falls.
        desaturation = 0;
        colorAdjustments.active = false;
    }

    private void UpdateNormal()
    {
        if (target == null)
            return;

        //Check in crash
        if (target.InCrash)
        {
            // Crash values are set on the frame the state changes, so the effect starts moving
            // toward them without waiting for UpdateCrashed.
            CurrState = State.Crashed;
            this.desaturation = crashedDesaturation;
            this.desaturationCol = crashedDesaturationCol;
            return;
        }
        
        UpdateNormalDesaturationValues(out desaturation, out desaturationCol);
    }

    private void UpdateDamage()
    {
        //In duration we keep max desaturation
        if (timer <= damageDuration)
        {
            this.desaturation = maxDamageDesaturation;
            this.desaturationCol = damageDesaturationCol;
        } //if out of duration, we fade out till normal
        else
        {
            float normalDesat;
            Color normalDesatCol;
            UpdateNormalDesaturationValues(out normalDesat, out normalDesatCol);
            // Mathf.Lerp clamps propFade to 0..1; a 100 damage hit with the defaults gives a 0.025
            // s hold and a 0.225 s fade, so at timer 0.1375 the value is halfway between 0.5 and
            // the normal value.
            float propFade = (timer - damageDuration) / damageFadeOut;
            this.desaturation = Mathf.Lerp(maxDamageDesaturation, normalDesat, propFade);
            this.desaturationCol = Color.Lerp(damageDesaturationCol, normalDesatCol, propFade);

            if (timer > damageDuration + damageFadeOut) CurrState = State.Normal;
        }
        //Check in crash
        if (target.InCrash)
        {
            // Checked after the fade, so a crash overrides both the hold and the return to Normal
            // on the same frame.
            CurrState = State.Crashed;
        }
    }

    private void UpdateExplosion()
    {
        //In duration we keep max desaturation
        if (timer <= explosionMaxDesaturationDuration)
        {
            this.desaturation = explosionMaxDesaturation;
            this.desaturationCol = explosionDesaturationCol;
        } //if out of duration, we fade out till normal
        else
        {
            float normalDesat;
            Color normalDesatCol;
            UpdateNormalDesaturationValues(out normalDesat, out normalDesatCol);
            // Same hold-then-fade shape as damage but with fixed times: with the defaults, 0.2 s
            // at full desaturation 1.0, then 0.3 s back to the normal value.
            float propFade = (timer - explosionMaxDesaturationDuration) / explosionDesaturationFadeOut;
            this.desaturation = Mathf.Lerp(explosionMaxDesaturation, normalDesat, propFade);
            this.desaturationCol = Color.Lerp(explosionDesaturationCol, normalDesatCol, propFade);

            if (timer > explosionMaxDesaturationDuration + explosionDesaturationFadeOut) CurrState = State.Normal;
        }
        //Check in crash
        if (target.InCrash)
        {
            CurrState = State.Crashed;
        }
    }

    private void UpdateCrashed()
    {
        if (target.InCrash)
        {
            this.desaturation = crashedDesaturation;
            this.desaturationCol = crashedDesaturationCol;
        }
        else
        {
            CurrState = State.Normal;
            SetDefaultNormalDesaturationSettings(0);
        }
    }

    #endregion //Private_Updates_Methods

    #region Event_Specific_Update_Methods

    private void UpdateEventSpecificPostPro()
    {
        // Runs after the state update, so the elimination rule sees the value the state chose and
        // can only raise it.
        RaceType eventType = GameSetupInfo.Instance.eventSetup.eventType;
        if (eventType == RaceType.Elimination)
        {
            UpdateEliminationPostPro();
        }
    }

    private void UpdateEliminationPostPro()
    {
        RaceManager rm = ObjectTracker.GetObject<RaceManager>();
        float timeForNextElim = rm.TimeForNextElimination;

        if (timeForNextElim < timeToEliminationToStartDesaturation)
        {
            //We compute the current destroy factor
            if (rm.GetCurrentRacePosition(target.Player) >= rm.NumPlayersStillPlaying - 1)
            {
                // Rises linearly from 0 at 5 s before the elimination to 1 at 2 s and stays at 1
                // below that; at 3.5 s it is 1 - 1.5/3 = 0.5, giving 0.375 with
                // maxEliminationDesaturation 0.75.
                float destroyFactor = Mathf.Clamp01(1.0f - (timeForNextElim - timeToEliminationForMaxDesaturation) / (timeToEliminationToStartDesaturation - timeToEliminationForMaxDesaturation));
                float desiredDesat = Mathf.Lerp(0, maxEliminationDesaturation, destroyFactor);
                // Max keeps a stronger state effect, such as an explosion, from being weakened.
                this.desaturation = Mathf.Max(this.desaturation, desiredDesat);
            }
        }
    }

    #endregion //Event_Specific_Update_Methods


    #region Delegate_Methods

    private void OnCarAffectedByExplosion(RaceCar car)
    {
        // Reacts in Disabled, Normal, Damage and Explosion but not Crashed, and only while this
        // object is active; from Explosion the timer is not restarted.
        if (state <= State.Explosion && gameObject.activeSelf)
        {
            CurrState = State.Explosion;
        }
    }

    private void OnCarReceivedDamage(float dmg, bool crashed)
    {
        if (!crashed)
        {
            // Only hits above minDamageToUseDesaturation start the effect, and only from Disabled
            // or Normal.
            if (enableDamageDesaturation && dmg > minDamageToUseDesaturation && state < State.Damage)
            {
                // The ratio is not clamped, so damage above damageForMaxDesaturation gives hold
                // and fade times longer than the configured maxima; 400 damage doubles them.
                float durationProp = dmg / damageForMaxDesaturation;
                //Sets the duration based on the amount of damage
                damageDuration = durationProp * maxDamageDesaturationDuration;
                damageFadeOut = durationProp * damageDesaturationFadeOut;

                //Enters in damage state
                CurrState = State.Damage;
            }
        }
        else
        {
            // A crashing hit switches to Crashed from any state, including Disabled.
            CurrState = State.Crashed;
        }
    }

    #endregion //Delegate_Methods
}
