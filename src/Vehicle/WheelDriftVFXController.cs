/*
 * Drives the drift-boost charge effects for one wheel: four looping tier effects, indexed by the
 * integer value of the charge tier, plus one-shot start bursts for tiers 1 to 3. Init must run
 * first; it finds the wheel simulation by wheelIndex, fills the tier array and stops and disables
 * every loop. SetChargingTier, also reached through the ChargingTier setter, plays only the
 * current tier's loop while the wheel is grounded. Update watches for landing and takeoff to
 * restart or stop that loop.
 */
using Shared;
using Shared.Render;
using Shared.Vehicle;
using UnityEngine;

namespace Vehicle
{
    public class WheelDriftVFXController : MonoBehaviour
    {
        public AutoDisablePartSystem tier0System;
        public AutoDisablePartSystem tier1System;
        public AutoDisablePartSystem tier2System;
        public AutoDisablePartSystem tier3System;

        public AutoDisablePartSystem tier1StartSystem;
        public AutoDisablePartSystem tier2StartSystem;
        public AutoDisablePartSystem tier3StartSystem;

        public WheelIndex wheelIndex = WheelIndex.BackLeft;

        private DriftBoostChargeTier chargingTier = DriftBoostChargeTier.NotCharging;
        /// <summary>
        /// Starts true so that an airborne wheel on the first Update counts as a takeoff and stops
        /// the current loop.
        /// </summary>
        private bool wheelOnGround = true;

        private RaceCar car = null;
        private VehicleEffectsController controller = null;
        private WheelSim wheelSim = null;

        private AutoDisablePartSystem[] tierSystems;

        public RaceCar Car { get { return car; } }
        public VehicleEffectsController Controller { get { return controller; } }
        public WheelSim WheelCol { get { return wheelSim; } }

        public DriftBoostChargeTier ChargingTier
        {
            get => chargingTier;
            set { SetChargingTier(value); }
        }

        private void Update()
        {
            // Nothing happens until Init has found the wheel.
            if (wheelSim == null)
                return;

            bool prevWheelOnGround = wheelOnGround;
            wheelOnGround = wheelSim.IsGrounded;
            // Effects are only toggled when the grounded state changes, not on every frame.
            if (chargingTier != DriftBoostChargeTier.NotCharging && wheelOnGround != prevWheelOnGround)
            {
                if (wheelOnGround)
                    tierSystems[(int)chargingTier].PlayEffect();
                else
                    tierSystems[(int)chargingTier].StopEffect();
            }
        }

        public void Init(RaceCar car, VehicleEffectsController controller)
        {
            this.car = car;
            this.controller = controller;

            wheelSim = car.Wheels[(int)wheelIndex].wheelCol;

            // Slots 0 to 3 hold tiers 0 to 3, matching the casts of the tier value used as an
            // index elsewhere.
            tierSystems = new AutoDisablePartSystem[4];
            tierSystems[0] = tier0System;
            tierSystems[1] = tier1System;
            tierSystems[2] = tier2System;
            tierSystems[3] = tier3System;

            for (int i = 0; i < 4; ++i)
                tierSystems[i].StopAndDisableEffect();
        }

        public void SetChargingTier(DriftBoostChargeTier tier)
        {
            // Setting the same tier again does nothing, so a start burst does not fire twice for
            // one tier change.
            if (chargingTier != tier)
            {
                chargingTier = tier;

                for (int i = 0; i < 4; ++i)
                {
                    // The selected tier's loop plays only while the wheel is on the ground, and
                    // every other loop is stopped.
                    if (i == (int)tier && wheelOnGround)
                        tierSystems[i].PlayEffect();
                    else
                        tierSystems[i].StopEffect();
                }

                // Tier 0 and NotCharging have no start burst.
                switch (tier)
                {
                    case DriftBoostChargeTier.Tier1: tier1StartSystem.PlayEffect(); break;
                    case DriftBoostChargeTier.Tier2: tier2StartSystem.PlayEffect(); break;
                    case DriftBoostChargeTier.Tier3: tier3StartSystem.PlayEffect(); break;
                }
            }
        }

        public void StopAndDisableAllFX()
        {
            for (int i = 0; i < 4; ++i)
                tierSystems[i].StopAndDisableEffect();
        }
    }
}
