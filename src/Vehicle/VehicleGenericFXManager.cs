/*
 * Emits spark particles at collision contact points by writing them straight into a particle
 * system's particle buffer instead of using its emitter. Init must run first to size the buffer
 * from the system's maxParticles and to create per-player counters. The first
 * GenerateParticlesColEnter or GenerateParticlesColStay call in a physics tick copies the live
 * particles out and marks the buffer valid. Later calls in the same tick append to that buffer.
 * FixedUpdate then writes the buffer back, advances the system by one fixed step and clears the
 * per-player counts. Impact sparks scale with collision speed and are capped per player per tick,
 * while sliding contact emits at a fixed rate.
 */
using System;
using UnityEngine;
using Shared;
using Shared.Maths;

namespace Vehicle
{
    public class VehicleGenericFXManager : MonoBehaviour
    {
        RaceManager raceMgr = null;

        [Header("Sparks")]
        public ParticleSystem sparksVFX;
        /// <summary>
        /// Base count per contact point, scaled down by the impact-speed factor before use.
        /// </summary>
        public int numParticlesToGeneratePerContactOnColEnter = 15;
        public int maxParticlesToGenerateOnColEnter = 60;
        public int numParticlesToGeneratePerSecOnColStay = 120;
        /// <summary>
        /// Budget of impact sparks one player may create between two FixedUpdate resets.
        /// </summary>
        public int maxParticlesPerCarPerTick = 60;

        public float sparksDefaultPitchDegs = 45.0f;
        public float sparksMaxCarSpeedKmh = 200.0f;
        public float sparkIniDistance = 1.0f;
        public float sparkMinIniSpeedStopped = 5.0f;
        public float sparkMaxIniSpeedStopped = 10.0f;
        public float sparkMinIniSpeedMaxSpeed = 10.0f;
        public float sparkMaxIniSpeedMaxSpeed= 20.0f;
        public float sparkMinAngleFromVel = 5.0f;
        public float sparkMaxAngleFromVel = 45.0f;

        public float sparksIniSize = 0.5f;
        public Color sparksIniColor = new Color(1.0f, 1.0f, 1.0f);
        public float sparksMinDuration = 1.0f;
        public float sparksMaxDuration = 1.5f;

        public float minSpeedForSparksKmh = 50.0f;
        public float speedForMaxSparksKmh = 300.0f;

        /// <summary>
        /// Working copy of the system's particles: entries below numSparks are the live ones, and
        /// new sparks are appended after them.
        /// </summary>
        ParticleSystem.Particle[] sparks;
        int numSparks;
        /// <summary>
        /// True once this tick's buffer has been read from the system; it stays true until
        /// FixedUpdate writes the buffer back.
        /// </summary>
        bool sparkParticlesValid;
        System.Random random = new System.Random();
        /// <summary>
        /// Indexed by the car's PlayerIndex, so Init's fixed size of 8 bounds the indices that can
        /// be used.
        /// </summary>
        int[] sparksCreatedPerPlayer;

        private void Awake()
        {
            ObjectTracker.RegisterObject<VehicleGenericFXManager>(this);
        }

        private void OnDestroy()
        {
            ObjectTracker.UnregisterObject<VehicleGenericFXManager>(this);
        }

        void Start()
        {
            if (sparksVFX == null)
            {
                this.enabled = false;
                return;
            }
            // The system is stopped here and only advanced through Simulate in FixedUpdate, so its
            // timing follows the physics step.
            sparksVFX.Stop();
        }

        void FixedUpdate()
        {
            if (sparksVFX == null)
            {
                this.enabled = false;
                return;
            }

            // The buffer is written back before simulating, so sparks added since the last tick
            // move during this step.
            if (sparkParticlesValid)
            {
                sparksVFX.SetParticles(sparks, numSparks);
                sparkParticlesValid = false;
            }

            float dt = Time.fixedDeltaTime;
            // Passing false for restart keeps the existing particles and advances them by dt.
            sparksVFX.Simulate(dt, true, false);

            ClearSparksPerTick();
        }

        public void Init(RaceManager raceMgr)
        {
            this.raceMgr = raceMgr;

            int maxPlayers = 8;
            sparks = new ParticleSystem.Particle[sparksVFX.main.maxParticles];
            sparksCreatedPerPlayer = new int[maxPlayers];
        }

