/*
 * Extends the base car with race-specific physics: road-aligned gravity, drag from grass, EMP and
 * stick-to-ground zones, an air cushion for landings, crash and explosion handling, response
 * forces after hits against cars and walls, and blending toward online or replay states. Init
 * resolves references, builds the input controllers and registers the car with
 * VehiclesPhysicsSystem. A fixed step runs either entirely through DoFixedUpdate, or split so that
 * DoSequentialThreadedFixedUpdate computes forces into fields and
 * DoSyncSequentialThreadedFixedUpdate later pushes them to the rigidbody. Fields such as velocity,
 * explosionForce, gravityExtraForce and currCarToCarColResponseForce carry results between those
 * stages, and forceUpdateRBVelocity marks a velocity edit that ApplyMultithreadForces must write
 * back. Collision callbacks only set timers and target forces, which later fixed steps fade out.
 */
using System;

using Constants;
using Rand = UnityEngine.Random;

using Shared;
using Shared.Debug;
using Shared.DebugInfo;
using Shared.Inputs;
using Shared.Inputs.Rewired;
using Shared.Maths;
using Shared.Vehicle;

using UnityEngine;

namespace Vehicle
{
    public class RaceCar : Car
    {
        /// <summary>
        /// Per-quantity blending state: interpolating says a blend is running, timer counts seconds
        /// into it, targetTime is its length and target is the value being approached. The struct
        /// constraint lets the constructors build a default target with new T().
        /// </summary>
        [System.Serializable]
        public struct InterpolationState<T> where T : struct
        {
            public bool interpolating;
            public float timer;
            public float targetTime;
            public T target;

            /// <summary>
            /// Builds an idle interpolator whose timer and targetTime are zero and whose target is
            /// the default value, which CheckInterpolationFromReplay* replaces before any blend
            /// starts.
            /// </summary>
            public InterpolationState(bool interpolating)
            {
                this.interpolating = interpolating;
                this.timer = 0.0f;
                this.targetTime = 0.0f;
                this.target = new T();
            }

            public InterpolationState(bool interpolating, float targetTime, T target)
            {
                this.interpolating = interpolating;
                this.timer = 0.0f;
                this.targetTime = targetTime;
                this.target = target;
            }
        }

        public struct DebugCollisionInfo
        {
            public Vector3 pos;
            public Vector3 normal;
            public Vector3 relVel;
            public Collider vehicleCol;
            public Collider otherCol;
            public Vector3 extraForceApplied;
        }

        public delegate void RaceCarDelegate(RaceCar car);
        /// <summary>
        /// seedBeforeCrashAnim is the crash animation random seed read before PickCrashAnimation
        /// runs, so a listener can pass it to ForceStartCrash and get the same animation choice.
        /// </summary>
        public delegate void RaceCarCrashDelegate(RaceCar car, Vector3 crashPoint, float damage, DamageType damageType, ulong seedBeforeCrashAnim);

        public const string GrassGroundTag = "GrassGround";
        /// <summary>
        /// UpdateInteractiveElemDriving compares each wheel's ground raycast collider against this
        /// tag to find the interactive element under the car.
        /// </summary>
        public const string InteractiveElemTag = "InteractiveElem";

        /// <summary>
        /// Scale factors for the debug arrows; gravity is an acceleration and is drawn at full
        /// length, while gravityExtraForce is mass-scaled and is shrunk to keep the arrow readable.
        /// </summary>
        private const float GravityForceFactor = 1.0f;
        private const float GravityExtraForceFactor = 0.01f;

        /// <summary>
        /// UpdateVehicleColLayer reads normalCols[0].layer as the current state of the whole group,
        /// so a fixed step needs at least one entry; StartStickingCarToTheGround deactivates all of
        /// these in favour of stickToGroundCols.
        /// </summary>
        [Header("Collisions")] public GameObject[] normalCols;
        public GameObject[] stickToGroundCols;
        public PhysicMaterial crashingCarPhysicMat;

        public bool DebugRenderCollisions;

        /// <summary>
        /// A car-to-car hit counts as a rear hit when the averaged contact point lies more than
        /// this distance behind the car origin on local z, e.g. local z of -2 gives 2 &gt; 1.5.
        /// </summary>
        [Header("Car-to-Car Collisions")]
        public float distBehindToConsiderBackHit = 1.5f;

        /// <summary>
        /// Grace period in seconds: stick-to-ground mode survives this long after the car leaves
        /// its trigger, and the landing boost in ApplyExternalForces fades to zero over the same
        /// time.
        /// </summary>
        public const float timeToKeepStickToGroundBehaviour = 0.2f;
        /// <summary>
        /// Used both ways in UpdateMustStickToGround: time grounded before the stick colliders move
        /// to the no-ground layer, and time in the air (timeJumping) before they move back.
        /// </summary>
        [Header("Stuck To Ground Stuff")]
        public float timeGroundedToRemoveCollisions = 1.0f;

        public const float maxCushionVelDamping = 5.0f;
        /// <summary>
        /// GetRoadGravityT fades road gravity linearly between these two airborne times; with 1 and
        /// 2 s, 1.5 s in the air gives a factor of 0.5.
        /// </summary>
        [Header("Physics")]
        public float timeInAirToStartSwappingToDefaultGravity = 1.0f;
        public float timeInAirToFullySwapToDefaultGravity = 2.0f;
        public float speedToFullyApplyRoadGravityKmh = 70.0f;
        public float speedToNotApplyAnyRoadGravityKmh = 30.0f;
        public float extraGravityFactorWhenSlowOnSlopes = 10.0f;
        /// <summary>
        /// Fractions of world-down gravity, projected on the car's forward and right axes, that
        /// UpdateGravity re-adds as gravityExtraForce; positive Z is the case where gravity pulls
        /// toward the nose, i.e. pointing downhill.
        /// </summary>
        public float gravityFactorPositiveZ = 0.3f;
        public float gravityFactorNegativeZ = 0.1f;
        public float gravityFactorX = 0.2f;
        /// <summary>
        /// While no wheel touches the ground, UpdateGravity replaces the road-gravity factor with
        /// one that falls linearly from 1 at takeoff to 0 after this many seconds.
        /// </summary>
        public float timeInTheAirToRevertToNormalGravity = 0.5f;

        /// <summary>
        /// Hysteresis for UpdateVehicleColLayer: the body colliders leave the ground-colliding
        /// layer after this long in the air and only return once grounded for
        /// timeGroundedToReenableGroundColsAfterJump.
        /// </summary>
        [Header("Air Cushion")]
        public float timeInAirToDisableGroundCols = 0.5f;
        public float timeGroundedToReenableGroundColsAfterJump = 0.2f;

        /// <summary>
        /// Air cushion shaping used in UpdateLinearDrag: the cushion grows with time in the air, is
        /// full below heightForMaxCushion and gone above heightForNoCushion, and scales with
        /// falling speed between velYForNoCushion and velYForMaxCushion.
        /// </summary>
        public float timeInAirForMaxCushion = 0.3f;
        public float heightForNoCushion = 20.0f;
        public float heightForMaxCushion = 5.0f;
        public float velYForNoCushion = 5.0f;
        public float velYForMaxCushion = 50.0f;
        /// <summary>
        /// Higher values keep more cushion when the car moves fast horizontally relative to its
        /// fall speed; the ratio is squared before use.
        /// </summary>
        public const float velXZFactorToDecreaseCushion = 3.5f;

        /// <summary>
        /// Blend thresholds per quantity: a difference above the max snaps at once, a difference
        /// below dontInterpolateDiffFactor times the max starts no blend. With interpMaxDiffPos 1
        /// and factor 0.1, a 0.05 gap is ignored, 0.5 blends and 1.5 snaps.
        /// </summary>
        [Header("Interpolation")]
        public float interpMaxDiffPos = 1.0f;
        public float interpMaxDiffRotDegs = 10.0f;
        public float interpMaxDiffVel = 5.0f;
        public float interpMaxDiffAngVelDegs = 20.0f;
        public float dontInterpolateDiffFactor = 0.1f;

        /// <summary>
        /// Length in seconds of every blend started by the CheckInterpolationFromReplay* methods,
        /// for online cars as well as replays.
        /// </summary>
        public float replayInterpolationTime = 0.2f;

        /// <summary>
        /// After StartEMPSlowDown, the linear drag factors are multiplied by empEffectDragFactor
        /// for empEffectDuration seconds unless the car is crashing.
        /// </summary>
        [Header("Misc")]
        public float empEffectDuration = 1.0f;
        public float empEffectDragFactor = 100.0f;

        /// <summary>
        /// Overwritten in Init with the magnitude of the project's vertical gravity.
        /// </summary>
        private float defaultGravity = 9.8f;
        /// <summary>
        /// Cap on velocity along gravityUp while stuck to the ground; StartStickingCarToTheGround
        /// takes it from the trigger.
        /// </summary>
        private float maxSpeedGravityUp = 5.0f;

        /// <summary>
        /// Computed by UpdateGravity and applied in ApplyMultithreadForces, so it carries a value
        /// from the compute stage to the rigidbody stage.
        /// </summary>
        private Vector3 gravityExtraForce = new Vector3(0, 0, 0);
        /// <summary>
        /// Upward push from UpdateMustStickToGround, kept for the gravity gizmo.
        /// </summary>
        private Vector3 gravityUpForce = new Vector3(0, 0, 0);

        // Crash variables
        protected bool inCrash;
        protected float timeInCrash;

        /// <summary>
        /// Starts large so the wall-recovery window counts as expired until HandleCarToEnvCollision
        /// resets it to zero on a sidewall hit.
        /// </summary>
        protected float timeApplyingSideWallForce = 1000.0f;
        /// <summary>
        /// Set by HandleCarToEnvCollision on sidewall hits and read by
        /// UpdateRestoreDirectionAfterCrash for the push away from the wall and the forward push.
        /// </summary>
        protected float crashSideWallMinSpeed;
        protected float crashSideWallFwdForce;
        protected Vector3 crashSideWallForce = new Vector3(0, 0, 0);

        /// <summary>
        /// Local-space center of mass used while inCrash, computed once in Init by
        /// CalculateCrashCenterOfMass.
        /// </summary>
        protected Vector3 crashCenterOfMass;
        protected RaycastHit gravityHitInfo;
        /// <summary>
        /// Created in Init; ApplyMultithreadForces calls it on every step, so Init must have run
        /// before the first fixed update.
        /// </summary>
        protected CrashAnimController crashAnimController;

        // For keeping track of other car colisions
        protected float timeAfterCarToCarCol;
        /// <summary>
        /// Car-to-car response: timeAfterCarToCarCol counts seconds since the last applied hit and
        /// the stored force fades linearly over timeToApplyCarToCarCollisionForce;
        /// carToCarSidewaysFactor scales rear sideways grip meanwhile, and
        /// currCarToCarColResponseForce is this step's faded amount.
        /// </summary>
        protected float timeToApplyCarToCarCollisionForce = 1.0f;
        protected Vector3 carToCarResponseForce = new Vector3(0, 0, 0);
        protected Vector3 localCarToCarForcePoint = new Vector3(0, 0, 0);
        protected float carToCarSidewaysFactor = 1.0f;
        protected Vector3 currCarToCarColResponseForce = new Vector3(0, 0, 0);

        /// <summary>
        /// Material of the first body collider, captured in Init and put back by
        /// ResetPhysicMaterials after a crash.
        /// </summary>
        protected PhysicMaterial normalColsPhysicMat;

        /// <summary>
        /// explosionTimer counts down the seconds left; applyExplosionForces stays true while it is
        /// positive.
        /// </summary>
        protected float explosionTimer;
        protected bool applyExplosionForces;

        /// <summary>
        /// ApplyExternalForces applies landingBoostForce as a fading impulse while
        /// timeSinceLastLandingBoost is below timeToKeepStickToGroundBehaviour.
        /// </summary>
        protected float timeSinceLastLandingBoost;
        protected Vector3 landingBoostForce = new Vector3(0, 0, 0);

        /// <summary>
        /// Defaults only; StartFlippingAnimation overwrites all of these except the timer, which it
        /// resets.
        /// </summary>
        protected bool inFlippingAnim;
        protected float flippingTimer;
        protected float flippingAnimDuration = 0.75f;
        protected float flippingAnimVelUp = 20.0f;
        protected float flippingAnimTimeToStopGoingUp = 0.1f;
        protected float flippingAnimTimeForFullGrav = 1.0f;
        protected Vector3 flippingGrav = new Vector3(0, -9.8f, 0);

        /// <summary>
        /// Set when a step edits the cached velocity directly (air cushion, flipping);
        /// ApplyMultithreadForces then writes it into the rigidbody once and clears the flag.
        /// </summary>
        protected bool forceUpdateRBVelocity;
        /// <summary>
        /// Recomputed from zero each step by UpdateRestoreDirectionAfterCrash and applied by
        /// ApplyMultithreadForces.
        /// </summary>
        protected Vector3 currOffSidewallForce = new Vector3(0, 0, 0);
        protected Vector3 currOffSidewallTorque = new Vector3(0, 0, 0);

