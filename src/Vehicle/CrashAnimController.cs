/*
 * Drives scripted crash motions for one RaceCar by pushing its Rigidbody with forces and torques
 * read from VehicleManager.Instance.crashAnimsConfig. PickCrashAnimation converts the hit point
 * into car space, chooses a CrashAnimType from the damage type and the horizontal direction of the
 * hit, and calls the matching Start method. That method sets a random duration, may change the
 * car's velocity, and stores side signs and random factors in fields shared with the Update
 * methods. UpdateCrashAnimation must then be called each physics step; the matching Update method
 * samples config curves at timer/animDuration and returns to NoCrashAnim when the timer runs out.
 * Separately, while car.InCrash is set, a force is applied whenever the car tilts past a
 * threshold.
 */
using System;
using UnityEngine;
using Shared.MultiThread;
using Unity.Jobs;

namespace Vehicle
{
    public class CrashAnimController
    {
        public CrashAnimType AnimType { get { return animType; } }
        public float Timer { get { return timer; } }
        /// <summary>
        /// Threshold on the absolute world y of the car's right or forward axis, which is the sine
        /// of its roll or pitch; 0.5 means about 30 degrees of tilt before UpdateRollingForce
        /// pushes.
        /// </summary>
        public const float MinSidewaysSizeToStartRollingOver = 0.5f;
        public float Duration { get { return animDuration; } }
        public MultithreadRandom Random { get { return random; } }

        /// <summary>
        /// Used for the random choices made while picking and starting an animation; the durations
        /// come from UnityEngine.Random instead.
        /// </summary>
        protected MultithreadRandom random = new MultithreadRandom();

        private RaceCar car;

        /// <summary>
        /// Current animation; with NoCrashAnim, UpdateCrashAnimation applies only the tilt force.
        /// </summary>
        protected CrashAnimType animType;
        /// <summary>
        /// Seconds into the current animation, or into the current phase for SpinAndRoll. It is
        /// advanced after forces are applied, so the first step samples the curves at t = 0.
        /// </summary>
        protected float timer;

        /// <summary>
        /// Each Start method overwrites this with a random value between the config's min and max
        /// for its type.
        /// </summary>
        protected float animDuration = 1.5f;
        /// <summary>
        /// Sign of ±1 that mirrors force positions, directions or torques to one side of the car.
        /// It comes from the sign of the local hit x, where Unity's Mathf.Sign returns 1 for zero,
        /// or from a random pick.
        /// </summary>
        protected float sideTorque = 1.0f;
        /// <summary>
        /// Random scale for the extra lateral torque; its range depends on which Start method set
        /// it.
        /// </summary>
        protected float randomPart;

        /// <summary>
        /// SpinAndRoll phase flag: false while spinning, true once the roll has begun.
        /// </summary>
        protected bool isRolling;

        /// <summary>
        /// Scales the world-space y of the force in FrontLateralFlip and LateralRoll.
        /// </summary>
        protected float randomYFactor = 1.0f;

        /// <summary>
        /// Compared with the absolute cosine between the horizontal velocity and the car's forward
        /// axis; StartSpinAndRoll recomputes it from the config.
        /// </summary>
        protected float sinAngleToStartRolling = 0.17365f;

        public CrashAnimController(RaceCar car)
        {
            this.car = car;

            return;
        }

        /// <summary>
        /// Stops the running animation but does not undo velocity changes already made; the tilt
        /// force still runs while car.InCrash.
        /// </summary>
        public void Reset()
        {
            animType = CrashAnimType.NoCrashAnim;
            timer = 0.0f;
            return;
        }