        void ClearSparksPerTick()
        {
            for (int iPlayer = 0; iPlayer < sparksCreatedPerPlayer.Length; iPlayer++)
                sparksCreatedPerPlayer[iPlayer] = 0;
        }

        void UpdateSparksParticleArray()
        {
            // Only the first call per tick reads from the system; a second read would discard
            // sparks already appended but not yet written back.
            if (sparkParticlesValid == false)
            {
                numSparks = sparksVFX.GetParticles(sparks);
                sparkParticlesValid = true;
            }
        }

        public void GenerateParticlesColEnter(Collision col, RaceCar car)
        {
            if (col == null || car == null)
                return;

            if (col.contactCount <= 0)
                return;

            Vector3 carRelativeCollVel = car.RB.velocity;
            float collSpeedMs = carRelativeCollVel.magnitude;

            float minSpeedForSparksMs = Utils.KmhToMs(minSpeedForSparksKmh);
            // The other body's velocity is subtracted only when the car's own speed is below the
            // threshold, so a slow or parked car struck by a moving body can still spark.
            if (col.rigidbody != null && (collSpeedMs < minSpeedForSparksMs))
            {
                carRelativeCollVel -= col.rigidbody.velocity;
                collSpeedMs = carRelativeCollVel.magnitude;
            }

            float speedForMaxSparksMs = Utils.KmhToMs(speedForMaxSparksKmh);

            // With the defaults, 50 km/h is 13.89 m/s and 300 km/h is 83.33 m/s; at 200 km/h
            // (55.56 m/s) alpha is 41.67 / 69.44 = 0.6, giving round(15 * 0.6) = 9 sparks per
            // contact.
            float alphaSpeed = Mathf.Clamp01((collSpeedMs - minSpeedForSparksMs) / (speedForMaxSparksMs - minSpeedForSparksMs));
            int numParticlesToGenerate = Mathf.RoundToInt(numParticlesToGeneratePerContactOnColEnter * alphaSpeed);

            UpdateSparksParticleArray();

            int index = car.Player.PlayerIndex;
            // Example: with 40 sparks already counted this tick, the player may add min(60, 60 -
            // 40) = 20.
            int allowedToGenerateForPlayer = Mathf.Min(maxParticlesToGenerateOnColEnter, maxParticlesPerCarPerTick - sparksCreatedPerPlayer[index]);
            int totalNumParticlesToGenerateForCol = Mathf.Min(col.contactCount * numParticlesToGenerate, allowedToGenerateForPlayer);
            // With 3 contacts at 9 each (27), the total is capped at 20 and each contact gets 20 /
            // 3 = 6. The counter below is still charged the full 20.
            numParticlesToGenerate = totalNumParticlesToGenerateForCol / col.contactCount;

            Vector3 fwd = car.Velocity;
            // When the car is nearly stopped, its forward axis is used as the travel direction
            // instead of the velocity.
            if (fwd.sqrMagnitude < 1.0f)
                fwd = car.transform.forward;

            foreach (ContactPoint contact in col.contacts)
            {
                Vector3 pos = contact.point;
                Vector3 carUp = car.GravityUp;

                GenerateParticlesAtPos(pos, fwd, carUp, numParticlesToGenerate);
            }

            sparksCreatedPerPlayer[index] += totalNumParticlesToGenerateForCol;
        }

        public void GenerateParticlesColStay(Collision col, RaceCar car)
        {
            if (col == null || car == null)
                return;

            if (col.contactCount <= 0)
                return;

            UpdateSparksParticleArray();

            // With a 0.02 s fixed step the default 120 per second gives round(2.4) = 2 sparks per
            // contact each tick. These sparks are not added to the per-player counts.
            int numParticlesToGenerate = Mathf.RoundToInt(numParticlesToGeneratePerSecOnColStay * Time.fixedDeltaTime);

            Vector3 fwd = car.Velocity;
            if (fwd.sqrMagnitude < 1.0f)
                fwd = car.transform.forward;

            foreach (ContactPoint contact in col.contacts)
            {
                Vector3 pos = contact.point;
                Vector3 carUp = car.GravityUp;

                GenerateParticlesAtPos(pos, fwd, carUp, numParticlesToGenerate);
            }
        }

