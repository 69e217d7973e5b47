/*
 * Tracks a car's health and turns physics collisions into damage. Environment hits and car-to-car
 * hits each work out an amount from relative speed, what was hit, masses and impact direction,
 * then both go through DoDamage. DoDamage applies event-type modifiers and any shield, subtracts
 * health, and then either spreads the damage over the car's parts or asks the car to start its
 * crash. InitDamageLogic must run first, because it sets the car, FX controller, layer numbers and
 * part lists that everything else reads. Times of the last hit from each other car are kept both
 * to throttle repeated car-to-car hits and to credit wrecks, and the crediting car's own component
 * updates its stats and raises its events.
 */
using System;
using System.Collections.Generic;
using Shared;
using Shared.Inputs;
using Shared.Vehicle;
using UnityEngine;

namespace Vehicle
{
    [RequireComponent(typeof(RaceCar))]
    public class RaceCarDestruction : MonoBehaviour
    {
        ///////////////////////////////////////// Constants ////////////////////////////////////////
        public const float MaxDamagePropToDistributePerPart = 0.666f;

        public const string SideWallsTag = "SideWall";

        public const string GroundLayerName = "Ground";
        public const string WheelsLayerName = "Wheels";

        /// <summary>
        /// When a car dies with no direct car origin, such as against a wall, the last car that hit
        /// it is credited with the wreck only if that hit was less than this many seconds ago.
        /// </summary>
        public const float TimeSinceCarHitToConsiderWreckByCar = 5f;

        ////////////////////////////////////////// Delegates ///////////////////////////////////////
        public delegate void CollisionDelegate(float dmgDone, bool isCarDestroyed);
        /// <summary>
        /// wreckerCar is the car credited with the wreck; wreckedCar is the one whose health
        /// reached zero.
        /// </summary>
        public delegate void CarWreckedDelegate(RaceCarDestruction wreckerCar, RaceCarDestruction wreckedCar);
        public delegate void CarDamagedDelegate(RaceCarDestruction wreckerCar, RaceCarDestruction wreckedCar, float damage);

        ////////////////////////////////////// Protected  Members //////////////////////////////////
        [Header("Health")] public float totalHealth = 500f;

        /// <summary>
        /// Only environment objects on layers in this mask cause damage; sparks are still shown for
        /// every collision.
        /// </summary>
        [Header("Damage")] public LayerMask collisionMask = -1;
        public float minSpeedToDoDmgKmh = 100f;
        /// <summary>
        /// Environment damage grows linearly from 0 at minSpeedToDoDmgKmh to maxCollisionDmg at
        /// this speed, and is clamped above it.
        /// </summary>
        public float maxDmgSpeedKmh = 250f;
        public float maxCollisionDmg = 250f;
        /// <summary>
        /// Used only in car-to-car hits, where it divides the other-to-our mass ratio before that
        /// ratio is scaled.
        /// </summary>
        [Tooltip("This toughness factor reduces the damage the higher it is. A toughness factor of 2 will make the damage proportion due to weight difference to half")]
        public float toughnessFactor = 1f;

        /// <summary>
        /// Weight given to a contact on one of our wheel colliders whose normal lies within 45
        /// degrees of the gravity axis, so landing or rolling on wheels costs little health.
        /// </summary>
        [Header("Damage Factors")] public float wheelsDamageFactor = 0.1f;
        /// <summary>
        /// Ground layer is checked first, so a ground object tagged as a side wall still uses
        /// groundDmgFactor.
        /// </summary>
        public float sideWallsDmgFactor = 0.25f;
        public float groundDmgFactor = 0.25f;

        [Header("Car-to-Car Collision")] public float minSpeedToDoCarToCarDmgKmh = 50f;
        public float speedForMaxCarToCarDmgKmh = 200f;
        public float maxCarToCarCollisionDmg = 300f;
        /// <summary>
        /// Direction multipliers combine: a lateral hit starts at dmgPropLateral and is then
        /// multiplied by the frontal or back factor if the contact is far enough forward or back,
        /// so a lateral hit at the rear gives 1.5 × 0.65 = 0.975.
        /// </summary>
        public float dmgPropFrontal = 0.2f;
        public float dmgPropLateral = 1.5f;
        public float dmgPropBack = 0.65f;
        /// <summary>
        /// A hit counts as lateral when the absolute local x of the direction to the other car
        /// exceeds sin of this angle; at 60 degrees that is about 0.866.
        /// </summary>
        public float angleToConsiderLateral = 60f;
        public float distInLocalZToConsiderForthOrBack = 1.5f;

