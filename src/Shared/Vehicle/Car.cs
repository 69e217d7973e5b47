using System;
using Shared.DebugInfo;
using Shared.Inputs;
using UnityEngine;

namespace Shared.Vehicle
{
    // Arcade car simulation over a Rigidbody with four raycast wheels (WheelSim). Inputs come from an input
    // controller; engine and gearbox give the drive torque; the car works out gravity, drag, tyre grip, steering and
    // drifting. The physics step is driven from outside (VehiclesPhysicsSystem), the car only reads inputs and
    // updates visuals in Update. Methods run off the main thread only write fields; ApplyMultithreadForces pushes them
    // to the Rigidbody.
    public abstract class Car : MonoBehaviour
    {
        private const float DragScale = 0.01f;              // Drag force = DragScale * mass * dragMultiplier * v^2 (per local axis)
        private const float BackwardsDrag = 2.0f;           // 1/s, stops the car rolling against its gear
        private const float AirAngularDrag = 1.5f;          // 1/s
        private const float BrakeDeceleration = 12.0f;      // m/s^2 at full brake
        private const float HandbrakeDeceleration = 6.0f;   // m/s^2, rear wheels
        private const float MaxSteerAngleDegs = 30.0f;      // Stopped
        private const float MinSteerAngleDegs = 6.0f;       // At SpeedForMinSteerAngleKmh
        private const float SpeedForMinSteerAngleKmh = 250.0f;
        private const float SteerSpeed = 4.0f;              // Steering input units per second
        private const float SteerReturnSpeed = 6.0f;
        private const float SteerDeadZone = 0.2f;
        private const float MinSpeedToDriftKmh = 60.0f;
        private const float MaxTimeInAirDrifting = 0.5f;
        private const float SpinOutAngleDegs = 30.0f;       // Past maxDriftAngleDegs the drift is lost
        private const float DriftAngleCorrection = 4.0f;    // Yaw rate (rad/s) per radian of drift angle error
        private const float DriftYawResponse = 8.0f;        // 1/s
        private const float DriftSpeedLossFactor = 0.5f;
        private const float DriftSidewaysGripFactor = 0.5f; // Tyres' sideways grip while drifting (the drift pull takes over)
        private const float FrontSidewaysGripBias = 0.8f;   // Front tyres' sideways grip against the rear's: at the limit the
                                                            // front lets go first and the rear keeps the car pointing along its path
        private const float MaxHeightOverGround = 1000.0f;
        private const float HeightRayStartOffset = 0.5f;

        [Header("Physics")]
        public float mass = 1000.0f;
        public Vector3 dragMultiplier = new Vector3(0.025f, 0.0f, 0.025f);
        public DriveWheelsType tractionType = DriveWheelsType.RearWheelDrive;
        public Engine engine = new Engine();
        public Gearbox gearbox = new Gearbox();
        public TyreConfig tyreConfig = new TyreConfig();
        [SerializeField] protected Vector3 normalCenterOfMass = new Vector3(0.0f, 0.2f, 0.0f);
        [SerializeField] protected Vector3 realCenterOfMass = new Vector3(0.0f, 0.5f, 0.0f);
        [SerializeField] protected float rollingAngleToUseRealCenterOfMassDegs = 60.0f;
        [SerializeField] protected float gravityFactorWhenInAir = 2.0f;  // Most gravity subclasses give the car in the air

        [Header("Wheels")]
        [SerializeField] protected WheelFrictionCurveDesc forwardWheelFrictionCurve = new WheelFrictionCurveDesc(0.4f, 1.5f, 0.8f, 0.75f, 1.0f);
        [SerializeField] protected WheelFrictionCurveDesc sidewaysWheelFrictionCurve = new WheelFrictionCurveDesc(0.1f, 0.75f, 0.625f, 0.5f, 1.0f);
        [SerializeField] protected float suspensionMinPos = 0.0f;     // Wheel centre below its attach point, compressed
        [SerializeField] protected float suspensionMaxPos = 0.3f;     // Extended
        [SerializeField] protected float suspensionWeightDistributionFront = 0.5f;
        [SerializeField] protected float defaultSuspensionRestPosFactor = 0.5f;  // Rest position between min and max
        [SerializeField] protected float suspensionDamper = 4.0f;
        [SerializeField] protected float wheelsMassProportion = 0.1f;
        public PhysicMaterial wheelsPhysicMat;
        public float suspensionWheelInGroundForceFactor = 20.0f;

