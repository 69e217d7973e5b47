/*
 * Animates one tentacle's collision box. Attack runs a prepare phase and then a strike phase,
 * fires the shockwave and particles once mid-strike, and after timeAfterAttackToRollBack seconds
 * RollBack returns to Idle, where the box slides back to rest at minimum scale. Update advances
 * the single timer before dispatching, and every curve is eased through BasicInterpolation.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using Shared.Maths;

public class ToyOctopusTentacle : MonoBehaviour
{
	private enum State
	{
		Idle = 0,
		Attacking,

		Count
	}

	public Animator animator;
	public BoxCollider colBox;

	public float timeAfterAttackToRollBack = 3.0f;
	public float timeRollingToStopShrinkingBox = 1.6f;
	public InterpolationType rollingInterpType;
	public float timeRollingToStartShrinkingBox = 0.0f;
	public Vector3 minBoxScale = new Vector3(0.8f, 1.0f, 0.15f);
	public Vector3 maxBoxScale = new Vector3(1.0f, 1.0f, 1.0f);

	public Vector3 endAttackPos = new Vector3(0.0f, 0.0f, 0.0f);

	public Vector3 startRollingBoxPos = new Vector3(0.0f, 0.1f, -5.75f);
	public Vector3 finalRollingBoxPos = new Vector3(0.0f, 1.0f, 0.0f);

	public float timeToPrepareAttack = 0.4f;
	public Vector3 preparedAttackPos = new Vector3(0.0f, 0.0f, 0.0f);
	public Vector3 preparedAttackEuler = new Vector3(80.0f, 0.0f, 0.0f);
	public Vector3 preparedAttackScale = new Vector3(1.0f, 1.0f, 1.0f);
	public InterpolationType preparingAttackInterpType;

	public InterpolationType doingAttackInterpType = InterpolationType.EaseOutXTimes2;
	public float timeDoingAttack = 0.6f;
	public float timeInAttackToTriggerFX = 0.3f;

	public ParticleSystem endAttackFX;
	public Shockwave endAttackShockwave = new Shockwave();

	private State state = State.Idle;
	private float timer = 0.0f;
	/// <summary>
	/// Limits the shockwave and particles to one trigger per attack; Attack resets it.
	/// </summary>
	private bool attackFXTriggered = false;

	// caching some data
	private int attackHash = 0;
	private int rollBackHash = 0;

	// Start is called before the first frame update
	void Start()
    {
		attackHash = Animator.StringToHash("Attack");
		rollBackHash = Animator.StringToHash("RollBack");

		endAttackShockwave.Init();
    }

    // Update is called once per frame
    void Update()
    {
		float dt = Time.deltaTime;
		timer += dt;
		switch (state)
		{
			case State.Idle:
				// Idle runs the roll-back curve every frame, and since state and timer start at
				// Idle and zero, the box also plays it from scene start.
				UpdateRollingBack();
				break;
			case State.Attacking:
				UpdateAttacking();
				break;
		}
	}

	public void Attack()
	{
		state = State.Attacking;
		timer = 0.0f;
		attackFXTriggered = false;

		animator.SetTrigger(attackHash);
	}

	public void RollBack()
	{
		state = State.Idle;
		timer = 0.0f;

		animator.SetTrigger(rollBackHash);
	}

	private void UpdateAttacking()
	{
		if (timer < timeToPrepareAttack)
		{
			float t = Mathf.Clamp01(timer / timeToPrepareAttack);
			float grow = BasicInterpolation.Interpolate(preparingAttackInterpType, t);
			// The prepare phase starts from finalRollingBoxPos, zero rotation and minBoxScale,
			// where the roll-back curve leaves the box, so the hand-off has no jump; with the
			// default 0.4 s, a timer of 0.2 gives t = 0.5 before easing.
			Vector3 curPos = Vector3.Lerp(finalRollingBoxPos, preparedAttackPos, grow);
			Vector3 curEuler = Vector3.Lerp(new Vector3(0.0f, 0.0f, 0.0f), preparedAttackEuler, grow);
			Vector3 curScale = Vector3.Lerp(minBoxScale, maxBoxScale, grow);
			colBox.transform.localPosition = curPos;
			colBox.transform.localEulerAngles = curEuler;
			colBox.transform.localScale = curScale;
		}
		else
		{
			// The strike phase keeps whatever scale the last prepare frame set.
			float t = Mathf.Clamp01((timer - timeToPrepareAttack) / timeDoingAttack);
			float grow = BasicInterpolation.Interpolate(doingAttackInterpType, t);
			Vector3 curPos = Vector3.Lerp(preparedAttackPos, endAttackPos, grow);
			Vector3 curEuler = Vector3.Lerp(preparedAttackEuler, new Vector3(0.0f, 0.0f, 0.0f), grow);
			colBox.transform.localPosition = curPos;
			colBox.transform.localEulerAngles = curEuler;
			// With the defaults, the effects fire once the timer passes 0.4 + 0.3 = 0.7 s.
			if (!attackFXTriggered && timer - timeToPrepareAttack > timeInAttackToTriggerFX)
			{
				attackFXTriggered = true;
				endAttackShockwave.TriggerShockwave();
				if (endAttackFX != null)
				{
					endAttackFX.Play(true);
				}
			}
		}
		// Checked in both phases; the default 3 s lies past the 1.0 s the two phases take, so the
		// box holds its end pose until then.
		if (timer >= timeAfterAttackToRollBack)
		{
			RollBack();
		}
	}

	private void UpdateRollingBack()
	{
		// With the defaults, the box slides from startRollingBoxPos to finalRollingBoxPos over the
		// first 1.6 s of Idle: a timer of 0.8 gives t = 0.5, and later times clamp to 1.
		float t = Mathf.Clamp01((timer - timeRollingToStartShrinkingBox) / (timeRollingToStopShrinkingBox - timeRollingToStartShrinkingBox));
		float grow = BasicInterpolation.Interpolate(rollingInterpType, t);
		colBox.transform.localScale = minBoxScale;
		Vector3 curPos = Vector3.Lerp(startRollingBoxPos, finalRollingBoxPos, grow);
		colBox.transform.localPosition = curPos;
	}
}
