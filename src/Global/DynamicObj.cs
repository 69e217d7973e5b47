/*
 * Wraps a physics object's rigidbody with a speed-based sync priority, state blending and
 * magnet-grab effects, driven by an outside caller through DoFixedUpdate rather than Unity's own
 * FixedUpdate. Each step first blends toward a pending target from StartInterpolating, then
 * re-tiers priority only once the scheduled evaluation time arrives, slower tiers waiting more
 * steps. Collisions make that evaluation due early for sleeping or low objects, and Compare sorts
 * objects by tier, then by LastSyncTime. After a magnet release, GetExtraDmgInCollision scales
 * collision damage for a limited time.
 */
using Shared;
using Shared.Maths;
using System.Collections.Generic;
using Shared.Audio;
using UnityEngine;
using Shared.Vehicle;
using Vehicle;

public class DynamicObj : MonoBehaviour
{
    public const float InterpolationTime = 0.125f;
	/// <summary>
	/// StartInterpolating compares its summed squared deltas plus rotation angle against this; a
	/// 0.5 unit position error alone adds 0.25 and does not trigger, but a velocity error of 1 more
	/// adds 1 and does.
	/// </summary>
	public const float TotalAccumDistSqToInterp = 1f;

	public enum Priority
    {
        Sleeping, Low, Medium, High, VeryHigh, Count
    }

    public struct DynObjIniInfo
    {
        public Vector3 pos;
        public Quaternion rot;
        public Vector3 localScale;

        public DynObjIniInfo(Transform trans)
        {
            this.pos = trans.position;
            this.rot = trans.rotation;
            this.localScale = trans.localScale; 
        }
    }

    public const float SleepingSpeed = 0.1f;
    public const float LowPrioritySpeed = 3f;
    public const float MediumPrioritySpeed = 20f;

    public const float SleepingSpeedSq = SleepingSpeed * SleepingSpeed;
    public const float LowPrioritySpeedSq = LowPrioritySpeed * LowPrioritySpeed;
    public const float MediumPrioritySpeedSq = MediumPrioritySpeed * MediumPrioritySpeed;

    /// <summary>
    /// With a 0.02 s fixed step, a sleeping object is rechecked after 1 s and a high one after 0.06
    /// s.
    /// </summary>
    public const int FixedStepsToReevaluateSleepingObj = 50;
    public const int FixedStepsToReevaluateLowPriorityObj = 15;
    public const int FixedStepsToReevaluateMediumPriorityObj = 5;
    public const int FixedStepsToReevaluateHighPriorityObj = 3;

    public Vector3 defaultMagnetRot = new Vector3(0f, 0f, 0f);
    public Vector3 defaultMagnetScale = new Vector3(1f, 1f, 1f);

    public ForceMode extraForceMode = ForceMode.Impulse;
    public float extraForceWhenCollidingWithCar = 0f;

    public string crashCustomSFX = "";
    public string grabByMagnetSFX = "";
    public string releaseByMagnetSFX = "";

    public float minTimeBetweenCrashSFX = 0.5f;
    public float minRelativeSpeedForCrashSFX = 20f;

    private Rigidbody rb;
    private Collider[] colliders;

    private DynObjIniInfo iniInfo;

    private int id = -1;
    private bool grabbed = false;
    
    private Priority priority = Priority.Sleeping;
    private float nextPriorityEvaluation = 0f;

    private float lastSyncTime = 0f;

	private bool interpolating = false;
    private float interpTimer = 0f;
    private Vector3 targetPos;
    private Quaternion targetRot;
    private Vector3 targetVel;
    private Vector3 targetAngVel;

	private float timeLastCrashSFX = 0f;
    private LogicPlayer lastGrabber = null;
    private float timeLastMagnetRelease = 0f;
    /// <summary>
    /// Cars that already got the bonus since the last grab change, so each gets it once; cleared on
    /// every grab or release.
    /// </summary>
    private List<Car> affectedCarsSinceMagnet = new List<Car>();