        /// <summary>
        /// The total* pair is the strongest explosion still active; explosionForce and
        /// explosionTorque are this step's share, cleared in CacheMultithreadAttribs and set by
        /// UpdateExplosionForces.
        /// </summary>
        protected Vector3 totalExplosionForce = new Vector3(0, 0, 0);
        protected Vector3 totalExplosionTorque = new Vector3(0, 0, 0);
        protected Vector3 explosionForce = new Vector3(0, 0, 0);
        protected Vector3 explosionTorque = new Vector3(0, 0, 0);

        /// <summary>
        /// Starts at MaxValue so the EMP drag is inactive; adding dt keeps it far above
        /// empEffectDuration until StartEMPSlowDown sets it to zero.
        /// </summary>
        protected float empTimer = float.MaxValue;

        /// <summary>
        /// Layer indices resolved by name in Init; LayerMask.NameToLayer gives -1 for a name that
        /// does not exist.
        /// </summary>
        protected int vehicleLayer;
        protected int vehiclePartsLayer;
        protected int wheelsLayer;
        protected int vehicleNoGroundCollisionsLayer;

        /// <summary>
        /// One blend state each for position, rotation, velocity and angular velocity, all idle
        /// until the first gap above the minimum threshold.
        /// </summary>
        protected InterpolationState<Vector3> positionInterpolator = new InterpolationState<Vector3>(false);
        protected InterpolationState<Quaternion> rotationInterpolator = new InterpolationState<Quaternion>(false);
        protected InterpolationState<Vector3> velocityInterpolator = new InterpolationState<Vector3>(false);
        protected InterpolationState<Vector3> angularVelInterpolator = new InterpolationState<Vector3>(false);

        /// <summary>
        /// Sum of forces passed to ApplyExternalInteractiveElemForce since the last
        /// UpdateInteractiveElemDriving, kept only for the debug arrow.
        /// </summary>
        private Vector3 externalElemForce = new Vector3(0, 0, 0);

        // References
        private VehiclesPhysicsSystem system;
        private RaceCarDestruction destructionCtrl;
        private LogicPlayer player;
        private AIPlayer aiPlayer;
        private VehicleEffectsController vfxController;
        private STC2.GrassManager grassMgr;
        private RaceManager raceMgr;
        private CameraManager cameraMgr;
        private AIInputController aiInputController;
        private bool controlledByAI;
        /// <summary>
        /// Non-null while the car is in stick-to-ground mode; MustStickToGround tests exactly this.
        /// </summary>
        private StuckToGroundTrigger stuckToGroundTrigger;
        /// <summary>
        /// Seconds of grace left outside the trigger before StopStickingCarToTheGround runs.
        /// </summary>
        private float stickToGroundTimer;
        private bool disableCollisionsWhenGrounded;
        /// <summary>
        /// Recomputed in UpdateLinearDrag each step; stays zero when no grass manager exists.
        /// </summary>
        private int numWheelsInGrass;
        /// <summary>
        /// True on a step where UpdateMustStickToGround pushed the car back above the ground, which
        /// skips the upward speed cap for that step.
        /// </summary>
        private bool wheelsUnderGround;

        /// <summary>
        /// ForceAIControl and DebugSwitchAI route input through the AI controller while
        /// inputController itself stays in place, so switching back restores the previous source.
        /// </summary>
        public override BaseCarInputController InputController
        {
            get
            {
                if (controlledByAI)
                { return aiInputController; }

                return inputController;
            }
        }

        public GenericInputController GenericInputController
        {
            get { return inputController as GenericInputController; }
        }

        public VehiclesPhysicsSystem System { get { return system; } }
        public RaceCarDestruction DestructionController { get { return destructionCtrl; } }
        public LogicPlayer Player { get { return player; } }
        public AIPlayer AIPlayer { get { return aiPlayer; } }
        public VehicleEffectsController VFXController { get { return vfxController; } }
        public bool MustStickToGround { get { return stuckToGroundTrigger != null; } }
        public StuckToGroundTrigger StickToGroundTrigger { get { return stuckToGroundTrigger; } }
        public float MaxSpeedGravityUp { get { return maxSpeedGravityUp; } }

        /// <summary>
        /// Throttle and the four getters below report neutral input while crashing or before a
        /// controller exists; they read through InputController, so an AI override applies to them
        /// too.
        /// </summary>
        public override float Throttle
        {
            get
            {
                if (inputController == null || inCrash)
                    return 0.0f;
                else
                return InputController.Throttle;
            }
        }

        public override float Brake
        {
            get
            {
                if (inputController == null || inCrash)
                    return 0.0f;
                else
                    return InputController.Brake;
            }
        }

        public override float Steer
        {
            get
            {
                if (inputController == null || inCrash)
                    return 0.0f;
                else
                    return InputController.Steering;
            }
        }
        public override bool Handbrake
        {
            get
            {
                if (inputController == null || inCrash)
                    return false;
                else
                    return InputController.HandBrake;
            }
        }
        public override bool TriggerBoost
        {
            get
            {
                if (inputController == null || inCrash)
                    return false;
                else
                    return InputController.TriggerPowerUp;
            }
        }

        public int VehicleLayer { get { return vehicleLayer; } }
        public int VehiclePartsLayer { get { return vehiclePartsLayer; } }
        public int WheelsLayer { get { return wheelsLayer; } }
        public int VehicleNoGroundCollisionsLayer { get { return vehicleNoGroundCollisionsLayer; } }

        public int NumWheelsInGrass { get { return numWheelsInGrass; } }

        public bool InCrash { get { return inCrash; } }
        public float TimeInCrash { get { return timeInCrash; } }
        public CrashAnimController CrashAnimCtrl { get { return crashAnimController; } }
        public bool ApplyExplosionForces { get { return applyExplosionForces; } }
        public float ExplosionTimer { get { return explosionTimer; } }

        public bool InFlippingAnim { get { return inFlippingAnim; } }
        public Vector3 FlippingGrav { get { return flippingGrav; } }

        /// <summary>
        /// Set by FinishedSequentialThreadedFixedUpdate once the threaded step for this car ends,
        /// even when it threw.
        /// </summary>
        public bool FinishedMultithreadUpdate
        {
            get { return finishedMultithreadUpdate; }
            set { finishedMultithreadUpdate = value; }
        }

        /// <summary>
        /// Both suspension timings come from the shared VehicleManager physics parameters, so every
        /// car uses the same values.
        /// </summary>
        public override float TimeInAirToRemoveSuspensionForces { get {
            return VehicleManager.Instance.physicsParams.timeInAirToRemoveSuspensionForces;
        } }

        public override float SuspensionTimeGroundedToAllowDownwardsForce { get {
            return VehicleManager.Instance.physicsParams.suspensionTimeGroundedToAllowDownwardsForce;
        } }

        /// <summary>
        /// The collision gizmos draw only in play mode with the debug flag set, while the gravity
        /// arrows draw in the editor as well.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (Application.isPlaying && DebugRenderCollisions)
            {
                DrawDebugCollisionsGizmos();
            }

            DrawGravityGizmos();
        }

        public event RaceCarDelegate CarBoosted;
        public event RaceCarDelegate CarAffectedByExplosion;
        public event RaceCarCrashDelegate CarStartedCrash;

        /// <summary>
        /// Arrow scales differ because gravity is an acceleration and the other two are forces in
        /// newtons: 1000 N of element force draws as a 2 m arrow.
        /// </summary>
        protected override void DebugRenderPhysicsForces()
        {
            base.DebugRenderPhysicsForces();
            Vector3 position = this.transform.position;
            DrawHelper.DrawArrow(position, position + gravity * GravityForceFactor, new Color(1, 0.2f, 0.75f, 1));
            DrawHelper.DrawArrow(position, position + gravityExtraForce * GravityExtraForceFactor, new Color(0.2f, 0.8f, 0.95f, 1));
            DrawHelper.DrawArrow(position, position + externalElemForce * 0.002f, new Color(1, 0.5f, 0.1f, 1));
        }

        private void DrawGravityGizmos()
        {
            Vector3 position = this.transform.position;

            Gizmos.color = new Color(1, 0.2f, 0.75f, 1);
            Utils.DrawGizmosArrow(position, position + gravity * GravityForceFactor, 0.2f);

            Gizmos.color = new Color(0.2f, 0.8f, 0.95f, 1);
            Utils.DrawGizmosArrow(position, position + gravityExtraForce * 0.01f * 1.0f, 0.2f);

            Gizmos.color = new Color(1.0f, 0.6f, 0.0f, 1.0f);
            Utils.DrawGizmosArrow(position, position + gravityUpForce * 0.01f, 0.2f);
        }


        /// <summary>
        /// With forceInit false an initialized car returns at once. References come first because
        /// ApplyUpgrades changes player and destructionCtrl values, the layer indices are resolved
        /// before anything reads them, and registration with the physics system is the last step.
        /// </summary>
        public void Init(bool forceInit, int index, PlayerSetupInfo playerSetup)
        {
            if (!forceInit && this.Initialized)
            {
                return;
            }

            system = ObjectTracker.GetObject<VehiclesPhysicsSystem>();

            // Init references
            destructionCtrl = GetComponentInChildren<RaceCarDestruction>(true);

            player = GetComponent<LogicPlayer>();
            aiPlayer = GetComponent<AIPlayer>();
            vfxController = GetComponentInChildren<VehicleEffectsController>(true);
            grassMgr = GameObject.FindObjectOfType<STC2.GrassManager>();
            raceMgr = GameObject.FindObjectOfType<RaceManager>();
            cameraMgr = GameObject.FindObjectOfType<CameraManager>();

            // The saved material comes from the first body collider, or from the first stick
            // collider if no body colliders are set.
            if (normalCols != null && normalCols.Length > 0)
            {
                
                Collider col = normalCols[0].GetComponent<Collider>();
                if (col != null)
                {
                    normalColsPhysicMat = col.material;
                }
            }
            else if (stickToGroundCols != null && stickToGroundCols.Length > 0)
            {
                Collider col = stickToGroundCols[0].GetComponent<Collider>();
                if (col != null)
                {
                    normalColsPhysicMat = col.material;
                }
            }

            // Physics.gravity.y of -9.81 gives 9.81, which UpdateGravity then points along the
            // road.
            defaultGravity = Mathf.Abs(Physics.gravity.y);

            // inputController is assigned before base.Init, and upgrades are applied only after
            // it, when engine, gearbox and tyre settings can be scaled.
            inputController = CreateInputController(playerSetup);
            base.Init(forceInit);

            // Apply vehicle upgrades
            if (playerSetup.vehicleInfo.upgradesInfo != null)
            {
                ApplyUpgrades(playerSetup.vehicleInfo);
            }

            vehicleLayer = LayerMask.NameToLayer("Vehicles");
            vehiclePartsLayer = LayerMask.NameToLayer("VehicleParts");
            wheelsLayer = LayerMask.NameToLayer("Wheels");
            vehicleNoGroundCollisionsLayer = LayerMask.NameToLayer("VehicleNoGroundCollisions");

            player.Init(index);
            aiPlayer.Init(this, playerSetup);
            destructionCtrl.InitDamageLogic(this);

            CalculateCrashCenterOfMass();
            crashAnimController = new CrashAnimController(this);

            system.RegisterCar(this);
        }

        /// <summary>
        /// Sets timeAfterCarToCarCol equal to the response time and timeApplyingSideWallForce to
        /// the full wall window, so any pending collision response and friction change count as
        /// expired after a reset.
        /// </summary>
        public override void ResetCar()
        {
            base.ResetCar();

            CarToCarCollisionInfo carToCarColInfo = VehicleManager.Instance.carToCarColInfo;
            CarToEnvCollisionInfo carToEnvColInfo = VehicleManager.Instance.carToEnvColInfo;

            timeAfterCarToCarCol = carToCarColInfo.timeToApplyCarToCarCollisionForce;
            timeToApplyCarToCarCollisionForce = carToCarColInfo.timeToApplyCarToCarCollisionForce;
            timeApplyingSideWallForce = carToEnvColInfo.timeToApplySideWallForceAfterCrash;

            inCrash = false;
            timeInCrash = 0.0f;

            player.ResetCar();

            if (vfxController != null)
            {
                vfxController.StopAllEffects();
            }
        }

        /// <summary>
        /// The AI controller always exists, since UpdateInputs keeps it updated for non-AI cars and
        /// InputController can switch to it. Unlisted input types get a GenericInputController; for
        /// Replay no controller is created here and null is returned.
        /// </summary>
        protected BaseCarInputController CreateInputController(PlayerSetupInfo playerSetup)
        {
            // Create first the ai controller cause the player one stores a
            // reference to it :S
            aiInputController = new AIInputController(this);

            BaseCarInputController newController = null;
            inputType = playerSetup.inputType;

            switch (inputType)
            {
                default:
                    newController = new GenericInputController(this, inputType, playerSetup.rewiredPlayer);
                    break;
                case InputType.AI:
                    newController = aiInputController;
                    break;
                case InputType.Online:
                    newController = new OnlineInputController(this);
                    break;
                case InputType.Replay:
                    break;
            }

            return newController;
        }