        /// <summary>
        /// Parts whose pivot is inside this radius of the crash point get focused damage; the test
        /// uses squared distances, so 3 becomes 9.
        /// </summary>
        [Header("Parts Damage")] public float distFromCollisionPointToAffectPart = 3f;
        public float minPartDmgDistributionFactor = 0.7f;
        /// <summary>
        /// At least this share of each hit is spread evenly over every surviving part, even when
        /// nearby parts have already taken all of it.
        /// </summary>
        public float minDmgFactorToDistributeAmongAllParts = 0.2f;
        
        /// <summary>
        /// Filled from parts in InitDamageLogic and ResetDestruction; parts are taken out as they
        /// become destroyed so they get no more damage.
        /// </summary>
        private List<BaseCarPart> nonDestroyedParts = new List<BaseCarPart>();
        
        /// <summary>
        /// Scratch list reused on every hit, filled by FindPartsToDoDamage and sorted nearest
        /// first.
        /// </summary>
        private List<PairPartDist> partsDistToColPoint = new List<PairPartDist>();
        
        /// <summary>
        /// Time since level load of the last damaging hit from each other car, written in
        /// DoCollisionCarToCar and read for throttling and wreck crediting.
        /// </summary>
        private Dictionary<RaceCar, float> lastCarCollisionTimes = new Dictionary<RaceCar, float>(8);
        
        /// <summary>
        /// Both values are replaced in InitDamageLogic by the layers looked up from GroundLayerName
        /// and WheelsLayerName.
        /// </summary>
        private int groundLayer = 12;
        private int wheelsLayer = 13;

        ////////////////////////////////////// Private Members /////////////////////////////////////
        private RaceCar car;
        private VehicleEffectsController fxController;

        private float health;
        private BaseCarPart[] parts;
        private Shield shield;

        /////////////////////////////////////////// Public /////////////////////////////////////////
        public RaceCar Car
        {
            get { return car; }
        }

        public float Health
        {
            get { return health; }
            // Setting health here skips DoDamage, so no damage events fire and no parts are
            // touched.
            internal set { health = value; }
        }

        public BaseCarPart[] Parts
        {
            get { return parts; }
        }

        public Shield Shield
        {
            get { return shield; }
        }
        
        /// <summary>
        /// Must be called before any collision is handled: it stores the car, hooks collision-stay
        /// sparks, fills health, resolves the layer numbers and collects the parts from active
        /// children.
        /// </summary>
        public void InitDamageLogic(RaceCar car)
        {
            this.car = car;
            fxController = GetComponentInChildren<VehicleEffectsController>(true);
            car.CollisionStay += OnCarCollisionStay;
            health = totalHealth;
            
            wheelsLayer = LayerMask.NameToLayer(WheelsLayerName);
            groundLayer = LayerMask.NameToLayer(GroundLayerName);
            
            parts = GetComponentsInChildren<BaseCarPart>();
            nonDestroyedParts = new List<BaseCarPart>(parts);
        }

        /// <summary>
        /// Depends on fxController, so InitDamageLogic must have run first.
        /// </summary>
        public void ResetDestruction()
        {
            health = totalHealth;
            foreach (BaseCarPart part in parts)
            {
                part.ResetPart();
            }

            nonDestroyedParts.Clear();
            nonDestroyedParts.AddRange(parts);
            
            fxController.ResetDestructionProgressFX();
        }

        public void RegisterShield(Shield shield)
        {
            this.shield = shield;
        }

        public void UnregisterShield()
        {
            shield = null;
        }

        public event CollisionDelegate CarReceivedDamage;

        public event CarWreckedDelegate WreckAnotherCar;

        public event CarDamagedDelegate DamageAnotherCar;

