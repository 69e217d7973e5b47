using System;
using Unity.Collections;
using UnityEngine;

namespace Shared.Vehicle
{
    // Raycast wheel: finds the ground under it, works out the suspension force (spring and damper), the tyre forces
    // from its slips and friction curves, the drive and brake torques the car gives it, and applies them to the car's
    // Rigidbody. VehiclesPhysicsSystem runs it every fixed step, either all at once (DoFixedUpdate) or split so the
    // maths can run off the main thread (raycast batch, DoMultithreadFixedUpdate, DoSyncPostMultithreadFixedUpdate).
    public class WheelSim : MonoBehaviour
    {
        private const int MaxHitsPerRaycast = 2;
        private const float MinSlipSpeed = 1.0f;        // m/s, sideways slip is measured against at least this speed
        private const float SpinReferenceSpeed = 3.0f;  // m/s, wheel spin of a slip ratio of 1 when stopped
        private const float RollingResistance = 0.015f;
        private const float StopForceMassFactor = 0.8f; // Part of the wheel's mass share a friction force may stop in one step
        private const float AirSpinDamping = 0.5f;
        private const float MaxAngularVelocity = 400.0f; // rad/s
        private const float MinCurvatureTravel = 0.01f;  // m
        private const float MaxCurvatureAcceleration = 30.0f; // m/s^2, bounds the jumps of faceted roads

        public float radius = 0.35f;
        public float wheelMass = 25.0f;
        public SuspensionDesc suspensionSpring;
        public WheelFrictionCurveDesc forwardFriction;
        public WheelFrictionCurveDesc sidewaysFriction;
        public PhysicMaterial wheelPhysicsMat;

        protected bool initialized;
        protected bool isBroken;
        protected bool isGrounded;
        protected RaycastHit raycastHit;
        protected Vector3 groundNormal = new Vector3(0, 1, 0);
        protected int groundLayer;

        // Set by the car every fixed step
        internal float steerAngle;      // Degrees, positive to the right
        internal float driveTorque;     // N·m, positive forwards
        internal float brakeTorque;     // N·m
        internal bool isFront;

        private Car vehicle;
        private Wheel wheelInfo;
        private SphereCollider sphereCol;
        private WheelSuspension suspension;
        private bool useRoadCurvaturePrediction;
        private volatile bool finishedMultithreadFixedUpdate;
        private int vehiclesMask;
        private readonly RaycastHit[] hitsBuffer = new RaycastHit[8];

        // Cached on the main thread each fixed step
        private float deltaTime;
        private Vector3 position;
        private Vector3 up = new Vector3(0, 1, 0);
        private Vector3 carForward = new Vector3(0, 0, 1);
        private Vector3 centerOfMass;
        private Vector3 pointVelocity;

        // Results
        private float hitDistance;
        private Vector3 groundPos;
        private Vector3 wheelFwd;
        private Vector3 wheelRight;
        private float longitudinalSpeed;
        private float lateralSpeed;
        private float load;
        private float forwardSlip;
        private float sidewaysSlip;
        private float angularVelocity;  // rad/s, positive rolling forwards
        private float rpm;
        private float spinAngle;
        private bool tyreForcesDone;
        private Vector3 suspensionForce;
        private Vector3 tyreForce;
        private Vector3 tyreForcePoint;
        private bool hasLastGround;
        private Vector3 lastGroundPos;
        private Vector3 lastGroundNormal;

        private Quaternion visualIniLocalRot = Quaternion.identity;
        private Quaternion wheelMeshIniLocalRot = Quaternion.identity;

        public Car Vehicle { get { return vehicle; } }
        public Wheel WheelInfo { get { return wheelInfo; } }
        public SphereCollider SphereCol { get { return sphereCol; } }
        public WheelSuspension WheelSuspension { get { return suspension; } }

        // Attach point of the suspension and the car's up vector
        public Vector3 Position { get { return position; } }
        public Vector3 Up { get { return up; } }
        // Wheel centre
        public Vector3 WheelPos { get { return position - suspension.IdealDisplacement * up; } }
        // Contact point (or the bottom of the fully extended wheel in the air)
        public Vector3 GroundPos { get { return groundPos; } }
        public RaycastHit RaycastHitInfo { get { return raycastHit; } }

