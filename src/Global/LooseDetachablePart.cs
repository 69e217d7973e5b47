/*
 * A detachable part with an extra loose state. Once damage brings health to or below
 * healthLeftToLoosePart, it shows flapping visuals; at zero it is destroyed as its base class
 * does. For skeletal parts, Update keeps the normal visuals following the flapping or destroyed
 * object each frame.
 */
using UnityEngine;

public class LooseDetachablePart : DetachablePart
{
	public float healthLeftToLoosePart = 50; // part on vehicle is flapping when health is less than this
	public GameObject flappingVisuals;
	public Transform flappingActualObj;

	bool isFlapping = false;
	Vector3 defaultFlappingPos;
	Quaternion defaultFlappingRot;

	protected override void Update()
	{
		if (isSkeletal)
		{
			if (IsDestroyed)
			{
				normalVisuals.transform.SetPositionAndRotation(destroyedVisuals.transform.position, destroyedVisuals.transform.rotation);
			}
			else if (isFlapping)
			{
				normalVisuals.transform.SetPositionAndRotation(flappingActualObj.position, flappingActualObj.rotation);
			}
		}
	}

	public override void Init()
	{
		if (initialized)
			return;

		base.Init();

		defaultFlappingPos = flappingVisuals.transform.localPosition;
		defaultFlappingRot = flappingVisuals.transform.localRotation;
	}

	public override float DoDamage(float dmg)
	{
		float damageDealt = 0;
		// Damage is ignored once health is gone, and the returned amount is capped at the
		// remaining health. For example, 30 health hit for 50 reports 30 and leaves -20.
		if (health > 0)
		{
			damageDealt = Mathf.Min(health, dmg);

			health -= dmg;
			if (health <= 0)
			{
				TriggerPartDestruction();
			}
			else if (health <= healthLeftToLoosePart && !flappingVisuals.activeSelf)
			{
				// The activeSelf check above keeps this from running again while the part is
				// already flapping.
				LoosePart();
			}
		}
		return damageDealt;
	}

	public override void TriggerPartDestruction()
	{
		base.TriggerPartDestruction();

		flappingVisuals.SetActive(false);
		isFlapping = false;

		if (flappingActualObj != null)
		{
			destroyedVisuals.transform.position = flappingActualObj.transform.position;
			destroyedVisuals.transform.rotation = flappingActualObj.transform.rotation;
		}
	}

	public override void ResetPart()
	{
		base.ResetPart();

		flappingVisuals.transform.localPosition = defaultFlappingPos;
		flappingVisuals.transform.localRotation = defaultFlappingRot;
		flappingVisuals.SetActive(false);
		isFlapping = false;
	}

	private void LoosePart()
	{
		isFlapping = true;
		// Skeletal parts keep their normal visuals shown and move them with the flapping object in
		// Update instead.
		if (!isSkeletal)
		{
			normalVisuals.SetActive(false);
		}
		destroyedVisuals.SetActive(false);
		foreach (var r in hiddenUntilDetached)
		{
			r.enabled = true;
		}
		flappingVisuals.SetActive(true);


		foreach (BaseCarPart part in dependencies)
		{
			if (!part.IsDestroyed)
			{
				part.DoDamage(part.totalHealth); // kill any dependent parts, such as a door that has windows
			}
		}
	}
}