        public void DoCollisionWithEnvironment(Collision collision)
        {
            ShowSparksOnCollision(collision);
            
            // Converts the layer index into its mask bit so it can be tested against
            // collisionMask.
            int objLayer = 1 << collision.collider.gameObject.layer;
            if ((collisionMask.value & objLayer) != 0)
            {
                DamageType damageType = DamageType.Crash;
                HazardCollider hazardCollider = collision.collider.GetComponent<HazardCollider>();
                float dmgDone = 0f;
                // A missing or disabled hazard means a normal crash scaled by speed; an enabled
                // hazard applies its fixed damage whatever the speed.
                if (hazardCollider == null || !hazardCollider.enabled)
                {
                    float speedKmh = CalculateCollisionRelativeVelocity(collision);
                    float extraDmgInCollision = GetExtraDamageDueToDynObj(collision.collider);
                    // Extra damage from a dynamic object is only added when the speed threshold is
                    // passed.
                    if (speedKmh > minSpeedToDoDmgKmh)
                    {
                        float dmgFactorDueToTag = GetDamageFactorDueToTag(collision.collider);
                        // With the defaults, a side-wall hit at 175 km/h gives prop (175 − 100) /
                        // (250 − 100) = 0.5, and damage 0.5 × 0.25 × 250 = 31.25 plus any extra.
                        float prop = Mathf.Clamp01((speedKmh - minSpeedToDoDmgKmh) / (maxDmgSpeedKmh - minSpeedToDoDmgKmh));
                        // Max keeps a negative extra from turning the hit into healing.
                        dmgDone = Mathf.Max(0f, prop * dmgFactorDueToTag * maxCollisionDmg + extraDmgInCollision);
                    }
                }
                else
                {
                    dmgDone = hazardCollider.damage;
                    damageType = DamageType.Hazard;
                }
                
                // Do the damage
                if (dmgDone > 0f)
                {
                    Vector3 crashPoint = new Vector3(0f, 0f, 0f);
                    int numContacts = collision.contacts.Length;
                    float totalDmgProp = 0f;
                    for (int i = 0; i < numContacts; ++i)
                    {
                        ContactPoint cp = collision.contacts[i];
                        crashPoint += cp.point;
                        // Compares the absolute dot product with cos 45 degrees, so wheel contacts
                        // pushed mostly along gravity count as rolling or landing rather than a
                        // crash.
                        if (cp.thisCollider.gameObject.layer == wheelsLayer && Mathf.Abs(Vector3.Dot(cp.normal, car.Gravity)) > 0.7071f)
                        {
                            totalDmgProp += wheelsDamageFactor;
                        }
                        else
                        {
                            totalDmgProp += 1f;
                        }
                    }

                    // Averages both the contact position and the contact weights; with four
                    // contacts, two of them wheel contacts, the weight is (0.1 + 0.1 + 1 + 1) / 4
                    // = 0.55.
                    float inverseTotalContacts = 1f / numContacts;
                    crashPoint *= inverseTotalContacts;
                    totalDmgProp *= inverseTotalContacts;
                    dmgDone *= totalDmgProp;
                    DoDamage(crashPoint, dmgDone, damageType, null);
                }
            }
        }