        /// <summary>
        /// dt should be the physics step time, since it advances timer. The tilt force runs after
        /// the animation step and also when no animation is active.
        /// </summary>
        public void UpdateCrashAnimation(float dt)
        {
            // First update the crash animation
            switch (animType)
            {
                case CrashAnimType.FrontFlip    : UpdateFrontFlip(dt); break;
                case CrashAnimType.FrontLateralFlip: UpdateFrontLatFlip(dt); break;
                case CrashAnimType.LateralRoll  : UpdateLateralRoll(dt); break;
                case CrashAnimType.SpinOutOfControl:   UpdateSpinOutOfControl(dt); break;
                case CrashAnimType.SpinAndRoll: UpdateSpinAndRoll(dt); break;
                default                         : break;
            }
            if (car.InCrash)
            {
                UpdateRollingForce();
            }
            return;
        }

        /// <summary>
        /// crashPoint is in world space. Damage types not listed leave animType as it was, so
        /// StartCrashAnimType restarts the stored type, and NoCrashAnim starts nothing. Neither
        /// this nor any Start method except the SpinAndRoll phase switch resets timer, so it is
        /// zero only after an animation ended or Reset was called.
        /// </summary>
        public void PickCrashAnimation(Vector3 crashPoint, float damage, DamageType damageType)
        {
            Vector3 localCrashPoint = car.transform.InverseTransformPoint(crashPoint);
            switch (damageType)
            {
                case DamageType.Crash       : 
                case DamageType.CrashCarToCar: PickCrashAnimFromCrash(localCrashPoint, damage, damageType); break;
                case DamageType.Hazard      : PickCrashAnimFromHazard(localCrashPoint, damage); break;
                case DamageType.PowerUp     : PickCrashAnimFromPowerUp(localCrashPoint, damage); break;
            }

            StartCrashAnimType(animType, localCrashPoint);

            return;
        }

        /// <summary>
        /// The duration is assigned after the Start call because Start picks its own random
        /// duration. With the zero hit point, FrontLateralFlip and LateralRoll get sideTorque 1.
        /// FrontFlip and both spins pick a random side and get randomPart 0.
        /// </summary>
        public void ForceCrashAnimation(CrashAnimType type, float duration)
        {
            animType = type;
            StartCrashAnimType(animType, new Vector3(0.0f, 0.0f, 0.0f));
            animDuration = duration;
            return;
        }

        /// <summary>
        /// The animType parameter shadows the field; each Start method writes the field itself.
        /// </summary>
        private void StartCrashAnimType(CrashAnimType animType, Vector3 localCrashPoint)
        {
            switch (animType)
            {
                case CrashAnimType.FrontFlip            : StartFrontFlip(localCrashPoint); break;
                case CrashAnimType.FrontLateralFlip     : StartFrontLatFlip(localCrashPoint); break;
                case CrashAnimType.LateralRoll          : StartLateralRoll(localCrashPoint); break;
                case CrashAnimType.SpinOutOfControl     : StartSpinOutOfControl(localCrashPoint); break;
                case CrashAnimType.SpinAndRoll        : StartSpinAndRoll(localCrashPoint); break;
            }
            return;
        }

        private void PickCrashAnimFromCrash(Vector3 localCrashPoint, float damage, DamageType damageType)
        {
            // Damage of 10 or less always gives SpinOutOfControl, whatever the direction.
            if (damage > 10.0f)
            {
                Vector3 n = localCrashPoint;
                n.y = 0.0f;
                // Normalizing a zero vector leaves it zero, so a hit straight above or below the
                // center gives n.z = 0 and picks LateralRoll.
                n.Normalize();
                // n.z is the cosine of the horizontal angle between the car's forward axis and the
                // hit: within 30 degrees gives FrontFlip, 30 to 60 FrontLateralFlip, 60 to 120
                // LateralRoll, and beyond 120, from behind, one of the two spins.
                if (n.z > 0.866025f)
                {
                    animType = CrashAnimType.FrontFlip;
                }
                else if(n.z > 0.5f)
                {
                    animType = CrashAnimType.FrontLateralFlip;
                }
                else if (n.z > -0.5f)
                {
                    animType = CrashAnimType.LateralRoll;
                }
                else if ((VehicleManager.Instance.crashAnimsConfig.chancesSpinAndRollVsSpinOutOfControl + 1) * random.Next < 1.0f)
                {
                    animType = CrashAnimType.SpinOutOfControl;
                }
                else
                {
                    animType = CrashAnimType.SpinAndRoll;
                }
            }
            else
            {
                animType = CrashAnimType.SpinOutOfControl;
            }
            return;
        }