        void GenerateParticlesAtPos(Vector3 pos, Vector3 carVel, Vector3 carUp, int numParticlesToGenerate)
        {
            int numFreeSlots = sparks.Length - numSparks;
            // Generation never goes past the end of the buffer, so a full buffer silently drops
            // new sparks.
            int numToGenerate = Mathf.Min(numParticlesToGenerate, numFreeSlots);

            float carSpeedMs = carVel.magnitude;
            float alphaSpeed = Mathf.Clamp01(carSpeedMs / Utils.KmhToMs(sparksMaxCarSpeedKmh));
            // Initial spark speed range blends between the stopped and full-speed ranges using the
            // car's speed relative to sparksMaxCarSpeedKmh.
            float minIniSpeedMs = Mathf.Lerp(sparkMinIniSpeedStopped, sparkMinIniSpeedMaxSpeed, alphaSpeed);
            float maxIniSpeedMs = Mathf.Lerp(sparkMaxIniSpeedStopped, sparkMaxIniSpeedMaxSpeed, alphaSpeed);

            // Unit vector pointing against the car's travel direction.
            Vector3 carOppositeVel = -carVel * (1.0f / carSpeedMs);

            float defaultPitchDegs = Mathf.Deg2Rad * sparksDefaultPitchDegs;
            // The cone axis is tilted from straight backward toward up by the default pitch; at 45
            // degrees it sits halfway between them. Normalize is needed because carUp need not be
            // perpendicular to the velocity.
            Vector3 tentativeFwd = Mathf.Cos(defaultPitchDegs) * carOppositeVel + Mathf.Sin(defaultPitchDegs) * carUp;
            tentativeFwd.Normalize();

            Vector3 fwd = tentativeFwd, up = carUp, right;
            // up starts as carUp and is passed by ref; right comes out, completing the frame that
            // the random directions are built in.
            MathUtils.CalculateOrthoNormalAxiiFwdTentativeUp(tentativeFwd, ref up, out right);

            int remainingParticlesToGenerate = numToGenerate;
            while (remainingParticlesToGenerate > 0)
            {
                // Each spark's direction lies at a random angle of 5 to 45 degrees from the cone
                // axis, with a random turn of 0 to 2 pi around it. In an orthonormal frame dir has
                // unit length.
                float angleDegsFromVel = Mathf.Deg2Rad * Mathf.Lerp(sparkMinAngleFromVel, sparkMaxAngleFromVel, (float)random.NextDouble());
                float angleDegsAroundVel = (float)random.NextDouble() * 2.0f * Mathf.PI;

                float xDot = Mathf.Cos(angleDegsFromVel);
                float upDot = Mathf.Sin(angleDegsFromVel) * Mathf.Sin(angleDegsAroundVel);
                float rightDot = Mathf.Sin(angleDegsFromVel) * Mathf.Cos(angleDegsAroundVel);

                float iniSpeedMs = Mathf.Lerp(minIniSpeedMs, maxIniSpeedMs, (float)random.NextDouble());
                Vector3 dir = upDot * up + rightDot * right + xDot * fwd;

                Vector3 iniVel = iniSpeedMs * dir;

                sparks[numSparks] = new ParticleSystem.Particle();
                // Sparks start sparkIniDistance out along their own direction, away from the
                // contact point.
                sparks[numSparks].position = pos + sparkIniDistance * dir;
                sparks[numSparks].velocity = iniVel;
                sparks[numSparks].startSize = sparksIniSize;
                sparks[numSparks].startColor = sparksIniColor;
                sparks[numSparks].randomSeed = (uint)random.Next();
                sparks[numSparks].startLifetime = Mathf.Lerp(sparksMinDuration, sparksMaxDuration, (float)random.NextDouble());
                // Remaining lifetime equal to start lifetime makes each spark begin at the start
                // of its life.
                sparks[numSparks].remainingLifetime = sparks[numSparks].startLifetime;

                numSparks++;
                remainingParticlesToGenerate--;
            }
        }
    }
}