        /// <summary>
        /// Damage is worked out from this car's side and applied to this car, with the other car
        /// recorded as its origin.
        /// </summary>
        public void DoCollisionCarToCar(Collision collision)
        {
            ShowSparksOnCollision(collision);
            
            // An already wrecked car takes no further car-to-car damage.
            if (health <= 0f) return;
            
            RaceCar carToHit = collision.rigidbody != null ? collision.rigidbody.GetComponent<RaceCar>() : null;
            if (carToHit == null) return;
            
            CarToCarCollisionInfo carToCarColInfo = VehicleManager.Instance.carToCarColInfo;
            float timeNow = Time.timeSinceLevelLoad;
            // Ignores another hit from the same car inside the minimum interval; the time is only
            // stored when damage is applied, so harmless bumps don't extend the window.
            if (lastCarCollisionTimes.ContainsKey(carToHit) && timeNow - lastCarCollisionTimes[carToHit] < carToCarColInfo.minTimeBetweenCollisionsWithSameCar) return;
            
            Vector3 dirWeToOther, localContactPoint;
            // Returns the relative speed and fills the direction towards the other car and the
            // contact point in this car's local space.
            float speedKmh = RaceCar.CalculateCarToCarRelativeVelocity(collision, car, carToHit, out dirWeToOther, out localContactPoint);

            if (speedKmh > minSpeedToDoCarToCarDmgKmh)
            {
                DamageType damageType = DamageType.CrashCarToCar;
                float prop = Mathf.Clamp01((speedKmh - minSpeedToDoCarToCarDmgKmh) / (speedForMaxCarToCarDmgKmh - minSpeedToDoCarToCarDmgKmh));
                float propDirection = 1f;
                float sinAngle = Mathf.Sin(Mathf.Deg2Rad * angleToConsiderLateral);
                if (Mathf.Abs(transform.InverseTransformDirection(dirWeToOther).normalized.x) > sinAngle)
                {
                    propDirection = dmgPropLateral;
                }

                if (localContactPoint.z > distInLocalZToConsiderForthOrBack)
                {
                    propDirection *= dmgPropFrontal;
                }
                else if (localContactPoint.z < -distInLocalZToConsiderForthOrBack)
                {
                    propDirection *= dmgPropBack;
                }
                
                // With the other car at 1500 kg, ours at 1000 kg and toughness 1, the ratio is
                // 1.5; only the excess 0.5 is scaled by weightDiffCarToCarDmgFactor before 1 is
                // added back.
                float weightFactor = carToHit.mass / car.mass / toughnessFactor;
                float factorDiffWeight = weightFactor - 1f;
                factorDiffWeight *= carToCarColInfo.weightDiffCarToCarDmgFactor;
                weightFactor = 1f + factorDiffWeight;

                // Our speed has a floor of 1 so a nearly stopped car doesn't divide by almost
                // zero; at 10 m/s against 20 m/s the excess ratio is 1 before scaling, and the
                // result is capped by maxSpeedDiffCarToCarDmgFactor.
                float speedWeAt = Mathf.Max(1f, car.Velocity.magnitude);
                float speedOtherAt = carToHit.Velocity.magnitude;
                float factorSpeedDiff = speedOtherAt / speedWeAt - 1f;
                factorSpeedDiff *= carToCarColInfo.speedDiffCarToCarDmgFactor;
                float speedFactor = Mathf.Min(carToCarColInfo.maxSpeedDiffCarToCarDmgFactor, 1f + factorSpeedDiff);
                
                // Hitting a car that is already crashing changes the damage through the weight
                // factor.
                if (carToHit.InCrash)
                {
                    weightFactor *= carToCarColInfo.crashedCarDmgFactor;
                }
                float damage = speedFactor * weightFactor * propDirection * prop * maxCarToCarCollisionDmg;
                
                // Extra damage in some events
                if (GameSetupInfo.Instance.eventSetup.eventType == RaceType.DestructionDerby)
                {
                    damage *= carToCarColInfo.extraDmgFactorInDemDerby;
                }
                
                lastCarCollisionTimes[carToHit] = timeNow;

                // The contact point comes back in local space, so it is turned into world space
                // for part distances and the shield.
                Vector3 damagePos = transform.TransformPoint(localContactPoint);
                DoDamage(damagePos, damage, damageType, carToHit);
            }
        }

        /// <summary>
        /// Picks the car with the smallest time since its last hit; with no recorded hits, other
        /// stays null and timeSince stays 100000, above the wreck-credit window, so DoDamage
        /// credits nobody.
        /// </summary>
        public void GetLastCarToDamageUs(out RaceCar other, out float timeSince)
        {
            other = null;
            timeSince = 100000f;
            float timeNow = Time.timeSinceLevelLoad;
            foreach (KeyValuePair<RaceCar,float> kvp in lastCarCollisionTimes)
            {
                float diffTime = timeNow - kvp.Value;
                if (diffTime < timeSince)
                {
                    timeSince = diffTime;
                    other = kvp.Key;
                }
            }
        }

        /// <summary>
        /// Runs on the attacking car's component, called from the victim's DoDamage, so car here is
        /// the attacker and the stats and event belong to it.
        /// </summary>
        private void CommunicateDamageDoneToCar(RaceCarDestruction carReceivingDmg, float damageDone)
        {
            car.Player.Stats.totalDamageDone += damageDone;
            
            if (DamageAnotherCar != null)
            {
                DamageAnotherCar.Invoke(this, carReceivingDmg, damageDone);
            }
        }

