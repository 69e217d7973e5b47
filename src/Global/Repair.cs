/*
 * Pooled helper that starts the repair coat effect on a player's car. It returns itself to the
 * pool once the coat controller's fade-to-white start time has passed, or on its first Update if
 * the car has no coat controller. Release ends the coat effect through FinishShieldFX and drops
 * its references, so the pooled instance holds none between uses.
 */
using UnityEngine;

using Shared;
using Vehicle;

public class Repair : PooledObject {
    private float timer = 0.0f;

    private RaceCarDestruction carDestruction = null;
    private RaceCarCoatFXController coatFX = null;

    void Update() {
        if (coatFX != null) {
            float dt = Time.deltaTime;
            timer += dt;
            if (timer >= coatFX.repairFXTimeStartFadeToWhite) {
                Release();
            }
        }
        else {
            Release();
        }
    }

    public override void Reset() {
        timer = 0.0f;
    }

    public override void Release() {
        base.Release();

        if (coatFX != null) {
            coatFX.FinishShieldFX();
        }

        carDestruction = null;
        coatFX = null;
    }

    public void StartRepair(LogicPlayer player) {
        timer = 0.0f;

        carDestruction = player.GetComponent<RaceCarDestruction>();
        coatFX = player.VehicleFXController.coatFX;
        if (coatFX != null) {
            coatFX.StartRepairFX();
        }
    }
}