        [Header("Drifting")]
        public float driftingLateralForceMassFactor = 40.0f;  // Max sideways acceleration (m/s^2) pulling the velocity to the heading
        public float driftingForwardForceRatio = 0.4625f;     // Part of the speed lost in that pull
        public float idealDriftAngleDegs = 40.0f;
        public float angleToStopDriftingDegs = 12.0f;
        public float maxDriftAngleDegs = 60.0f;
        public float steerAngularVelForBestDriftAngle = 0.8f; // rad/s
        [SerializeField] protected float timeDriftingForFullDriftingAngVel = 0.5f;

        protected Rigidbody rb;
        protected BaseCarInputController inputController;
        protected InputType inputType;
        protected Wheel[] wheels;
        protected int groundLayer;
        protected float deltaTime;
        protected bool finishedMultithreadUpdate;

        // State cached every fixed step
        protected Vector3 position;
        protected Vector3 forward;
        protected Vector3 right;
        protected Matrix4x4 worldToLocal;
        protected Vector3 velocity;
        protected Vector3 angularVelocity;
        protected Vector3 angularVelIniTick;
        protected Vector3 acceleration;
        protected Vector3 lastVel;
        protected Vector3 relativeVelocity;
        protected float groundSpeed;
        protected Vector3 gravity;
        protected Vector3 gravityUp;
        protected Vector3 groundNormal;
        protected Vector3 groundPos;
        protected float heightOverGround;
        protected int numWheelsOnGround;
        protected float timeJumping;
        protected float timeGrounded;
        protected Vector3 dragExternalFactor = new Vector3(1, 1, 1);

        private bool initialized;
        private bool allowOnlyRevEngine;
        private int groundLayerMask;
        private Vector3 up;
        private Vector3 gravityForce;
        private Vector3 dragForce;
        private Vector3 driftForce;
        private float currSteer;
        private float timeSteering;
        private int steeringSign;
        private bool isDrifting;
        private bool driftingRight;
        private float timeDrifting;
        private float driftPathTurnRate;
        private float driftAngle;
        private bool driftStartedPending;
        private bool driftFinishedPending;
        private float finishedDriftTime;
        private DrawHelper drawHelper;

        public event Action<Car> DriftStarted;
        public event Action<Car, float> DriftFinished;
        public event Action<Collision, Car> CollisionEnter;
        public event Action<Collision, Car> CollisionStay;

        public bool Initialized { get { return initialized; } }
        public Rigidbody RB { get { return rb; } }
        public Wheel[] Wheels { get { return wheels; } }
        public InputType InputType { get { return inputType; } }
        public virtual BaseCarInputController InputController { get { return inputController; } }

        public virtual float Throttle { get { return (InputController != null) ? InputController.Throttle : 0.0f; } }
        public virtual float Brake { get { return (InputController != null) ? InputController.Brake : 0.0f; } }
        public virtual float Steer { get { return (InputController != null) ? InputController.Steering : 0.0f; } }
        public virtual bool Handbrake { get { return (InputController != null) && InputController.HandBrake; } }
        public virtual bool TriggerBoost { get { return (InputController != null) && InputController.TriggerPowerUp; } }

        // While set (race countdown) the engine revs but does not drive, and the brakes hold the car
        public bool AllowOnlyRevEngine
        {
            get { return allowOnlyRevEngine; }
            set { allowOnlyRevEngine = value; }
        }

        public Vector3 Velocity { get { return velocity; } }
        public Vector3 AngularVelocity { get { return angularVelocity; } }
        public Vector3 Acceleration { get { return acceleration; } }
        public Vector3 RelativeVelocity { get { return relativeVelocity; } }
        // Speed along the ground (m/s), without the vertical part
        public float GroundSpeed { get { return groundSpeed; } }
        public Vector3 Gravity { get { return gravity; } }
        public Vector3 GravityUp { get { return gravityUp; } }
        public Vector3 GroundPos { get { return groundPos; } }
        public int GroundLayerMask { get { return groundLayerMask; } }