        /// <summary>
        /// Uses the same direction bands as a crash, but with no damage threshold.
        /// </summary>
        private void PickCrashAnimFromHazard(Vector3 localCrashPoint, float damage)
        {
            Vector3 n = localCrashPoint;
            n.y = 0.0f;
            n.Normalize();
            if (n.z > 0.866025f)
            {
                animType = CrashAnimType.FrontFlip;
            }
            else if (n.z > 0.5f)
            {
                animType = CrashAnimType.FrontLateralFlip;
            }
            else if (n.z > -0.5f)
            {
                animType = CrashAnimType.LateralRoll;
            }
            else if ((VehicleManager.Instance.crashAnimsConfig.chancesSpinAndRollVsSpinOutOfControl + 1) * random.Next < 1.0f)
            {
                animType = CrashAnimType.SpinOutOfControl;
            }
            else
            {
                animType = CrashAnimType.SpinAndRoll;
            }
        }

        private void PickCrashAnimFromPowerUp(Vector3 localCrashPoint, float damage)
        {
            Vector3 n = localCrashPoint;
            n.y = 0.0f;
            n.Normalize();
            // Using the absolute value treats hits from the front and from the rear alike.
            float aZComponent = Mathf.Abs(n.z);
            if (aZComponent > 0.866025f)
            {
                CarCrashAnimationsInfo crashInfo = VehicleManager.Instance.crashAnimsConfig;
                // p splits into three bands. With c = 2, p = 5 * random.Next: below 0.4 gives
                // SpinAndRoll, 0.4 to 0.8 FrontFlip, and the rest SpinOutOfControl.
                float p = (2 * crashInfo.chancesSpinAndRollVsSpinOutOfControl + 1) * random.Next;
                if (p < crashInfo.chancesSpinAndRollVsSpinOutOfControl)
                {
                    animType = CrashAnimType.SpinAndRoll;
                }
                else if (p < 2*crashInfo.chancesSpinAndRollVsSpinOutOfControl)
                {
                    animType = CrashAnimType.FrontFlip;
                }
                else
                {
                    animType = CrashAnimType.SpinOutOfControl;
                }
            }
            else if (aZComponent > 0.70710677f)
            {
                animType = CrashAnimType.FrontLateralFlip;
            }
            else
            {
                animType = CrashAnimType.LateralRoll;
            }
            return;
        }

        private void StartFrontFlip(Vector3 localCrashPoint)
        {
            animType = CrashAnimType.FrontFlip;
            CarCrashAnimationsInfo crashInfo = VehicleManager.Instance.crashAnimsConfig;
            animDuration = UnityEngine.Random.Range(crashInfo.frontFlipCrashAnimMinDuration, crashInfo.frontFlipCrashAnimMaxDuration);
            // First adjust velocity
            Vector3 newVelocity = car.RB.velocity;
            // Only a backward component along the car's forward axis is removed; a forward
            // component of -3 becomes 0, while forward motion is kept.
            float zComponent = Vector3.Dot(newVelocity, car.transform.forward);
            if (zComponent < 0.0f)
            {
                newVelocity -= zComponent * car.transform.forward;
            }
            car.RB.velocity = newVelocity;
            // Now start the crash anim
            if (Mathf.Abs(localCrashPoint.x) > 0.5f)
            {   // Same side crash
                sideTorque = Mathf.Sign(localCrashPoint.x);
                randomPart = Mathf.Lerp(0.5f, 1.0f, random.Next);
            }
            else
            {
                sideTorque = (random.Next > 0.5f) ? 1.0f : -1.0f;
                randomPart = 2.0f * Mathf.Abs(localCrashPoint.x) * random.Next;
            }
            return;
        }