        /// <summary>
        /// Also runs on the attacker: counts the wreck, and for a local player updates user stats
        /// and achievements, counting dummy cars separately in Destruction events.
        /// </summary>
        private void CommunicateWeWreckedAnotherCar(RaceCarDestruction carWrecked)
        {
            PlayerEventStats playerStats = car.Player.Stats;
            playerStats.numWreckedPlayers++;
            if (GamepadInputs.IsLocalPlayer(car.InputType))
            {
                GameSetupInfo.Instance.UserInfo.Stats.totalCarsDestroyed++;
                GameSetupInfo.Instance.UserInfo.AchievementsMgr.CheckCrashRelatedAchievements();
                if (GameSetupInfo.Instance.eventSetup.eventType == RaceType.Destruction &&
                    carWrecked.car.InputType == InputType.Dummy)
                {
                    playerStats.numDummyCarsWrecked++;
                }
            }
            
            if (WreckAnotherCar != null)
            {
                WreckAnotherCar.Invoke(this, carWrecked);
            }
        }

        private void ShowSparksOnCollision(Collision collision)
        {
            if (ShouldShowSparksForCollision(collision))
            {
                VehicleGenericFXManager vgfxm = ObjectTracker.GetObject<VehicleGenericFXManager>();
                if (vgfxm != null)
                {
                    vgfxm.GenerateParticlesColEnter(collision, car);
                }
            }
        }
        
        private void ShowSparksOnCollisionStay(Collision collision)
        {
            // Avoid slow speed vibrations
            if (car.GroundSpeed < 5f) return;
            
            // Process the sparks collision stay
            if (ShouldShowSparksForCollision(collision))
            {
                VehicleGenericFXManager vgfxm = ObjectTracker.GetObject<VehicleGenericFXManager>();
                if (vgfxm != null)
                {
                    vgfxm.GenerateParticlesColStay(collision, car);
                }
            }
        }

        /// <summary>
        /// Sparks show while crashing, against anything not on the ground layer, or when any of our
        /// contacts is not a wheel collider, so wheels rolling on the ground make none.
        /// </summary>
        private bool ShouldShowSparksForCollision(Collision collision)
        {
            bool shouldShow = car.InCrash ||
                              collision.gameObject.layer != groundLayer;
            for (int i = 0; !shouldShow && i < collision.contactCount; ++i)
            {
                ContactPoint cp = collision.contacts[i];
                shouldShow = cp.thisCollider.gameObject.layer != wheelsLayer;
            }
            return shouldShow;
        }

        /// <summary>
        /// Destroys every remaining part by dealing it its full health; the car's own health is not
        /// changed here.
        /// </summary>
        public void StartCrash()
        {
            foreach (BaseCarPart part in parts)
            {
                if (!part.IsDestroyed)
                {
                    part.DoDamage(part.totalHealth);
                }
            }
        }

        public void ResetAfterRespawn()
        {
            // This will be called when the FX of the explosion is finished
            // In case the player hasn't reset his car, this is useful in case he crashed against the platform
            // when entering the arena 
            if (health <= 0f)
            {
                ResetDestruction();
            }
        }

        /// <summary>
        /// Order matters: event modifiers come first, the shield absorbs from the modified amount,
        /// then health is reduced, and only after that are events raised and the wreck credited.
        /// </summary>
        public void DoDamage(Vector3 crashPoint, float damage, DamageType damageType, RaceCar damageOrigin)
        {
            // On multiplayer, avoid playing particles non stop after destroyed
            // Also other cars could ask for damage on exploited cars
            if (health > 0f)
            {
                ApplyEventTypeDamageModifiers(ref damage, damageType);
                    
                // Reduce the damage due to the shield
                if (shield != null)
                {
                    shield.AbsorveDamage(crashPoint, damageType, ref damage);
                }
                
                // Process the damage
                health -= damage;
                // Parts only share damage while the car survives; a fatal hit goes to the car's
                // crash instead.
                if (health > 0f)
                {
                    FindPartsToDoDamage(crashPoint);
                    DistributeDamageAmongParts(damage);
                }
                else
                {
                    car.StartCrash(crashPoint, damage, damageType);
                    if (!car.InCrash) // Sometimes StartCrash doesn't do the crash, so make sure we still have 1 hp and can keep driving
                    {
                        health = 1f;
                    }
                }

                // Call the damage events
                if (CarReceivedDamage != null)
                {
                    // The destroyed flag is read after the possible reset to 1 hp, so a crash that
                    // didn't start is reported as not destroyed.
                    CarReceivedDamage.Invoke(damage, health <= 0f);
                }

                // A direct car origin is always credited with the damage; without one, a fatal hit
                // is credited to the most recent attacker inside the time window.
                if (damageOrigin != null)
                {
                    RaceCarDestruction otherCarDestruction = damageOrigin.DestructionController;
                    otherCarDestruction.CommunicateDamageDoneToCar(this, damage);
                    if (health <= 0f)
                    {
                        otherCarDestruction.CommunicateWeWreckedAnotherCar(this);
                    }
                }
                else if (health <= 0f)
                {
                    GetLastCarToDamageUs(out RaceCar otherCar, out float timeSince);
                    if (timeSince < TimeSinceCarHitToConsiderWreckByCar)
                    {
                        otherCar.DestructionController.CommunicateWeWreckedAnotherCar(this);
                    }
                }
            }
        }