    public Rigidbody RB => rb;
    public Collider[] Colliders => colliders;
	public DynObjIniInfo IniInfo => iniInfo;
    public bool Grabbed => grabbed;
    public int ID => id;
    public Priority ObjPriority => priority;
    public float LastSyncTime
    {
        get { return lastSyncTime; }
        set { lastSyncTime = value; }
    }

	/// <summary>
	/// The rigidbody is the first found in the children, inactive ones included, and iniInfo must
	/// be filled before GenerateId reads it. Each renderer except particle renderers gets a
	/// MotionVectorObjTracker.
	/// </summary>
	private void Awake()
    {
        rb = GetComponentInChildren<Rigidbody>(true);
        colliders = GetComponentsInChildren<Collider>(true);

        iniInfo = new DynObjIniInfo(rb.transform);

        GenerateId();

        var motionVecSupports = GetComponentsInChildren<Renderer>(true);
        foreach (var motionVecSupport in motionVecSupports)
        {
            if(motionVecSupport is ParticleSystemRenderer)
            {
                continue;
            }
			motionVecSupport.gameObject.AddComponent<Render.MotionVectorObjTracker>();
		}
	}

    private void OnCollisionEnter(Collision collision)
    {
        if (collision.rigidbody == null)
        {
            return;
        }

        //Collisions with cars
        RaceCar car = collision.rigidbody.GetComponent<RaceCar>();
        if (car != null && !car.InCrash && extraForceWhenCollidingWithCar > 0f)
        {
            ContactPoint e = collision.contacts[0];
            Vector3 hitPoint = e.point;
            // The push follows the car's travel direction, not the contact normal; a stationary
            // car normalizes to a zero vector and gives no push.
            Vector3 normalizedCarVel = car.Velocity.normalized;
            Vector3 extraForce = extraForceWhenCollidingWithCar * normalizedCarVel;
            rb.AddForce(extraForce, extraForceMode);
        }
        
        //Crash sfx
        float time = Time.time;
        // At most one crash sound per minTimeBetweenCrashSFX seconds; the timer only resets when a
        // sound actually plays.
        if(time - timeLastCrashSFX > minTimeBetweenCrashSFX && !string.IsNullOrEmpty(crashCustomSFX))
        {
			var sfxManager = ObjectTracker.GetObject<SFXManager>();
			if (sfxManager != null)
			{
                Vector3 selfVel = rb.velocity;
                Vector3 otherVel = collision.rigidbody != null ? collision.rigidbody.velocity : new Vector3(0f, 0f, 0f);
                Vector3 relVel = selfVel - otherVel;

                if (relVel.sqrMagnitude > minRelativeSpeedForCrashSFX * minRelativeSpeedForCrashSFX)
                {
                    sfxManager.TriggerSFXEvent(crashCustomSFX, transform);
                    timeLastCrashSFX = time;
                }
			}
		}


        //Regardless of sfx trigger, always check for evaluating priority
		if (priority == Priority.Sleeping || priority == Priority.Low)
        {
            // Makes an evaluation due at once instead of after up to 50 steps.
            nextPriorityEvaluation = Time.time;
        }
    }

    public void DoFixedUpdate(float dt, float time)
    {
        if (rb == null)
        {
            return;
        }

        if (grabbed) //If grabbed, skip all updates
        {
            // Held at VeryHigh with evaluation pushed one step ahead, so right after release
            // EvaluatePriority first steps down to High.
            priority = Priority.VeryHigh;
            nextPriorityEvaluation = time + dt;
            return;
        }

		UpdateInterpolation(dt);

		if (time >= nextPriorityEvaluation)
        {
            EvaluatePriority(time, dt);
        }
	}

    public void EnableColliders(bool enable)
    {
        foreach (Collider col in colliders)
        {
            col.enabled = enable;
        }
    }

