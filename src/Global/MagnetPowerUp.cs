/*
 * Runs a magnet power-up as a state machine that moves through selecting, grabbing, holding, scale
 * restoring and finishing. While selecting, each update picks the free dynamic object best aligned
 * with the player's forward direction and highlights it. A trigger then pulls that object over a
 * fraction of a second to a point above the car, where a spring-damper keeps it following the car
 * until a second trigger throws it. The per-state methods share the selected object, its starting
 * transform and the simulated hold velocity. PowerUpAcquired sets up the spline effect and the
 * respawn callback, which ReleasePowerUp later tears down.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Shared;
using Vehicle;

public class MagnetPowerUp : BasePowerUp {
	public enum State {
		SelectingObject	,
		GrabbingObject	,
		ObjectOnTop		,
		RestoreScale    ,
		Finished        ,
		Count			,
	}

	/// <summary>
	/// Largest offset allowed on each local axis between the held object and its rest point
	/// StayHeight above the car.
	/// </summary>
	public static readonly Vector3 MaxMagnetSpringDist = new Vector3(20, 20, 20);

	public const float StayHeight		  = 5.0f;
	public const float MaxTimeToKeepObj   = 10.0f;
	public const float TimeGrabbingObject = 0.5f;
	public const float TimeToRestoreScale = 0.25f;
	public const float TimeToGrowSpline   = 0.4f;
	/// <summary>
	/// Weight of the player's up vector mixed into the throw direction, tilting thrown objects
	/// slightly downward.
	/// </summary>
	public const float DownPropThrowingObject = -0.2f;
	public const float ThrowTorque = -100.0f;
	public const float MagnetSpringK	= 400.0f;
	public const float MagnetSpringDamp = 5.0f;

	private State state;
	/// <summary>
	/// Reset to zero on every state change, so each state measures only its own elapsed time.
	/// </summary>
	private float timer;
	private DynamicObj selectedObj;
	/// <summary>
	/// Seconds any object has stayed selected, used to grow the spline; reset to zero when nothing
	/// is selected.
	/// </summary>
	private float timeSelectingObj;
	/// <summary>
	/// Transform at grab time: position and angles start the pull, and the scale is returned to
	/// during RestoreScale.
	/// </summary>
	private Vector3 iniPos, iniEulerAngles, iniLocalScale;
	private MagnetSplinesController magnetFX;
	/// <summary>
	/// Simulated world velocity of the held object, integrated by UpdateObjOnTop instead of the
	/// rigidbody's own.
	/// </summary>
	private Vector3 selectedObjVel = new Vector3(0, 0, 0);

	public override PowerUpType Type {
		get { return PowerUpType.Magnet; }
	}
	public State CurrState {
		get { return state; }
	}
	public DynamicObj SelectedObj {
		get { return selectedObj; }
		internal set { selectedObj = value; }
	}

	public MagnetPowerUp(LogicPlayer player) : base(player) { }

	/// <summary>
	/// Pops a pooled magnet effect and parents it at the car's origin with no spline target, then
	/// subscribes to respawns. The effect is released by a throw, a respawn or ReleasePowerUp.
	/// </summary>
	public override void PowerUpAcquired(LogicPlayer player) {
		VehicleEffectsController vfx = player.VehicleFXController;
		if (vfx != null && vfx.coatFX != null) {
			vfx.coatFX.StartMagnetAcquiredFX();
		}

		selectedObjVel = new Vector3(0,0,0);

		GameObject magnetGO = VehicleManager.Instance.MagnetPool.Pop();
		magnetGO.transform.parent		 = player.transform;
		magnetGO.transform.localPosition = new Vector3(0, 0, 0);
		magnetGO.transform.localRotation = Quaternion.identity;
		magnetFX			 = magnetGO.GetComponent<MagnetSplinesController>();
		magnetFX.Car		 = player.Car;
		magnetFX.GrabbedObj  = null;

		player.CarRespawned += OnCarRespawned;
	}

	/// <summary>
	/// timer grows by dt before dispatch, so the state methods see time that includes this step;
	/// Finished and Count do nothing.
	/// </summary>
	public override void Update(float dt) {
		timer += dt;
		switch (state) {
			case State.SelectingObject: UpdateSelectingObj(dt); break;
			case State.GrabbingObject:  UpdateGrabbingObj();    break;
			case State.ObjectOnTop:		UpdateObjOnTop(dt);		break;
			case State.RestoreScale:    UpdateRestoreScale();	break;
		}
	}

	/// <summary>
	/// The first trigger only takes effect if something is selected at that moment; the second
	/// trigger throws, and triggers in later states are ignored.
	/// </summary>
	public override bool TriggerPowerUp() {
		bool releasedPowerUp = false;
		switch (state) {
			case State.SelectingObject: {
				if (selectedObj != null) {
					state	  = State.GrabbingObject;
					timer	  = 0.0f;
					Transform goTr = selectedObj.RB.transform;
					// Recorded before the pull so UpdateGrabbingObj can interpolate from it and
					// UpdateRestoreScale can return the original scale.
					iniPos		  = goTr.position;
					iniEulerAngles	   = goTr.eulerAngles;
					iniLocalScale	   = goTr.localScale;
					selectedObj.SetGrabbedByPlayer(player);

					if (player.RacingCam != null && player.RacingCam.HighlightController != null)
						player.RacingCam.HighlightController.SelectedObj = null;

					if (magnetFX != null) {
						magnetFX.GrabbedObj  = selectedObj.transform;
						// Jumps the spline to full length now that the object is locked.
						magnetFX.SplineProp  = 1;
					}

					if (!string.IsNullOrEmpty(selectedObj.grabByMagnetSFX)) {
						Shared.Audio.SFXManager sfx = ObjectTracker.GetObject<Shared.Audio.SFXManager>();
						if (sfx != null) {
							sfx.TriggerSFXEvent(selectedObj.grabByMagnetSFX, player.transform, player.gameObject);
						}
					}
				}
			} break;
			case State.ObjectOnTop: {
				state = State.RestoreScale;
				timer = 0.0f;
				selectedObj.SetGrabbedByPlayer(null);

				if (magnetFX != null) {
					magnetFX.Release();
					// Clearing the field keeps ReleasePowerUp from releasing the same pooled
					// effect a second time.
					magnetFX = null;
				}

				// Throw the object away
				if (!string.IsNullOrEmpty(selectedObj.releaseByMagnetSFX)) {
					Shared.Audio.SFXManager sfx = ObjectTracker.GetObject<Shared.Audio.SFXManager>();
					if (sfx != null) {
						sfx.TriggerSFXEvent(selectedObj.releaseByMagnetSFX, player.transform, player.gameObject);
					}
				}

				Vector3 torque;
				// The throw velocity replaces the rigidbody's velocity outright; the torque is
				// applied as an acceleration in the object's local space, so it spins about its
				// own x axis.
				Vector3 finalSpeed = GetThrowObjectVelocity(out torque);
				selectedObj.RB.velocity = finalSpeed;
				selectedObj.RB.AddRelativeTorque(torque, ForceMode.Acceleration);
			} break;
			case State.RestoreScale: break;
			case State.Finished: break;
		}
		return releasedPowerUp;
	}

	/// <summary>
	/// Removes the respawn callback, releases the effect if it is still held and frees any held
	/// object; each step tolerates having already been done.
	/// </summary>
	public override void ReleasePowerUp() {
		// Remove our callbacks
		if (player != null) {
			player.CarRespawned -= OnCarRespawned;
		}

		if (magnetFX != null) {
			magnetFX.Release();
		}
		magnetFX = null;

		if (selectedObj != null) {
			selectedObj.SetGrabbedByPlayer(null);
		}
		selectedObj = null;
	}

	// We do this every frame to update the pointed-at object
	private void UpdateSelectingObj(float dt) {
		VehicleManager		  vm	= VehicleManager.Instance;
		List<DynamicObj>	  objs  = ObjectTracker.GetObject<DynamicObjectsManager>().DynamicObjs;
		Vector3				  pos   = player.transform.position;
		Vector3				  dir   = player.transform.forward;
		float			  maxCos    = 0.7071f;	// max cam angle from the objects (forward)

		// Keeps the object within grab range whose direction has the largest dot product with
		// forward, starting from cos 45°. For example, objects at 30 and 40 degrees give 0.866 and
		// 0.766; the 30-degree one wins because maxCos rises to 0.866. The selection is rebuilt
		// from scratch on every call.
		selectedObj = null;
		foreach (DynamicObj obj in objs) {
			if (!obj.Grabbed) {
				Vector3	d = obj.RB.transform.position - pos;
				float	l = d.magnitude;
				if (l < vm.magnetMaxDistToGrabObject) {
					d *= (1.0f/l);	// Normalize vector
					float dot = Vector3.Dot(d, dir);
					if (dot > maxCos) {
						selectedObj = obj;
						maxCos = dot;
					}
				}
			}
		}

		if (player.RacingCam != null && player.RacingCam.HighlightController != null) {
			VehicleManager					vm2			   = VehicleManager.Instance;
			HighlightObjectController	highlightController = player.RacingCam.HighlightController;
			highlightController.SelectedObj = selectedObj != null ? selectedObj.gameObject : null;
			highlightController.fillCol		= vm2.magnetHighlightColor;
			highlightController.highlightCol   = vm2.magnetHighlightColor;
		}

		// The spline grows over TimeToGrowSpline while any object stays selected; after 0.2 s
		// SplineProp is 0.2 / 0.4 = 0.5. Losing the selection collapses the spline and restarts
		// the timer.
		if (magnetFX != null) {
			if (selectedObj != null) {
				magnetFX.GrabbedObj  = selectedObj.transform;
                timeSelectingObj	+= dt;
				magnetFX.SplineProp  = Mathf.Clamp01(timeSelectingObj / TimeToGrowSpline);
			} else {
                magnetFX.GrabbedObj	 = null;
                magnetFX.SplineProp	 = 0;
				timeSelectingObj	 = 0;
			}
		}
	}

	// Bring the object near the player
	private void UpdateGrabbingObj() {
		// t rises from 0 to 1 over TimeGrabbingObject, so 0.25 s in, the object is halfway to its
		// target. The end point is recomputed on every call, so it follows the moving car.
		float	t		 = Mathf.Clamp01(timer / TimeGrabbingObject);
		Vector3	endPos	 = player.transform.TransformPoint(new Vector3(0, StayHeight, 0));
		Vector3	pos		 = Vector3.Lerp(iniPos, endPos, t);
		Vector3	rot		 = Vector3.Lerp(iniEulerAngles, selectedObj.defaultMagnetRot, t);
		Vector3	scale	 = Vector3.Lerp(iniLocalScale, selectedObj.defaultMagnetScale, t);

		selectedObj.RB.transform.eulerAngles = rot;
		selectedObj.RB.transform.localScale  = scale;
		selectedObj.RB.MovePosition(pos);
		// Zeroing the velocities each step stops physics from pushing the object off the scripted
		// path.
		selectedObj.RB.velocity			= new Vector3(0, 0, 0);
		selectedObj.RB.angularVelocity	= new Vector3(0, 0, 0);

		if (timer >= TimeGrabbingObject) {
			state	 = State.ObjectOnTop;
			timer	 = 0.0f;

			// Seeds the simulated velocity with the car's, so the spring starts with no relative
			// motion.
			selectedObjVel	 = player.Car.RB.velocity;
		}
	}

	private void UpdateObjOnTop(float dt) {
		RaceCar car = player.Car;

		// Add tension on the grabbed obj
		{
			Vector3	magnetPos			 = car.transform.TransformPoint(new Vector3(0, StayHeight, 0));
			// Predicts where the object will be after this step from the simulated velocity; the
			// spring acts on that predicted position.
			Vector3	objGlobalPosFuture	 = selectedObj.transform.position + selectedObjVel * dt;
			Vector3	objVelDel			 = selectedObjVel - car.RB.velocity;
			// Works on velocity relative to the car. At dt 0.02 the damper keeps 1 - 5 × 0.02 =
			// 90% of it, and a step of 0.2 s or more removes it entirely.
			objVelDel *= Mathf.Clamp01(1.0f - MagnetSpringDamp * dt);							// Damper

			Vector3	delPos	 = magnetPos - objGlobalPosFuture;									// Spring
			// Each unit of distance from the rest point adds MagnetSpringK × dt of relative speed;
			// at dt 0.02 a 1-unit gap adds 8 units per second.
			objVelDel += delPos * (MagnetSpringK * dt);

			selectedObjVel = car.RB.velocity + objVelDel;											// Total speed

			// Clamp total distance
			Vector3 objLocalPos = car.transform.InverseTransformPoint(objGlobalPosFuture);
			Vector3 iniLocalPos = new Vector3(0, StayHeight, 0);
			Vector3 localPosDel = (objLocalPos - iniLocalPos);
			localPosDel.x = Mathf.Clamp(localPosDel.x, -MaxMagnetSpringDist.x, MaxMagnetSpringDist.x);
			localPosDel.y = Mathf.Clamp(localPosDel.y, -MaxMagnetSpringDist.y, MaxMagnetSpringDist.y);
			localPosDel.z = Mathf.Clamp(localPosDel.z, -MaxMagnetSpringDist.z, MaxMagnetSpringDist.z);
			objLocalPos = iniLocalPos + localPosDel;
			Vector3 objGlobalPos = player.transform.TransformPoint(objLocalPos);

			// Only the placed position is clamped; selectedObjVel keeps its unclamped value for
			// the next step.
			selectedObj.RB.MovePosition(objGlobalPos);
		}



		// Rotation and scale are pinned to the object's magnet defaults on every step.
		selectedObj.RB.transform.eulerAngles = selectedObj.defaultMagnetRot;
		selectedObj.RB.transform.localScale  = selectedObj.defaultMagnetScale;
		// Restore velocities, as the RB moves with the vehicle
		selectedObj.RB.velocity				= new Vector3(0, 0, 0);
		selectedObj.RB.angularVelocity		= new Vector3(0, 0, 0);
	}

	private void UpdateRestoreScale() {
		// Reverses the grab-time scale change. Because t is clamped, the last call before
		// finishing has already applied the full original scale.
		float	t			 = Mathf.Clamp01(timer / TimeToRestoreScale);
		Vector3	scale		 = Vector3.Lerp(selectedObj.defaultMagnetScale, iniLocalScale, t);
		selectedObj.RB.transform.localScale = scale;

		if (timer > TimeToRestoreScale) {
			state			 = State.Finished;
			timer			 = 0.0f;
			selectedObj		 = null;
			player.RemovePowerUp();
		}
	}

	/// <summary>
	/// The default throw is half the car's velocity with no spin. A look input longer than 0.5
	/// (squared length above 0.25) aims with its x along right and its y along forward, tilted
	/// down, and adds magnetExtraSpeedThrowObjectKmh converted by Utils.KmhToMs. dir is not
	/// normalized, so a longer look input throws faster.
	/// </summary>
	private Vector3 GetThrowObjectVelocity(out Vector3 torque) {
		VehicleManager	   vm		 = VehicleManager.Instance;
		RaceCar	   car		= player.Car;
		Vector3			currSpeed = car.RB.velocity;
		Vector3			finalSpeed	 = 0.5f*currSpeed;
		torque = new Vector3(0, 0, 0);

		Shared.Vehicle.BaseCarInputController inputController = car.InputController;
		if (inputController.LookDir.sqrMagnitude > 0.25f) {
			Vector3 right   = player.transform.right;
			Vector3 forward = player.transform.forward;
			Vector3 up	    = player.transform.up;
			Vector3 dir		= inputController.LookDir.x * right + inputController.LookDir.y * forward + DownPropThrowingObject * up;
			float   magSpeed= Utils.KmhToMs(vm.magnetExtraSpeedThrowObjectKmh);
			finalSpeed	    = currSpeed + magSpeed * dir;
			torque.x		= ThrowTorque;
		}

		// For a GenericInputController with the left stick pushed up past 0.5, this runs after the
		// look branch and overrides it with a straight forward throw.
		GenericInputController res = inputController as GenericInputController;
		if (res != null && res.Inputs.leftStickVertical > 0.5f)		// Keyboard Input, obj up
		{
			float   magSpeed= Utils.KmhToMs(vm.magnetExtraSpeedThrowObjectKmh);
			Vector3 forward = player.transform.forward;
			Vector3 up	    = player.transform.up;
			Vector3 dir		= forward + DownPropThrowingObject * up;
			Vector3 upSpeed	= magSpeed * dir;
			finalSpeed	    = currSpeed + upSpeed;
			torque.x		= ThrowTorque;
		}
		return finalSpeed;
	}

	/// <summary>
	/// A respawn mid-grab or mid-hold drops the object in place without a throw and moves to
	/// RestoreScale, which still uses selectedObj to shrink it back.
	/// </summary>
	private void OnCarRespawned(LogicPlayer player) {
		if (state == State.GrabbingObject || state == State.ObjectOnTop) {
			state = State.RestoreScale;
			timer = 0.0f;
			selectedObj.SetGrabbedByPlayer(null);

			if (magnetFX != null) {
				magnetFX.Release();
				magnetFX = null;
			}
		}
	}
}