        public int NumWheelsOnGround { get { return numWheelsOnGround; } }
        public float TimeJumping { get { return timeJumping; } }
        public float TimeGrounded { get { return timeGrounded; } }

        public bool IsDrifting { get { return isDrifting; } }
        public bool IsDriftingRight { get { return driftingRight; } }
        public float TimeDrifting { get { return timeDrifting; } }
        // Angle of the velocity from the car's forward (radians), negative when the nose points right of the velocity
        public float DriftAngle { get { return driftAngle; } }

        public virtual float TimeInAirToRemoveSuspensionForces { get { return 0.5f; } }
        public virtual float SuspensionTimeGroundedToAllowDownwardsForce { get { return 0.1f; } }

        public bool RenderTelemetry { get; set; }
        public bool RenderVelocityAndForces { get; set; }
        public bool RenderDriftingInfo { get; set; }

        // Pedal that drives the engine (the brake drives in reverse)
        internal float EngineThrottle { get { return (gearbox.CurrentGear < 0) ? Brake : Throttle; } }

        internal bool DriveWheelsGrounded
        {
            get
            {
                for (int i = 0; i < wheels.Length; ++i)
                {
                    if (IsDriveWheel(wheels[i].wheelCol) && wheels[i].wheelCol.IsGrounded)
                    { return true; }
                }
                return false;
            }
        }

        protected abstract WheelSim CreateAndConfigureWheelSim(GameObject gameObj, bool isFrontWheel, WheelVisualInfo wheelInfo,
            out float wheelRadius);
        public abstract void DoFixedUpdate(float dt);
        protected abstract bool ShouldUseBackwardsDrag();
        protected abstract void ApplyExternalForces(float dt);
        protected abstract void UpdateCenterOfMass();

        // Builds the wheels from the WheelVisualInfo objects of the prefab
        public void Init(bool forceInit)
        {
            if (initialized && !forceInit)
            {
                return;
            }

            rb = GetComponent<Rigidbody>();
            rb.mass = mass;
            rb.useGravity = false;
            rb.centerOfMass = normalCenterOfMass;

            engine.car = this;
            gearbox.car = this;

            groundLayer = LayerMask.NameToLayer("Ground");
            groundLayerMask = ~LayerMask.GetMask("Ignore Raycast", "Vehicles", "VehicleParts", "VehicleNoGroundCollisions", "Wheels",
                "Cars", "CarCrashCol", "VehicleInvulnerable", "PowerUps", "LensFlareCollider");

            gravity = Physics.gravity;
            gravityUp = -gravity.normalized;
            groundNormal = transform.up;
            CacheMultithreadAttribs(Time.fixedDeltaTime);

            if (wheels == null)
            {
                CreateWheels();
            }

            if (drawHelper == null)
            {
                drawHelper = FindObjectOfType<DrawHelper>();
                if (drawHelper != null)
                {
                    drawHelper.DebugRenderEvent += DebugRender;
                }
            }

            initialized = true;
            ResetCar();
        }

        private void CreateWheels()
        {
            wheels = new Wheel[(int)WheelIndex.Count];
            float restDisplacement = suspensionMinPos + defaultSuspensionRestPosFactor * (suspensionMaxPos - suspensionMinPos);

            WheelVisualInfo[] visuals = GetComponentsInChildren<WheelVisualInfo>(true);
            foreach (WheelVisualInfo visual in visuals)
            {
                Vector3 localPos = transform.InverseTransformPoint(visual.transform.position);
                bool front = localPos.z > 0.0f;
                bool left = localPos.x < 0.0f;
                WheelIndex index = front ? (left ? WheelIndex.FrontLeft : WheelIndex.FrontRight) :
                    (left ? WheelIndex.BackLeft : WheelIndex.BackRight);

                // The suspension is attached above the wheel's rest position
                GameObject wheelObj = new GameObject("WheelSim " + index);
                wheelObj.transform.parent = transform;
                wheelObj.transform.localPosition = localPos + new Vector3(0.0f, restDisplacement, 0.0f);
                wheelObj.transform.localRotation = Quaternion.identity;

                Wheel wheel = new Wheel();
                wheel.car = this;
                wheel.wheelGraphic = visual;

                float wheelRadius;
                wheel.wheelCol = CreateAndConfigureWheelSim(wheelObj, front, visual, out wheelRadius);
                wheel.wheelCol.Setup(wheel, front);
                wheels[(int)index] = wheel;
            }
        }

