/*
 * Marks an object as a hazard and holds the damage it deals.
 */
using UnityEngine;

public class HazardCollider : MonoBehaviour
{
	public float damage = 500f;
}