        public bool IsGrounded { get { return isGrounded; } }

        public bool IsBroken
        {
            get { return isBroken; }
            set
            {
                isBroken = value;
                if (isBroken)
                {
                    isGrounded = false;
                    raycastHit = new RaycastHit();
                }
            }
        }

        public bool UseRoadCurvaturePrediction
        {
            get { return useRoadCurvaturePrediction; }
            set
            {
                useRoadCurvaturePrediction = value;
                hasLastGround = false;
            }
        }

        public bool FinishedMultithreadFixedUpdate
        {
            get { return finishedMultithreadFixedUpdate; }
            set { finishedMultithreadFixedUpdate = value; }
        }

        // Layers the wheel drives on, with and without other cars
        public int RaycastMask { get { return vehicle.GroundLayerMask | vehiclesMask; } }
        public int RaycastNoVehiclesMask { get { return vehicle.GroundLayerMask; } }

        // Tangent of the slip angle
        public float SidewaysSlip { get { return sidewaysSlip; } }
        // Slip ratio: positive spinning, negative locking
        internal float ForwardSlip { get { return forwardSlip; } }
        internal float RPM { get { return rpm; } }
        internal Vector3 GroundNormal { get { return groundNormal; } }
        internal Vector3 TyreForce { get { return tyreForce; } }

        public virtual void Init()
        {
            // The car may be inactive yet (the destruction event's dummy cars are set up hidden)
            vehicle = gameObject.GetComponentInParent<Car>(true);
            groundLayer = LayerMask.NameToLayer("Ground");
            vehiclesMask = LayerMask.GetMask("Vehicles");
            gameObject.layer = LayerMask.NameToLayer("Wheels");

            // Physical wheel for when the suspension bottoms out: touches only past the fully compressed position
            sphereCol = gameObject.AddComponent<SphereCollider>();
            sphereCol.radius = radius;
            sphereCol.center = new Vector3(0.0f, -suspensionSpring.upperPos, 0.0f);
            sphereCol.material = wheelPhysicsMat;

            suspension = new WheelSuspension(this);
            ResetWheel();
            UpdateCachedAttribs(Time.fixedDeltaTime);
            initialized = true;
        }

        internal void Setup(Wheel wheel, bool front)
        {
            wheelInfo = wheel;
            isFront = front;

            WheelVisualInfo visual = wheel.wheelGraphic;
            visualIniLocalRot = visual.transform.localRotation;
            if (visual.wheel != null)
            {
                wheelMeshIniLocalRot = visual.wheel.localRotation;
            }
        }

        internal void ResetWheel()
        {
            isBroken = false;
            isGrounded = false;
            raycastHit = new RaycastHit();
            suspension.Reset(suspensionSpring.lowerPos);
            angularVelocity = 0.0f;
            rpm = 0.0f;
            load = 0.0f;
            forwardSlip = 0.0f;
            sidewaysSlip = 0.0f;
            suspensionForce = new Vector3(0, 0, 0);
            tyreForce = new Vector3(0, 0, 0);
            hasLastGround = false;
        }

        // Sequential update: raycast, forces and their application in one go
        public void DoFixedUpdate(float dt)
        {
            ResetUpdateAttribs();
            UpdateCachedAttribs(dt);

            if (isBroken)
            {
                UpdateBrokenWheel(dt);
                return;
            }

            float normalDist;
            RaycastCommand cmd = PrepareRaycastCommand(position, up, radius, suspensionSpring.lowerPos, suspensionSpring.upperPos,
                isGrounded, RaycastMask, out normalDist);
            int numHits = Physics.RaycastNonAlloc(cmd.from, cmd.direction, hitsBuffer, cmd.distance, cmd.layerMask,
                QueryTriggerInteraction.Ignore);

            raycastHit = new RaycastHit();
            float closestHitDist = float.MaxValue;
            for (int i = 0; i < numHits; ++i)
            {
                ConsiderHit(hitsBuffer[i], normalDist, ref closestHitDist);
            }

            AnalyzeRaycastResults(closestHitDist, cmd.distance);
            CalculateWheelGroundVelocity();
            DoMultithreadFixedUpdate(this);
            DoSyncPostMultithreadFixedUpdate(dt);
        }

