/*
 * Trigger volume that applies Hazard damage, at the car's own position, when a collider under a
 * RaceCarDestruction enters.
 */
using UnityEngine;
using Vehicle;

public class HazardTrigger : MonoBehaviour
{
    public float damage = 1000f;

    private void OnTriggerEnter(Collider other)
    {
        RaceCarDestruction carDestruction = other.GetComponentInParent<RaceCarDestruction>();
        if (carDestruction != null)
        {
            carDestruction.DoDamage(carDestruction.transform.position, damage, DamageType.Hazard, null);
        }
    }
}
