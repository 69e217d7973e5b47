/*
 * Drives an octopus hazard: an Idle phase waits timeBetweenAttacks seconds, then an Attacking
 * phase calls each tentacle's Attack in turn, while the head yaws every frame toward the nearest
 * race car or toward random angles. GetState and ApplyState save and restore the phase, timer and
 * tentacle cursor. DeactivateElement stops new attacks and disables every HazardCollider under the
 * object.
 */
using UnityEngine;
using Shared.Maths;
using Vehicle;
using Shared;

public class ToyOctopus : BaseInteractiveElem
{
	public float timeBetweenAttacks = 5.0f;
	public float timeBetweenTentacles = 0.25f;
	public float distToPlayerToFollow = 100.0f;
	public float maxHeadAngularSpeed = 90.0f;
	public float timeToChangeTargetWhenNotFollowingCar = 2.0f;

	public Animator headAnim;
	public ToyOctopusTentacle[] tentacles;


	public enum State
	{
		Idle = 0,
		Attacking,

		Count
	};
	/// <summary>
	/// In Idle, timer counts up toward timeBetweenAttacks; in Attacking it counts down to the next
	/// tentacle.
	/// </summary>
	private State state = State.Idle;
	private float timer = 0.0f;
	/// <summary>
	/// Index of the next tentacle to attack; once it equals tentacles.Length, the next expiry
	/// returns to Idle.
	/// </summary>
	private int tentacleIndex = 0;
	private bool isDeactivated = false;

	private Transform head = null;

	private RaceCar carFollowed = null;
	private float changeTargetTimer = 0.0f;
	private float notFollowingCarTarget = 0.0f;

	// caching some data
	private int attackHash = 0;


	public override InteractiveElemType Type
	{
		get
		{
			return InteractiveElemType.Octopus;
		}
	}

	protected override void Start()
	{
		base.Start();
		attackHash = Animator.StringToHash("Attack");
		head = headAnim.transform;
	}
	void Update()
	{
		float dt = Time.deltaTime;
		switch (state)
		{
			case State.Idle:
				UpdateIdle(dt);
				break;
			case State.Attacking:
				UpdateAttacking(dt);
				break;
		}
		UpdateHeadOrientation(dt);
	}

	public override void DeactivateElement()
	{
		// Switching to Idle ends any attack in progress, and isDeactivated keeps UpdateIdle from
		// starting another, though its timer keeps counting.
		isDeactivated = true;
		state = State.Idle;
		var hazardColliders = GetComponentsInChildren<HazardCollider>(true);
		foreach (var hazardCol in hazardColliders)
		{
			hazardCol.enabled = false;
		}
	}

	public override void ResetToInitialState()
	{
		state = State.Idle;
		timer = 0.0f;
		tentacleIndex = 0;
	}

	public override BaseInteractiveElemState GetState()
	{
		ToyOctopusState state = new ToyOctopusState()
		{
			type = Type,
			id = ID,
			active = !isDeactivated,

			state = (int)this.state,
			timer = timer,
			tentacleIndex = tentacleIndex
		};
		return state;
	}

	public override void ApplyState(BaseInteractiveElemState elemState)
	{
		ToyOctopusState octopusState = elemState as ToyOctopusState;
		state = (State)octopusState.state;
		timer = octopusState.timer;
		tentacleIndex = octopusState.tentacleIndex;
	}

	private void UpdateIdle(float dt)
	{
		timer += dt;
		if (timer >= timeBetweenAttacks && !isDeactivated)
		{
			StartAttack();
		}
	}
	private void UpdateAttacking(float dt)
	{
		// StartAttack zeroes the timer, so the first tentacle fires on the first attacking frame
		// and then one fires every timeBetweenTentacles seconds; with 8 tentacles and 0.25 s, the
		// last fires about 1.75 s in and Idle resumes about 0.25 s later.
		timer -= dt;
		if (timer <= 0.0f)
		{
			if (tentacleIndex < tentacles.Length)
			{
				// A null slot still uses up one interval.
				if (tentacles[tentacleIndex] != null)
				{
					tentacles[tentacleIndex].Attack();
				}
				tentacleIndex++;
				timer = timeBetweenTentacles;
			}
			else
			{
				BackToIdle();
			}
		}
	}