        /// <summary>
        /// The multiplier stays 1 for any other event type; Hazard damage is never changed, and
        /// PowerUp damage only in DeathRace, where it uses the car-to-car modifier.
        /// </summary>
        private void ApplyEventTypeDamageModifiers(ref float damage, DamageType dmgType)
        {
            RaceType raceType = GameSetupInfo.Instance.eventSetup.eventType;
            VehicleManager vehicleManager = VehicleManager.Instance;
            float eventDmgMod = 1f;
            switch (raceType)
            {
                case RaceType.Elimination:
                    switch (dmgType)
                    {
                        case DamageType.Crash:
                            eventDmgMod = vehicleManager.carToEnvColInfo.eliminationDmgModifier;
                            break;
                        case DamageType.CrashCarToCar:
                            eventDmgMod = vehicleManager.carToCarColInfo.eliminationDmgModifier;
                            break;
                    }
                    break;
                case RaceType.TimeTrial:
                    switch (dmgType)
                    {
                        case DamageType.Crash:
                            eventDmgMod = vehicleManager.carToEnvColInfo.timeTrialDmgModifier;
                            break;
                        case DamageType.CrashCarToCar:
                            eventDmgMod = vehicleManager.carToCarColInfo.timeTrialDmgModifier;
                            break;
                    }
                    break;
                case RaceType.DeathRace:
                    switch (dmgType)
                    {
                        case DamageType.Crash:
                            eventDmgMod = vehicleManager.carToEnvColInfo.deathRaceDmgModifier;
                            break;
                        case DamageType.CrashCarToCar:
                        case DamageType.PowerUp:
                            eventDmgMod = vehicleManager.carToCarColInfo.deathRaceDmgModifier;
                            break;
                    }
                    break;
            }

            damage = damage * eventDmgMod;
        }

        /// <summary>
        /// Splitting relativeVelocity by the contact count and summing its dot with each normal
        /// gives the speed along the mean contact normal; with no contacts the full relative speed
        /// is used.
        /// </summary>
        private float CalculateCollisionRelativeVelocity(Collision collision)
        {
            float relVel = 0f;
            if (collision.contacts.Length > 0)
            {
                Vector3 dirVel = (1f / collision.contacts.Length) * collision.relativeVelocity;
                for (int i = 0; i < collision.contacts.Length; ++i)
                {
                    Vector3 dirNorm = collision.contacts[i].normal;
                    float dot = Vector3.Dot(dirVel, dirNorm);
                    relVel += dot;
                }
            }
            else
            {
                relVel = collision.relativeVelocity.magnitude;
            }

            float speedKmh = Utils.MsToKmh(relVel);
            
            // Apply a factor taking into account the mass of our vehicle vs the one that hits us
            // If both masses are equal, damage will be equal. If the rigidbody is null (hits a wall or something) 
            // the full damage applies
            Rigidbody otherRb = collision.rigidbody;
            if (otherRb != null)
            {
                float otherMass = otherRb.mass;
                float weMass = car.RB.mass;
                // The ratio is capped at 1, so only lighter objects reduce the speed; a 500 kg
                // object hitting a 1000 kg car turns 200 km/h into 100 km/h, just the damage
                // threshold.
                float diff = Mathf.Min(otherMass / weMass, 1f);
                speedKmh *= diff;
            }

            return speedKmh;
        }