        private void UpdateFrontFlip(float dt)
        {
            CarCrashAnimationsInfo crashInfo = VehicleManager.Instance.crashAnimsConfig;
            Vector3 localForcePos = crashInfo.frontFlipLocalForcePos;
            Vector3 localForceDir = crashInfo.frontFlipLocalForceDir;
            Vector3 worldForcePos = car.transform.TransformPoint(localForcePos);
            Vector3 worldForceDir = car.transform.TransformDirection(localForceDir);
            // Normalized time for the config curves; the end check below runs after the forces, so
            // the last step samples just under 1.
            float t = Mathf.Clamp01(timer / animDuration);
            Vector3 worldForce = car.mass * crashInfo.frontFlipForceWeightFactor.Evaluate(t) * worldForceDir;
            Vector3 localTorque = car.mass * crashInfo.frontFlipTorqueWeightFactor.Evaluate(t) * crashInfo.frontFlipLocalTorqueDir;
            float sideTorqueMagnitude = randomPart * sideTorque * car.mass * crashInfo.frontFlipMaxRandomLateralTorqueFactor.Evaluate(t);
            // The extra random torque acts around local z, the car's forward axis.
            localTorque += new Vector3(0.0f, 0.0f, sideTorqueMagnitude);

            car.RB.AddForceAtPosition(worldForce, worldForcePos, crashInfo.crashAnimForceType);
            car.RB.AddRelativeTorque(localTorque, crashInfo.crashAnimForceType);
            timer += dt;
            // Ending resets timer so the next animation starts from zero.
            if(timer >= animDuration)
            {
                animType = CrashAnimType.NoCrashAnim;
                timer = 0.0f;
            }
        }
        
        private void StartFrontLatFlip(Vector3 localCrashPoint)
        {
            animType = CrashAnimType.FrontLateralFlip;
            CarCrashAnimationsInfo crashInfo = VehicleManager.Instance.crashAnimsConfig;
            animDuration = UnityEngine.Random.Range(crashInfo.frontLatFlipCrashMinAnimDuration, crashInfo.frontLatFlipCrashMaxAnimDuration);
            // First adjust velocity
            Vector3 newVelocity = car.RB.velocity;
            Vector3 forwardVector = car.transform.forward;
            float zComponent = Vector3.Dot(newVelocity, forwardVector);
            if (zComponent < 0.0f)
            {   // Set a different z velocity to end up going in the direction we are pointing to
                // Subtracting 1.5 times a backward component reverses it at half speed: a forward
                // component of -4 becomes -4 + 6 = 2.
                newVelocity -= 1.5f * zComponent * forwardVector;
            }
            car.RB.velocity = newVelocity;
            // Now start the crash anim
            sideTorque = Mathf.Sign(localCrashPoint.x);
            randomPart = Mathf.Lerp(0.5f, 1.0f, random.Next);
            randomYFactor = Mathf.Lerp(crashInfo.frontLatFlipMinRandomYForceFactor, crashInfo.frontLatFlipMaxRandomYForceFactor, random.Next);

            return;
        }