    /// <summary>
    /// XOR of the hash codes of name and initial pose, so two objects sharing both get equal ids.
    /// </summary>
    private void GenerateId()
    {
        int nameHash = name.GetHashCode();
        int posHash = iniInfo.pos.GetHashCode();
        int rotHash = iniInfo.rot.GetHashCode();
        int scaleHash = iniInfo.localScale.GetHashCode();

        id = nameHash ^ posHash ^ rotHash ^ scaleHash;
    }

    private void EvaluatePriority(float time, float dt)
    {
        if (priority == Priority.VeryHigh)
        {
            priority = Priority.High;
            nextPriorityEvaluation = time + FixedStepsToReevaluateHighPriorityObj * dt;
            return;
        }

        var rb = this.rb;
        float velSqMag = rb.velocity.sqrMagnitude;
        // Example: speed 2 gives sqrMagnitude 4, below 9, so Low; speed 10 gives 100, below 400,
        // so Medium.
        if (velSqMag < SleepingSpeedSq)
        {
            priority = Priority.Sleeping;
            nextPriorityEvaluation = time + FixedStepsToReevaluateSleepingObj * dt;
        }
        else if (velSqMag < LowPrioritySpeedSq)
        {
            priority = Priority.Low;
            nextPriorityEvaluation = time + FixedStepsToReevaluateLowPriorityObj * dt;
        }
        else if (velSqMag < MediumPrioritySpeedSq)
        {
            priority = Priority.Medium;
            nextPriorityEvaluation = time + FixedStepsToReevaluateMediumPriorityObj * dt;
        }
        else
        {
            priority = Priority.High;
            nextPriorityEvaluation = time + FixedStepsToReevaluateHighPriorityObj * dt;
        }
    }

    /// <summary>
    /// Returns a bonus for other players' cars hit soon after a magnet release and a negative value
    /// for the grabber's own car; outside the window or with no manager it returns zero.
    /// </summary>
    public float GetExtraDmgInCollision(Car car)
    {
        float extraDmg = 0f;

		DynamicObjectsManager manager = ObjectTracker.GetObject<DynamicObjectsManager>();
        if (manager != null)
        {
            float timeSinceMagnet = Time.time - timeLastMagnetRelease;

			if (timeSinceMagnet < manager.maxTimeForExtraDmgAfterMagnet)
            {
                LogicPlayer player = ((RaceCar)car).Player;
                // A car already hit since the last grab change that is not the grabber's falls
                // through both branches and gets zero.
                if (player != lastGrabber && affectedCarsSinceMagnet.IndexOf(car) < 0)
                {
					float maxExtraDmg = Mathf.Min(rb.mass * manager.weightToExtraDmgMagnetFactor, manager.maxExtraDmgMagnet);

                    // Full bonus until timeForFullExtraDmgAfterMagnet, then linear falloff to zero
                    // at maxTimeForExtraDmgAfterMagnet. Example: mass 100, factor 2, cap 150 gives
                    // 150; with full at 0.5 s and max at 1.5 s, a hit at 1.0 s gives 75.
                    float extraDmgT = Mathf.Clamp01((timeSinceMagnet - manager.timeForFullExtraDmgAfterMagnet) / (manager.maxTimeForExtraDmgAfterMagnet - manager.timeForFullExtraDmgAfterMagnet));
                    extraDmg = maxExtraDmg * (1f - extraDmgT);

                    affectedCarsSinceMagnet.Add(car);

                }
                else if (player == lastGrabber)
                {
					float extraDmgFactorT = Mathf.Clamp01((timeSinceMagnet - manager.timeForFullExtraDmgAfterMagnet) / (manager.maxTimeForExtraDmgAfterMagnet - manager.timeForFullExtraDmgAfterMagnet));
                    // At the window's start the grabber's damage is cut by base times one minus
                    // dmgReductionMagnetOverSelf, easing to no cut at its end.
                    float dmgFactor = Mathf.Lerp(manager.dmgReductionMagnetOverSelf, 1f, extraDmgFactorT);
                    float baseDmgToReduceSelf = Mathf.Min(rb.mass * manager.weightToExtraDmgMagnetFactor, manager.maxExtraDmgMagnet);

                    extraDmg = -baseDmgToReduceSelf * (1f - dmgFactor);
				}           
            }
        }
		return extraDmg;
    }
   
