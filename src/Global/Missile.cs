/*
 * Pooled homing missile that scales up from zero and then steers its velocity toward an optional
 * target with a limited turn rate and acceleration. It explodes on the first solid contact while
 * flying, or when its lifetime runs out. FixedUpdate drives everything, and timer counts from the
 * last reset through growing and flying. Destruction hides the missile, stops emission and waits
 * timeToStayAfterExploding seconds before releasing it; Reset undoes all of this for reuse.
 */
using UnityEngine;
using System.Collections;

using Shared;
using Shared.Maths;
using Shared.Audio;
using Vehicle;
using System;

public class Missile : PooledObject {
	public enum State { Growing, Flying, Exploding, Count };

	public GameObject missileVisuals;
	public float growthDuration	 = 0.25f;
	public InterpolationType growthInterpType = InterpolationType.Lerp;
	public float finalScale	 = 1.0f;
	public float totalDuration	 = 8.0f;
	public float timeForFullAccel = 0.25f;
	public float targetHeight	 = 1.0f;
	public float damageOnContact   = 1000;
	
	public float accelerationMs2 = 20.0f;
	public float angularSpeed	   = 180;
	/// <summary>
	/// Replaced in Start by VehicleManager's missileSpeedKmh, converted with Utils.KmhToMs.
	/// </summary>
	public float targetSpeed	 = 600;
	public float targetSpeedMaxTurn = 300;
	public float continuousRotationSpeedZ = 1080;

	public float timeToStayAfterExploding = 5.0f;

	State				  state		 = State.Growing;
	float				  timer		 = 0.0f;
	Rigidbody			  rb  		 = null;
	Collider			  col  		 = null;
	ParticleSystem[]	  partSystems	 = null;
	LogicPlayer			  target		 = null;
	RaceCar				  car		 = null;
	RaceCar				  owner		 = null;

	public LogicPlayer Target {
		get { return target; }
		// Setting a target caches its RaceCar, whose gravity is used when aiming, and registers
		// this missile with the player; clearing it only drops the car.
		set { 
			target = value;
			if (target != null) {
				car = target.GetComponent<RaceCar>();
				target.SetPlayerTargeted(this);
			} else {
				car = null;
			}
		}
	}
	public RaceCar Owner {
		set { owner = value; }
		get { return owner; }
	}

	void Start() {
		// Components are cached here and not in Reset, so Reset checks partSystems and col for
		// null in case Start has not run yet.
		rb					= GetComponent<Rigidbody>();
		col					= GetComponent<Collider>();
		targetSpeed			= Utils.KmhToMs(VehicleManager.Instance.missileSpeedKmh);
		partSystems			= GetComponentsInChildren<ParticleSystem>(true);
		for (int i = 0; i < partSystems.Length; ++i) {
			partSystems[i].Play();
		}
	}

	void FixedUpdate () {
		float dt	 = Time.fixedDeltaTime;
		timer += dt;
		switch (state) {
			case State.Growing: {
				float	prop  = Mathf.Clamp01(timer / growthDuration);
				// Scale follows growthInterpType over growthDuration and reaches finalScale when
				// prop hits 1.
				float	scale = BasicInterpolation.Interpolate(growthInterpType, prop) * finalScale;
				transform.localScale = new Vector3(scale, scale, scale);
				if (timer >= growthDuration) {
					state = State.Flying;
				}
			} break;
			case State.Flying: {
				// timer is not reset when growth ends, so totalDuration includes the growth phase.
				if (timer >= totalDuration) {
					DestroyMissile();
				}
			} break;
			case State.Exploding: break;
			default: break;
		}

		// Exploding State
		if (state != State.Exploding) {
			// Steering and facing also run during growth; only an exploding missile stops updating
			// them.
			Vector3 vel = UpdateMissileNavigation(dt);
			UpdateMissileOrientation(dt, vel);
		}
	}

	void OnTriggerEnter(Collider other) {
		// Only a flying missile reacts to contacts, and other triggers are ignored.
		if (state != State.Flying || other.isTrigger)
			return;

		// Damage applies only when the hit collider belongs to a car with RaceCarDestruction; any
		// other solid contact still explodes the missile.
		RaceCarDestruction carDestruction = other.GetComponentInParent<RaceCarDestruction>();
		if (carDestruction != null) {
			carDestruction.DoDamage(transform.position, damageOnContact, DamageType.PowerUp, owner);
		}

		GameObject obj = VehicleManager.Instance.MissileExplosionPool.Pop();
		if (obj != null) {
			obj.transform.position = transform.position;
		}

		ObjectTracker.GetObject<SFXManager>().TriggerSFXEvent("MissileExplosion", transform.position);

		DestroyMissile();
	}