        private void UpdateFrontLatFlip(float dt)
        {
            CarCrashAnimationsInfo crashInfo = VehicleManager.Instance.crashAnimsConfig;
            Vector3 localForcePos = crashInfo.frontLatFlipLocalForcePos;
            Vector3 localForceDir = crashInfo.frontLatFlipLocalForceDir;
            // Config positions and directions describe one side; multiplying x by sideTorque
            // mirrors them to the other side.
            localForcePos.x *= sideTorque;
            localForceDir.x *= sideTorque;
            
            Vector3 worldForcePos = car.transform.TransformPoint(localForcePos);
            Vector3 worldForceDir = car.transform.TransformDirection(localForceDir);
            float t = Mathf.Clamp01(timer / animDuration);
            Vector3 worldForce = car.mass * crashInfo.frontLatFlipForceWeightFactor.Evaluate(t) * worldForceDir;
            // The y scaling is applied after the transform to world space, so it scales the
            // vertical part of the force.
            worldForce.y *= randomYFactor;
            Vector3 localTorque = car.mass * crashInfo.frontLatFlipTorqueWeightFactor.Evaluate(t) * crashInfo.frontLatFlipLocalTorqueDir;
            localTorque.z *= sideTorque;
            float sideTorqueMagnitude = randomPart * sideTorque * car.mass * crashInfo.frontLatFlipMaxRandomLateralTorqueFactor.Evaluate(t);
            // Here the random extra torque acts around local y, the car's vertical axis, while the
            // main torque's z is mirrored by side.
            localTorque += new Vector3(0.0f, sideTorqueMagnitude, 0.0f);

            car.RB.AddForceAtPosition(worldForce, worldForcePos, crashInfo.crashAnimForceType);
            car.RB.AddRelativeTorque(localTorque, crashInfo.crashAnimForceType);
            timer += dt;
            if (timer >= animDuration)
            {
                animType = CrashAnimType.NoCrashAnim;
                timer = 0.0f;
            }
        }

        private void StartLateralRoll(Vector3 localCrashPoint)
        {
            animType = CrashAnimType.LateralRoll;
            CarCrashAnimationsInfo crashInfo = VehicleManager.Instance.crashAnimsConfig;
            animDuration = UnityEngine.Random.Range(crashInfo.lateralRollCrashMinAnimDuration, crashInfo.lateralRollCrashMaxAnimDuration);
            // First adjust velocity
            Vector3 newVelocity = car.RB.velocity;
            float zComponent = Vector3.Dot(newVelocity, car.transform.forward);
            if (zComponent < 0.0f)
            {
                // Removes three quarters of a backward component: a forward component of -4
                // becomes -1.
                newVelocity -= 0.75f * zComponent * car.transform.forward;
            }
            car.RB.velocity = newVelocity;
            // Now start the crash anim
            sideTorque = Mathf.Sign(localCrashPoint.x);
            // Kept raw; UpdateLateralRoll maps it with 2r - 1.
            randomPart = random.Next;
            randomYFactor = Mathf.Lerp(crashInfo.lateralRollMinRandomYForceFactor, crashInfo.lateralRollMaxRandomYForceFactor, random.Next);

            return;
        }

        private void UpdateLateralRoll(float dt)
        {
            CarCrashAnimationsInfo crashInfo = VehicleManager.Instance.crashAnimsConfig;
            Vector3 localForcePos = crashInfo.lateralRollLocalForcePos;
            Vector3 localForceDir = crashInfo.lateralRollLocalForceDir;
            localForcePos.x *= sideTorque;
            localForceDir.x *= sideTorque;

            Vector3 worldForcePos = car.transform.TransformPoint(localForcePos);
            Vector3 worldForceDir = car.transform.TransformDirection(localForceDir);
            float t = Mathf.Clamp01(timer / animDuration);
            Vector3 worldForce = car.mass * crashInfo.lateralRollForceWeightFactor.Evaluate(t) * worldForceDir;
            worldForce.y *= randomYFactor;
            Vector3 localTorque = car.mass * crashInfo.lateralRollTorqueWeightFactor.Evaluate(t) * crashInfo.lateralRollLocalTorqueDir;
            localTorque.z *= sideTorque;
            // 2 * randomPart - 1 maps [0, 1] to [-1, 1]; the result is applied with opposite signs
            // on local x and y.
            float sideTorqueMagnitude = (2.0f * randomPart - 1.0f) * car.mass * crashInfo.lateralRollMaxRandomLateralTorqueFactor.Evaluate(t);
            localTorque += new Vector3(-sideTorqueMagnitude, sideTorqueMagnitude, 0.0f);

            car.RB.AddForceAtPosition(worldForce, worldForcePos, crashInfo.crashAnimForceType);
            car.RB.AddRelativeTorque(localTorque, crashInfo.crashAnimForceType);
            timer += dt;
            if (timer >= animDuration)
            {
                animType = CrashAnimType.NoCrashAnim;
                timer = 0.0f;
            }
        }