        // Clears what is worked out anew every fixed step
        public void ResetUpdateAttribs()
        {
            tyreForcesDone = false;
            suspensionForce = new Vector3(0, 0, 0);
            tyreForce = new Vector3(0, 0, 0);
        }

        // Reads the transforms (main thread) for the maths of this step
        public void UpdateCachedAttribs(float dt)
        {
            deltaTime = dt;
            Transform tr = transform;
            position = tr.position;
            up = tr.up;
            carForward = tr.forward;
            centerOfMass = vehicle.transform.TransformPoint(vehicle.RB.centerOfMass);
        }

        // The ray starts at the top of the fully compressed wheel. Hits up to raycastDist let the wheel touch;
        // when grounded the ray goes one suspension travel further so the wheel keeps hold of the ground.
        public static RaycastCommand PrepareRaycastCommand(Vector3 pos, Vector3 up, float radius, float lowerPos, float upperPos,
            bool isGrounded, int layerMask, out float raycastDist)
        {
            Vector3 from = pos + (radius - upperPos) * up;
            raycastDist = (2.0f * radius - upperPos) + lowerPos;
            float dist = isGrounded ? raycastDist + (lowerPos - upperPos) : raycastDist;

            return new RaycastCommand(from, -up, dist, layerMask, MaxHitsPerRaycast);
        }

        // Picks the closest valid hit of the two batched raycasts (with and without vehicles) of this wheel
        public void AnalyzeExternalDoubleRaycastResults(NativeArray<RaycastHit> hits0, NativeArray<RaycastHit> hits1, int index,
            float dist0, float dist1)
        {
            raycastHit = new RaycastHit();
            float closestHitDist = float.MaxValue;

            for (int i = index; i < index + MaxHitsPerRaycast; ++i)
            {
                if (hits0[i].collider == null)
                { break; }

                ConsiderHit(hits0[i], dist0, ref closestHitDist);
            }

            for (int i = index; i < index + MaxHitsPerRaycast; ++i)
            {
                if (hits1[i].collider == null)
                { break; }

                ConsiderHit(hits1[i], dist0, ref closestHitDist);
            }

            AnalyzeRaycastResults(closestHitDist, dist1);
        }

        // Hits past the normal distance only count on the ground layer (the wheel snaps down to the road)
        private void ConsiderHit(RaycastHit hit, float normalDist, ref float closestHitDist)
        {
            if (hit.distance < closestHitDist && IsValidCollider(hit.collider) &&
                (hit.distance < normalDist || hit.collider.gameObject.layer == groundLayer))
            {
                closestHitDist = hit.distance;
                raycastHit = hit;
            }
        }

        protected bool IsValidCollider(Collider c)
        {
            return !c.isTrigger && c.attachedRigidbody != vehicle.RB;
        }

        // raycastHit holds the chosen hit when closestHitDist is finite
        public virtual void AnalyzeRaycastResults(float closestHitDist, float raycastDist)
        {
            isGrounded = closestHitDist < float.MaxValue && raycastHit.collider != null;

            if (isGrounded)
            {
                hitDistance = closestHitDist;
                groundNormal = raycastHit.normal;
                groundPos = raycastHit.point;
            }
            else
            {
                hitDistance = float.MaxValue;
                groundNormal = up;
                groundPos = position + (radius - suspensionSpring.upperPos - raycastDist) * up;
            }
        }

        public void CalculateWheelGroundVelocity()
        {
            pointVelocity = vehicle.RB.GetPointVelocity(isGrounded ? groundPos : WheelPos);
        }

        public void CalculateGroundVelocities()
        {
            CalculateWheelGroundVelocity();
            SplitGroundVelocity();
        }