        /// <summary>
        /// Only a car currently driven by the AI controller is switched; the AI controller object
        /// stays referenced by aiInputController.
        /// </summary>
        public void SwapAIInputsForOnlineInputs(Online.OnlinePlayerController playerCtrl)
        {
            if (inputController.Type == InputType.AI)
            {
                OnlineInputController newInputCtrl = new OnlineInputController(this);
                newInputCtrl.SetOnlinePlayerController(playerCtrl);
                inputController = newInputCtrl;
            }
        }

        /// <summary>
        /// Each spring is sized so the static load on its wheel compresses it by distDampingSpring.
        /// With mass 1200, front share 0.55, suspension travel 0.3 and rest factor 0.5: front
        /// weight 660, per wheel 330, distance 0.15, spring 330*9.81/0.15 ≈ 21582 N/m. The rest
        /// factor must stay below 1 and max above min, or the rate divides by zero.
        /// </summary>
        protected override WheelSim CreateAndConfigureWheelSim(GameObject gameObj, bool isFrontWheel, WheelVisualInfo wheelInfo,
            out float wheelRadius)
        {
            RaceWheelSim wheelCol = gameObj.AddComponent(typeof(RaceWheelSim)) as RaceWheelSim;

            // upperPos takes the minimum suspension position and lowerPos the maximum.
            wheelCol.suspensionSpring.upperPos = suspensionMinPos;
            wheelCol.suspensionSpring.lowerPos = suspensionMaxPos;

            wheelCol.wheelPhysicsMat = wheelsPhysicMat;

            if (raceMgr != null)
            {
                wheelCol.Road = raceMgr.road;
            }

            // Physics parameters
            float weightOnFrontWheels = suspensionWeightDistributionFront * this.mass;
            float weightOnRearWheels = (1.0f - suspensionWeightDistributionFront) * this.mass;

            float g = Physics.gravity.magnitude;
            float distDampingSpring = (1.0f - defaultSuspensionRestPosFactor) *
                (suspensionMaxPos - suspensionMinPos);

            float frontSpringRate = (weightOnFrontWheels * 0.5f) * g / distDampingSpring;
            float rearSpringRate = (weightOnRearWheels * 0.5f) * g / distDampingSpring;

            SuspensionDesc suspensionDesc = wheelCol.suspensionSpring;

            if (isFrontWheel)
            {
                suspensionDesc.spring = frontSpringRate;
                suspensionDesc.carMassOnSpring = 0.5f * weightOnFrontWheels;
            }
            else
            {
                suspensionDesc.spring = rearSpringRate;
                suspensionDesc.carMassOnSpring = 0.5f * weightOnRearWheels;
            }

            suspensionDesc.damper = suspensionDamper;
            wheelCol.suspensionSpring = suspensionDesc;

            wheelCol.sidewaysFriction = sidewaysWheelFrictionCurve;
            wheelCol.forwardFriction = forwardWheelFrictionCurve;

            // The wheel radius is half the world-space height of the first Renderer under the
            // wheel graphic, so each wheel graphic needs one.
            Renderer renderer = wheelInfo.wheel.GetComponentInChildren<Renderer>();
            wheelRadius = renderer.bounds.size.y * 0.5f;
            wheelCol.radius = wheelRadius;
            // wheelsMassProportion is the share of the car's mass in all four wheels together,
            // split evenly per wheel.
            wheelCol.wheelMass = (mass * wheelsMassProportion) * 0.25f;
            wheelCol.Init();

            return wheelCol;
        }

        /// <summary>
        /// Takes the first body collider whose object name starts with "Lower" and uses the center
        /// of its world bounds in car-local space; without one, the real center of mass is used.
        /// Bounds are world-aligned, so the result depends on the car's pose when Init runs.
        /// </summary>
        protected void CalculateCrashCenterOfMass()
        {
            Collider col = null;
            int i;
            for (i = 0; (col == null) && (i < normalCols.Length); ++i)
            {
                GameObject obj = normalCols[i];

                if (obj.name.StartsWith("Lower"))
                {
                    col = obj.GetComponent<Collider>();
                }
            }

            if (col != null)
            {
                Vector3 colCenterWorldPos = col.bounds.center;

                crashCenterOfMass = this.transform.InverseTransformPoint(colCenterWorldPos);
            }
            else
            {
                crashCenterOfMass = this.realCenterOfMass;
            }
        }

        /// <summary>
        /// Engine power, gearbox values, boost drift times, weight and toughness add to the base
        /// values, while tyre slips and boost forces are multiplied. Max RPM keeps at least 1000
        /// above min: min 1000, max 6000 and extraRevs -5500 give 500, raised to 2000.
        /// </summary>
        private void ApplyUpgrades(VehicleSetupInfo vehicleSetupInfo)
        {
            if (vehicleSetupInfo == null || vehicleSetupInfo.upgradesInfo == null)
            {
                return;
            }

            VehicleInfo vehicleInfo = VehicleManager.Instance.GetVehicleInfo(vehicleSetupInfo.vehicleId);

            if (vehicleInfo == null)
            {
                return;
            }

            VehicleUpgradeModifiers vehicleModifiers = vehicleInfo.GetAccumulatedUpgradeModifiers(vehicleSetupInfo.upgradesInfo);

            engine.torqueMultiplier += vehicleModifiers.enginePower;
            engine.maxEngineRPM = Mathf.Max(engine.minEngineRPM + 1000.0f, engine.maxEngineRPM + vehicleModifiers.engineExtraRevs);

            tyreConfig.forwardAsymptoteSlip *= vehicleModifiers.tyreForwardEfficiency;
            tyreConfig.forwardExtremumSlip *= vehicleModifiers.tyreForwardEfficiency;
            tyreConfig.sidewaysAsymptoteSlip *= vehicleModifiers.tyreSidewaysEfficiency;
            tyreConfig.sidewaysExtremumSlip *= vehicleModifiers.tyreSidewaysEfficiency;

            player.boostForceTier1 *= vehicleModifiers.boostForceFactor;
            player.boostForceTier2 *= vehicleModifiers.boostForceFactor;
            player.boostForceTier3 *= vehicleModifiers.boostForceFactor;
            player.normalBoostForce *= vehicleModifiers.boostForceFactor;
            player.timeDriftingForBoostTier1 += vehicleModifiers.extraDriftSecsForBoost;
            player.timeDriftingForBoostTier2 += vehicleModifiers.extraDriftSecsForBoost;
            player.timeDriftingForBoostTier3 += vehicleModifiers.extraDriftSecsForBoost;

            gearbox.transmissionEfficiency += vehicleModifiers.gearboxEfficiency;
            gearbox.gearChangeTime += vehicleModifiers.gearboxExtraChangeTime;

            // Mass goes into both the car's own mass, used by the force formulas, and the
            // rigidbody, so the two stay equal.
            mass += vehicleModifiers.extraWeight;
            rb.mass += vehicleModifiers.extraWeight;

            timeDriftingForFullDriftingAngVel += vehicleModifiers.extraTimeDriftingForFullDriftingAngVel;

            destructionCtrl.toughnessFactor += vehicleModifiers.extraToughness;
        }

        protected override void DoUpdate(float dt)
        {
            base.DoUpdate(dt);

            // Runs every frame: brake visuals and the crash timer that forces a respawn.
            UpdateBrakesVisuals();

            // Handle crash
            if (inCrash)
            {
                UpdateCrash(dt);
            }
        }

        // Unity FixedUpdate calls this method

        public override void DoFixedUpdate(float dt)
        {
            // Single-thread order: Prepare must come first because it reads the rigidbody into the
            // cached fields and clears the explosion share, and ApplyMultithreadForces then pushes
            // everything computed before it to the rigidbody.
            PrepareVariablesFixedUpdate(dt);
            UpdateEngineAndGearbox(dt);
            UpdateCarPhysicsParameters(dt);
            ApplyCarForces(dt);
            UpdateStickToGround(dt);
            UpdateInterpolation(dt);
            ApplyMultithreadForces(dt);

            SyncTriggerEvents();
        }

        protected override void DoCollisionEnter(Collision collision)
        {
            base.DoCollisionEnter(collision);

            // A hit counts as car-to-car when the other body has a rigidbody with a Car; with no
            // rigidbody it is environment; any other rigidbody only feeds the damage logic.
            if (IsCarToCarCollision(collision))
            {
                HandleCarToCarCollision(collision);
                destructionCtrl.DoCollisionCarToCar(collision);
            }
            else if (IsCarToEnvCollision(collision))
            {
                HandleCarToEnvCollision(collision);
                destructionCtrl.DoCollisionWithEnvironment(collision);
            }
            else
            {
                destructionCtrl.DoCollisionWithEnvironment(collision);
            }
        }

        protected override void DoCollisionStay(Collision collision)
        {
            base.DoCollisionStay(collision);
        }

        public static void DoSequentialThreadedFixedUpdate(object obj)
        {
            // Runs with the car passed as obj and uses the cached deltaTime. It leaves out the
            // ground query and UpdateVehicleColLayer, which changes GameObject layers and is
            // called from ApplyMultithreadForces instead.
            RaceCar ctrl = (RaceCar)obj;
            float dt = ctrl.deltaTime;
            ctrl.UpdateCarPhysicsParametersMultithread(dt);
            ctrl.ApplyCarForces(dt);
        }

        public static void FinishedSequentialThreadedFixedUpdate(object obj, System.Exception e)
        {
            RaceCar ctrl = (RaceCar)obj;
            // The car is marked finished even when the threaded step threw, so the caller can
            // continue; the exception is only logged.
            ctrl.finishedMultithreadUpdate = true;

            if (e != null)
            {
                Debug.LogWarningFormat("Error doing threaded sequential update: {0}", e.ToString());
            }
        }

        public virtual void DoSyncSequentialThreadedFixedUpdate(float dt)
        {
            // Runs after the threaded step: forces are applied first, then triggers,
            // stick-to-ground and interpolation, which in DoFixedUpdate instead run before
            // ApplyMultithreadForces.
            ApplyMultithreadForces(dt);
            SyncTriggerEvents();
            UpdateStickToGround(dt);
            UpdateInterpolation(dt);
        }

        public virtual void PrepareVariablesFixedUpdate(float dt)
        {
            CacheMultithreadAttribs(dt);
            forceUpdateRBVelocity = false;

            // Acceleration is a finite difference over one step: 20 to 20.5 m/s with dt 0.02 gives
            // 25 m/s², so dt must be above zero.
            angularVelocity = rb.angularVelocity;
            angularVelIniTick = angularVelocity;
            velocity = rb.velocity;
            acceleration = (velocity - lastVel) * (1.0f / dt);
            lastVel = velocity;
            relativeVelocity = transform.InverseTransformDirection(velocity);

            // gravityUp comes from the gravity of the previous step, since UpdateGravity runs
            // later in the step.
            gravityUp = -gravity.normalized;

            // Calculate speed "on the ground" (we don't want to count the jump heights)
            float velUp = Vector3.Dot(velocity, gravityUp);
            // The component along gravityUp is removed so jumps do not count as speed: velocity
            // (10, 5, 0) with up (0, 1, 0) gives a groundSpeed of 10.
            Vector3 groundVel = velocity - velUp * gravityUp;
            groundSpeed = groundVel.magnitude;
        }

        public override void CacheMultithreadAttribs(float dt)
        {
            base.CacheMultithreadAttribs(dt);
            // Cleared every step so an explosion only pushes on steps where UpdateExplosionForces
            // sets a new share.
            explosionForce = new Vector3(0, 0, 0);
            explosionTorque = new Vector3(0, 0, 0);
        }

        public virtual void UpdateEngineAndGearbox(float dt)
        {
            engine.Update(dt);
            gearbox.Update(dt);
        }

        public virtual void UpdateCarPhysicsParameters(float dt)
        {
            // The ground query runs first because UpdateGravity reads groundNormal.
            CalculateGroundPositionAndNormal(dt);
            UpdateGravity(dt);
            UpdateLinearDrag(dt, this.relativeVelocity);
            UpdateAngularDrag(dt); // If we are on the air
            base.UpdateWheelsFriction(dt, relativeVelocity);
            base.UpdateDriftingSystem(dt, relativeVelocity);
            UpdateVehicleColLayer();
        }

        public virtual void UpdateCarPhysicsParametersMultithread(float dt)
        {
            UpdateGravity(dt);
            UpdateLinearDrag(dt, this.relativeVelocity);
            UpdateAngularDrag(dt); // If we are on the air
            base.UpdateWheelsFriction(dt, relativeVelocity);
            base.UpdateDriftingSystem(dt, relativeVelocity);
        }

