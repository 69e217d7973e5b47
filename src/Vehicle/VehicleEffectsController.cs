/*
 * Plays a vehicle's cosmetic effects in response to its driving state and events: exhaust fire,
 * drift smoke and damage-stage particles. Start finds the car, player and destruction components
 * among the parents and initializes each child WheelDriftVFXController. It then subscribes to
 * gear-shift, boost and damage events and puts all effects in their stopped state. Each frame,
 * Update compares the rear wheels' average sideways slip against two thresholds to switch the
 * drift smoke on or off. The event handlers light the exhaust fire and activate destruction stages
 * as health drops.
 */
using System.Collections.Generic;
using Shared.Vehicle;
using UnityEngine;

namespace Vehicle
{
    public class VehicleEffectsController : MonoBehaviour
    {
        [Header("Exhaust FX")]
        public ExhaustFireFX[] exhaustEffects;

        public float exhaustFireGearShiftDuration = 0.2f;
        public float exhaustFireFadeIn = 0.05f;
        public float exhaustFireFadeOut = 0.1f;

        [Header("Drifting Smoke")]
        public ParticleSystem[] normalDriftFX;

        // The higher the angle of our wheels with the direction, the higher the smoke
        public float minSlipRatioToStartDriftFX = 0.75f;
        /// <summary>
        /// Lower than the start threshold, so slip hovering near one value does not toggle the
        /// smoke. With the defaults, slip 0.6 keeps running smoke going but cannot start it.
        /// </summary>
        public float minSlipRatioToKeepDriftFX = 0.5f;
        /// <summary>
        /// Smoke colors per drift boost charge tier. Tier 0 is also the fallback for any tier not
        /// listed and the color used whenever smoke restarts.
        /// </summary>
        public Color tier0DriftSmokeCol = new Color(1f, 1f, 1f);
        public Color tier1DriftSmokeCol = new Color(0f, 1f, 1f);
        public Color tier2DriftSmokeCol = new Color(1f, 0.78f, 0f);
        public Color tier3DriftSmokeCol = new Color(1f, 0f, 0.1487f);

        [Header("Car Coat FX")]
        public RaceCarCoatFXController coatFX;

        [Header("Power Up Fx")]
        public ParticleSystem repairPartSystem;

        [Header("Destruction FX")]
        public List<DestructionFXProgress> progressFX = new List<DestructionFXProgress>();
        
        // ---------

        private RaceCar car;
        private LogicPlayer player;
        private RaceCarDestruction carDestruction;

        /// <summary>
        /// Tracks whether the smoke is on, so Play and Stop run only on transitions.
        /// </summary>
        private bool drifting = false;

        private WheelDriftVFXController[] wheelDriftVFX;

        /// <summary>
        /// Filled in Start from car.Wheels entries 2 and 3. It stays empty without a car, which
        /// makes the slip average 0.
        /// </summary>
        private List<Wheel> rearWheels = new List<Wheel>();

        // -------
        
        // Use this for initialization
        void Start()
        {
            car = GetComponentInParent<RaceCar>();
            carDestruction = GetComponentInParent<RaceCarDestruction>();
            player = GetComponentInParent<LogicPlayer>();

            // Inactive children are included, and each controller receives the car, which may be
            // null.
            wheelDriftVFX = GetComponentsInChildren<WheelDriftVFXController>(true);
            for (int i = 0; i < wheelDriftVFX.Length; i++)
            {
                wheelDriftVFX[i].Init(car, this);
            }

            if (car != null)
            {
                car.gearbox.GearShiftedUp += OnGearShiftedUp;

                rearWheels.Add(car.Wheels[2]);
                rearWheels.Add(car.Wheels[3]);
            }

            if (player != null)
            {
                player.BoostStarted += OnStartBoost;
                player.BoostFinished += OnFinishedBoost;
            }

            if (carDestruction != null)
            {
                carDestruction.CarReceivedDamage += OnCarReceivedDamage;
            }

            // Leaves exhaust, wheel drift and destruction effects stopped and hidden from the
            // start.
            StopAllEffects();
        }

        // -------

        private void OnDestroy()
        {
            if (car != null)
            {
                car.gearbox.GearShiftedUp -= OnGearShiftedUp;
            }

            if (player != null)
            {
                player.BoostStarted -= OnStartBoost;
                player.BoostFinished -= OnFinishedBoost;
            }
        }

        // --------------------------------------------

        // Update is called once per frame
        void Update()
        {
            UpdateDrifting();
        }

        // -------

        public void StopAllEffects()
        {
            for (int i = 0; i < exhaustEffects.Length; i++)
            {
                ExhaustFireFX fx = exhaustEffects[i];

                fx.Stop();
                fx.gameObject.SetActive(false);
            }

            // wheelDriftVFX stays null until Start runs, so an earlier call skips the wheels.
            if (wheelDriftVFX != null)
            {
                for (int i = 0; i < wheelDriftVFX.Length; i++)
                {
                    wheelDriftVFX[i].StopAndDisableAllFX();
                }
            }

            if (progressFX != null)
            {
                foreach (DestructionFXProgress progFX in progressFX)
                {
                    progFX.Reset();
                }
            }
        }

        // -------

        public void PlayExhaustFireFX(float duration)
        {
            for (int i = 0; i < exhaustEffects.Length; i++)
            {
                ExhaustFireFX fx = exhaustEffects[i];

                fx.gameObject.SetActive(true);
                // Each effect is activated before Play, so one hidden by StopAllEffects can render
                // again.
                fx.Play(duration, exhaustFireFadeIn, exhaustFireFadeOut);
            }
        }

        // -------