        public virtual void ResetCar()
        {
            velocity = new Vector3(0, 0, 0);
            angularVelocity = new Vector3(0, 0, 0);
            angularVelIniTick = angularVelocity;
            lastVel = velocity;
            acceleration = velocity;
            relativeVelocity = velocity;
            groundSpeed = 0.0f;
            rb.velocity = velocity;
            rb.angularVelocity = angularVelocity;

            timeJumping = 0.0f;
            timeGrounded = 0.0f;
            gravityForce = new Vector3(0, 0, 0);
            dragForce = gravityForce;
            driftForce = gravityForce;

            currSteer = 0.0f;
            timeSteering = 0.0f;
            steeringSign = 0;
            isDrifting = false;
            timeDrifting = 0.0f;
            driftAngle = 0.0f;
            driftStartedPending = false;
            driftFinishedPending = false;

            engine.RPM = engine.minEngineRPM;
            gearbox.ForceSetGear(1);

            for (int i = 0; i < wheels.Length; ++i)
            {
                wheels[i].wheelCol.ResetWheel();
            }
        }

        private void Update()
        {
            if (!initialized)
            {
                return;
            }

            UpdateInputs();
            DoUpdate(Time.deltaTime);
        }

        private void OnDestroy()
        {
            if (drawHelper != null)
            {
                drawHelper.DebugRenderEvent -= DebugRender;
            }
        }

        protected virtual void UpdateInputs()
        {
            if (inputController != null)
            {
                inputController.UpdateInputs();
            }
        }

        protected virtual void DoUpdate(float dt)
        {
            for (int i = 0; i < wheels.Length; ++i)
            {
                wheels[i].wheelCol.UpdateVisuals();
            }
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (initialized)
            {
                DoCollisionEnter(collision);
            }
        }

        private void OnCollisionStay(Collision collision)
        {
            if (initialized)
            {
                DoCollisionStay(collision);
            }
        }

        protected virtual void DoCollisionEnter(Collision collision)
        {
            if (CollisionEnter != null)
            {
                CollisionEnter(collision, this);
            }
        }

        protected virtual void DoCollisionStay(Collision collision)
        {
            if (CollisionStay != null)
            {
                CollisionStay(collision, this);
            }
        }

        // Transform state for this step (main thread)
        public virtual void CacheMultithreadAttribs(float dt)
        {
            deltaTime = dt;
            Transform tr = transform;
            position = tr.position;
            forward = tr.forward;
            right = tr.right;
            up = tr.up;
            worldToLocal = tr.worldToLocalMatrix;
        }

        // Ground under the car from its wheels, or from a ray along gravity when in the air (main thread)
        public void CalculateGroundPositionAndNormal(float dt)
        {
            int count = 0;
            Vector3 posSum = new Vector3(0, 0, 0);
            Vector3 normalSum = new Vector3(0, 0, 0);

            for (int i = 0; i < wheels.Length; ++i)
            {
                WheelSim wheel = wheels[i].wheelCol;
                if (wheel.IsGrounded && !wheel.IsBroken)
                {
                    count++;
                    posSum += wheel.GroundPos;
                    normalSum += wheel.GroundNormal;
                }
            }

            numWheelsOnGround = count;

            if (count > 0)
            {
                groundPos = posSum * (1.0f / count);
                groundNormal = normalSum.normalized;
                heightOverGround = Mathf.Max(0.0f, Vector3.Dot(position - groundPos, groundNormal));
                timeGrounded += dt;
                timeJumping = 0.0f;
            }
            else
            {
                timeJumping += dt;
                timeGrounded = 0.0f;

                // From a little above the car's origin, which may sit at the bottom of the car
                RaycastHit hit;
                Vector3 rayStart = position + HeightRayStartOffset * gravityUp;
                if (Physics.Raycast(new Ray(rayStart, -gravityUp), out hit, MaxHeightOverGround, groundLayerMask,
                    QueryTriggerInteraction.Ignore))
                {
                    groundPos = hit.point;
                    groundNormal = hit.normal;
                    heightOverGround = Mathf.Max(0.0f, hit.distance - HeightRayStartOffset);
                }
                else
                {
                    heightOverGround = MaxHeightOverGround;
                }
            }
        }