        public virtual void ApplyCarForces(float dt)
        {
            base.ApplySteering(dt, relativeVelocity);
            base.ApplyThrottle(dt, relativeVelocity);
            UpdateExplosionForces(dt);
            UpdateRestoreDirectionAfterCrash(dt);
            UpdateCarToCarCollisionResponse(dt);
            UpdateFlipping(dt);
        }

        public override void ApplyMultithreadForces(float dt)
        {
            // Writes back velocity that the air cushion or the flip edited, once, before the base
            // forces are added.
            if (forceUpdateRBVelocity)
            {
                forceUpdateRBVelocity = false;
                rb.velocity = velocity;
            }

            base.ApplyMultithreadForces(dt);

            rb.AddForce(explosionForce);
            rb.AddRelativeTorque(explosionTorque);

            // Forces under 0.1 N (squared magnitude 0.01) are skipped.
            if(gravityExtraForce.sqrMagnitude > 0.01f)
            {
                rb.AddForce(gravityExtraForce, ForceMode.Force);
            }

            if(currCarToCarColResponseForce.sqrMagnitude > 0.01f)
            {
                Vector3 carColForceWorldPt = transform.TransformPoint(localCarToCarForcePoint);
                rb.AddForceAtPosition(currCarToCarColResponseForce, carColForceWorldPt,
                    ForceMode.Force);
            }

            if (currOffSidewallForce.sqrMagnitude > 0.01f)
            {
                rb.AddForce(currOffSidewallForce, ForceMode.Force);
                rb.AddTorque(currOffSidewallTorque, ForceMode.Force);
            }

            // Crash animation and interactive element handling run after all forces for the step
            // have been added.
            crashAnimController.UpdateCrashAnimation(dt);
            UpdateInteractiveElemDriving();

            UpdateVehicleColLayer();
        }

        public virtual void UpdateStickToGround(float dt)
        {
            if(MustStickToGround)
            {
                UpdateMustStickToGround(dt);
            }
        }

        protected override void UpdateInputs()
        {
            // An eliminated car gets neutral inputs and skips all controller updates, including
            // the AI one.
            if(player.Eliminated)
            {
                inputController.ResetInputs();
                return;
            }

            base.UpdateInputs();

            // AI cars already update their AI controller through the base call; for other cars it
            // is updated here so it is ready when control switches to it.
            if(this.inputType != InputType.AI)
            {
                aiInputController.UpdateInputs();
            }
        }

        public void ForceAIControl(bool aiControlsCar)
        {
            controlledByAI = aiControlsCar;
        }

        protected override void UpdateGravity(float dt)
        {
            // Three modes: normal driving bends gravity toward the road, a crash uses world-down
            // gravity scaled by height, and a flip uses flippingGrav.
            if (!inFlippingAnim && !inCrash)
            {
                float speedGravityMultiplier;
                // GetRoadGravityT always sets speedGravityMultiplier to 1, so gravity keeps its
                // default magnitude.
                float t = GetRoadGravityT(out speedGravityMultiplier);

                if(numWheelsOnGround == 0)
                {
                    // In the air this replaces the road factor: with 0.5 s, 0.25 s airborne gives
                    // t = 0.5, and 0.5 s or more gives 0, which is plain world-down gravity.
                    t = Mathf.Clamp01((timeInTheAirToRevertToNormalGravity - timeJumping) / timeInTheAirToRevertToNormalGravity);
                }

                // Slerps from world-down to minus the ground normal: on the ground t is 1 and
                // gravity points straight into the road, so a car can follow banks and loops.
                Vector3 gravUp = Vector3.Slerp(new Vector3(0, -1.0f, 0), -this.groundNormal, t);
                gravUp.Normalize();
                gravity = defaultGravity * speedGravityMultiplier * gravUp;

                this.gravityUp = -gravUp;
                base.UpdateGravity(dt);

                // World-down gravity is projected on the car's axes and partly re-added along the
                // road. On a 10° downhill with the nose down, zGravity is about 9.8*0.174 ≈ 1.70,
                // times 0.3 is 0.51, and with mass 1200 and t 1 that is about 613 N forward.
                Vector3 noGravity = new Vector3(0, -defaultGravity, 0);
                float xGravity = Vector3.Dot(noGravity, right);
                float zGravity = Vector3.Dot(noGravity, forward);

                if(zGravity >= 0.0f)
                { zGravity *= gravityFactorPositiveZ; }
                else
                { zGravity *= gravityFactorNegativeZ; }

                xGravity *= gravityFactorX;

                // Force change on the opposite direction of our current gravity
                // Only influence is not having the default gravity subtracted if we are on slopes
                gravityExtraForce = mass * t * (xGravity * right + zGravity * forward);
            }
            else if (inCrash)
            {
                UpdateGravityInCrash();
                base.UpdateGravity(dt);
            }
            else
            {
                gravity = flippingGrav;
                base.UpdateGravity(dt);
            }
        }

        private void UpdateGravityInCrash()
        {
            // Crash gravity is world-down, scaled by config factor times height, clamped between 1
            // and gravityFactorWhenInAir: factor 0.2 at 10 m gives 2, so twice normal gravity.
            float gravFactor = 1.0f;
            gravFactor = (VehicleManager.Instance.crashAnimsConfig.gravityHeightFactorInCrashes * heightOverGround);
            gravFactor = Mathf.Clamp(gravFactor, 1.0f, gravityFactorWhenInAir);
            gravity = new Vector3(0, -gravFactor * defaultGravity, 0);
        }

        protected override bool ShouldUseBackwardsDrag()
        {
            // Backwards drag applies while moving backwards in neutral or a forward gear, and all
            // the time while crashing.
            return (relativeVelocity.z < 0 && gearbox.CurrentGear >= 0) || inCrash;
        }

        protected override void UpdateLinearDrag(float dt, Vector3 relativeVelocity)
        {
            dragExternalFactor = new Vector3(1, 1, 1);

            // A wheel counts as in grass only when its own ground flag and the grass manager's map
            // both agree.
            numWheelsInGrass = 0;

            // Check the amount of wheels in the grass
            if (grassMgr != null)
            {
                for (int i = 0; i < this.wheels.Length; ++i)
                {
                    RaceWheelSim wheel = this.wheels[i].wheelCol as RaceWheelSim;

                    if (wheel.IsInGrassGround && grassMgr.IsInGrass(wheel.GroundPos))
                    {
                        numWheelsInGrass++;
                    }
                }

                // Drag blends by the share of wheels in grass: 2 of 4 wheels gives a factor
                // halfway between (1, 1, 1) and inGrassDragFactor. The wheels array must not be
                // empty or the share is NaN.
                float wheelsOverGrassPercentage = ((float)numWheelsInGrass) /
                    ((float)this.wheels.Length);

                dragExternalFactor = Vector3.Lerp(dragExternalFactor, grassMgr.inGrassDragFactor,
                    wheelsOverGrassPercentage);
            }

            if (stuckToGroundTrigger != null)
            {
                // The trigger's drag factor multiplies each axis separately and stacks on the
                // grass factor.
                dragExternalFactor = Vector3.Scale(dragExternalFactor, stuckToGroundTrigger.dragFactor);
            }

            empTimer += dt;
            if (empTimer < empEffectDuration && !inCrash)
            {
                dragExternalFactor *= empEffectDragFactor;
            }

            base.UpdateLinearDrag(dt, relativeVelocity);

            // Update velocity.y applying air cushion
            float vertVelocity = velocity.y;

            // The cushion works only while falling (negative y velocity) in the air, outside
            // crashes and flips, and damps only the vertical velocity.
            if (timeJumping > 0.0f && !inCrash && !inFlippingAnim && vertVelocity < 0.0f)
            {
                // Use air cushion to prevent hard landings
                float heightValue = Mathf.Clamp01(1.0f - (heightOverGround - heightForMaxCushion) / (heightForNoCushion - heightForMaxCushion));
                // With heights 5 and 20, 12.5 m gives heightValue 0.5; with timeInAirForMaxCushion
                // 0.3, 0.15 s airborne gives timeValue 0.5, so the cushion is 0.25 before speed
                // shaping.
                float timeValue = Mathf.Clamp01(timeJumping / timeInAirForMaxCushion);
                float cushionValue = heightValue * timeValue;

                // Fast horizontal motion lowers the cushion: 70 m/s across and 10 m/s down gives a
                // ratio of 7, then 3.5/7 = 0.5, squared 0.25, which caps velYValue below.
                float velProjXZ = Mathf.Sqrt(velocity.x * velocity.x + velocity.z * velocity.z);
                float velYAbs = Mathf.Max(0.1f, Mathf.Abs(vertVelocity));
                float velXZToZRatio = velProjXZ / velYAbs;
                float velXZFactor = Mathf.Min(1.0f, velXZFactorToDecreaseCushion / velXZToZRatio);
                velXZFactor *= velXZFactor;

                // Falling speed maps between 5 and 50 m/s: 20 m/s down gives (20-5)/45 ≈ 0.333,
                // which is then capped by the horizontal factor.
                float velYValue = Mathf.Min(Mathf.Clamp01((-vertVelocity - velYForNoCushion) / (velYForMaxCushion - velYForNoCushion)),
                    velXZFactor);

                cushionValue *= velYValue;

                // Below 100 m the cushion scales with how level the ground is, so steep slopes get
                // less.
                if(heightOverGround < 100.0f)
                {
                    cushionValue *= groundNormal.y;
                }

                // Continuing the example, a cushion of 0.083 gives coef 0.42, and with dt 0.02
                // damping is 0.9917, so -20 m/s becomes about -19.83; damping never drops below
                // zero.
                float coef = cushionValue * maxCushionVelDamping;
                float damping = Mathf.Max(0.0f, 1.0f - coef * dt);

                vertVelocity *= damping;
                velocity.y = vertVelocity;
                forceUpdateRBVelocity = true;
            }
        }

        protected void UpdateVehicleColLayer()
        {
            // The first body collider's layer stands for the whole group, since all of them always
            // switch together.
            int currLayer = normalCols[0].layer;

            if (timeJumping > timeInAirToDisableGroundCols && currLayer != vehicleNoGroundCollisionsLayer)
            {
                for (int i = 0; i < normalCols.Length; i++)
                {
                    normalCols[i].layer = vehicleNoGroundCollisionsLayer;
                }
            }
            else if(currLayer == vehicleNoGroundCollisionsLayer && timeGrounded > timeGroundedToReenableGroundColsAfterJump)
            {
                for (int i = 0; i < normalCols.Length; i++)
                {
                    normalCols[i].layer = vehicleLayer;
                }
            }
        }

        /// <summary>
        /// Uses the default force mode, so the force acts for this physics step only; listeners
        /// hear about it through CarBoosted.
        /// </summary>
        public void ApplyExternalBoostForce(Vector3 force)
        {
            rb.AddForce(force);

            if (CarBoosted != null)
            {
                CarBoosted(this);
            }
        }

        public void ApplyExternalInteractiveElemForce(Vector3 force)
        {
            rb.AddForce(force);
            // The force is already applied here; the sum only feeds the debug arrow and is cleared
            // by UpdateInteractiveElemDriving.
            externalElemForce += force;
        }

        protected override void ApplyExternalForces(float dt)
        {
            // Boost if exited a ramp to make way for the physics
            if (timeSinceLastLandingBoost < timeToKeepStickToGroundBehaviour)
            {
                // An impulse fading linearly over the window: at 0.1 s of a 0.2 s window half of
                // landingBoostForce is applied, and it is applied again on every call inside the
                // window.
                Vector3 boostForce = (1.0f - timeSinceLastLandingBoost / timeToKeepStickToGroundBehaviour) * landingBoostForce;
                rb.AddForce(boostForce, ForceMode.Impulse);
            }

            timeSinceLastLandingBoost += dt;
        }

        public void ApplyExplosionForce(Vector3 force, Vector3 torque, float timer)
        {
            // Only put for the explosion the best force and torque
            float currExplForceMag = totalExplosionForce.magnitude;
            float currExplTorqueMag = totalExplosionTorque.magnitude;
            float forceMag = force.magnitude;
            float torqueMag = torque.magnitude;

            // The stored magnitude never drops while explosions overlap: a weaker force keeps its
            // direction but takes the old magnitude, so an existing 500 with a new 200 scales the
            // new one by 2.5; a zero force changes nothing.
            if (forceMag > currExplForceMag)
            {
                totalExplosionForce = force;
            }
            else if (forceMag > 0.0f)
            {
                totalExplosionForce = (currExplForceMag / forceMag) * force;
            }

            if (torqueMag > currExplTorqueMag)
            {
                totalExplosionTorque = torque;
            }
            else if (torqueMag > 0.0f)
            {
                totalExplosionTorque = (currExplTorqueMag / torqueMag) * torque;
            }

            // The timer is replaced rather than extended, and a negative timer turns the explosion
            // forces off.
            explosionTimer = timer;
            applyExplosionForces = timer >= 0.0f;

            if (CarAffectedByExplosion != null)
            {
                CarAffectedByExplosion(this);
            }
        }

