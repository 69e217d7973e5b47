/*
 * Boost power-up. Acquiring it starts the coat boost effect when one exists. The first trigger
 * starts the player's normal boost, plays the activation sound and removes the power-up.
 */
using Shared;

public class BoostPowerUp : BasePowerUp
{
    override public PowerUpType Type { get { return PowerUpType.Boost; } }

    public BoostPowerUp(LogicPlayer player) : base(player)
    {
        
    }

    override public void PowerUpAcquired(LogicPlayer player)
    {
        Vehicle.VehicleEffectsController vfxController = player.VehicleFXController;

        if (vfxController != null && vfxController.coatFX != null)
        {
            vfxController.coatFX.StartBoostFX();
        }
    }

    override public bool TriggerPowerUp()
    {
        bool first = base.TriggerPowerUp();

        if (first)
        {
            player.StartNormalBoost();

            var sfxMgr = ObjectTracker.GetObject<Shared.Audio.SFXManager>();
            // The sound is attached to the player's transform and game object so it follows the
            // boosting car.
            sfxMgr.TriggerSFXEvent("BoostActivated", player.transform, player.gameObject);

            player.RemovePowerUp();
        }

        return first;
    }
}