        // gravity holds the gravity acceleration of this step (set by subclasses before calling this)
        protected virtual void UpdateGravity(float dt)
        {
            gravityUp = -gravity.normalized;
            gravityForce = mass * gravity;
        }

        // Air drag per local axis, scaled by dragExternalFactor (grass, effects)
        protected virtual void UpdateLinearDrag(float dt, Vector3 relativeVelocity)
        {
            Vector3 drag = Vector3.Scale(dragMultiplier, dragExternalFactor);
            Vector3 v = relativeVelocity;
            Vector3 localForce = -DragScale * mass * new Vector3(drag.x * v.x * Mathf.Abs(v.x), drag.y * v.y * Mathf.Abs(v.y),
                drag.z * v.z * Mathf.Abs(v.z));

            if (ShouldUseBackwardsDrag())
            {
                localForce.z -= BackwardsDrag * mass * v.z;
            }

            dragForce = localForce.x * right + localForce.y * up + localForce.z * forward;
        }

        // Damps spinning in the air
        protected virtual void UpdateAngularDrag(float dt)
        {
            if (numWheelsOnGround == 0)
            {
                angularVelocity *= 1.0f / (1.0f + AirAngularDrag * dt);
            }
        }

        // Multipliers of the tyres' grip: forwards, rear wheels sideways, front wheels sideways
        protected virtual void GetFrictionCurvesExternalModifiers(out float forwardModifier,
            out float rearWheelsSidewaysModifier, out float frontWheelsSidewaysModifier)
        {
            forwardModifier = 1.0f;
            rearWheelsSidewaysModifier = 1.0f;
            frontWheelsSidewaysModifier = 1.0f;
        }

