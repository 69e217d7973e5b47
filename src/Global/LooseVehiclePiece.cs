/*
 * Simulates a loose piece swinging about one local axis. Each physics step moves a tracked
 * center-of-mass point under constant gravity, turns it into an angle in the flapping plane, adds
 * speed-scaled Perlin noise, clamps the result and applies it to the flapping root. The clamped
 * pose then sets the tracked point and its velocity. A parent detachable part, if one is found,
 * loses health faster the wider the piece is open.
 */
using UnityEngine;

public class LooseVehiclePiece : MonoBehaviour
{
	public Vector3 centerOfMass = new Vector3(0, 0, 1);
	public Axis flappingAxis = Axis.Z;
	public float minFlappingAngle = 1;
	public float maxFlappingAngle = 55;
	public float maxAngularSpeed = 360;
	public Transform flappingRoot;
	public Vector3 gravity = new Vector3(0, -10, 0);

	public bool randomNoiseOffsets = true;
	public float noiseFreqFactor = 500;
	public float noiseOffset = 0;
	public float maxNoiseAngleOffsetDeg = 1;
	public float speedMaxNoiseStrengthKmh = 200;
	public float minNoiseAngleOffsetDeg = 0;

	public float healthLostPerSecMaxOpen = 0;
	public float healthLostPerSecNotOpen = 0;

	float timer = 0;
	float lastAngle = 0;
	float centerOfMassAngle;
	Vector3 centerOfMassLocalPos;

	LooseDetachablePart part = null;

	Vector3 vel = new Vector3(0, 0, 0);
	Vector3 lastPos = new Vector3(0, 0, 0);

	Vector3 defaultEulerAngles = new Vector3(0,0,0); // set in awake, before OnEnable resets to it

	void Awake()
	{
		defaultEulerAngles = transform.localEulerAngles;
	}

	void Start()
	{
		Vector3 centerOfMassWorld = flappingRoot.TransformPoint(centerOfMass);
		centerOfMassLocalPos = transform.InverseTransformPoint(centerOfMassWorld);
		// The rest angle; later angles are measured relative to it.
		centerOfMassAngle = GetAngleForLocalPos(centerOfMassLocalPos);

		part = GetComponentInParent<LooseDetachablePart>();

		if (randomNoiseOffsets)
			noiseOffset = Random.Range(-1000f, 1000f);
	}

	private void OnEnable()
	{
		Reset();
	}

	void FixedUpdate()
	{
		float dt = Time.fixedDeltaTime;

		timer += dt;
		Vector3 oldPos = lastPos;

		// simulate gravity pulling down at CoM

		Vector3 gravityForce = CalculateGravityForce();
		vel += gravityForce * dt;


		// Start from the point's clamped position of the previous step.
		lastPos += vel * dt;
		Vector3 localPos = transform.InverseTransformPoint(lastPos);
		float angle = GetAngleForLocalPos(localPos);

		float noiseAngleOffset = CalculateNoiseAngleOffset();

		float angleDiff = Shared.Maths.MathUtils.NormalizeAngleDegs(angle + noiseAngleOffset - centerOfMassAngle);

		// With the defaults, a difference of 70 becomes 55 and any negative difference becomes 1.
		lastAngle = Mathf.Clamp(angleDiff, minFlappingAngle, maxFlappingAngle);

		flappingRoot.localEulerAngles = GetEulerAngles(lastAngle);

		// recalculate position because of the clamp and noise change
		lastPos = flappingRoot.TransformPoint(centerOfMass);
		// Velocity is rebuilt from the actual displacement, which drops the motion the clamp
		// blocked; moving 0.02 units in a 0.02 s step gives 1 unit/s.
		vel = (1 / dt) * (lastPos - oldPos);

		DecreaseHealthOfPart(dt);
	}

	public void Reset()
	{
		vel = new Vector3(0, 0, 0);
		// Tracking restarts at the center of mass relative to this transform, with no stored
		// velocity.
		lastPos = transform.TransformPoint(centerOfMass);
		lastAngle = centerOfMassAngle;

		transform.localEulerAngles = defaultEulerAngles;
	}

	private float CalculateNoiseAngleOffset()
	{
		float perlin = timer * noiseFreqFactor;
		// Remaps Perlin output from about 0..1 to about -1..1.
		float noise = 2 * (Mathf.PerlinNoise(perlin, noiseOffset) - 0.5f);

		// At 100 km/h with the 200 km/h default the factor is 0.5, giving an amplitude of 0.5
		// degrees with the default 0..1 range.
		float speedFactor = Mathf.Clamp01(vel.magnitude / Shared.Utils.KmhToMs(speedMaxNoiseStrengthKmh));

		return Mathf.Lerp(minNoiseAngleOffsetDeg, maxNoiseAngleOffsetDeg, speedFactor) * noise;
	}

	private Vector3 CalculateGravityForce()
	{
		return gravity;
	}

	private float GetAngleForLocalPos(Vector3 localPos)
	{
		Vector2 flappingPlanePoint;

		switch (flappingAxis)
		{
			case Axis.X:
				// Each axis projects the point onto its plane so Atan2 measures rotation about
				// that axis.
				flappingPlanePoint = new Vector2(localPos.z, -localPos.y);
				break;
			case Axis.Y:
				flappingPlanePoint = new Vector2(-localPos.x, localPos.z);
				break;
			case Axis.Z:
				flappingPlanePoint = new Vector2(localPos.x, localPos.y);
				break;
			default:
				flappingPlanePoint = new Vector2(localPos.x, localPos.y);
				break;
		}

		float deathAngle = Mathf.Atan2(flappingPlanePoint.y, flappingPlanePoint.x);


		return deathAngle * Mathf.Rad2Deg;
	}

	private Vector3 GetEulerAngles(float angle)
	{
		Vector3 v = defaultEulerAngles;

		switch (flappingAxis)
		{
			case Axis.X:
				v.x = angle;
				break;
			case Axis.Y:
				v.y = angle;
				break;
			case Axis.Z:
				v.z = angle;
				break;
		}

		return v;
	}

	private void DecreaseHealthOfPart(float dt)
	{
		if (part == null)
			return;

		// With lastAngle 27.5 and limits 1..55 the ratio is 0.5, so the loss rate lies halfway
		// between the two per-second rates.
		float openAngleRatio = Mathf.Clamp01(Mathf.Abs(lastAngle / Mathf.Max(Mathf.Abs(maxFlappingAngle), Mathf.Abs(minFlappingAngle))));
		float healthToLose = dt * Mathf.Lerp(healthLostPerSecNotOpen, healthLostPerSecMaxOpen, openAngleRatio);
		if (healthToLose > 0)
		{
			part.DoDamage(healthToLose);
		}
	}
}
