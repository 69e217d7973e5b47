/*
 * Spring trap power-up. Acquiring it plays the coat's acquired effect. Firing it, once the base
 * class allows, pops a pooled SpringTrap and places it on the ground under the car, aligned to the
 * surface and to the car's heading. It then sets the trap's owner and normal and removes the
 * power-up.
 */
using UnityEngine;

using Shared;
using Shared.Audio;

using Vehicle;

public class SpringTrapPowerUp : BasePowerUp {
    public override PowerUpType Type { get { return PowerUpType.Spring; } }

    public const float RaycastStartHeight = 2.0f;
    public const float RaycastDistance = 10.0f;
    private int groundMask;

    public SpringTrapPowerUp(LogicPlayer player) : base(player) {
        groundMask = LayerMask.GetMask("Ground");
    }

    public override void PowerUpAcquired(LogicPlayer player) {
        VehicleEffectsController effectsController = player.VehicleFXController;
        if (effectsController != null && effectsController.coatFX != null) {
            effectsController.coatFX.StartSpringTrapAcquiredFX();
        }
    }

    public override bool TriggerPowerUp() {
        bool fired = base.TriggerPowerUp();
        if (fired) {
            CreateSpringTrap();

            player.RemovePowerUp();
        }

        return fired;
    }

    private void CreateSpringTrap() {
        GameObject springTrapObj = VehicleManager.Instance.SpringTrapPool.Pop();

        RaceCar playerRaceCar = player.GetComponent<RaceCar>();

        Vector3 downDir = playerRaceCar.Gravity.normalized;
        Vector3 spawnPos = player.transform.position;
        Vector3 spawnNormal = -downDir;

        //Raycast toward the ground to find the position to spawn the trap
        RaycastHit hit;
        // The ray starts 2 units above the car, against gravity, and runs 10 units along gravity,
        // so it finds Ground-layer surfaces up to 8 units below the car and ignores triggers. With
        // no hit, the trap sits at the car's position with its up opposite to gravity.
        if(Physics.Raycast(player.transform.position - RaycastStartHeight * downDir, downDir, out hit, RaycastDistance, groundMask, QueryTriggerInteraction.Ignore)) {
            spawnPos = hit.point;
            spawnNormal = hit.normal;
        }

        Vector3 spawnFwd = playerRaceCar.transform.forward;

        // Rebuilds forward from the surface normal: right is normal × forward, then forward is
        // right × normal. The trap therefore faces the car's heading projected onto the ground
        // plane.
        Vector3 spawnRht = Vector3.Cross(spawnNormal, spawnFwd);
        spawnRht.Normalize();
        spawnFwd = Vector3.Cross(spawnRht, spawnNormal);

        springTrapObj.transform.position = spawnPos;
        springTrapObj.transform.LookAt(spawnPos + spawnFwd, spawnNormal);

        SpringTrap springTrap = springTrapObj.GetComponent<SpringTrap>();
        springTrap.Owner = playerRaceCar;
        // Cars that hit the trap are flipped along this normal.
        springTrap.Normal = spawnNormal;
    }
}