        // Sets each wheel's friction curves for this step from the tyre config, speed, steering and handbrake
        protected void UpdateWheelsFriction(float dt, Vector3 relativeVelocity)
        {
            float forwardModifier, rearSidewaysModifier, frontSidewaysModifier;
            GetFrictionCurvesExternalModifiers(out forwardModifier, out rearSidewaysModifier, out frontSidewaysModifier);

            TyreConfig tyres = tyreConfig;
            float speedKmh = groundSpeed.MsToKmh();
            float steer = Steer;

            // Time steering the same way
            int sign = (steer > SteerDeadZone) ? 1 : ((steer < -SteerDeadZone) ? -1 : 0);
            if (sign != 0 && sign == steeringSign)
            {
                timeSteering += dt;
            }
            else
            {
                timeSteering = 0.0f;
                steeringSign = sign;
            }

            float speedT = Mathf.Clamp01(speedKmh / tyres.speedForMinSidewaysFriction);
            float sideExtremum = Mathf.Lerp(tyres.sidewaysFrictionExtremumMaxValue, tyres.sidewaysFrictionExtremumMinValue, speedT);
            float sideAsymptote = Mathf.Lerp(tyres.sidewaysFrictionAsymptoteMaxValue, tyres.sidewaysFrictionAsymptoteMinValue, speedT);

            float constantSteeringT = Mathf.Clamp01((timeSteering - tyres.timeSteeringToStartConstantSteering) /
                (tyres.timeSteeringForMaxConstantSteering - tyres.timeSteeringToStartConstantSteering));
            float steeringFactor = Mathf.Lerp(1.0f, tyres.constantSteeringFrictionFactor, constantSteeringT);
            float frontFactor = steeringFactor * FrontSidewaysGripBias;
            float rearFactor = (sign == 0) ? 1.0f + tyres.extraLateralFrictionNoSteering : steeringFactor;

            float rearExtremum = sideExtremum;
            float rearAsymptote = sideAsymptote;
            if (Handbrake)
            {
                float handbrakeT = Mathf.Clamp01(speedKmh / tyres.speedForMinHandbrakeFriction);
                rearExtremum = Mathf.Lerp(sideExtremum, tyres.sidewaysFrictionAsymptoteMinValue, handbrakeT);
                rearAsymptote = Mathf.Lerp(sideAsymptote, tyres.sidewaysFrictionAsymptoteMinValue, handbrakeT);
                rearFactor = 1.0f;
            }

            if (isDrifting)
            {
                frontFactor *= DriftSidewaysGripFactor;
                rearFactor *= DriftSidewaysGripFactor;
            }

            WheelFrictionCurveDesc fwdCurve = new WheelFrictionCurveDesc(tyres.forwardExtremumSlip, tyres.forwardFrictionExtremumValue,
                tyres.forwardAsymptoteSlip, tyres.forwardFrictionAsymptoteValue, forwardWheelFrictionCurve.stiffness * forwardModifier);

            for (int i = 0; i < wheels.Length; ++i)
            {
                WheelSim wheel = wheels[i].wheelCol;
                wheel.forwardFriction = fwdCurve;

                if (wheel.isFront)
                {
                    wheel.sidewaysFriction = new WheelFrictionCurveDesc(tyres.sidewaysExtremumSlip, sideExtremum, tyres.sidewaysAsymptoteSlip,
                        sideAsymptote, sidewaysWheelFrictionCurve.stiffness * frontSidewaysModifier * frontFactor);
                }
                else
                {
                    wheel.sidewaysFriction = new WheelFrictionCurveDesc(tyres.sidewaysExtremumSlip, rearExtremum, tyres.sidewaysAsymptoteSlip,
                        rearAsymptote, sidewaysWheelFrictionCurve.stiffness * rearSidewaysModifier * rearFactor);
                }
            }
        }

        // Handbrake while steering at speed starts a drift; it lasts until the car straightens with the handbrake released
        protected void UpdateDriftingSystem(float dt, Vector3 relativeVelocity)
        {
            float speedKmh = groundSpeed.MsToKmh();
            driftAngle = (groundSpeed > 1.0f) ? Mathf.Atan2(relativeVelocity.x, relativeVelocity.z) : 0.0f;
            bool grounded = numWheelsOnGround > 0;

            if (!isDrifting)
            {
                float steer = Steer;
                if (Handbrake && grounded && speedKmh > MinSpeedToDriftKmh && relativeVelocity.z > 0.0f &&
                    Mathf.Abs(steer) > SteerDeadZone)
                {
                    isDrifting = true;
                    driftingRight = steer > 0.0f;
                    timeDrifting = 0.0f;
                    driftStartedPending = true;
                }
            }
            else
            {
                timeDrifting += dt;

                float angleDegs = Mathf.Abs(driftAngle) * Mathf.Rad2Deg;
                bool stop = speedKmh < 0.5f * MinSpeedToDriftKmh || relativeVelocity.z <= 0.0f ||
                    timeJumping > MaxTimeInAirDrifting || angleDegs > maxDriftAngleDegs + SpinOutAngleDegs ||
                    (!Handbrake && angleDegs < angleToStopDriftingDegs);

                if (stop)
                {
                    isDrifting = false;
                    finishedDriftTime = timeDrifting;
                    driftFinishedPending = true;
                }
            }

            // The path turns towards the heading, faster the wider the angle (steerAngularVelForBestDriftAngle at the
            // ideal angle) up to driftingLateralForceMassFactor; part of that pull is lost speed
            driftForce = new Vector3(0, 0, 0);
            driftPathTurnRate = 0.0f;
            if (isDrifting && grounded)
            {
                Vector3 groundVel = velocity - Vector3.Dot(velocity, up) * up;
                float speed = groundVel.magnitude;
                Vector3 velDir = groundVel * (1.0f / Mathf.Max(speed, 0.001f));
                Vector3 toHeading = forward - Vector3.Dot(forward, velDir) * velDir;

                if (speed > 1.0f && toHeading.sqrMagnitude > 1e-6f)
                {
                    toHeading.Normalize();
                    float angleT = Mathf.Min(Mathf.Abs(driftAngle) * Mathf.Rad2Deg / idealDriftAngleDegs, 1.5f);
                    float lateralAccel = Mathf.Min(driftingLateralForceMassFactor, speed * steerAngularVelForBestDriftAngle * angleT);
                    float lossAccel = DriftSpeedLossFactor * driftingForwardForceRatio * lateralAccel * Mathf.Abs(Mathf.Sin(driftAngle));

                    driftForce = mass * (lateralAccel * toHeading - lossAccel * velDir);
                    driftPathTurnRate = lateralAccel / speed;
                }
            }
        }