        // Wheel axes on the ground plane and the contact velocity along them
        private void SplitGroundVelocity()
        {
            Vector3 normal = isGrounded ? groundNormal : up;
            Vector3 fwd = Quaternion.AngleAxis(steerAngle, up) * carForward;
            fwd = fwd - Vector3.Dot(fwd, normal) * normal;
            fwd.Normalize();

            wheelFwd = fwd;
            wheelRight = Vector3.Cross(normal, fwd);
            longitudinalSpeed = Vector3.Dot(pointVelocity, wheelFwd);
            lateralSpeed = Vector3.Dot(pointVelocity, wheelRight);
        }

        // Spring and damper (no Unity calls: may run off the main thread)
        private void CalculateSuspension(float dt)
        {
            SuspensionDesc desc = suspensionSpring;
            WheelSuspension susp = suspension;
            susp.LastDisplacement = susp.Displacement;

            float actual;
            float ideal;
            float distToGround;
            if (isGrounded)
            {
                actual = hitDistance - (2.0f * radius - desc.upperPos);
                distToGround = Mathf.Max(0.0f, actual - desc.lowerPos);
                ideal = Mathf.Clamp(actual, desc.upperPos, desc.lowerPos);
            }
            else
            {
                ideal = desc.lowerPos;
                actual = ideal;
                distToGround = 0.0f;
            }

            // Spring: 4x^3 - 6x^2 + 4x - 0.5 over the compression x (0 extended, 1 compressed), pulling when the ground is away
            float maxDisplacement = desc.lowerPos - desc.upperPos;
            float testDisplacement = (distToGround <= 0.0f) ? maxDisplacement - (actual - desc.upperPos) : -distToGround;
            float x = Mathf.Clamp(testDisplacement / maxDisplacement, -1.0f, 2.0f);
            float springForce = (4.0f * x * x * x - 6.0f * x * x + 4.0f * x - 0.5f) * maxDisplacement * desc.spring;

            // Damping only against extension, so it does not fight the spring
            susp.Speed = (ideal - susp.LastDisplacement) / dt;
            float dampingForce = Mathf.Max(0.0f, susp.Speed * desc.damper * vehicle.mass);
            float totalForce = springForce - dampingForce;

            if (springForce > 0.0f)
            {
                totalForce = Mathf.Max(totalForce, 0.0f);
            }
            else if (springForce < 0.0f && vehicle.TimeGrounded < vehicle.SuspensionTimeGroundedToAllowDownwardsForce)
            {
                // Let the wheels go up freely until the car has settled on the ground
                totalForce = 0.0f;
            }

            // Wheel sunk past the fully compressed position: push it out
            float inGround = Mathf.Max(0.0f, desc.upperPos - actual);
            totalForce += vehicle.suspensionWheelInGroundForceFactor * inGround * inGround * desc.carMassOnSpring / dt;

            if (vehicle.NumWheelsOnGround == 0)
            {
                float airRatio = Mathf.Clamp01(vehicle.TimeJumping / vehicle.TimeInAirToRemoveSuspensionForces);
                totalForce *= 1.0f - airRatio;
            }

            susp.Displacement = ideal;
            susp.ActualDisplacement = actual;
            susp.IdealDisplacement = ideal;
            susp.DistToGround = distToGround;

            suspensionForce = totalForce * up;
            load = isGrounded ? Mathf.Max(0.0f, totalForce) : 0.0f;
        }