    /// <summary>
    /// A null player releases. Colliders, the hit list and release time change only when the
    /// grabbed state flips; lastGrabber survives release so the damage window can recognise the
    /// grabber.
    /// </summary>
    public void SetGrabbedByPlayer(LogicPlayer player)
    {
        bool grab = player != null;
        if (grabbed != grab)
        {
            grabbed = grab;
            EnableColliders(!grab);
            affectedCarsSinceMagnet.Clear();

            if (!grabbed)
            {
                timeLastMagnetRelease = Time.time;
            }
        }

        if(player != null)
        {
            lastGrabber = player;
        }
    }

    /// <summary>
    /// A snapshot whose age is below the current interpTimer is ignored; otherwise a new blend
    /// starts, restarting interpTimer, only when the summed deltas exceed TotalAccumDistSqToInterp.
    /// </summary>
    public void StartInterpolating(float time, Vector3 pos, Quaternion rot, Vector3 vel, Vector3 angVel)
    {
        float timeSinceUpdate = Time.time - time;
        if (timeSinceUpdate < interpTimer)
        {
            return;
        }

        float posDeltaSq = (pos - transform.position).sqrMagnitude;
        float velDeltaSq = (vel - rb.velocity).sqrMagnitude;
        float angVelDeltaSq = (angVel - rb.angularVelocity).sqrMagnitude;
        float accumDeltaSq = posDeltaSq + velDeltaSq + angVelDeltaSq;
        float accumDelta = Mathf.Abs(MathUtils.NormalizeAngleDegs(Quaternion.Angle(rot, transform.rotation))) + accumDeltaSq;


        if (accumDelta > TotalAccumDistSqToInterp)
        {
            interpolating = true;
            interpTimer = 0f;
            targetPos = pos;
            targetRot = rot;
            targetVel = vel;
            targetAngVel = angVel;
        }
    }

    /// <summary>
    /// Each step lerps from the current state, not a stored start, with a growing factor; with a
    /// 0.02 s step the factors run 0.16, 0.32 and so on up to 1 at the seventh step, which snaps to
    /// the target and ends the blend.
    /// </summary>
    private void UpdateInterpolation(float dt)
    {
        if (interpolating)
        {
            interpTimer += dt;
            float interp = Mathf.Clamp01(interpTimer / InterpolationTime);
            transform.position = Vector3.Lerp(transform.position, targetPos, interp);
            transform.rotation = Quaternion.Lerp(transform.rotation, targetRot, interp);
            rb.velocity = Vector3.Lerp(rb.velocity, targetVel, interp);
            rb.angularVelocity = Vector3.Lerp(rb.angularVelocity, targetAngVel, interp);
			interpolating = interpTimer < InterpolationTime;
		}
	}

    /// <summary>
    /// Higher priority sorts first, so High against Low returns -1; equal priorities put the older
    /// LastSyncTime first and return zero when times match.
    /// </summary>
    public static int Compare(DynamicObj a, DynamicObj b)
    {
        int aPriority = (int)a.priority;
        int bPriority = (int)b.priority;
        int result = Mathf.Clamp(bPriority - aPriority, -1, 1);

        if (result == 0)
        {
            if(a.lastSyncTime < b.lastSyncTime)
            {
                result = -1;
            }
            else if (a.lastSyncTime > b.lastSyncTime)
            {
                result = 1;
            }
        }

        return result;
    }

}