        public void FadeOutExhaustFireFX()
        {
            for (int i = 0; i < exhaustEffects.Length; i++)
            {
                exhaustEffects[i].StartFadeOut(exhaustFireFadeOut);
            }
        }

        // -------

        public void SetDriftWheelsBoostTier(DriftBoostChargeTier tier)
        {
            for (int i = 0; i < wheelDriftVFX.Length; i++)
            {
                wheelDriftVFX[i].SetChargingTier(tier);
            }

            Color col = tier0DriftSmokeCol;
            switch (tier)
            {
                case DriftBoostChargeTier.Tier1:
                    col = tier1DriftSmokeCol;
                    break;

                case DriftBoostChargeTier.Tier2:
                    col = tier2DriftSmokeCol;
                    break;

                case DriftBoostChargeTier.Tier3:
                    col = tier3DriftSmokeCol;
                    break;
            }

            for (int i = 0; i < normalDriftFX.Length; i++)
            {
                // Only particles emitted from now on take the new color; existing smoke keeps the
                // old one.
                normalDriftFX[i].startColor = col;
            }
        }

        // -------

        public void ResetDestructionProgressFX()
        {
            foreach (DestructionFXProgress progFX in progressFX)
            {
                progFX.Reset();
            }
        }

        // -------

        private void UpdateDrifting()
        {
            // Drift smoke needs both a car, for IsDrifting and the wheels, and a player.
            if (car == null || player == null)
            {
                return;
            }

            if (normalDriftFX == null)
            {
                return;
            }

            // Starting needs the car's drift state plus slip above the start threshold, while
            // stopping needs only slip below the keep threshold. The drifting flag alone therefore
            // cannot keep the smoke going.
            if (!drifting && MustShowDriftingVisuals())
            {
                drifting = true;

                for (int i = 0; i < normalDriftFX.Length; i++)
                {
                    // Each new drift starts at the tier 0 color; SetDriftWheelsBoostTier recolors
                    // it as the charge rises.
                    normalDriftFX[i].startColor = tier0DriftSmokeCol;
                    normalDriftFX[i].gameObject.SetActive(true);
                    normalDriftFX[i].Play(true);
                }
            }
            else if (drifting && MustStopDriftingVisuals())
            {
                drifting = false;

                for (int i = 0; i < normalDriftFX.Length; i++)
                {
                    // StopEmitting lets existing smoke play out instead of clearing it.
                    normalDriftFX[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }

        // -------

        private bool MustShowDriftingVisuals()
        {
            float avg = GetAverageSidewaysSlipRatioBackWheels();

            return (car.IsDrifting && avg > minSlipRatioToStartDriftFX);
        }

        // -------

        private bool MustStopDriftingVisuals()
        {
            return (GetAverageSidewaysSlipRatioBackWheels() < minSlipRatioToKeepDriftFX);
        }

        // -------

        private float GetAverageSidewaysSlipRatioBackWheels()
        {
            // Absolute slip makes left and right slides count alike: slips 0.9 and -0.7 average to
            // 0.8.
            float avg = 0f;

            if (rearWheels.Count > 0)
            {
                float sum = 0;

                for (int i = 0; i < rearWheels.Count; i++)
                {
                    float slipSidways = rearWheels[i].wheelCol.SidewaysSlip;

                    sum += Mathf.Abs(slipSidways);
                }

                avg = sum / rearWheels.Count;
            }

            return avg;
        }

        // -------

        private void OnGearShiftedUp(Gearbox gearbox)
        {
            // Upshifts into gear 2 or above light the exhaust only while not boosting, since
            // OnStartBoost already plays the fire for a boost.
            if (gearbox.CurrentGear > 1 && (player == null || !player.IsBoosting))
            {
                PlayExhaustFireFX(exhaustFireGearShiftDuration);
            }
        }

        // -------

        private void OnStartBoost(LogicPlayer player)
        {
            // A zero duration is passed for boosts; OnFinishedBoost starts the fade-out when the
            // boost ends.
            PlayExhaustFireFX(0f);
        }

        // -------

        private void OnFinishedBoost(LogicPlayer player)
        {
            FadeOutExhaustFireFX();
        }

        // -------

        private void OnCarReceivedDamage(float damage, bool isDestroyed)
        {
            // Example: Health 40 of totalHealth 100 gives 0.4, which activates each stage whose
            // threshold is above 0.4 and that is not already active.
            float healthProp = carDestruction.Health / carDestruction.totalHealth;

            foreach (DestructionFXProgress progFX in progressFX)
            {
                if (progFX.ShouldActivate(healthProp))
                {
                    progFX.Activate();
                }
            }
        }

        // ------------------------------------------------------------

        [System.Serializable]
        public class DestructionFXProgress
        {
            /// <summary>
            /// Health fraction below which this stage's particles start. The comparison is strict,
            /// so at exactly 0.5 nothing plays.
            /// </summary>
            public float healthProp = 0.5f;
            public ParticleSystem fx;

            /// <summary>
            /// Set by Activate and cleared by Reset, so repeated damage does not restart a stage.
            /// </summary>
            private bool active;
            public bool Active
            {
                get { return active; }
            }

            // -------

            public void Reset()
            {
                active = false;
                if (fx != null)
                {
                    // StopEmittingAndClear removes existing particles at once, so no leftover
                    // damage smoke remains after a reset.
                    fx.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    fx.gameObject.SetActive(false);
                }
            }

            // -------

            public void Activate()
            {
                active = true;
                if (fx != null)
                {
                    fx.gameObject.SetActive(true);
                    fx.Play();
                }
            }

            // -------

            public bool ShouldActivate(float healthProp)
            {
                // The parameter shadows the field; this.healthProp is the stage threshold.
                return (!active && healthProp < this.healthProp);
            }
        }

    }
}