        private void UpdateExplosionForces(float dt)
        {
            if (!applyExplosionForces)
            {
                return;
            }

            explosionTimer -= dt;
            // On the last active step the force still applies once before the totals are cleared
            // below.
            applyExplosionForces = explosionTimer > 0.0f;

            explosionForce = totalExplosionForce;
            float dirProj = Vector3.Dot(velocity.normalized, forward);
            // Torque scales with how much the motion points along the car's nose: full when
            // driving straight, none when sliding sideways, reversing or standing still.
            explosionTorque = Mathf.Max(0.0f, dirProj) * totalExplosionTorque;

            if (!applyExplosionForces)
            {
                totalExplosionForce = new Vector3(0, 0, 0);
                totalExplosionTorque = new Vector3(0, 0, 0);
            }
        }

        protected override void GetFrictionCurvesExternalModifiers(out float forwardModifier,
            out float rearWheelsSidewaysModifier, out float frontWheelsSidewaysModifier)
        {
            base.GetFrictionCurvesExternalModifiers(out forwardModifier, out rearWheelsSidewaysModifier,
                out frontWheelsSidewaysModifier);

            CarToCarCollisionInfo carToCarColInfo = VehicleManager.Instance.carToCarColInfo;
            CarToEnvCollisionInfo carToEnvColInfo = VehicleManager.Instance.carToEnvColInfo;

            // Modify friction in t after collisions to go back from slipping state
            if (timeAfterCarToCarCol < timeToApplyCarToCarCollisionForce)
            {
                // Car-to-car grip recovery takes priority and touches only the rear wheels. Cubing
                // t keeps grip low early: factor 0.5 at half time gives t 0.125 and a factor of
                // about 0.56.
                float t = Mathf.Clamp01(timeAfterCarToCarCol / timeToApplyCarToCarCollisionForce);
                t = t*t*t;
                float sidewaysFactor = Mathf.Lerp(carToCarSidewaysFactor, 1.0f, t);
                rearWheelsSidewaysModifier = rearWheelsSidewaysModifier * sidewaysFactor;
            }
            else if(timeApplyingSideWallForce < carToEnvColInfo.timeToApplySideWallForceAfterCrash)
            {
                // Wall recovery uses the same cubed curve but lowers sideways grip on both axles.
                float t = Mathf.Clamp01(timeApplyingSideWallForce / carToEnvColInfo.timeToApplySideWallForceAfterCrash);
                t = t*t*t;
                float sidewaysFactor = Mathf.Lerp(carToEnvColInfo.sideWallsColSidewaysFrictionFactor, 1.0f, t);
                rearWheelsSidewaysModifier = rearWheelsSidewaysModifier * sidewaysFactor;
                frontWheelsSidewaysModifier = frontWheelsSidewaysModifier * sidewaysFactor;
            }
        }

        protected override void UpdateCenterOfMass()
        {
            Vector3 centerOfMass = inCrash ? crashCenterOfMass : normalCenterOfMass;

            // Use the real center of mass when the car is rolled too far
            float eulerZ = this.transform.localEulerAngles.z;
            // Unity reports roll as 0 to 360, so 350° becomes -10° before the threshold test.
            if (eulerZ > 180.0f)
            {
                eulerZ -= 360.0f;
            }

            // Past the roll threshold the real center of mass is used, even in a crash, instead of
            // the tuned one.
            if (Mathf.Abs(eulerZ) > rollingAngleToUseRealCenterOfMassDegs)
            {
                centerOfMass = realCenterOfMass;
            }

            rb.centerOfMass = centerOfMass;
        }

        protected override void UpdateAngularDrag(float dt)
        {
            // Angular drag is left as it was during a crash.
            if (!inCrash)
            {
                base.UpdateAngularDrag(dt);
            }
        }

        public void StartStickingCarToTheGround(StuckToGroundTrigger trigger)
        {
            // The grace timer refreshes on every call; the collider swap below runs only when the
            // trigger changes.
            stickToGroundTimer = timeToKeepStickToGroundBehaviour;

            if (stuckToGroundTrigger == trigger)
            { return; }

            stuckToGroundTrigger = trigger;
            disableCollisionsWhenGrounded = trigger.disableColsWhenGrounded;
            maxSpeedGravityUp = trigger.maxSpeedGravityUp;

            // Body colliders are swapped for the stick colliders, and the wheel sphere colliders
            // are turned off so contact comes from the wheel simulation, which switches to road
            // curvature prediction.
            for (int i = 0; i < normalCols.Length; ++i)
            {
                normalCols[i].SetActive(false);
            }

            for (int i = 0; i < stickToGroundCols.Length; ++i)
            {
                stickToGroundCols[i].SetActive(true);
                stickToGroundCols[i].gameObject.layer = vehicleLayer;
            }

            foreach (var wheel in this.wheels)
            {
                WheelSim wheelSim = wheel.wheelCol;
                wheelSim.SphereCol.enabled = false;
                wheelSim.UseRoadCurvaturePrediction = true;
            }
        }

        public void StopStickingCarToTheGround()
        {
            // Reverses StartStickingCarToTheGround; body colliders return on the normal vehicle
            // layer even if they had moved to the no-ground layer before.
            stuckToGroundTrigger = null;

            for (int i = 0; i < stickToGroundCols.Length; ++i)
            {
                stickToGroundCols[i].SetActive(false);
            }

            for (int i = 0; i < normalCols.Length; ++i)
            {
                normalCols[i].SetActive(true);
                normalCols[i].gameObject.layer = vehicleLayer;
            }

            foreach (var wheel in this.wheels)
            {
                WheelSim wheelSim = wheel.wheelCol;
                wheelSim.SphereCol.enabled = true;
                wheelSim.UseRoadCurvaturePrediction = false;
            }
        }

        private void UpdateMustStickToGround(float dt)
        {
            if (stuckToGroundTrigger == null)
            { return; }

            // Each step inside the trigger refreshes the grace timer; outside it counts down and
            // ends stick mode once below zero.
            bool inTrigger = CarInStickToGroundTrigger();

            if (inTrigger)
            {
                stickToGroundTimer = timeToKeepStickToGroundBehaviour;
            }
            else
            {
                stickToGroundTimer -= dt;

                if (stickToGroundTimer < 0.0f)
                {
                    StopStickingCarToTheGround();
                    return;
                }
            }

            // In the air or while flipping, the stick colliders and wheel spheres come back after
            // timeGroundedToRemoveCollisions seconds airborne, or at once during a flip.
            if (numWheelsOnGround == 0 || inFlippingAnim)
            {
                // If we are flipping on the ground stuck, we need the colliders to not hover us when flipping
                if ((timeJumping > timeGroundedToRemoveCollisions || inFlippingAnim) &&
                    stickToGroundCols[0].gameObject.layer == vehicleNoGroundCollisionsLayer)
                {
                    for (int i = 0; i < stickToGroundCols.Length; ++i)
                    {
                        stickToGroundCols[i].gameObject.layer = vehicleLayer;
                    }

                    foreach (var wheel in this.wheels)
                    {
                        wheel.wheelCol.SphereCol.enabled = true;
                    }
                }
            }
            else // Else if wheels are attached to the floor and we are at a flat terrain zone
            {
                // After enough time grounded in a trigger that allows it, the stick colliders
                // leave the ground-colliding layer and the wheel spheres turn off, so only the
                // wheels touch the road.
                if (timeGrounded > timeGroundedToRemoveCollisions && disableCollisionsWhenGrounded)
                {
                    for (int i = 0; i < stickToGroundCols.Length; ++i)
                    {
                        stickToGroundCols[i].gameObject.layer = vehicleNoGroundCollisionsLayer;
                    }

                    foreach (var wheel in this.wheels)
                    {
                        wheel.wheelCol.SphereCol.enabled = false;
                    }
                }

                gravityUpForce = new Vector3(0, 0, 0);
                this.wheelsUnderGround = false;
                if (stuckToGroundTrigger != null && numWheelsOnGround >= wheels.Length)
                {
                    // When all wheels touch and the car center has sunk below the ground point
                    // along gravityUp, a force restores it in one step: mass 1200, 0.02 m below
                    // and dt 0.02 give 1200 N.
                    float projGrav = Vector3.Dot(position - groundPos, gravityUp);
                    if(projGrav < 0.0f && dt > 0.0f)
                    {
                        // Force
                        float forceApplied = -mass * projGrav / dt;
                        gravityUpForce = gravityUp * forceApplied;
                        rb.AddForce(gravityUpForce);
                        this.wheelsUnderGround = true;
                    }
                }
            }

            // Applies while grounded or not yet fully back on default gravity; speed along
            // gravityUp above the cap is removed, so 8 m/s up with a cap of 5 loses 3 m/s, unless
            // the car was just pushed up.
            if (numWheelsOnGround > 0 || timeJumping < timeInAirToFullySwapToDefaultGravity)
            {
                float gravityUpVel = Vector3.Dot(rb.velocity, gravityUp);

                if (gravityUpVel > maxSpeedGravityUp && !wheelsUnderGround)
                {
                    Vector3 gravityForce = (maxSpeedGravityUp - gravityUpVel) * gravityUp;
                    rb.velocity += gravityForce;
                }
            }
        }

        private bool CarInStickToGroundTrigger()
        {
            bool inTrigger = false;

            if (stuckToGroundTrigger != null)
            {
                Vector3 worldPos = position;

                Collider col = stuckToGroundTrigger.Cols;
                BoxCollider boxCol = col as BoxCollider;
                // A box trigger is tested in its own local space, so rotation counts; other
                // collider types use the world-aligned bounds, which are looser for rotated
                // shapes.
                if (boxCol != null)
                {
                    // Check if position in box bounds
                    Vector3 localPos = (stuckToGroundTrigger.transform).InverseTransformPoint(worldPos);
                    Vector3 boxCenter = boxCol.center;
                    Vector3 halfBoxSize = 0.5f * boxCol.size;
                    Vector3 relToBoxCenter = localPos - boxCenter;

                    inTrigger = (relToBoxCenter.x >= -halfBoxSize.x && relToBoxCenter.x <= halfBoxSize.x) &&
                        (relToBoxCenter.y >= -halfBoxSize.y && relToBoxCenter.y <= halfBoxSize.y) &&
                        (relToBoxCenter.z >= -halfBoxSize.z && relToBoxCenter.z <= halfBoxSize.z);
                }
                else
                {
                    inTrigger = col.bounds.Contains(worldPos);
                }
            }

            return inTrigger;
        }

        private float GetRoadGravityT(out float speedGravityMultiplier)
        {
            // Road gravity fades out after some time in the air
            float t = 1.0f;
            speedGravityMultiplier = 1.0f;

            float timeGravityFactor;
            if (this.numWheelsOnGround == 0)
            {
                // Fades linearly with airborne time: with 1 and 2 s, 1.5 s gives 0.5; on the
                // ground it is 1.
                timeGravityFactor = 1.0f -
                    Mathf.Clamp01((this.timeJumping - timeInAirToStartSwappingToDefaultGravity) /
                    (timeInAirToFullySwapToDefaultGravity - timeInAirToStartSwappingToDefaultGravity));
            }
            else
            { timeGravityFactor = 1.0f; }

            t = t * timeGravityFactor;
            return t;
        }

        public void ResetPhysicMaterials()
        {
            // Body and stick colliders go back to the material saved in Init, and wheel spheres to
            // the wheel material.
            if (normalCols != null)
            {
                for (int i = 0; i < normalCols.Length; i++)
                {
                    Collider col = normalCols[i].GetComponent<Collider>();
                    if (col != null)
                    {
                        col.material = normalColsPhysicMat;
                    }
                }
            }
            if (stickToGroundCols != null)
            {
                for (int i = 0; i < stickToGroundCols.Length; i++)
                {
                    Collider col = stickToGroundCols[i].GetComponent<Collider>();
                    if (col != null)
                    {
                        col.material = normalColsPhysicMat;
                    }
                }
            }

            for (int i = 0; i < wheels.Length; ++i)
            {
                SphereCollider col = wheels[i].wheelCol.SphereCol;
                if (col != null)
                { col.material = wheelsPhysicMat; }
            }
        }

        /// <summary>
        /// Every body, stick and wheel collider gets the crash material, so the wreck slides and
        /// bounces by it.
        /// </summary>
        public void SetCrashPhysicMaterials()
        {
            if (normalCols != null)
            {
                for (int i = 0; i < normalCols.Length; i++)
                {
                    Collider col = normalCols[i].GetComponent<Collider>();
                    if (col != null)
                    {
                        col.material = crashingCarPhysicMat;
                    }
                }
            }
            if (stickToGroundCols != null)
            {
                for (int i = 0; i < stickToGroundCols.Length; i++)
                {
                    Collider col = stickToGroundCols[i].GetComponent<Collider>();
                    if (col != null)
                    {
                        col.material = crashingCarPhysicMat;
                    }
                }
            }

            for (int i = 0; i < wheels.Length; ++i)
            {
                SphereCollider col = wheels[i].wheelCol.SphereCol;
                if (col != null)
                { col.material = crashingCarPhysicMat; }
            }
        }

