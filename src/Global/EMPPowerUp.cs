/*
 * EMP power-up. Acquiring it starts the coat EMP effect when one exists. The first trigger pops an
 * EMP from VehicleManager's pool, parents it to the player at zero offset, and sets the player's
 * RaceCar as its owner. It then plays the activation sound and removes the power-up.
 */
using Shared;
using UnityEngine;
using Vehicle;

public class EMPPowerUp : BasePowerUp
{
    public const float SpawnHeight = 2.5f;

    public override PowerUpType Type { get { return PowerUpType.EMP; } }

    public EMPPowerUp(LogicPlayer player) : base(player)
    {

    }

    override public void PowerUpAcquired(LogicPlayer player)
    {
        VehicleEffectsController vfxController = player.VehicleFXController;

        if (vfxController != null && vfxController.coatFX != null)
        {
            vfxController.coatFX.StartEMPAcquiredFX();
        }
    }

    override public bool TriggerPowerUp()
    {
        bool first = base.TriggerPowerUp();

        if (first)
        {
            CreateEMP();

            var sfxMgr = ObjectTracker.GetObject<Shared.Audio.SFXManager>();
            sfxMgr.TriggerSFXEvent("EMPActivated", player.transform, player.gameObject);

            player.RemovePowerUp();
        }

        return first;
    }

    private void CreateEMP()
    {
        GameObject eMPGO = VehicleManager.Instance.EMPPool.Pop();

        // Zero local position and rotation make the pulse move and turn with the car. The owner is
        // assigned last, so EMP can register the car with its explosion effect.
        eMPGO.transform.parent = player.transform;
        eMPGO.transform.localPosition = new Vector3(0.0f, 0.0f, 0.0f);
        eMPGO.transform.localRotation = Quaternion.identity;

        RaceCar car = player.GetComponent<RaceCar>();
        EMP eMP = eMPGO.GetComponent<EMP>();
        eMP.Owner = car;
    }
}