        // Front wheels' steering angle (smaller at speed); while drifting, the yaw that holds the drift angle
        protected void ApplySteering(float dt, Vector3 relativeVelocity)
        {
            float target = Steer;
            bool returning = Mathf.Abs(target) < Mathf.Abs(currSteer) || target * currSteer < 0.0f;
            float maxDelta = (returning ? SteerReturnSpeed : SteerSpeed) * dt;
            currSteer += Mathf.Clamp(target - currSteer, -maxDelta, maxDelta);

            float speedT = Mathf.Clamp01(groundSpeed.MsToKmh() / SpeedForMinSteerAngleKmh);
            float steerAngle = currSteer * Mathf.Lerp(MaxSteerAngleDegs, MinSteerAngleDegs, speedT);

            for (int i = 0; i < wheels.Length; ++i)
            {
                WheelSim wheel = wheels[i].wheelCol;
                wheel.steerAngle = wheel.isFront ? steerAngle : 0.0f;
            }

            if (isDrifting && numWheelsOnGround > 0)
            {
                // Steering into the drift widens the angle, against it narrows it; releasing the handbrake straightens.
                // The car yaws with its path plus a correction towards the wanted angle, eased in at the start.
                float dir = driftingRight ? 1.0f : -1.0f;
                float sideAngle = -driftAngle * dir;
                float s = Steer * dir;
                float targetDegs = 0.0f;
                float entryT = 1.0f;

                if (Handbrake)
                {
                    targetDegs = (s >= 0.0f) ? Mathf.Lerp(idealDriftAngleDegs, maxDriftAngleDegs, s) :
                        Mathf.Lerp(idealDriftAngleDegs, angleToStopDriftingDegs, -s);
                    entryT = Mathf.Clamp01(timeDrifting / timeDriftingForFullDriftingAngVel);
                }

                float targetYaw = dir * (driftPathTurnRate + entryT * DriftAngleCorrection * (targetDegs * Mathf.Deg2Rad - sideAngle));
                float currYaw = Vector3.Dot(angularVelocity, up);
                angularVelocity += (targetYaw - currYaw) * Mathf.Clamp01(DriftYawResponse * dt) * up;
            }
        }

        // Drive torque of the engine through the gearbox to the drive wheels, and brake torques
        protected void ApplyThrottle(float dt, Vector3 relativeVelocity)
        {
            float braking = allowOnlyRevEngine ? 1.0f : ((gearbox.CurrentGear < 0) ? Throttle : Brake);
            float wheelsTorque = engine.Torque * gearbox.CurrentGearRatio * gearbox.differentialRatio * gearbox.transmissionEfficiency;
            bool handbrake = Handbrake && !isDrifting;

            int numDriveWheels = 0;
            for (int i = 0; i < wheels.Length; ++i)
            {
                if (IsDriveWheel(wheels[i].wheelCol))
                { numDriveWheels++; }
            }

            for (int i = 0; i < wheels.Length; ++i)
            {
                WheelSim wheel = wheels[i].wheelCol;
                float brakeForce = braking * BrakeDeceleration * mass / wheels.Length;
                if (handbrake && !wheel.isFront)
                {
                    brakeForce += HandbrakeDeceleration * mass / wheels.Length;
                }

                wheel.driveTorque = IsDriveWheel(wheel) ? wheelsTorque / numDriveWheels : 0.0f;
                wheel.brakeTorque = brakeForce * wheel.radius;
            }
        }