        private void UpdateBrakesVisuals()
        {
            if (cameraMgr != null)
            {
                float maxDistance = VehicleManager.Instance.visualParams.distToHideBrakes;
                // Distances are compared squared: a 30 m limit becomes 900.
                float sqrMaxDistance = maxDistance * maxDistance;

                // With more than one active camera, brake parts show only on cars with local
                // player input; with one camera they show for wheels in front of it and within
                // range, which reads ActiveCameras[0] and so needs a camera.
                if (cameraMgr.ActiveCameras.Count > 1)
                {
                    bool isLocalPlayerInput = GamepadInputs.IsLocalPlayer(inputType);

                    for (int i = 0; i < wheels.Length; ++i)
                    {
                        WheelVisualInfo visuals = wheels[i].wheelGraphic;
                        if (visuals.brake != null)
                        { visuals.brake.gameObject.SetActive(isLocalPlayerInput); }

                        if (visuals.brakePad != null)
                        { wheels[i].wheelGraphic.brakePad.gameObject.SetActive(isLocalPlayerInput); }
                    }
                }
                else
                {
                    Transform camTr = cameraMgr.ActiveCameras[0].transform;
                    Vector3 cameraPos = camTr.position;
                    Vector3 cameraFwd = camTr.forward;

                    for (int i = 0; i < wheels.Length; ++i)
                    {
                        WheelVisualInfo visuals = wheels[i].wheelGraphic;
                        Vector3 disp = wheels[i].wheelCol.Position - cameraPos;

                        float dot = Vector3.Dot(disp, cameraFwd);
                        float sqrDist = disp.sqrMagnitude;

                        bool visible = dot >= 0 && sqrDist < sqrMaxDistance;
                        if (visuals.brake != null)
                        { visuals.brake.gameObject.SetActive(visible); }

                        if (visuals.brakePad != null)
                        { wheels[i].wheelGraphic.brakePad.gameObject.SetActive(visible); }
                    }

                }
            }
        }

        public void StartFlippingAnimation(Vector3 normal, float duration, float timeToStopGoingUp, float timeForFullGrav,
            float velUp)
        {
            // A call during a running flip is ignored. flippingGrav points against the given
            // normal with the current gravity magnitude: normal (0, 1, 0) and 9.8 give (0, -9.8,
            // 0).
            if (!inFlippingAnim)
            {
                inFlippingAnim = true;
                this.flippingTimer = 0.0f;
                this.flippingGrav = -gravity.magnitude * normal;
                this.flippingAnimDuration = duration;
                this.flippingAnimTimeToStopGoingUp = timeToStopGoingUp;
                this.flippingAnimTimeForFullGrav = timeForFullGrav;
                this.flippingAnimVelUp = velUp;
            }
        }

        private void UpdateFlipping(float dt)
        {
            if (inFlippingAnim)
            {
                this.flippingTimer += dt;

                // Angular velocity is overwritten every step with the normalized Euler angles of a
                // rotation about the car's right axis whose angle depends on flippingAnimDuration.
                Quaternion quat = Quaternion.AngleAxis(-2.0f * Mathf.PI / this.flippingAnimDuration, right);
                Vector3 dirDelta = quat.eulerAngles;
                dirDelta.x = MathUtils.NormalizeAngleDegs(dirDelta.x);
                dirDelta.y = MathUtils.NormalizeAngleDegs(dirDelta.y);
                dirDelta.z = MathUtils.NormalizeAngleDegs(dirDelta.z);

                angularVelocity = dirDelta;

                // We go up at the beginning
                if (flippingTimer < flippingAnimTimeToStopGoingUp)
                {
                    // Replaces the velocity component along gravity with flippingAnimVelUp against
                    // it: falling 3 m/s with velUp 20 becomes 20 m/s upward, sideways motion
                    // unchanged.
                    Vector3 gravityDir = gravity.normalized;
                    Vector3 groundVel = velocity;
                    float relativeVelUp = Vector3.Dot(groundVel, gravityDir);
                    groundVel = groundVel - (relativeVelUp + flippingAnimVelUp) * gravityDir;
                    velocity = groundVel;
                    forceUpdateRBVelocity = true;
                }
                else if (flippingTimer < flippingAnimTimeForFullGrav) // Then stop going up
                {
                    Vector3 gravityDir = gravity.normalized;
                    Vector3 groundVel = velocity;
                    float relativeVelUp = Vector3.Dot(groundVel, gravityDir);
                    // Blends the push from full lift at the end of the rise to none at
                    // flippingAnimTimeForFullGrav; at t 0.5 half of the correction to 20 m/s up is
                    // applied, and it is recomputed from the current velocity each step.
                    float t = (flippingTimer - flippingAnimTimeToStopGoingUp) / (flippingAnimTimeForFullGrav - flippingAnimTimeToStopGoingUp);
                    float factor = Mathf.Lerp(relativeVelUp + flippingAnimVelUp, 0.0f, t);
                    groundVel = groundVel - factor * gravityDir;
                    velocity = groundVel;
                    forceUpdateRBVelocity = true;
                }

                // The flip ends after its duration; UpdateGravity goes back to road gravity on the
                // next step.
                if (flippingTimer > flippingAnimDuration)
                {
                    inFlippingAnim = false;
                    flippingTimer = 0.0f;
                }
            }
        }

        public void StartEMPSlowDown(float slowDown)
        {
            // Scales the current velocity once, so 0.5 halves the speed, then starts the EMP drag
            // window in UpdateLinearDrag.
            rb.velocity *= slowDown;
            empTimer = 0.0f;
        }

        public override void DebugRender()
        {
            base.DebugRender();

            if (DebugRenderCollisions)
            {
                DrawDebugLastCollisions();
            }
        }

        private void DrawDebugLastCollisions()
        {
        }

        private void DrawDebugCollisionsGizmos()
        {
        }

        private void AddDebugCollisionInfo(Collision collision)
        {
        }

        public void DebugSwitchAI()
        {
            // Only non-AI cars can be switched, since an AI car already drives through the AI
            // controller.
            if (this.inputType != InputType.AI)
            {
                this.controlledByAI = !this.controlledByAI;
            }
        }

        public void StartCrash(Vector3 crashPoint, float damage, DamageType damageType)
        {
            // Replay and online cars ignore this call; ForceStartCrash takes an explicit seed
            // instead.
            if(this.inputController.Type == InputType.Replay || this.inputController.Type == InputType.Online)
            { return; }
            
            this.inCrash = true;
            this.timeInCrash = 0.0f;

            this.destructionCtrl.StartCrash();

            SetCrashPhysicMaterials();

            // The seed is read before PickCrashAnimation draws from the generator, so the value
            // sent with CarStartedCrash reproduces the same choice.
            ulong randSeed = this.crashAnimController.Random.Seed;
            this.crashAnimController.PickCrashAnimation(crashPoint, damage, damageType);

            // Time slow-down is started only for cars with local player input.
            if (GamepadInputs.IsLocalPlayer(inputType))
            {
                raceMgr.SlowDownMgr.StartCrashSlowDown();
            }

            foreach (var wheel in this.wheels)
            { wheel.wheelCol.IsBroken = true; }

            if(CarStartedCrash != null)
            {
                CarStartedCrash(this, crashPoint, damage, damageType, randSeed);
            }
        }

        public void ForceStartCrash(Vector3 crashPoint, float damage, DamageType damageType, ulong randomSeed)
        {
            // Unlike StartCrash, no input type is checked and health drops to zero; setting the
            // seed before PickCrashAnimation repeats the animation choice made where the seed was
            // taken.
            this.inCrash = true;
            this.timeInCrash = 0.0f;
            this.destructionCtrl.Health = 0.0f;

            this.destructionCtrl.StartCrash();

            SetCrashPhysicMaterials();

            this.crashAnimController.Random.Seed = randomSeed;
            this.crashAnimController.PickCrashAnimation(crashPoint, damage, damageType);

            if (GamepadInputs.IsLocalPlayer(inputType))
            {
                raceMgr.SlowDownMgr.StartCrashSlowDown();
            }

            foreach (var wheel in this.wheels)
            { wheel.wheelCol.IsBroken = true; }

            if(CarStartedCrash != null)
            { CarStartedCrash(this, crashPoint, damage, damageType, randomSeed); }
        }

        public void ResetCarAfterRespawn()
        {
            ResetCarAfterRespawn(0.0f);
        }

        public void ResetCarAfterRespawn(float respawnSpeed)
        {
            // Crash state and materials are restored before ResetCar, and the rigidbody velocity
            // is set after it; 36 km/h gives 10 m/s along the car's forward axis.
            this.inCrash = false;

            if (GamepadInputs.IsLocalPlayer(inputType))
            {
                raceMgr.SlowDownMgr.StopSlowDownTime();
            }

            this.destructionCtrl.ResetAfterRespawn();

            ResetPhysicMaterials();

            ResetCar();

            rb.velocity = Utils.KmhToMs(respawnSpeed) * this.transform.forward;

            this.crashAnimController.Reset();
        }

        private void UpdateCrash(float dt)
        {
            this.timeInCrash += dt;

            // Once time in crash reaches the configured limit a respawn is requested, and in a
            // DeathRace the player is also eliminated.
            if (this.timeInCrash >= VehicleManager.Instance.crashAnimsConfig.timeInCrashToForceRespawn)
            {
                this.player.RespawnCarInTime(0.0f);

                if(raceMgr.RaceType == RaceType.DeathRace)
                {
                    player.EliminatePlayer();
                }
            }
        }

        private void UpdateRestoreDirectionAfterCrash(float dt)
        {
            // The push is cleared first, so nothing applies once the wall window has expired.
            currOffSidewallForce = new Vector3(0, 0, 0);
            currOffSidewallTorque = new Vector3(0, 0, 0);

            CarToEnvCollisionInfo carToEnvColInfo = VehicleManager.Instance.carToEnvColInfo;
            timeApplyingSideWallForce += dt;

            if (timeApplyingSideWallForce > carToEnvColInfo.timeToApplySideWallForceAfterCrash)
            { return; }

            Vector3 dir = crashSideWallForce.normalized;
            float velDotDir = Vector3.Dot(velocity, dir);
            // The push fades as the car moves away from the wall: 2 m/s along the push with a 4
            // m/s threshold halves it, and it also fades linearly over the window, so halfway
            // through it is a quarter.
            float velFactor = 1.0f - Mathf.Clamp01(velDotDir / carToEnvColInfo.velInOffSidewallDirToStopForce);

            float timeFactor = 1.0f - Mathf.Clamp01(timeApplyingSideWallForce / carToEnvColInfo.timeToApplySideWallForceAfterCrash);

            currOffSidewallForce = velFactor * timeFactor * crashSideWallForce;

            // Force forward? to avoid stopping on wall
            if (Vector3.Dot(velocity, forward) < crashSideWallMinSpeed)
            {
                // The forward push depends on Throttle, which is zero while crashing, and applies
                // only while forward speed is below the speed recorded at the wall hit.
                float extraForce = timeFactor * crashSideWallFwdForce * this.Throttle;
                currOffSidewallForce += extraForce * forward;
            }

            // Rotate car to align with track
            Vector3 trackDir = player.GetAITrackDirection();

            // Turn rate grows between the min and max angle with the track: with 10° and 40°, a
            // 25° gap gives half of maxSidewallAngVel.
            float angleWithTrack = Vector3.Angle(trackDir, forward);
            float angleFactor = Mathf.Clamp01((angleWithTrack - carToEnvColInfo.angleForMinSidewallTorque) /
                (carToEnvColInfo.angleForMaxSidewallTorque - carToEnvColInfo.angleForMinSidewallTorque));

            // The rotation from the car's nose to the track direction, as Euler angles in radians,
            // is added to the angular velocity this step.
            Quaternion toTrackRot = Quaternion.FromToRotation(forward, trackDir);
            Vector3 eulerAngles = MathUtils.NormalizeAnglesDegs(toTrackRot.eulerAngles) * Mathf.Deg2Rad;

            Vector3 angVel = angleFactor * carToEnvColInfo.maxSidewallAngVel * eulerAngles;
            angularVelocity = angularVelocity + angVel;
        }