        // Tyre forces from the drive and brake torques and the slips (no Unity calls)
        private void CalculateTyreForces(float dt)
        {
            tyreForcesDone = true;
            tyreForce = new Vector3(0, 0, 0);
            forwardSlip = 0.0f;
            sidewaysSlip = 0.0f;

            if (!isGrounded || load <= 0.0f)
            {
                return;
            }

            float stopMass = StopForceMassFactor * suspensionSpring.carMassOnSpring;

            // Forwards: drive minus brake and rolling resistance (which can stop the wheel but not reverse it)
            float vLong = longitudinalSpeed;
            float resistForce = brakeTorque / radius + RollingResistance * load;
            resistForce = Mathf.Min(resistForce, stopMass * Mathf.Abs(vLong) / dt);
            float wantedForce = driveTorque / radius - Mathf.Sign(vLong) * resistForce;

            float maxFwdForce = forwardFriction.extremumValue * forwardFriction.stiffness * load;
            float fwdForce;
            if (Mathf.Abs(wantedForce) <= maxFwdForce)
            {
                fwdForce = wantedForce;
                forwardSlip = (maxFwdForce > 0.0f) ? forwardFriction.extremumSlip * wantedForce / maxFwdForce : 0.0f;
            }
            else
            {
                // More than the tyre can take: it spins (or locks) and grips less
                float excess = Mathf.Clamp01(Mathf.Abs(wantedForce) / maxFwdForce - 1.0f);
                float slip = forwardFriction.extremumSlip + (forwardFriction.asymptoteSlip - forwardFriction.extremumSlip) * excess;
                fwdForce = Mathf.Sign(wantedForce) * forwardFriction.Evaluate(slip) * load;
                forwardSlip = Mathf.Sign(wantedForce) * slip;
            }

            // Sideways: against the slip, never more than what stops the sliding this step
            float vLat = lateralSpeed;
            sidewaysSlip = vLat / Mathf.Max(Mathf.Abs(vLong), MinSlipSpeed);
            float sideForce = Mathf.Min(sidewaysFriction.Evaluate(sidewaysSlip) * load, stopMass * Mathf.Abs(vLat) / dt);
            sideForce = -Mathf.Sign(vLat) * sideForce;

            // Friction circle: the grip holding the car on its line comes first, drive and brake get what is left
            float maxForce = Mathf.Max(forwardFriction.extremumValue * forwardFriction.stiffness,
                sidewaysFriction.extremumValue * sidewaysFriction.stiffness) * load;
            sideForce = Mathf.Clamp(sideForce, -maxForce, maxForce);
            float maxFwdLeft = Mathf.Sqrt(maxForce * maxForce - sideForce * sideForce);
            fwdForce = Mathf.Clamp(fwdForce, -maxFwdLeft, maxFwdLeft);

            tyreForce = fwdForce * wheelFwd + sideForce * wheelRight;

            // Applied at the height of the centre of mass: the tyres turn the car without rolling it over
            tyreForcePoint = groundPos + Vector3.Dot(centerOfMass - groundPos, up) * up;
        }

        // Wheel spin: rolls with the ground plus its slip, or spins freely in the air
        public void AdaptAngularVelocityToGroundSpeed(float dt)
        {
            if (!tyreForcesDone)
            {
                CalculateTyreForces(dt);
            }

            if (isGrounded)
            {
                float vLong = longitudinalSpeed;
                angularVelocity = (vLong + forwardSlip * Mathf.Max(Mathf.Abs(vLong), SpinReferenceSpeed)) / radius;
            }
            else
            {
                float inertia = 0.5f * wheelMass * radius * radius;
                angularVelocity += driveTorque / inertia * dt;

                float brakeDelta = brakeTorque / inertia * dt;
                angularVelocity = (Mathf.Abs(angularVelocity) <= brakeDelta) ? 0.0f :
                    angularVelocity - Mathf.Sign(angularVelocity) * brakeDelta;

                angularVelocity *= 1.0f / (1.0f + AirSpinDamping * dt);
                angularVelocity = Mathf.Clamp(angularVelocity, -MaxAngularVelocity, MaxAngularVelocity);
            }
        }

        public void UpdateWheelRPM(float dt)
        {
            rpm = angularVelocity * (60.0f / (2.0f * Mathf.PI));
            spinAngle = Mathf.Repeat(spinAngle + angularVelocity * dt * Mathf.Rad2Deg, 360.0f);
        }

        public void ApplyWheelForces(float dt)
        {
            if (!tyreForcesDone)
            {
                CalculateTyreForces(dt);
            }

            if (tyreForce.sqrMagnitude > 0.0f)
            {
                vehicle.RB.AddForceAtPosition(tyreForce, tyreForcePoint, ForceMode.Force);
            }
        }

        internal void SetSuspensionForce(Vector3 force)
        {
            suspensionForce = force;
            load = isGrounded ? Mathf.Max(0.0f, Vector3.Dot(force, up)) : 0.0f;
        }