	private void StartAttack()
	{
		state = State.Attacking;
		timer = 0.0f;
		tentacleIndex = 0;

		headAnim.SetTrigger(attackHash);
	}

	private void BackToIdle()
	{
		state = State.Idle;
		timer = 0.0f;
		tentacleIndex = 0;
	}

	private void UpdateHeadOrientation(float dt)
	{
		// First check if we need to unpick the car to follow
		UpdateHeadFollowCar();


		float targetAngle = 0.0f;
		if (carFollowed != null)
		{
			targetAngle = UpdateHeadFollowingCar();
		}
		else
		{
			targetAngle = UpdateHeadNotFollowingCar(dt);
		}

		// The head turns at most maxHeadAngularSpeed degrees per second: at 90 and a 0.02 s frame,
		// that is 1.8 degrees. The difference goes through MathUtils.NormalizeAngleDegs before
		// clamping.
		float headAngle = head.localEulerAngles.y;
		float maxRotAngle = maxHeadAngularSpeed * dt;
		float deltaAngle = targetAngle - headAngle;
		deltaAngle = MathUtils.NormalizeAngleDegs(deltaAngle);
		deltaAngle = Mathf.Clamp(deltaAngle, -maxRotAngle, maxRotAngle);
		headAngle += deltaAngle;
		head.localEulerAngles = new Vector3(0.0f, headAngle, 0.0f);
	}

	private void UpdateHeadFollowCar()
	{
		float distSqr = distToPlayerToFollow * distToPlayerToFollow;
		// take into account that the head might be a bit higher than
		//	the octopus main body
		Vector3 octopusPos = head.position;

		// first check if the current car were to follow is out of reach
		if (carFollowed != null)
		{
			Vector3 carPos = carFollowed.transform.position;
			Vector3 delta = carPos - octopusPos;
			float deltaMag = delta.sqrMagnitude;
			// The current car is kept until it is strictly farther than distToPlayerToFollow, so
			// the head does not jump to a closer car while this one stays in range.
			if (deltaMag > distSqr)
			{
				carFollowed = null;
			}
		}

		// if we don't have a car to follow, search for one
		if (carFollowed == null)
		{
			var raceManager = ObjectTracker.GetObject<RaceManager>();
			if (raceManager != null)
			{
				// The limit shrinks to each closer car found, so the loop ends with the nearest
				// car strictly inside the range, or none.
				float dist2Lim = distSqr;
				foreach (RaceCar car in raceManager.Cars)
				{
					Vector3 carPos = car.transform.position;
					Vector3 delta = carPos - octopusPos;
					float deltaMag = delta.sqrMagnitude;
					if (deltaMag < dist2Lim)
					{
						carFollowed = car;
						dist2Lim = deltaMag;
					}
				}
			}
		}
	}

	private float UpdateHeadFollowingCar()
	{
		// if we are following a car, do proper calculations

		// get vector from head to car and project it into the ground, then normalize
		Vector3 delta = carFollowed.transform.position - head.position;
		Transform headParent = head.parent;
		Vector3 forward = headParent.forward;
		Vector3 right = headParent.right;

		// Components of the head-to-car vector along the parent's right and forward axes, dropping
		// its up axis.
		float xC = Vector3.Dot(delta, right);
		float zC = Vector3.Dot(delta, forward);

		Vector2 lookAtVector = new Vector2(zC, xC);
		lookAtVector.Normalize();
		
		// update head orientation
		float angle = Mathf.Atan2(lookAtVector.y, lookAtVector.x) + Mathf.PI;

		return MathUtils.NormalizeAngleDegs(Mathf.Rad2Deg * angle);
	}

	private float UpdateHeadNotFollowingCar(float dt)
	{
		// changeTargetTimer starts at zero, so the first frame without a car already picks a
		// random target, then a new one every timeToChangeTargetWhenNotFollowingCar seconds.
		changeTargetTimer -= dt;
		if (changeTargetTimer <= 0.0f)
		{
			notFollowingCarTarget = Random.Range(-180.0f, 180.0f);
			changeTargetTimer = timeToChangeTargetWhenNotFollowingCar;
		}

		return notFollowingCarTarget;
	}
}