        protected virtual void HandleCarToEnvCollision(Collision collision)
        {
            CarToEnvCollisionInfo carToEnvColInfo = VehicleManager.Instance.carToEnvColInfo;

            // Runs only with contacts, at or above the minimum ground speed and outside a crash;
            // the force is measured in a frame built from gravityUp and the car's nose, so jumps
            // do not tilt it.
            float groundSpeedKmh = Utils.MsToKmh(groundSpeed);
            if (collision.contacts.Length != 0 &&
                groundSpeedKmh >= carToEnvColInfo.minSpeedToAddExtraForceOnColKmh
                && !inCrash)
            {
                // Use default gravity direction to calculate forces (remove jumps for leveled col forces)
                Vector3 upDir = gravityUp;
                Vector3 sideDir = Vector3.Cross(upDir, this.forward);
                sideDir.Normalize();
                Vector3 fwdDir = Vector3.Cross(sideDir, upDir);
                fwdDir.Normalize();

                float speedFactor = Mathf.Clamp01((groundSpeedKmh - carToEnvColInfo.minSpeedToAddExtraForceOnColKmh) /
                    (carToEnvColInfo.speedForFullExtraForceOnColKmh - carToEnvColInfo.minSpeedToAddExtraForceOnColKmh));

                // Each contact is sorted by how its normal meets the car; ground layer contacts
                // and those within 30° of straight up or down are skipped.
                for (int i = 0; i < collision.contacts.Length; ++i)
                {
                    #region Collisions categorization
                    ContactPoint contactPoint = collision.contacts[i];

                    Vector3 forceToApply = new Vector3(0, 0, 0);

                    if (contactPoint.otherCollider.gameObject.layer == groundLayer)
                    {
                        // Ground contacts add no extra force
                    }
                    else
                    {
                        Vector3 worldNormal = contactPoint.normal;

                        float dotUpFactor = Vector3.Dot(worldNormal, upDir);

                        // Skip normals within 30 degrees of the up direction
                        if(Mathf.Abs(dotUpFactor) <= 0.8660254f)
                        {
                            // Extract y component to make normal vector be on a plane from side and front
                            Vector3 levelledNormal = worldNormal - dotUpFactor * upDir;
                            levelledNormal.Normalize();

                            // colAngle is the angle between the levelled normal and the car's
                            // length axis, using |fwdDot| so front and rear hits map alike: 0°
                            // head-on, 90° a side scrape.
                            float fwdDot = Vector3.Dot(levelledNormal, fwdDir);
                            float colAngle = Mathf.Abs(MathUtils.NormalizeAngle(Mathf.Atan2(Vector3.Dot(levelledNormal, sideDir), Mathf.Abs(fwdDot))) * Mathf.Rad2Deg);

                            // Full force below the full-force angle and none at the no-force
                            // angle: with 20° and 60°, a 40° hit gets half.
                            if(colAngle <= carToEnvColInfo.angleForNoExtraForceOnColDegs)
                            {
                                // Angle valid. Add force
                                float forceModifier = Mathf.Clamp01(1.0f -
                                    (colAngle - carToEnvColInfo.angleForFullExtraForceOnColDegs) /
                                    (carToEnvColInfo.angleForNoExtraForceOnColDegs - carToEnvColInfo.angleForFullExtraForceOnColDegs));

                                // The total force is split across contacts: mass 1200, factor 10
                                // and 4 contacts give 3000 per contact before angle and speed
                                // shaping.
                                float totalForceApplied = mass * carToEnvColInfo.offWallForceOnCollision *
                                    (1.0f / collision.contacts.Length);

                                forceToApply = totalForceApplied * forceModifier * speedFactor * levelledNormal;

                                // On a sidewall the push is kept for
                                // UpdateRestoreDirectionAfterCrash; with several contacts the last
                                // qualifying one sets it.
                                if (collision.gameObject.CompareTag(carToEnvColInfo.sidewallsTag))
                                {
                                    // Shallow scrapes keep more forward speed: the min-speed
                                    // factor blends from maxSpeedFwdFactor near 0° to
                                    // minSpeedFwdFactor near 90°.
                                    float sideAngleFactor = colAngle < 90.0f ?
                                        colAngle / 90.0f :
                                        (180.0f - colAngle) / 90.0f;

                                    float velFwdFactor = Mathf.Lerp(carToEnvColInfo.maxSpeedFwdFactor,
                                        carToEnvColInfo.minSpeedFwdFactor, sideAngleFactor);

                                    crashSideWallForce = forceToApply;
                                    crashSideWallFwdForce = totalForceApplied * speedFactor;
                                    float relVelFwd = Vector3.Dot(velocity, this.forward) * velFwdFactor;

                                    // A fresh window sets the minimum forward speed; a hit inside
                                    // an open window can only raise it.
                                    if(timeApplyingSideWallForce >= carToEnvColInfo.timeToApplySideWallForceAfterCrash)
                                    { crashSideWallMinSpeed = relVelFwd; }
                                    else
                                    { crashSideWallMinSpeed = Mathf.Max(crashSideWallMinSpeed, relVelFwd); }

                                    // Restarting the timer opens the window for both the wall push
                                    // and the lowered grip in GetFrictionCurvesExternalModifiers.
                                    timeApplyingSideWallForce = 0.0f;
                                }
                            }

                        }
                    }
                    #endregion
                }
            }
        }

        protected virtual bool IsCarToEnvCollision(Collision collision)
        {
            // Any body without a rigidbody counts as environment.
            return collision.rigidbody == null;
        }

        private void AverageColPointAndNormal(Collision collision,
            out Vector3 colPoint, out Vector3 colNormal)
        {
            // The point is the mean of all contacts and the normal the normalized sum; with no
            // contacts both stay zero.
            colPoint = new Vector3(0, 0, 0);
            colNormal = new Vector3(0, 0, 0);

            if (collision.contacts.Length > 0)
            {
                for (int i = 0; i < collision.contacts.Length; ++i)
                {
                    colPoint = colPoint + collision.contacts[i].point;
                    colNormal = colNormal + collision.contacts[i].normal;
                }

                colPoint = colPoint * (1.0f / collision.contacts.Length);
                colNormal.Normalize();
            }
        }

        private void Divide2DDirForwardSideways(Vector3 dir, out Vector3 forwardDir, out Vector3 sidewaysDir,
            out float forward, out float sideways)
        {
            // The nose is flattened onto the horizontal plane, with world forward as fallback when
            // the car points straight up or down. The sideways axis is the flat nose turned 90°
            // clockwise seen from above: (0, 0, 1) gives (1, 0, 0).
            forwardDir = this.forward;
            forwardDir.y = 0.0f;

            if (forwardDir.sqrMagnitude > 0.000001f)
            {
                forwardDir.Normalize();
            }
            else
            {
                forwardDir = new Vector3(0, 0, 1);
            }

            sidewaysDir = new Vector3(forwardDir.z, 0, -forwardDir.x);

            forward = Vector3.Dot(dir, forwardDir);
            sideways = Vector3.Dot(dir, sidewaysDir);
        }

        protected virtual bool IsCarToCarCollision(Collision collision)
        {
            // The check accepts any Car, but HandleCarToCarCollision also needs a RaceCar on the
            // other body and returns otherwise.
            Rigidbody otherRb = collision.rigidbody;
            return (otherRb) && (otherRb.GetComponent<Car>() != null);
        }

        protected virtual void HandleCarToCarCollision(Collision collision)
        {
            Rigidbody otherRb = collision.rigidbody;
            RaceCar otherCar = otherRb.GetComponent<RaceCar>();

            if(collision.contacts.Length == 0 || otherCar == null)
            { return; }

            CarToCarCollisionInfo carToCarColInfo = VehicleManager.Instance.carToCarColInfo;

            Vector3 relVelJustCollision;
            Vector3 localPos;

            float relVelKmh = CalculateCarToCarRelativeVelocity(collision, this, otherCar, out relVelJustCollision,
                out localPos);

            // Only hits above the relative speed threshold respond; strength scales up to the
            // max-force speed, so 50 km/h against 100 gives 0.5.
            if (relVelKmh > carToCarColInfo.relVelToApplyCarToCarForceKmh)
            {
                // We have hit a player, that means responses must happen =p
                // https://en.wikipedia.org/wiki/Collision_response#:~:text=Collision%20response%20refers%20to%20the,due%20to%20the%20impact%20force.
                // https://en.wikipedia.org/wiki/Collision_force#:~:text=In%20physics%2C%20a%20collision%20force,first%20rigid%20body%20that%20touches
                // https://en.wikipedia.org/wiki/Coefficient_of_restitution#:~:text=collision%20respectively.-,From%20the%20previous%20equations%2C%20the%20mass%20can%20be,
                // https://en.wikipedia.org/wiki/Elastic_collision#:~:text=where%20Ck%20is%20the%20coefficient%20of%20restitution%20for%20the%20kth%20particle.%20Taking%20the%20derivative%20of%20this%20equation%20with%20respect%20to%20time%20gives%20the%20law%20of%20conversation%20in%20momentum
                
                float relVelRelFactor = Mathf.Min(1.0f, relVelKmh / carToCarColInfo.relVelForCarToCarMaxForceKmh);

                // Use speeds factor
                float massFactor = this.mass / otherCar.mass;
                // Mass ratio times toughness, with its distance from 1 scaled: 1200 against 1500
                // kg gives 0.8, diff -0.2, times 0.5 gives 0.9; it never goes below zero.
                massFactor *= this.destructionCtrl.toughnessFactor;
                float massFactorDiff = massFactor - 1.0f;
                massFactorDiff *= carToCarColInfo.massDifferenceForceFactor;
                massFactor = Mathf.Max(0.0f, 1.0f + massFactorDiff);

                // Our speed is floored at 1 m/s so a standing car does not divide by zero; other
                // 30 and ours 20 gives 1.5, then the difference from 1 is scaled and the result
                // capped.
                float ourSpeed = Mathf.Max(1.0f, this.velocity.magnitude);
                float velRatio = otherCar.Velocity.magnitude / ourSpeed;
                float velRatioDiff = velRatio - 1.0f;
                velRatioDiff *= carToCarColInfo.speedDiffCarToCarForceFactor;
                velRatio = Mathf.Min(carToCarColInfo.maxSpeedDiffCarToCarForceFactor, 1.0f + velRatioDiff);

                float forceMagnitude = (velRatio * massFactor) * (relVelRelFactor * this.mass) * carToCarColInfo.maxCarToCarCollisionForceProp;

                // A crashing car gets a separate scale on the response.
                if(this.inCrash)
                { forceMagnitude = forceMagnitude * carToCarColInfo.crashedForceFactor; }

                // What is left of the previous response after its linear fade: 10000 N half way
                // gives 5000. A new hit replaces it only if stronger, so weak repeat contacts do
                // not restart the timer.
                float distToPrevForce = (1.0f - Mathf.Clamp01(timeAfterCarToCarCol / timeToApplyCarToCarCollisionForce)) *
                        this.carToCarResponseForce.magnitude;

                if (forceMagnitude > distToPrevForce)
                {
                    localCarToCarForcePoint = localPos;
                    timeToApplyCarToCarCollisionForce = carToCarColInfo.timeToApplyCarToCarCollisionForce;

                    float sidewaysFactor = 1.0f;
                    if(GamepadInputs.IsHumanPlayer(this.inputType))
                    { sidewaysFactor = carToCarColInfo.playerSidewaysForceFactor; }

                    // The push follows the other car's velocity relative to ours at the contact,
                    // scaled per local axis, and human players get an extra factor.
                    Vector3 dir = relVelJustCollision.normalized;
                    Vector3 localDir = this.worldToLocal.MultiplyVector(dir);
                    localDir = Vector3.Scale(localDir, carToCarColInfo.carToCarForceLocalFactors);
                    carToCarResponseForce = sidewaysFactor * forceMagnitude *
                        this.transform.TransformDirection(localDir);

                    // A rear hit adds a sideways push toward the side the local push already leans
                    // to, lowers rear grip by carToCarSidewaysFactor and uses its own fade time.
                    if(-localCarToCarForcePoint.z > distBehindToConsiderBackHit)
                    {
                        carToCarSidewaysFactor = carToCarColInfo.sidewaysFrictionFactorAfterCarToCarBehindCol;

                        Vector3 extraSidewaysForce = (velRatio * massFactor) *
                            (carToCarColInfo.extraCarToCarSidewaysForcePropWhenHitInTheBack * this.mass) * this.transform.right;

                        if(localDir.x > 0.0f)
                        {
                            this.carToCarResponseForce = this.carToCarResponseForce + extraSidewaysForce;
                        }
                        else
                        {
                            this.carToCarResponseForce = this.carToCarResponseForce - extraSidewaysForce;
                        }

                        this.timeToApplyCarToCarCollisionForce = carToCarColInfo.timeToApplyCarToCarCollisionForceWhenHitFromBehind;
                    }
                    else
                    {
                        this.carToCarSidewaysFactor = 1.0F;
                    }

                    // The full force is applied once now at the contact point, then
                    // UpdateCarToCarCollisionResponse fades it over the following steps.
                    Vector3 carColForceWorldPt = this.transform.TransformPoint(localPos);
                    rb.AddForceAtPosition(carToCarResponseForce, carColForceWorldPt, ForceMode.Force);
                    timeAfterCarToCarCol = 0.0f;
                }
            }
        }

        private void UpdateCarToCarCollisionResponse(float dt)
        {
            CarToCarCollisionInfo carToCarColInfo = VehicleManager.Instance.carToCarColInfo;

            // Fades linearly: 0.25 s into a 1 s window applies 0.75 of the stored force, and none
            // from the window's end.
            timeAfterCarToCarCol += dt;
            if (timeAfterCarToCarCol >= timeToApplyCarToCarCollisionForce)
            {
                currCarToCarColResponseForce = Vector3.zero;
            }
            else
            {
                float factor = 1.0f - Mathf.Clamp01(timeAfterCarToCarCol / timeToApplyCarToCarCollisionForce);
                currCarToCarColResponseForce = factor * carToCarResponseForce;
            }
        }