        private void StartSpinOutOfControl(Vector3 localCrashPoint)
        {
            animType = CrashAnimType.SpinOutOfControl;
            CarCrashAnimationsInfo crashInfo = VehicleManager.Instance.crashAnimsConfig;
            animDuration = UnityEngine.Random.Range(crashInfo.spinOutOfControlCrashMinAnimDuration, crashInfo.spinOutOfControlCrashMaxAnimDuration);
            float randomDir = (random.Next > 0.5f) ? 1.0f : -1.0f;
            // Hits within 0.1 of the center line choose a random spin direction.
            sideTorque = (Mathf.Abs(localCrashPoint.x) > 0.1f) ? Mathf.Sign(localCrashPoint.x) : randomDir;
            // The sign follows the hit's x. For example, x = 3 is clamped to 2, so randomPart
            // falls between 0 and 2.
            randomPart = random.Next * Mathf.Clamp(localCrashPoint.x, -2.0f, 2.0f);

            return;
        }

        private void UpdateSpinOutOfControl(float dt)
        {
            CarCrashAnimationsInfo crashInfo = VehicleManager.Instance.crashAnimsConfig;
            Vector3 localForcePos = crashInfo.spinOutOfControlLocalForcePos;
            Vector3 localForceDir = crashInfo.spinOutOfControlLocalForceDir;
            localForcePos.x *= sideTorque;
            localForceDir.x *= sideTorque;

            Vector3 worldForcePos = car.transform.TransformPoint(localForcePos);
            Vector3 worldForceDir = car.transform.TransformDirection(localForceDir);
            float t = Mathf.Clamp01(timer / animDuration);
            Vector3 worldForce = car.mass * crashInfo.spinOutOfControlForceWeightFactor.Evaluate(t) * worldForceDir;
            // Unlike the other types, the whole torque is scaled by sideTorque, not just its z.
            Vector3 localTorque = sideTorque * car.mass * crashInfo.spinOutOfControlTorqueWeightFactor.Evaluate(t) * crashInfo.spinOutOfControlLocalTorqueDir;
            // randomPart already carries the sign of the hit's x, so it is not multiplied by
            // sideTorque.
            float sideTorqueMagnitude = randomPart * car.mass * crashInfo.spinOutOfControlMaxRandomLateralTorqueFactor.Evaluate(t);
            localTorque += new Vector3(0.0f, 0.0f, sideTorqueMagnitude);

            car.RB.AddForceAtPosition(worldForce, worldForcePos, crashInfo.crashAnimForceType);
            car.RB.AddRelativeTorque(localTorque, crashInfo.crashAnimForceType);
            timer += dt;
            if (timer >= animDuration)
            {
                animType = CrashAnimType.NoCrashAnim;
                timer = 0.0f;
            }
        }

        private void StartSpinAndRoll(Vector3 localCrashPoint)
        {
            animType = CrashAnimType.SpinAndRoll;
            CarCrashAnimationsInfo crashInfo = VehicleManager.Instance.crashAnimsConfig;
            animDuration = UnityEngine.Random.Range(crashInfo.spinAndRollCrashMinAnimDuration, crashInfo.spinAndRollCrashMaxAnimDuration);
            // Each start begins in the spin phase.
            isRolling = false;
            // The config angle is given in degrees and compared as a sine.
            sinAngleToStartRolling = Mathf.Sin(Mathf.Deg2Rad * crashInfo.spinAndRollAngleToStartRollingDegs);
            float randomDir = (random.Next > 0.5f) ? 1.0f : -1.0f;
            sideTorque = (Mathf.Abs(localCrashPoint.x) > 0.1f) ? Mathf.Sign(localCrashPoint.x) : randomDir;
            randomPart = random.Next * Mathf.Clamp(localCrashPoint.x, -crashInfo.spinAndRollRandomFactor, crashInfo.spinAndRollRandomFactor);
        }