        private void FindPartsToDoDamage(Vector3 crashPoint)
        {
            partsDistToColPoint.Clear();
            float sqrDist = distFromCollisionPointToAffectPart * distFromCollisionPointToAffectPart;
            for (int i = 0; i < nonDestroyedParts.Count; ++i)
            {
                BaseCarPart part = nonDestroyedParts[i];
                float dist = (crashPoint - part.transform.position).sqrMagnitude;
                if (dist < sqrDist)
                {
                    PairPartDist o;
                    o.part = part;
                    o.distSq = dist;
                    partsDistToColPoint.Add(o);
                }
            }

            // Sorted nearest first, so the closest part takes the largest share.
            partsDistToColPoint.Sort(PairPartDist.Comparison);
        }

        /// <summary>
        /// Example with 100 damage: the first nearby part is asked for about 60 and, if it takes it
        /// all, 40 is left; the next is asked for about 24, leaving 16; then max(0.2 × 100, 16) =
        /// 20 is spread over every surviving part.
        /// </summary>
        private void DistributeDamageAmongParts(float damage)
        {
            float distributedDamage = 0f;
            float dmgLeft = damage;
            for (int i = 0; i < partsDistToColPoint.Count; ++i)
            {
                float partPercentage = MaxDamagePropToDistributePerPart * UnityEngine.Random.Range(minPartDmgDistributionFactor, 1f);
                float partDmg = dmgLeft * partPercentage;
                // Only what the part returns from DoDamage counts as distributed, so what a part
                // doesn't take carries on to the next part.
                distributedDamage += partsDistToColPoint[i].part.DoDamage(partDmg);
                dmgLeft = Mathf.Max(0f, damage - distributedDamage);
                if (partsDistToColPoint[i].part.IsDestroyed)
                {
                    nonDestroyedParts.Remove(partsDistToColPoint[i].part);
                }
            }

            dmgLeft = Mathf.Max(minDmgFactorToDistributeAmongAllParts * damage, dmgLeft);
            if (dmgLeft > 0f)
            {
                // If no parts remain, the loop below never runs, so nothing is applied.
                float dmgMeanPerPart = dmgLeft / nonDestroyedParts.Count;
                // Iterates backwards so RemoveAt doesn't skip the part after a removed one.
                for (int i = nonDestroyedParts.Count - 1; i >= 0; i--)
                {
                    BaseCarPart part = nonDestroyedParts[i];
                    part.DoDamage(dmgMeanPerPart);
                    if (part.IsDestroyed)
                    {
                        nonDestroyedParts.RemoveAt(i);
                    }
                }
            }
        }

        private float GetDamageFactorDueToTag(Collider other)
        {
            float dmgFactor = 1f;
            if (other.gameObject.layer == groundLayer)
            {
                dmgFactor = groundDmgFactor;
            }
            else if (other.CompareTag(SideWallsTag))
            {
                dmgFactor = sideWallsDmgFactor;
            }

            return dmgFactor;
        }

        private float GetExtraDamageDueToDynObj(Collider other)
        {
            float extraDmg = 0f;

            DynamicObj dynObj = other.GetComponentInParent<DynamicObj>();
            if (dynObj != null)
            {
                extraDmg = dynObj.GetExtraDmgInCollision(car);
            }

            return extraDmg;
        }
        
        /// <summary>
        /// Subscribed to the car's CollisionStay in InitDamageLogic.
        /// </summary>
        private void OnCarCollisionStay(Collision collision, Car car)
        {
            ShowSparksOnCollisionStay(collision);
        }
        
        ////////////////////////////////////////////
        // Internal Types
        public struct PairPartDist
        {
            public BaseCarPart part;
            public float distSq;

            /// <summary>
            /// Sorts by ascending squared distance; differences within Mathf.Epsilon count as
            /// equal.
            /// </summary>
            public static int Comparison(PairPartDist a, PairPartDist b)
            {
                float d = a.distSq - b.distSq;
                if (d > Mathf.Epsilon) return 1;
                if (d < -Mathf.Epsilon) return -1;
                return 0;
            }
        }
    }
}