        public static float CalculateCarToCarRelativeVelocity(Collision collision,
            RaceCar car, RaceCar otherCar, out Vector3 relativeVel, out Vector3 localPos)
        {
            // Averages all contact points, so at least one contact is needed. GetPointVelocity
            // includes spin, so a spinning car can hit hard at low speed; 10 m/s relative gives 36
            // km/h.
            Vector3 worldPt = collision.contacts[0].point;
            for (int i = 1; i < collision.contactCount; ++i)
            { worldPt += collision.contacts[i].point; }

            worldPt *= (1.0f / collision.contactCount);
            Vector3 selfVel = car.RB.GetPointVelocity(worldPt);
            Vector3 otherVel = otherCar.RB.GetPointVelocity(worldPt);
            relativeVel = otherVel - selfVel;
            localPos = car.transform.InverseTransformPoint(worldPt);

            return Utils.MsToKmh(relativeVel.magnitude);
        }

        private void UpdateInteractiveElemDriving()
        {
            // Counts wheels whose ground raycast hits a tagged collider; if wheels stand on
            // several elements, the last matching wheel picks the element, and its controller is
            // searched in the parents.
            externalElemForce = new Vector3(0, 0, 0);
            int numWheelsOverIE = 0;
            GameObject interactiveElemObj = null;
            for (int i = 0; i < this.wheels.Length; ++i)
            {
                var wheelCol = this.wheels[i].wheelCol;
                var raycastHitInfo = wheelCol.RaycastHitInfo;

                if (raycastHitInfo.collider != null &&
                    raycastHitInfo.collider.CompareTag(InteractiveElemTag))
                {
                    interactiveElemObj = raycastHitInfo.collider.gameObject;
                    numWheelsOverIE++;
                }
            }

            var interactiveElemCtrl = interactiveElemObj != null ? interactiveElemObj.GetComponentInParent<BaseInteractiveElem>() : null;

            if (interactiveElemCtrl != null)
            {
                interactiveElemCtrl.HandleCarOnObject(this, numWheelsOverIE);
            }
        }

        public bool ShouldUseInterpolation()
        {
            InputType inputType = inputController.Type;
            // Blending runs only during InRace and only for online or replay cars.
            return (raceMgr != null) && (raceMgr.CurrState == RaceState.InRace) &&
                (inputType == InputType.Online || inputType == InputType.Replay);
        }

        public void UpdateInterpolation(float dt)
        {
            if(!ShouldUseInterpolation()) { return; }

            if (inputController.Type == InputType.Online)
            {
                OnlineInputController onlineInputCtrl = inputController as OnlineInputController;
                if(onlineInputCtrl != null)
                {
                    Vector3 currPos = position;
                    Quaternion currRot = this.transform.rotation;
                    Vector3 currVel = velocity;
                    Vector3 currAngVel = angularVelocity;

                    // The online controller updates the four values by reference and reports
                    // whether a new state arrived; without one nothing is blended this step.
                    bool updatedStates = onlineInputCtrl.UpdateCarPhysics(ref currPos, ref currRot, ref currVel, ref currAngVel);

                    if(updatedStates)
                    {
                        SetOnlineInterpolationValues(dt, currPos, currRot, currVel, currAngVel);
                    }
                }
            }
            else
            {
                ReplayInputController replayInputCtrl = inputController as ReplayInputController;

                if (replayInputCtrl != null)
                {
                    global::Replay.CarKeyframe frame = replayInputCtrl.CurrFrame;

                    // Replay cars are steered toward the current keyframe on every step.
                    if (frame != null)
                    {
                        SetReplayInterpolationTarget(dt, frame.position, frame.rotation, frame.velocity, frame.angularVel);
                    }
                }
            }
        }

        private Vector3 UpdateInterpolationVector3(float dt, Vector3 defaultVal,
            ref InterpolationState<Vector3> interpolator)
        {
            Vector3 result = defaultVal;

            // Each step lerps from the current value, not the starting one, so it eases in: with
            // 0.2 s and dt 0.02 the first step covers 10% of the gap. It snaps to the target if
            // the end passed within one fixed step, else stops without snapping; a zero targetTime
            // snaps on the first step.
            if (interpolator.interpolating)
            {
                interpolator.timer += dt;
                if (interpolator.timer <= interpolator.targetTime)
                {
                    float t = Mathf.Clamp01(interpolator.timer / interpolator.targetTime);
                    result = Vector3.Lerp(defaultVal, interpolator.target, t);
                }
                else if (interpolator.timer - interpolator.targetTime < Time.fixedDeltaTime)
                {
                    // Snap to the target on the last frame
                    result = interpolator.target;
                    interpolator.interpolating = false;
                }
                else
                {
                    interpolator.interpolating = false;
                }
            }

            return result;
        }

        private Quaternion UpdateInterpolationQuat(float dt, Quaternion defaultVal,
            ref InterpolationState<Quaternion> interpolator)
        {
            // Same timing as the vector version, using Slerp for rotations.
            Quaternion result = defaultVal;

            if (interpolator.interpolating)
            {
                interpolator.timer += dt;
                if (interpolator.timer <= interpolator.targetTime)
                {
                    float t = Mathf.Clamp01(interpolator.timer / interpolator.targetTime);
                    result = Quaternion.Slerp(defaultVal, interpolator.target, t);
                }
                else if (interpolator.timer - interpolator.targetTime < Time.fixedDeltaTime)
                {
                    result = interpolator.target;
                    interpolator.interpolating = false;
                }
                else
                {
                    interpolator.interpolating = false;                    
                }
            }

            return result;
        }

        private void SetOnlineInterpolationValues(float dt, Vector3 targetPos, Quaternion targetRot,
            Vector3 targetVel, Vector3 targetAngVel)
        {
            ///////////// Interpolate position /////////////
            Vector3 currPos = position;

            // Each quantity is first checked against its thresholds, which may snap or start a
            // blend, and then advanced one step of that blend.
            currPos = CheckInterpolationFromReplayVector3(currPos, targetPos,
                dontInterpolateDiffFactor * interpMaxDiffPos,
                interpMaxDiffPos, ref positionInterpolator);

            // Apply interpolation
            currPos = UpdateInterpolationVector3(dt, currPos, ref positionInterpolator);
            // Both the cached position and the transform are set, so forces this step and the
            // rendered pose agree.
            position = currPos;
            this.transform.position = currPos;
            ///////////// Interpolate position /////////////

            ///////////// Interpolate rotation /////////////
            Quaternion currRot = this.transform.rotation;

            currRot = CheckInterpolationFromReplayQuat(currRot, targetRot,
                dontInterpolateDiffFactor * interpMaxDiffRotDegs,
                interpMaxDiffRotDegs, ref rotationInterpolator);

            // Apply interpolation
            currRot = UpdateInterpolationQuat(dt, currRot, ref rotationInterpolator);
            this.transform.rotation = currRot;
            ///////////// Interpolate rotation /////////////

            ///////////// Interpolate velocity /////////////
            Vector3 currVel = velocity;

            currVel = CheckInterpolationFromReplayVector3(currVel, targetVel,
                dontInterpolateDiffFactor * interpMaxDiffVel,
                interpMaxDiffVel, ref velocityInterpolator);

            // Apply interpolation
            currVel = UpdateInterpolationVector3(dt, currVel, ref velocityInterpolator);
            // The rigidbody gets the blended velocity directly, and the write-back flag is cleared
            // so an older cached velocity is not written over it.
            velocity = currVel;
            rb.velocity = currVel;
            forceUpdateRBVelocity = false;
            ///////////// Interpolate velocity /////////////

            ///////////// Interpolate angular vel /////////////
            Vector3 currAngVel = angularVelocity;

            // Angular velocity is in radians per second, so the degree thresholds are converted:
            // 20° becomes about 0.349.
            const float Deg2Rad = Mathf.Deg2Rad;

            currAngVel = CheckInterpolationFromReplayVector3(currAngVel, targetAngVel,
                dontInterpolateDiffFactor * interpMaxDiffAngVelDegs * Deg2Rad,
                interpMaxDiffAngVelDegs * Deg2Rad, ref angularVelInterpolator);

            // Apply interpolation
            currAngVel = UpdateInterpolationVector3(dt, currAngVel, ref angularVelInterpolator);
            angularVelocity = currAngVel;
            rb.angularVelocity = currAngVel;
            ///////////// Interpolate angular vel /////////////
        }

        public void SetReplayInterpolationTarget(float dt, Vector3 targetPos, 
            Quaternion targetRot, Vector3 targetVel, Vector3 targetAngVel)
        {
            ///////////// Interpolate position /////////////
            Vector3 currPos = position;

            // Same steps as SetOnlineInterpolationValues, aimed at the replay keyframe values.
            currPos = CheckInterpolationFromReplayVector3(currPos, targetPos,
                dontInterpolateDiffFactor * interpMaxDiffPos,
                interpMaxDiffPos, ref positionInterpolator);

            // Apply interpolation
            currPos = UpdateInterpolationVector3(dt, currPos, ref positionInterpolator);
            position = currPos;
            this.transform.position = currPos;
            ///////////// Interpolate position /////////////

            ///////////// Interpolate rotation /////////////
            Quaternion currRot = this.transform.rotation;

            currRot = CheckInterpolationFromReplayQuat(currRot, targetRot,
                dontInterpolateDiffFactor * interpMaxDiffRotDegs,
                interpMaxDiffRotDegs, ref rotationInterpolator);

            // Apply interpolation
            currRot = UpdateInterpolationQuat(dt, currRot, ref rotationInterpolator);
            this.transform.rotation = currRot;
            ///////////// Interpolate rotation /////////////

            ///////////// Interpolate velocity /////////////
            Vector3 currVel = velocity;

            currVel = CheckInterpolationFromReplayVector3(currVel, targetVel,
                dontInterpolateDiffFactor * interpMaxDiffVel,
                interpMaxDiffVel, ref velocityInterpolator);

            // Apply interpolation
            currVel = UpdateInterpolationVector3(dt, currVel, ref velocityInterpolator);
            velocity = currVel;
            rb.velocity = currVel;
            forceUpdateRBVelocity = false;
            ///////////// Interpolate velocity /////////////

            ///////////// Interpolate angular vel /////////////

            Vector3 currAngVel = angularVelocity;

            const float Deg2Rad = Mathf.Deg2Rad;

            currAngVel = CheckInterpolationFromReplayVector3(currAngVel, targetAngVel,
                dontInterpolateDiffFactor * interpMaxDiffAngVelDegs * Deg2Rad,
                interpMaxDiffAngVelDegs * Deg2Rad, ref angularVelInterpolator);

            // Apply interpolation
            currAngVel = UpdateInterpolationVector3(dt, currAngVel, ref angularVelInterpolator);
            angularVelocity = currAngVel;
            rb.angularVelocity = currAngVel;
            ///////////// Interpolate angular vel /////////////
        }

        private Vector3 CheckInterpolationFromReplayVector3(
            Vector3 val, Vector3 targetVal, float minDiff, float maxDiff,
            ref InterpolationState<Vector3> interpolator)
        {
            // The target always updates, so a running blend follows the latest value and is never
            // restarted by a gap inside the limits.
            interpolator.target = targetVal;

            float diffSqr = (val - targetVal).sqrMagnitude;
            // Compared squared: above maxDiff the value snaps and the blend stops; otherwise an
            // idle interpolator starts a replayInterpolationTime blend once the gap passes
            // minDiff, e.g. 0.5 between 0.1 and 1.
            if (diffSqr > maxDiff * maxDiff)
            {
                val = targetVal;
                interpolator.interpolating = false;
            }
            else if (!interpolator.interpolating && diffSqr > minDiff * minDiff)
            {
                interpolator.interpolating = true;
                interpolator.timer = 0.0f;
                interpolator.targetTime = this.replayInterpolationTime;
            }

            return val;
        }

        private Quaternion CheckInterpolationFromReplayQuat(Quaternion val, Quaternion targetVal,
            float minDiffDegs, float maxDiffDegs,
            ref InterpolationState<Quaternion> interpolator)
        {
            interpolator.target = targetVal;

            // Rotation gaps are measured in degrees, since Quaternion.Angle returns degrees, so
            // the limits are passed in degrees as well.
            float diff = Quaternion.Angle(val, targetVal);
            if (diff > maxDiffDegs)
            {
                val = targetVal;
                interpolator.interpolating = false;
            }
            else if (!interpolator.interpolating && diff > minDiffDegs)
            {
                interpolator.interpolating = true;
                interpolator.timer = 0.0f;
                interpolator.targetTime = this.replayInterpolationTime;
            }

            return val;
        }
    }
}
