/*
 * Pooled shield that a player's car holds for duration seconds. StartProtecting registers it with
 * the car's RaceCarDestruction and starts the coat shield effect. Update counts the time and
 * releases the shield once the time is over. While it is registered, AbsorveDamage scales incoming
 * damage by an absorption fraction for each damage type.
 */
using UnityEngine;

using Shared;
using Vehicle;

public class Shield : PooledObject {
    private float timer = 0.0f;

    private LogicPlayer player;
    private RaceCarDestruction carDestruction = null;
    private RaceCarCoatFXController coatFX = null;

    public float duration = 5.0f;
    public float fadeInTime = 0.5f;
    public float fadeOutTime = 1.0f;
    /// <summary>
    /// Absorption fractions: 1 blocks all damage of that type and 0 blocks none.
    /// </summary>
    public float dmgAbsortionPowerUp = 1.0f;
    public float dmgAbsortionCrash = 0.75f;
    public float dmgAbsortionCrashCarToCar = 0.95f;
    public float dmgAbsortionHazard = 0.5f;

    void Update() {
        float dt = Time.deltaTime;
        timer += dt;
        if (timer > duration) {
            Release();
        }
    }

    public override void Reset() {
        timer = 0.0f;
    }

    public override void Release() {
        base.Release();

        // Unregisters only when the car still points at this shield, so a newer shield registered
        // later stays in place.
        if (carDestruction != null && carDestruction.Shield == this) {
            carDestruction.UnregisterShield();
        }

        if (coatFX != null) {
            coatFX.FinishShieldFX();
        }

        carDestruction = null;
        coatFX = null;
        player = null;
    }

    public void StartProtecting(LogicPlayer player) {
        this.player = player;

        carDestruction = player.GetComponent<RaceCarDestruction>();
        if (carDestruction != null) {
            carDestruction.RegisterShield(this);
        }

        coatFX = player.VehicleFXController.coatFX;
        if (coatFX != null) {
            coatFX.StartShieldFX(duration, fadeInTime, fadeOutTime);
        }
    }

    /// <summary>
    /// Multiplies damage by one minus the absorption for its type. A crash hit of 40 with 0.75
    /// absorption becomes 10, and a power-up hit with 1.0 absorption becomes 0. Types not listed
    /// here pass through unchanged.
    /// </summary>
    public void AbsorveDamage(Vector3 dmgPoint, DamageType dmgType, ref float damage) {
        float coef = 1.0f;
        switch(dmgType) {
            case DamageType.PowerUp:
                coef = 1.0f - dmgAbsortionPowerUp;
            break;
            case DamageType.Crash:
                coef = 1.0f - dmgAbsortionCrash;
            break;
            case DamageType.CrashCarToCar:
                coef = 1.0f - dmgAbsortionCrashCarToCar;
            break;
            case DamageType.Hazard:
                coef = 1.0f - dmgAbsortionHazard;
            break;
        }

        damage = damage * coef;
    }

}