        // Applies what this step worked out to the Rigidbody (main thread)
        public virtual void ApplyMultithreadForces(float dt)
        {
            rb.AddForce(gravityForce, ForceMode.Force);
            rb.AddForce(dragForce, ForceMode.Force);

            if (driftForce.sqrMagnitude > 0.0f)
            {
                rb.AddForce(driftForce, ForceMode.Force);
            }

            if ((angularVelocity - angularVelIniTick).sqrMagnitude > 1e-8f)
            {
                rb.angularVelocity = angularVelocity;
            }

            ApplyExternalForces(dt);
            UpdateCenterOfMass();
        }

        // Raises the events found while updating (possibly off the main thread)
        protected void SyncTriggerEvents()
        {
            if (driftStartedPending)
            {
                driftStartedPending = false;
                if (DriftStarted != null)
                {
                    DriftStarted(this);
                }
            }

            if (driftFinishedPending)
            {
                driftFinishedPending = false;
                if (DriftFinished != null)
                {
                    DriftFinished(this, finishedDriftTime);
                }
            }
        }

        // Average slip ratio of the drive wheels (0 rolling, 0.4 and up skidding)
        public float GetDriveWheelsAvgFwdSlipRatio()
        {
            return DriveWheelsAverage(w => w.ForwardSlip);
        }

        // Engine RPM the car's forward speed gives through a total gear ratio, the drive wheels rolling without slip
        internal float RollingEngineRPM(float totalRatio)
        {
            float radius = DriveWheelsAverage(w => w.radius);
            return (radius > 0.0f) ? Mathf.Abs(relativeVelocity.z) / radius * totalRatio * (60.0f / (2.0f * Mathf.PI)) : 0.0f;
        }

        internal float GetDriveWheelsAvgRPM()
        {
            return DriveWheelsAverage(w => w.RPM);
        }

        // Average of the absolute value over the drive wheels
        private float DriveWheelsAverage(Func<WheelSim, float> value)
        {
            float sum = 0.0f;
            int count = 0;
            for (int i = 0; i < wheels.Length; ++i)
            {
                if (IsDriveWheel(wheels[i].wheelCol))
                {
                    sum += Mathf.Abs(value(wheels[i].wheelCol));
                    count++;
                }
            }

            return (count > 0) ? sum / count : 0.0f;
        }

        private bool IsDriveWheel(WheelSim wheel)
        {
            return tractionType == DriveWheelsType.AllWheelDrive ||
                wheel.isFront == (tractionType == DriveWheelsType.FrontWheelDrive);
        }

        public virtual void DebugRender()
        {
            if (RenderTelemetry)
            {
                DrawHelper.DrawTextLine(string.Format("{0}: {1:0.0} km/h, gear {2}, {3:0} rpm, {4} wheels on ground, fwd slip {5:0.00}",
                    name, groundSpeed.MsToKmh(), gearbox.CurrentGear, engine.RPM, numWheelsOnGround, GetDriveWheelsAvgFwdSlipRatio()));
            }

            if (RenderDriftingInfo)
            {
                DrawHelper.DrawTextLine(string.Format("Drifting: {0} ({1}), angle {2:0.0}, time {3:0.00}",
                    isDrifting, driftingRight ? "right" : "left", driftAngle * Mathf.Rad2Deg, timeDrifting));
            }

            if (RenderVelocityAndForces)
            {
                DebugRenderPhysicsForces();
            }
        }

        protected virtual void DebugRenderPhysicsForces()
        {
            Vector3 pos = transform.position;
            DrawHelper.DrawArrow(pos, pos + 0.1f * velocity, Color.green);
            DrawHelper.DrawArrow(pos, pos + 0.001f * dragForce, Color.red);
            DrawHelper.DrawArrow(pos, pos + 0.001f * driftForce, Color.yellow);

            for (int i = 0; i < wheels.Length; ++i)
            {
                WheelSim wheel = wheels[i].wheelCol;
                DrawHelper.DrawArrow(wheel.GroundPos, wheel.GroundPos + 0.001f * wheel.TyreForce, Color.cyan);
            }
        }
    }
}