	public override void Reset() {
		state						 = State.Growing;
		timer						 = 0.0f;
		transform.localScale		 = new Vector3(0, 0, 0);
		// Cancels a pending ReleaseAfterDestruction left over from the previous use.
		StopAllCoroutines();
		missileVisuals.SetActive(true);
		if (col != null) {
			col.enabled = true;
		}

		// Reset vfx
		if (partSystems != null) {
			for (int i = 0; i < partSystems.Length; ++i) {
				partSystems[i].Play();
			}
		}
	}
	public override void Release() {
		base.Release();
	}

	Vector3 UpdateMissileNavigation(float dt) {
		Vector3 vel		= rb.velocity;

		// Fade in action if in velocity
		float velFade = Mathf.Clamp01((timer - growthDuration) / (timeForFullAccel - growthDuration));
		if (velFade > 0) {
			Vector3 desiredDir = transform.forward;	// If target = null, we go wherever we wanted to go
			if (target != null) {
				Vector3 up	 = -car.Gravity.normalized;
				// Aims targetHeight above the target, measured against its car's gravity rather
				// than world up.
				Vector3 pos   = target.transform.position + targetHeight*up;
				desiredDir = pos - transform.position;
				desiredDir.Normalize();
			}

			// Interpolate the slerp so that we do not snap onto the destination
			Vector3 velDir = vel.normalized;
			float dirAngle  = Vector3.Angle(velDir, desiredDir);
			// Turning is limited to velFade × angularSpeed × dt degrees per step: 180 at dt 0.02
			// gives 3.6 degrees, so a 10-degree error is slerped 0.36 of the way.
			float delAngle  = velFade * angularSpeed * dt;
			if (dirAngle <= delAngle) {
				velDir  = desiredDir;
			} else {
				float alpha = Mathf.Clamp01(delAngle / dirAngle);
				velDir	= Vector3.Slerp(velDir, desiredDir, alpha);
				velDir.Normalize();
			}

			// Interpolate the speed so that the angle does not spawn in the target
			float angleProp  = dirAngle  / 180.0f;
			// The speed goal falls linearly from targetSpeed when aligned to targetSpeedMaxTurn
			// when facing directly away; at a 90-degree error it is halfway between.
			float targetSpeedFade = Mathf.Lerp(targetSpeed, targetSpeedMaxTurn, angleProp);

			float velMag		 = vel.magnitude;
			float velDelMag	 = targetSpeedFade - velMag;
			// Speed changes by at most accelerationMs2 × dt per step, which is 0.4 at the default
			// 20 and dt 0.02.
			velDelMag	 = Mathf.Clamp(velDelMag, -accelerationMs2*dt, accelerationMs2*dt);
			velMag	 += velDelMag;
			vel		 =  velMag * velDir;
			rb.velocity = vel;
		}

		return vel;
	}

	void UpdateMissileOrientation(float dt, Vector3 vel) {
		Vector3 up	 = transform.up;
		// The two cross products remove up's component along vel, keeping the current roll.
		Vector3 y	 = Vector3.Cross(up, vel);
		up			 = Vector3.Cross(vel, y);	// We do this way because we don't want to roll our missile without need
		up.Normalize();

		// z Rotation
		up  = Quaternion.AngleAxis(continuousRotationSpeedZ * dt, vel) * up;

		transform.LookAt(transform.position + vel, up);	// Moves the missile in the direction we are going
	}

	void DestroyMissile()
	{
		missileVisuals.SetActive(false);
		if (col != null) {
			col.enabled = false;
		}
		rb.velocity				= new Vector3(0, 0, 0);
		rb.angularVelocity		= new Vector3(0, 0, 0);

		// Stop vfx
		if (partSystems != null) {
			foreach(ParticleSystem ps in partSystems) {
				// StopEmitting lets already emitted particles finish while no new ones appear
				// during the wait before release.
				ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
			}
		}

		state = State.Exploding;

		// Stop the missile from targeting the lock player
		if (target != null) {
			target.StopMissileTargeting(this);
		}

		// Release returns the missile to its pool after timeToStayAfterExploding seconds.
		StartCoroutine(ReleaseAfterDestruction());
	}

	IEnumerator ReleaseAfterDestruction() {
		yield return new WaitForSeconds(timeToStayAfterExploding);
		Release();
	}
}
