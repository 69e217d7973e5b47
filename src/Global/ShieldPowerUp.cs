/*
 * Shield power-up. Acquiring it plays the coat's acquired effect. Firing it, once the base class
 * allows, pops a pooled Shield and attaches it to the player at zero local offset and rotation. It
 * then starts the shield's protection, plays a sound and removes the power-up.
 */
using UnityEngine;

using Shared;
using Shared.Audio;

using Vehicle;

public class ShieldPowerUp : BasePowerUp {
    public override PowerUpType Type { get { return PowerUpType.Shield; } }

    public ShieldPowerUp(LogicPlayer player) : base(player) {
    }

    public override void PowerUpAcquired(LogicPlayer player) {
        VehicleEffectsController effectsController = player.VehicleFXController;
        if (effectsController != null && effectsController.coatFX != null) {
            effectsController.coatFX.StartShieldAcquiredFX();
        }
    }

    public override bool TriggerPowerUp() {
        bool fired = base.TriggerPowerUp();
        if (fired) {
            //Create shield
            CreateShield();

            player.RemovePowerUp();
        }

        return fired;
    }

    private void CreateShield() {
        GameObject shieldObj = VehicleManager.Instance.ShieldPool.Pop();

        // Parenting keeps the shield moving with the car for as long as it exists.
        shieldObj.transform.parent = player.transform;
        shieldObj.transform.localPosition = new Vector3(0.0f, 0.0f, 0.0f);
        shieldObj.transform.localRotation = Quaternion.identity;

        Shield shield = shieldObj.GetComponent<Shield>();
        shield.StartProtecting(player);

        //Trigger shield sfx
        var sfx = ObjectTracker.GetObject<SFXManager>();
        sfx.TriggerSFXEvent("ShieldUp", player.transform, player.gameObject);
    }
}
