/*
 * Replaces a wheel's normal visuals with a separate rigidbody copy when the part is destroyed, and
 * on reset parents that copy back under this object and hides it. Init records the copy's local
 * pose for ResetPart.
 */
using UnityEngine;

public class DetachableWheelPart : BaseCarPart
{
	public float wheelRadius = 0.25f;
	public GameObject destroyedVisuals;
	protected Rigidbody destroyedRB;
	protected Vector3 defaultDestroyedPos;
	protected Quaternion defaultDestroyedRot;

	public override void Init()
	{
		if (initialized)
			return;

		base.Init();

		defaultDestroyedPos = destroyedVisuals.transform.localPosition;
		defaultDestroyedRot = destroyedVisuals.transform.localRotation;
		destroyedRB = destroyedVisuals.GetComponent<Rigidbody>();
	}

	public override void TriggerPartDestruction()
	{
		base.TriggerPartDestruction();

		normalVisuals.SetActive(false);
		destroyedVisuals.SetActive(true);

		destroyedVisuals.transform.position = normalVisuals.transform.position;
		destroyedVisuals.transform.rotation = normalVisuals.transform.rotation;
		// Detached so the body moves independently of the car.
		destroyedVisuals.transform.parent = null;

		destroyedRB.velocity = car.Velocity;
		// The spin matches rolling without slip, with angular speed = v / r. For example, 10 m/s
		// on the default 0.25 radius gives 40 rad/s around X.
		float angVel = car.Velocity.magnitude / wheelRadius;
		destroyedRB.angularVelocity = new Vector3(angVel, 0, 0);
	}

	public override void ResetPart()
	{
		base.ResetPart();

		normalVisuals.SetActive(true);

		destroyedVisuals.transform.localPosition = defaultDestroyedPos;
		destroyedVisuals.transform.localRotation = defaultDestroyedRot;
		destroyedVisuals.transform.parent = transform;
		destroyedVisuals.SetActive(false);
	}
}
