/*
 * Repair power-up. Acquiring it plays the coat's acquired effect. Firing it while the car is not
 * crashing plays the repair particles, resets the car's destruction state and plays a sound. It
 * then pops a pooled Repair object to run the repair coat effect and removes the power-up.
 */
using UnityEngine;

using Shared;
using Shared.Audio;

using Vehicle;

public class RepairPowerUp : BasePowerUp {
    public override PowerUpType Type { get { return PowerUpType.Repair; } }

    private RaceCarDestruction carDestruction = null;

    public RepairPowerUp(LogicPlayer player) : base(player) {
        // Looked up once at construction. TriggerPowerUp calls ResetDestruction on it directly, so
        // the player object needs a RaceCarDestruction component.
        carDestruction = player.GetComponent<RaceCarDestruction>();
    }

    public override void PowerUpAcquired(LogicPlayer player) {
        VehicleEffectsController effectsController = player.VehicleFXController;
        if (effectsController != null && effectsController.coatFX != null) {
            effectsController.coatFX.StartRepairAcquiredFX();
        }
    }

    public override bool TriggerPowerUp() {
        bool fired = base.TriggerPowerUp();
        if (fired) {
            // During a crash the base result is still returned, but nothing else happens and the
            // player keeps the power-up.
            if (player.Car.InCrash == false) {
                ParticleSystem repairPartSystem = player.VehicleFXController.repairPartSystem;
                if (repairPartSystem != null) {
                    repairPartSystem.gameObject.SetActive(true);
                    repairPartSystem.Play();
                }

                carDestruction.ResetDestruction();

                //Trigger repair sfx
                var sfx = ObjectTracker.GetObject<SFXManager>();
                sfx.TriggerSFXEvent("CarHealing", player.transform, player.gameObject);

                //Create repair
                GameObject repairObj = VehicleManager.Instance.RepairPool.Pop();
                var repair = repairObj.GetComponent<Repair>();
                repair.StartRepair(player);

                player.RemovePowerUp();
            }
        }

        return fired;
    }

}