        // On curved roads (loops, crests) adds the force that keeps the car on the curve, before the springs have to
        public void UpdateRoadCurvaturePredictionSuspension(float dt)
        {
            if (!isGrounded)
            {
                hasLastGround = false;
                return;
            }

            if (hasLastGround)
            {
                Vector3 travel = groundPos - lastGroundPos;
                float dist = travel.magnitude;

                if (dist > MinCurvatureTravel)
                {
                    float curvature = Vector3.Angle(lastGroundNormal, groundNormal) * Mathf.Deg2Rad / dist;
                    float speed = dist / dt;

                    // The normal turning against the travel means a concave road (push), otherwise a crest (pull)
                    float sign = (Vector3.Dot(groundNormal - lastGroundNormal, travel) < 0.0f) ? 1.0f : -1.0f;
                    float accel = Mathf.Min(speed * speed * curvature, MaxCurvatureAcceleration);
                    float force = sign * suspensionSpring.carMassOnSpring * accel;
                    vehicle.RB.AddForceAtPosition(force * up, position, ForceMode.Force);
                }
            }

            lastGroundPos = groundPos;
            lastGroundNormal = groundNormal;
            hasLastGround = true;
        }

        // A wheel broken off in a crash: no ground, no forces, it just spins down
        public void UpdateBrokenWheel(float dt)
        {
            isGrounded = false;
            raycastHit = new RaycastHit();
            suspension.Reset(suspensionSpring.lowerPos);
            load = 0.0f;
            forwardSlip = 0.0f;
            sidewaysSlip = 0.0f;
            groundPos = WheelPos - radius * up;

            angularVelocity *= 1.0f / (1.0f + AirSpinDamping * dt);
            UpdateWheelRPM(dt);
        }

        // Maths of the step, no Unity calls
        public static void DoMultithreadFixedUpdate(object obj)
        {
            WheelSim wheel = (WheelSim)obj;
            if (wheel.isBroken)
            {
                return;
            }

            float dt = wheel.deltaTime;
            wheel.CalculateSuspension(dt);
            wheel.SplitGroundVelocity();
            wheel.AdaptAngularVelocityToGroundSpeed(dt);
            wheel.UpdateWheelRPM(dt);
        }

        public static void FinishMultithreadFixedUpdate(object obj, Exception e)
        {
            WheelSim wheel = (WheelSim)obj;
            wheel.FinishedMultithreadFixedUpdate = true;

            if (e != null)
            {
                UnityEngine.Debug.LogWarningFormat("Error updating wheel {0}: {1}", wheel.name, e.ToString());
            }
        }

        // Applies the forces worked out in DoMultithreadFixedUpdate (main thread)
        public void DoSyncPostMultithreadFixedUpdate(float dt)
        {
            if (isBroken)
            {
                return;
            }

            suspension.ApplySuspensionForce(suspensionForce);
            ApplyWheelForces(dt);

            if (useRoadCurvaturePrediction)
            {
                UpdateRoadCurvaturePredictionSuspension(dt);
            }
        }

        // Visual wheel follows the suspension and the steering, its mesh spins
        internal void UpdateVisuals()
        {
            WheelVisualInfo visual = wheelInfo.wheelGraphic;
            Transform visualTr = visual.transform;
            Quaternion steer = Quaternion.AngleAxis(steerAngle, new Vector3(0, 1, 0));
            Quaternion spin = Quaternion.AngleAxis(spinAngle, new Vector3(1, 0, 0));

            // From the current pose: the physics may have moved the car since the last fixed step
            Transform tr = transform;
            visualTr.position = tr.position - suspension.IdealDisplacement * tr.up;

            if (visual.wheel != null && visual.wheel != visualTr)
            {
                visualTr.localRotation = steer * visualIniLocalRot;
                visual.wheel.localRotation = spin * wheelMeshIniLocalRot;
            }
            else
            {
                visualTr.localRotation = steer * spin * visualIniLocalRot;
            }
        }

        protected virtual void OnDrawGizmos()
        {
            if (!initialized)
            {
                return;
            }

            Gizmos.color = isGrounded ? Color.green : Color.red;
            Gizmos.DrawWireSphere(WheelPos, radius);
            Gizmos.DrawLine(position, groundPos);
        }
    }
}