        /// <summary>
        /// Two phases share timer and animDuration. The spin phase ends when the horizontal
        /// velocity turns nearly sideways, and the timer then restarts for the roll phase. If the
        /// timer runs out first, the animation ends without rolling.
        /// </summary>
        private void UpdateSpinAndRoll(float dt)
        {
            CarCrashAnimationsInfo crashInfo = VehicleManager.Instance.crashAnimsConfig;

            Vector3 worldForcePos;
            Vector3 worldForce;
            Vector3 localTorque;

            if (!isRolling)
            {   // Apply spin out of control force
                Vector3 localForcePos = crashInfo.spinOutOfControlLocalForcePos;
                Vector3 localForceDir = crashInfo.spinOutOfControlLocalForceDir;
                localForcePos.x *= sideTorque;
                localForceDir.x *= sideTorque;

                worldForcePos = car.transform.TransformPoint(localForcePos);
                Vector3 worldForceDir = car.transform.TransformDirection(localForceDir);
                float t = Mathf.Clamp01(timer / animDuration);
                worldForce = car.mass * crashInfo.spinOutOfControlForceWeightFactor.Evaluate(t) * worldForceDir;
                localTorque = sideTorque * car.mass * crashInfo.spinOutOfControlTorqueWeightFactor.Evaluate(t) * crashInfo.spinOutOfControlLocalTorqueDir;
                float sideTorqueMagnitude = randomPart * car.mass * crashInfo.spinOutOfControlMaxRandomLateralTorqueFactor.Evaluate(t);
                localTorque += new Vector3(0.0f, 0.0f, sideTorqueMagnitude);

                // Check for the end of the spin to start rolling into the other direction
                Vector3 carDir = car.RB.velocity;
                carDir.y = 0.0f;
                carDir.Normalize();
                // |cos| < sin(a) holds when the velocity lies within a degrees of the car's
                // lateral axis; with a = 10 the roll starts once the car slides more than about 80
                // degrees off its heading. Zero horizontal velocity normalizes to zero and passes
                // at once if a > 0.
                if (Mathf.Abs(Vector3.Dot(carDir, car.transform.forward)) < sinAngleToStartRolling)
                {   // The spin just finished
                    isRolling = true;
                    // The roll gets a full animDuration of its own, so SpinAndRoll can last longer
                    // than animDuration in total.
                    timer = 0.0f;
                    float rightZ = Vector3.Dot(carDir, car.transform.right);
                    // The roll goes toward the side opposite the lateral velocity; a lateral
                    // velocity of exactly zero gives -1.
                    sideTorque = -Mathf.Sign(rightZ);
                }
            }
            else
            {   // Apply rolling force
                Vector3 localForcePos = crashInfo.lateralRollLocalForcePos;
                Vector3 localForceDir = crashInfo.lateralRollLocalForceDir;
                localForcePos.x *= sideTorque;
                localForceDir.x *= sideTorque;

                worldForcePos = car.transform.TransformPoint(localForcePos);
                Vector3 worldForceDir = car.transform.TransformDirection(localForceDir);
                float t = Mathf.Clamp01(timer / animDuration);
                worldForce = car.mass * crashInfo.lateralRollForceWeightFactor.Evaluate(t) * worldForceDir;
                // A fixed config factor replaces randomYFactor in this phase.
                worldForce.y *= crashInfo.spinAndRollYForceFactor;
                localTorque = car.mass * crashInfo.lateralRollTorqueWeightFactor.Evaluate(t) * crashInfo.lateralRollLocalTorqueDir;
                localTorque.z *= sideTorque;
                // randomPart still holds the spin-phase value random.Next * clamped x, so 2 *
                // randomPart - 1 spans a different range than in LateralRoll; randomPart 0 gives
                // -1.
                float sideTorqueMagnitude = (2.0f * randomPart - 1.0f) * car.mass * crashInfo.lateralRollMaxRandomLateralTorqueFactor.Evaluate(t);
                localTorque += new Vector3(-sideTorqueMagnitude, sideTorqueMagnitude, 0.0f);
            }

            // The step that switches to rolling still applies the spin forces computed above.
            car.RB.AddForceAtPosition(worldForce, worldForcePos, crashInfo.crashAnimForceType);
            car.RB.AddRelativeTorque(localTorque, crashInfo.crashAnimForceType);
            timer += dt;
            if (timer >= animDuration)
            {
                animType = CrashAnimType.NoCrashAnim;
                timer = 0.0f;
            }
        }

        private void UpdateRollingForce()
        {
            float y1 = car.transform.right.y;
            float y2 = car.transform.forward.y;
            float aY1 = Mathf.Abs(y1);
            float aY2 = Mathf.Abs(y2);
            // Acts on whichever of roll or pitch tilt is larger; equal tilts apply nothing.
            if(aY1 > aY2 && aY1 > MinSidewaysSizeToStartRollingOver)
            {   // Apply forces left/right
                CarCrashAnimationsInfo crashInfo = VehicleManager.Instance.crashAnimsConfig;
                float forceT = CalculateRollForceIntensity(crashInfo, aY1);
                // A positive right.y means the right side is raised, so the push point sits
                // distToApplyRollingForce toward that side.
                Vector3 localRollForcePos = new Vector3((Mathf.Sign(y1) * crashInfo.distToApplyRollingForce), 0.0f, 0.0f);
                ApplyRollForce(crashInfo, localRollForcePos, forceT);
            }
            else if(aY2 > aY1 && aY2 > MinSidewaysSizeToStartRollingOver)
            {   // Apply forces forward/backward
                CarCrashAnimationsInfo crashInfo = VehicleManager.Instance.crashAnimsConfig;
                float forceT = CalculateRollForceIntensity(crashInfo, aY2);
                Vector3 localRollForcePos = new Vector3(0.0f, 0.0f, Mathf.Sign(y2) * crashInfo.distToApplyRollingForce);
                ApplyRollForce(crashInfo, localRollForcePos, forceT);
            }
            return;
        }

        private float CalculateRollForceIntensity(CarCrashAnimationsInfo crashInfo, float absY)
        {
            // Maps absY from 0.5..1 onto 0..1. For absY = 0.75, x = 0.5 and sin(1/pi) ≈ 0.313; at
            // absY = 1 it peaks at sin(2/pi) ≈ 0.594, before being raised to forceRollSinePower.
            float x = (absY - MinSidewaysSizeToStartRollingOver) / (1.0f - MinSidewaysSizeToStartRollingOver);
            return Mathf.Pow(Mathf.Sin((2.0f * x) / Mathf.PI), crashInfo.forceRollSinePower);
        }

        private void ApplyRollForce(CarCrashAnimationsInfo crashInfo, Vector3 localRollForcePos, float forceT)
        {
            // The sign of the velocity along the car's up axis picks the push direction, with zero
            // counted as positive. The force uses the default ForceMode.Force, unlike the
            // animation forces.
            float forceMag = Mathf.Sign(Vector3.Dot(car.RB.velocity, car.transform.up)) *
                forceT * car.mass * crashInfo.maxForceFactorToRollCar;
            Vector3 f1 = car.transform.TransformPoint(localRollForcePos);
            Vector3 f2 = car.transform.TransformVector(new Vector3(0.0f, forceMag, 0.0f));
            car.RB.AddForceAtPosition(f2, f1);
            return;
        }

    }
}
