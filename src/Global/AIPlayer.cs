using UnityEngine;
using UnityEngine.Assertions;
using System;
using System.Collections.Generic;
using AI;
using Vehicle;
using Shared;
using Shared.DebugInfo;

public class AIPlayer : DebugRenderObj
{
	[Header("Target Position")]
	public float topSpeedKmh = 400f;
	public float distAheadStopped = 30f;
	public float distAheadTopSpeed = 75f;
	public float minDistAhead = 5f;
	public float distAheadFactorWhenDrifting = 1.5f;
	
	[Header("Curvature Calculation")]
	public float distAheadToCheckCurvature = 150f;
	public float minCurvatureFactorByDist = 0.5f;
	public float curvatureFactor = 0.25f;
    public AnimationCurve curvatureVsTargetSpeed = new AnimationCurve(new Keyframe(0f, 1000f), new Keyframe(90f, 150f));

    public float minSkillSpeedFactor = 0.75f;

	[Header("Steerig, throttle and brake")]
    public float angleDiffForMaxSteeringDegs = 15f;
    public float minAngleDiffForSteeringDegs = 2f;
    public float speedDiffForMaxThrottle = 50f;
    public float speedDiffForMaxBrake = 50f;

	[Header("Drifting")]
    public bool driftingEnabled = true;
    public float speedToStopDrifting = 200f;
    public float angleFactorForTargetSpeedWhenDrifting = 0.3f;
    public float factorToDriftingAngularVel = 0.25f;
    public float initialTimeToForceSteeringWhenDrifting = 0.15f;
    public float maxBrakeWhenDrifting;
    public float minThrottleWhenDrifting = 0.5f;
    
	[Header("Respawning")]
	public float timeStuckToWantToRespawn = 1f;
    public float distToNotConsiderStuck = 0.75f;
    
	[Header("Lane Selection")]
	public float maxLaneDeviation = 0.5f;
    public float healthPercToResetLane = 0.1f;
	public float minTimeToKeepInitialLane = 2.5f;
	public float maxTimeToKeepInitialLane = 4f;
	public float minTimeForReevaluatingLane = 5f;
	public float maxTimeForReevaluatingLane = 10f;

	[Header("Obstacle Avoidance")]
	public float minTimeToEvaluateObstacleAvoidance = 0.1f;
	public float maxTimeToEvaluateObstacleAvoidance = 0.15f;
	public float timeToObstacleForMaxLaneOff = 2f;
	public float timeToObstacleForNoLaneOff = 10f;
	public float maxLaneOff = 0.1f;
	public float minDistAheadObstacleFactor = 0.2f;
	public float maxLaneOffsetAtStart = 0.05f;
	
	[Header("Race Script")]
	public float minSkillUpdateDelay = 0.2f;
    public float maxSkillUpdateDelay = 0.3f;
    
	public const int NumPointsAheadInfo = 10;
	
	public bool DebugRenderAI = false;
	
	protected RaceCar car = null;


	protected LogicPlayer player = null;
	protected RaceManager raceMgr = null;
	protected RaceCarDestruction carDestruction = null;
	protected AIGeneralInfo aiInfo = null;
	protected bool initialized = false;

	protected System.Random random = null;

	// Info about target pos and speed.
	protected Vector3 targetPos = new Vector3(0, 0, 0);
	protected float targetSpeed = 200f;
	protected float targetAngleVel = 0f;
	protected float targetAngleFwd = 0f;
	protected float skill = 1f;

	// Combat DD info.
	protected AI.DestructionDerbyStateMachine ddStateMachine = null;
	protected Vector3 ddTargetPos = Vector3.zero;
	protected float ddTargetSpeed = 0f;

	// Race info
	protected AIRaceScript raceScript = null;
	protected bool usingInitialRaceLane = true;
	protected float lane = 0.5f;
	protected float initialLane = 0.5f;
	protected float nextLaneSelectionTime = 5f;

	// Curvature info
	protected float curvatureAhead = 0f;

	// Drifting info
	protected bool driftRight = false;
	protected float lastTimeWantToDrift = -1000f;
	protected float timeToKeepHandbrakePressed = 1f;

	// Respawning
	protected float timeStuck = 0f;
	protected Vector3 lastStuckPos = new Vector3(0f, 0f, 0f);

	// Inputs
	protected float steering = 0f;
	protected float throttle = 0f;
	protected float brake = 0f;
	protected bool wantToRespawn = false;
	protected bool wantToDrift = false;

    // Fork cache
    public struct ForkDecision
    {
	    public AITrackLink prevLink;
	    public AITrackLink nextLink;
    }
    protected ForkDecision lastForkDecision;

    // Obstacle avoidance
    protected float nextObstacleAvoidanceTime = 0f;
    protected RaceCar nearestCarToAvoid = null;
    protected float timeToReachNearestCar = 0f;
    
    // PowerUps.
    protected float powerUpTimer = 0f;
    protected float timeSinceLastPowerUpCheck = 0f;
    protected bool usePowerUp = false;

	// Internal values
	protected float topSpeed = 100f;

	
    public RaceCar Car { get { return car; } }
    public LogicPlayer Player { get { return player; } }
    public RaceManager RaceMgr { get { return raceMgr; } }
    public System.Random Random { get { return random; } }
    public AITrackLink CurrLink { get { return player.LastLink; } }
    public Vector2 CurrLinkUV { get { return player.LastLinkUV; } }
    public bool Initialized { get { return initialized; } }

    public float Skill
    {
        get { return skill; }
        internal set { skill = value; }
    }

    public AIRaceScript RaceScript { get { return raceScript; } }
    public Vector3 TargetPos { get { return targetPos; } }
    public float TargetSpeed { get { return targetSpeed; } }
    public float Lane { get { return lane; } }

    public Vector3 DDTargetPos { get { return ddTargetPos; } set { ddTargetPos = value; } }
    public float DDTargetSpeed { get { return ddTargetSpeed; } set { ddTargetSpeed = value; } }

    public float Steering { get { return steering; } }
    public float Throttle { get { return throttle; } }
    public float Brake { get { return brake; } }
    public bool WantToRespawn { get { return wantToRespawn; } }
    public bool WantToDrift { get { return wantToDrift; } }
	public bool UsePowerUp { get { return usePowerUp; } }

	protected void Update()
	{
	    DoUpdate();
	}

	public void OnDrawGizmos()
	{
		if (Application.isPlaying == true)
		{
			// Draw aggregated movement.
			Vector3 pos = transform.position + 0.5f * transform.up;
			
			Gizmos.color = new Color(1f, 0.6f, 0.1f);
			Utils.DrawGizmosArrow(pos, targetPos);
		}
	}

	public override void DebugRender()
	{
		if (DebugRenderAI == true)
		{
			Color arrowCol = CalculateDebugTargetArrowCol();
			DrawHelper.DrawArrow(transform.position + 0.5f * transform.up, targetPos, arrowCol);
			
			float speedKmh = Utils.MsToKmh(car.GroundSpeed);
			DrawHelper.DrawTextLine(string.Format("Target speed = {0:0.0}", targetSpeed));
			DrawHelper.DrawTextLine(string.Format("Ground speed = {0:0.0}", speedKmh));

			DrawHelper.DrawTextLine(string.Format("Curvature Ahead = {0:0.0}", curvatureAhead));
			DrawHelper.DrawTextLine(string.Format("Target Angle Vel = {0:0.0}, Target Angle Fwd = {1:0.0}", targetAngleVel, targetAngleFwd));
			DrawHelper.DrawTextLine(string.Format("Raced Dist = {0:0.0}", player.RacedDistance));
		
			// Skills.
			DrawHelper.DrawTextLine(string.Format("Skills:"));
			for (int p = 0; p < raceMgr.Cars.Length; ++p)
			{
				AIPlayer ai = raceMgr.Cars[p].AIPlayer;
				DrawHelper.DrawTextLine(string.Format("Player {0}. Skill = {1:0.00} / Dist Ahead = {2:0.0}, Ideal Dist Ahead = {3:0.0}",
					p, ai.skill, ai.raceScript.DistAhead, ai.raceScript.IdealDistAhead));
			}

            // Closest car.
            if (nearestCarToAvoid != null)
            {
                // Draw two quads at the nearest car to avoid.
                
                Vector3 carDir = car.transform.forward;
                Vector3 carRight = car.transform.right;
                Vector3 carUp = car.transform.up;
                Vector3 carPos = nearestCarToAvoid.GroundPos + 0.5f * carUp;

                DrawHelper.DrawQuad(carPos + 3f * carDir + 2f * carRight, carPos + 3f * carDir - 2f * carRight,
                    carPos - 3f * carDir - 2f * carRight, carPos - 3f * carDir + 2f * carRight, new Color(0f, 0.0f, 0.50f));
                
                DrawHelper.DrawQuad(carPos + 2f * carUp + 2f * carRight, carPos + 2f * carUp - 2f * carRight,
                    carPos - 2f * carUp - 2f * carRight, carPos - 2f * carUp + 2f * carRight, new Color(0f, 0.7f, 1f));

            }
		}
	}
	
	protected Color CalculateDebugTargetArrowCol()
	{
		float t = Mathf.Clamp01((targetSpeed - 150f) / 450f);
		
		Color arrowCol;
		if (t <= 0.5f)
			arrowCol = new Color(1f, 2f * t, 0f);
		else
			arrowCol = new Color(1f - (t - 0.5f) * 2f, 1f, 0.5f * (t - 0.5f));

		return arrowCol;
	}	

	public virtual void Init(RaceCar car, PlayerSetupInfo playerInfo)
	{
		initialized = true;
		
		// Setup inner vars.
		this.car = car;
		this.player = car.Player;
		this.carDestruction = car.DestructionController;
		this.raceMgr = ObjectTracker.GetObject<RaceManager>();
		GameSetupInfo setup  = GameSetupInfo.Instance;
		this.aiInfo = AIGeneralInfo.Instance;

		// Generate a random number using date / time so each match is different.
		int msCurrent = System.DateTime.Now.Millisecond + 1000 * System.DateTime.Now.Second;
		int seed = player.PlayerIndex * msCurrent + System.DateTime.Now.DayOfYear + System.DateTime.Now.Minute;
		random = new System.Random(seed);
		
		skill = playerInfo.skill;
	
		// Subscribe to relevant events.
		player.CarRespawned += OnCarRespawned;
		car.DestructionController.CarReceivedDamage += OnCarReceivedDamage;

		// Attributes.
		topSpeed = Utils.KmhToMs(topSpeedKmh);
		
		// Start at middle of road.
		AITrackLink currLink = CurrLink;
		Vector2 currLinkUV = CurrLinkUV;

		lane = currLinkUV.x;
		initialLane = lane;

		// Different lane for initial phase, so the random lane AI doesn't go too crazy.
		usingInitialRaceLane = true;
		nextLaneSelectionTime = Mathf.Lerp(minTimeToKeepInitialLane, maxTimeToKeepInitialLane, (float) random.NextDouble());

		// Start obstacle avoidance update timer.
		nextObstacleAvoidanceTime = 1f;

		// Subcomponent: race script.
		raceScript = new AIRaceScript(this);
        
		// Target Position and Speed.
		CalculateTargetPos();
		CalculateTargetSpeed();

		// Destruction Derby.
		ddStateMachine = new AI.DestructionDerbyStateMachine(this);
		ddStateMachine.Init();
		
		// Subscribe do debug render event, so I can easily see how the decisions are being made.
		DrawHelper drawHelper = GameObject.FindObjectOfType<DrawHelper>();
		if (drawHelper != null)
			drawHelper.DebugRenderEvent += DebugRender;
	}
	
	public virtual void DoUpdate()
	{
		float dt = Time.deltaTime;

		if (GameSetupInfo.Instance.eventSetup.eventType != RaceType.DestructionDerby)
		{
			raceScript.Update(dt);

			UpdateLane();
			CalculateTargetPos();
			CalculateTargetSpeed();
			UpdateDrifting();

			UpdateObstacleAvoidance(false);
		}
		else
		{
			ddStateMachine.Update(dt);
			UpdateDestructionDerbyBasicInputs();
		}
		
		UpdatePowerUpUsage(dt);
		UpdateMustRespawn(dt);
	}

	// This is called every few seconds to intermittently update the target pos, which is used to determine car steering.
	// This pos is always a number of meters ahead in the road, so in not all cases the car will necessarily be going to it
	// to do a curve, for instance.
	protected void CalculateTargetPos()
	{
		// Distance ahead depends if the car is stopping or going at top speed.
		float tsFactor = Mathf.Clamp01(car.GroundSpeed / topSpeed);
		float distAhead = Mathf.Lerp(distAheadStopped, distAheadTopSpeed, tsFactor);

		// Will check for forks. Will select fork based on skill.
		AITrackLink prevLink = CurrLink;
		Vector2 prevLinkUV = CurrLinkUV;
		
		// Adjust dist ahead for max look ahead info.
		if (prevLink != null)
			distAhead = Mathf.Min(prevLink.GetMaxLookAheadDist(prevLinkUV.y), distAhead);

		// Adjust dist ahead for obstacles.
		float avoidFactor = Mathf.Clamp01(1f - (timeToReachNearestCar - timeToObstacleForMaxLaneOff) / (timeToObstacleForNoLaneOff - timeToObstacleForMaxLaneOff));
		
        float distFactor = Mathf.Lerp(minDistAheadObstacleFactor, 1f, avoidFactor);
		distAhead = Mathf.Max(minDistAhead, distFactor * distAhead); // Don't be too slow.		

		// Adjust dist ahead if drifting (so it doesn't do curves so well...).
		if (wantToDrift == true && car.IsDrifting == true)
			distAhead *= distAheadFactorWhenDrifting;

		// Move uv ahead by some meters.
		if (prevLink != null)
		{
			AITrackLink.MoveForward(ref prevLink, ref prevLinkUV, distAhead, this);
			
			// Same as player, but apply lane offset.
			float finalU = prevLink.GetRacingLineU(prevLinkUV.y);
			if (usingInitialRaceLane == false)
				finalU = Mathf.Clamp01(finalU + lane);
			else
				finalU = Mathf.Clamp01(lane);

			// Calc target pos.
			targetPos = prevLink.GetPoint(new Vector2(finalU, prevLinkUV.y));
		}
		else
		{
			targetPos = car.transform.position + car.transform.forward * distAhead;
		}
		
		// From racer code. Calculate directions before doing that to avoid assymetric movement.
		// Velocity and perpendicular.        
		Vector3 velocity = car.Velocity;
		Vector3 dir = velocity.sqrMagnitude > 0.001f ? car.Velocity.normalized : car.transform.forward;
		Vector3 perpendicularDir = Vector3.Cross(car.transform.up, dir);
		perpendicularDir.Normalize();
		
		// Relative Target Pos.
		Vector3 currPos = car.transform.position;
		Vector3 relativeTargetPos = targetPos - currPos;

		// Dot for target angle.
		float relTargetDotX = Vector3.Dot(relativeTargetPos, perpendicularDir);
		float relTargetDotZ = Vector3.Dot(relativeTargetPos, car.transform.right);
		float relMagnitude = relativeTargetPos.magnitude;
		float relNormDotX = relTargetDotX / relMagnitude;
		float relNormDotZ = relTargetDotZ / relMagnitude;

		targetAngleVel = Utils.RadToDeg * Mathf.Asin(relNormDotX);
		targetAngleFwd = Utils.RadToDeg * Mathf.Asin(relNormDotZ);
	}
	
	// This is called every frame to set the steering. It also accounts for how much the car is drifting,
	// increasing the steering angle when that is the case.
	public float CalculateSteering()
	{
		steering = 0f;
		
		// Crude calculation first.
		float relAngle = targetAngleVel;
		
		bool drifting = car.IsDrifting && wantToDrift;
		if (drifting == true)
		{
			float drfAngVel = car.steerAngularVelForBestDriftAngle * Utils.RadToDeg;
			drfAngVel *= factorToDriftingAngularVel;
			
			// Change direction according to drift direction.
			drfAngVel *= (driftRight == true) ? -1f : 1f;
		    
			relAngle += drfAngVel;
		}

		if (Mathf.Abs(relAngle) > minAngleDiffForSteeringDegs)
			steering = Mathf.Clamp(relAngle / angleDiffForMaxSteeringDegs, -1f, 1f);
		
		// Drift constant steering forced.
		if (raceMgr != null && raceMgr.RaceTime - lastTimeWantToDrift < initialTimeToForceSteeringWhenDrifting)
		{
			// Depends on drift direction!
			if (driftRight == true)
				steering = Mathf.Max(steering, 0.85f);
			else
				steering = Mathf.Min(steering, -0.85f);
		}
		
	    return steering;
	}
	
    public AITrackLink PickNextLink(AITrackLink prevLink, List<AITrackLink> links)
    {
	    if (links.Count == 1)
		    return links[0];
	    
	    // Last fork decision is cached, to avoid being inconsistent.
	    if (lastForkDecision.nextLink != null && prevLink == lastForkDecision.prevLink &&
	        links.Contains(lastForkDecision.nextLink))
	    {
		    return lastForkDecision.nextLink;
	    }
	    
		// Based on skill, select one of the options.
        float linkChancesTotal = 0f;
        for (int i = 0; i < links.Count; ++i)
		    linkChancesTotal += links[i].GetLinkChancesBasedOnSkill(skill);
        
        float rndValue = linkChancesTotal * (float) random.NextDouble();
        
        float linkChances = 0f;
        int l = 0;
        for (; l < links.Count - 1; ++l)
        {
	        linkChances += links[l].GetLinkChancesBasedOnSkill(skill);
	        if (rndValue < linkChances)
	        	break;
        }
        
        lastForkDecision.prevLink = prevLink;
        lastForkDecision.nextLink = links[l];

        return lastForkDecision.nextLink;
    }

    protected virtual void CalculateTargetSpeed()
	{
		AITrackLink currLink = CurrLink;
		if (currLink != null && currLink.ForceFullThrottle == false)
		{
			CalculateCurvatureAhead();
			
			// Combine both angles for target speed calculation.
			float diffAngle = Mathf.Max(Mathf.Abs(targetAngleVel), curvatureAhead);
			
			if (wantToDrift == true)
				diffAngle *= angleFactorForTargetSpeedWhenDrifting;
			
			targetSpeed = curvatureVsTargetSpeed.Evaluate(diffAngle);
			
			// Apply skill-based variation.
			float skillSpeedFactor = Mathf.Lerp(minSkillSpeedFactor, 1f, skill);
			targetSpeed *= skillSpeedFactor;
			
			// Limit to the max speed for that part.
			targetSpeed = Mathf.Min(targetSpeed, currLink.GetMaxSpeed(CurrLinkUV.y));
		}
		else
			targetSpeed = 1000f;
	}

	protected void CalculateCurvatureAhead()
	{
		// First, get total curvature angle from current to the link dist ahead.
		AITrackLink link = CurrLink;
		float curUV = CurrLinkUV.y;
		
		float distAhead = distAheadToCheckCurvature;
		
		curvatureAhead = 0f;

		// From current direction.
		Vector3 dir = link.RacingLineDirectionNormalized;
		Vector2 dir2 = new Vector2(dir.x, dir.z);
		if (dir2.sqrMagnitude > 0.0001f)
			dir2.Normalize();

		while (distAhead > 0f)
		{
			// Go to next link ahead. Assuming forks aligned so there is no curvature at the transition.
			float distLeft = 1f - curUV;
			float dist = link.Length * distLeft;
			
			distAhead -= dist;
			curUV = 0f;

			link = PickNextLink(link, link.NextLinks);

			// To next direction.
			Vector3 dirB = link.RacingLineDirectionNormalized;
			Vector2 dirB2 = new Vector2(dirB.x, dirB.z);
			if (dirB2.sqrMagnitude > 0.0001f)
				dirB2.Normalize();
			
			// Add curvature to angle.
			float angle = Vector2.Angle(dir2, dirB2);
			
			// Factor added in the distance to calculate angles.
			float distToLinkA = Mathf.Clamp01(distAhead / distAheadToCheckCurvature);
			float distFactor = Mathf.Lerp(1f, minCurvatureFactorByDist, distToLinkA);
			
			// 180 is a max, always.
			curvatureAhead += angle * distFactor;
		}

		curvatureAhead *= curvatureFactor;
	}

	// This is called every frame to calculate throttle and brake, based on target speed and current speed.
	public void CalculateThrottleBrake(out float throttle, out float brake)
	{
		throttle = 0f;
		brake = 0f;
		
		// No movement at start (let respawn controller handle moving the car).
		if (raceMgr != null && raceMgr.CurrState == RaceState.PreRace)
			return;

		float currSpeed = Utils.MsToKmh(car.GroundSpeed);
		if (targetSpeed > currSpeed)
			throttle = Mathf.Clamp01((targetSpeed - currSpeed) / speedDiffForMaxThrottle);
		else
			brake = Mathf.Clamp01((currSpeed - targetSpeed) / speedDiffForMaxBrake);

		// Drift initial constant steering forced + throttle and brake control.
		if (raceMgr != null && raceMgr.RaceTime - lastTimeWantToDrift < initialTimeToForceSteeringWhenDrifting)
		{
			brake = Mathf.Min(brake, maxBrakeWhenDrifting);
			throttle = Mathf.Max(throttle, minThrottleWhenDrifting);
		}

		this.throttle = throttle;
		this.brake = brake;
	}

	protected void UpdateDrifting()
	{
		// No 'wantToDrift' if it has finished.
		if (driftingEnabled == false || usingInitialRaceLane == true || player.FinishedRace == true)
		{
			wantToDrift = false;
			return;
		}
		
		float raceTime = raceMgr.RaceTime;
		
		if (car.IsDrifting == false)
		{
			// Check press drift if last drift desire was recent enough.
			wantToDrift = (raceTime - lastTimeWantToDrift < timeToKeepHandbrakePressed);
			return;
		}
		else
		{
			// Limit so the player can't drift forever. Too low drifting speed.
			float speedKmh = Utils.MsToKmh(car.GroundSpeed);
			if (speedKmh < speedToStopDrifting)
			{
				wantToDrift = false;
				return;
			}
		
			// Limit so the player can't drift forever. "Right" angle reached. realTargetAngle is positive if turning left, and negative if right.
			// Also accounts for a "bubble" of time where it still wants to drift. Only stop drifting after some time has passed.
			if (raceTime - lastTimeWantToDrift > timeToKeepHandbrakePressed)
			{
				if (car.IsDriftingRight == true && targetAngleFwd < 0f && (targetAngleVel + targetAngleFwd) < 1f || // left, but finding it'll have to drift right
				    car.IsDriftingRight == false && targetAngleFwd > 0f && (targetAngleVel + targetAngleFwd) > -1f) // right, but finding it'll have to drift left
				{
					wantToDrift = false;
					return;
				}
			}
		}
		
		wantToDrift = true;
	}

	public void CheckStartDrifting(DriftAITrigger trigger)
	{
		// No 'wantToDrift' if it has finished.
		if (driftingEnabled == false || usingInitialRaceLane == true || player.FinishedRace == true)
			return;

		// Start drifting by default.
		float speedKmh = Utils.MsToKmh(car.GroundSpeed);
		if (speedKmh > trigger.minSpeedForDriftingKmh)
		{
			wantToDrift = true;
			lastTimeWantToDrift = raceMgr.RaceTime;

			driftRight = trigger.driftRight;
			timeToKeepHandbrakePressed = trigger.timeToKeepHandbrakePressed;
		}
	}

	protected void UpdateDestructionDerbyBasicInputs()
	{
		// No 'wantToDrift' if it has finished.
		wantToDrift = false;

		targetPos = ddTargetPos;
        targetSpeed = ddTargetSpeed;

		// From racer code. Calculate directions before doing that to avoid assymetric movement.
		// Velocity and perpendicular.        
		Vector3 velocity = car.Velocity;
		Vector3 dir = velocity.normalized;
		Vector3 perpendicularDir = Vector3.Cross(car.transform.up, dir);
		perpendicularDir.Normalize();
		
		// Relative Target Pos.
		Vector3 currPos = car.transform.position;
		Vector3 relativeTargetPos = targetPos - currPos;

		// Dot for target angle.
		float relTargetDotX = Vector3.Dot(relativeTargetPos, perpendicularDir);
		float relTargetDotZ = Vector3.Dot(relativeTargetPos, car.transform.right);
		float relMagnitude = relativeTargetPos.magnitude;
		float relNormDotX = relTargetDotX / relMagnitude;
		float relNormDotZ = relTargetDotZ / relMagnitude;

		targetAngleVel = Utils.RadToDeg * Mathf.Asin(relNormDotX);
		targetAngleFwd = Utils.RadToDeg * Mathf.Asin(relNormDotZ);
	}	


	protected void UpdateMustRespawn(float dt)
	{
		// Time from velocity is backup easy way, but won't work if spinning.
		Vector3 currPos = transform.position;
		Vector3 distStucked = currPos - lastStuckPos;
		float distSquared = distStucked.sqrMagnitude;
		
		RaceState raceState = raceMgr.CurrState;
		if (distSquared >= distToNotConsiderStuck * distToNotConsiderStuck ||
		    raceState != RaceState.InRace && raceState != RaceState.RaceFinished)
		{
			lastStuckPos = currPos;
			timeStuck = 0f;
			wantToRespawn = false;
			return;
		}
		
		timeStuck += dt;
		wantToRespawn = (timeStuck > timeStuckToWantToRespawn);
	}

	protected void UpdateLane()
	{
		float raceTime = raceMgr.RaceTime;
		if (raceTime >= nextLaneSelectionTime)
		{
			RecalculateLane(raceTime);
			UpdateObstacleAvoidance(true);
		}
	}

	protected virtual void RecalculateLane(float raceTime)
	{
		usingInitialRaceLane = false;

		// Calculate a value from 0 to 'maxLaneDeviation'. Not very high chances of getting much off the road, but lots of variation anyway.
		// Also, apply a factor depending on skill, so that a higher skill player sticks more to the racing line.
		// Skill 0 means no sorry! Maximum error. Skill 1 means max accuracy.
		float lerpValue = Mathf.Lerp(maxLaneDeviation, 0f, skill);

	    float rngValue = (float)random.NextDouble();
	    float rndFactor = rngValue * rngValue; // rnd, biased towards low positive values.
	    float rndFactorSign = random.Next() % 2 == 0 ? -1f : 1f;

	    lane = lerpValue * rndFactorSign * rndFactor;

		// Lane updated again after a few seconds, forcing a recalculation of target pos.
		float deltaDurToNextUpdate = Mathf.Lerp(minTimeForReevaluatingLane, maxTimeForReevaluatingLane, (float) random.NextDouble());
		nextLaneSelectionTime = raceTime + deltaDurToNextUpdate;
	}

    protected void ResetLaneToRacingLine()
    {
        usingInitialRaceLane = false;
        lane = 0f;

        float raceTime = raceMgr.RaceTime;
        float deltaDurToNextUpdate = Mathf.Lerp(minTimeForReevaluatingLane, maxTimeForReevaluatingLane, (float) random.NextDouble());
        nextLaneSelectionTime = raceTime + deltaDurToNextUpdate;
    }
    
    protected void UpdateObstacleAvoidance(bool force)
    {
		float raceTime = raceMgr.RaceTime;
		if (raceTime >= nextObstacleAvoidanceTime || force == true)
		{
			float deltaDurToNextUpdate = Mathf.Lerp(minTimeToEvaluateObstacleAvoidance, maxTimeToEvaluateObstacleAvoidance, (float) random.NextDouble());
			nextObstacleAvoidanceTime = raceTime + deltaDurToNextUpdate;

			DoObstacleAvoidanceWithCars();
		}
    }
    
    protected void DoObstacleAvoidanceWithCars()
    {
		// Iterate other cars. Find the closest one behind (need speed difference).
		float totalDist = raceMgr.aiTrack.TotalTrackDistance; // For wrap around check only.

	    AITrackLink myLink = player.LastLink;
	    float myTotalDistance = myLink.GetTotalDistanceFromStart(player.LastLinkUV.y);

	    float halfDist = myTotalDistance - totalDist;
	    
	    Vector3 myVelocity = car.Velocity;
	    float mySpeed = myVelocity.magnitude;
	    Vector3 myVelDir = myVelocity * (1f / mySpeed);
	    
	    float bestTimeToReach = float.MaxValue;
	    nearestCarToAvoid = null;
	    
	    for (int i = 0; i < raceMgr.Cars.Length; ++i)
	    {
		    RaceCar otherCar = raceMgr.Cars[i];
		    if (car == otherCar)
			    continue;
		    
		    LogicPlayer otherPlayer = otherCar.Player;
	    	
		    // Distance along the track to the other car.
		    AITrackLink otherLink = otherPlayer.LastLink;
		    float otherTotalDist = otherLink.GetTotalDistanceFromStart(otherPlayer.LastLinkUV.y);

		    float distToUse = otherTotalDist - myTotalDistance;
		    float distA = otherTotalDist - halfDist;
		    
		    // Need to consider the half-way-wrap around!
            if (distToUse < 0f || distToUse >= 100f)
            {
                if (distA < 0f || distA >= 100f)
                    continue;
            }

		    distToUse = Mathf.Min(Mathf.Abs(distToUse), Mathf.Abs(distA));

		    // Project car's velocity in my car's direction (avoid weird angles).
		    float otherSpeed = Vector3.Dot(otherCar.Velocity, myVelDir);
		    
		    // Squared factor due to time.
		    float relativeSpeed = mySpeed - otherSpeed;
		    float distFactor = 2f * distToUse / mySpeed;
		    if (relativeSpeed > 0f)
			    distFactor = distToUse / relativeSpeed; // can be lower than other factor if the car is near.
		    
		    if (distFactor < bestTimeToReach)
		    {
			    bestTimeToReach = distFactor;
			    nearestCarToAvoid = otherCar;
		    }
	    }

	    // If max time ahead, don't even care!
	    timeToReachNearestCar = (nearestCarToAvoid != null) ? bestTimeToReach : 0f;

	    AvoidNearestCarObstacle();
    }

    protected void AvoidNearestCarObstacle()
    {
		if (nearestCarToAvoid == null)
			return;
		
		float avoidFactor = Mathf.Clamp01(1f - (timeToReachNearestCar - timeToObstacleForMaxLaneOff) / (timeToObstacleForNoLaneOff - timeToObstacleForMaxLaneOff));
        float distToNearCarLaneOff = avoidFactor * maxLaneOff;
		if (distToNearCarLaneOff > 0f)
		{
		    Vector2 otherCarUV = nearestCarToAvoid.AIPlayer.CurrLinkUV;
		    
			if (usingInitialRaceLane == false)
			{
			    // Relative line information.
			    float otherRacingLineU = nearestCarToAvoid.AIPlayer.CurrLink.GetRacingLineU(otherCarUV.y);
				float distUFromOther = otherCarUV.x - otherRacingLineU;
	
				// The points 'distToNearCar' meters at front and back of the other car. These are the segments
				// I might be right inside the path of the other car.
				float lEndPlusU = distUFromOther + distToNearCarLaneOff;
				float lEndMinusU = distUFromOther - distToNearCarLaneOff;
				
				// If middle of road, don't go to current direction side.
				if (lane > lEndMinusU && lane < lEndPlusU)
				{
					if (Mathf.Abs(lEndMinusU) < Mathf.Abs(lEndPlusU))
						lane = lEndMinusU; // Go to the left.
					else
						lane = lEndPlusU; // Go to the right.
				}
			}
			else
			{
				// At start, go to the opposite side of the other car's lane to not cross its path.
				if (otherCarUV.x > initialLane)
					lane = initialLane - maxLaneOffsetAtStart;
				else
					lane = initialLane + maxLaneOffsetAtStart;
			}
		}
    }
    
    protected void UpdatePowerUpUsage(float dt)
    {
	    timeSinceLastPowerUpCheck += dt;
	    if (player.CurrPowerUp != PowerUpType.Invalid)
	    {
		    powerUpTimer += dt;

		    float interval = aiInfo.timeBetweenPowerUpChecks;
		    if (player.CurrPowerUp == PowerUpType.Magnet)
			    interval *= aiInfo.timePowerUpChecksMagnetFactor;
		    
		    if (timeSinceLastPowerUpCheck > interval)
		    {
			    usePowerUp = CheckPowerUpUsage();
			    timeSinceLastPowerUpCheck = 0f;
		    }
	    }
	    else
	    {
		    // No power-up, no count.
		    powerUpTimer = 0f;
		    usePowerUp = false;
	    }
    }
    
    protected bool CheckPowerUpUsage()
    {
	    PowerUpType currPowerUpType = player.CurrPowerUp;

	    // First checks global limits.
	    if (currPowerUpType == PowerUpType.Invalid)
		    return false;

	    // Special conditions per type.
	    bool use = false;
	    switch (currPowerUpType)
	    {
		    case PowerUpType.Boost:
			    use = CheckUseBoost(aiInfo.boostInfo);
			    break;

		    case PowerUpType.Missile:
			    use = CheckUseMissile(aiInfo.missileInfo);
			    break;

		    case PowerUpType.EightBall:
			    use = CheckUse8Ball(aiInfo.ball8Info);
			    break;

		    case PowerUpType.Spring:
			    use = GenericUsePowerUp(aiInfo.springTrapInfo);
			    break;

		    case PowerUpType.Repair:
			    use = CheckUseRepair(aiInfo.repairInfo);
			    break;
			    
		    case PowerUpType.Shield:
			    use = GenericUsePowerUp(aiInfo.shieldInfo);
			    break;
			    
		    case PowerUpType.Magnet:
			    use = CheckUseMagnet(aiInfo.magnetInfo);
				break;
				
		    case PowerUpType.EMP:
			    use = CheckUseEMP(aiInfo.empInfo);
				break;
	    }
	    
	    return use;
    }
    
    protected bool GenericUsePowerUp(AIGeneralInfo.PowerUpAIInfo info)
    {
	    return GenericUsePowerUp(info, true);
    }

    protected bool GenericUsePowerUp(AIGeneralInfo.PowerUpAIInfo info, bool checkTime)
    {
	    bool use = false;
	    if (checkTime == false || powerUpTimer >= info.minTimeWithPowerUpToUse)
	    {
		    float skillValue = Mathf.Clamp01(skill);
		    float chancesUsing = Mathf.Lerp(info.chancesUsingSkill0, info.chancesUsingSkill1, skillValue);
		    use = ((float) random.NextDouble() < chancesUsing);
	    }
	    
	    return use;
    }

    protected bool CheckUseBoost(AIGeneralInfo.PowerUpAIInfo info)
    {
	    return GenericUsePowerUp(info, false) && curvatureAhead < aiInfo.maxCurvatureAheadToBoost;
    }
    
    protected bool CheckUseMissile(AIGeneralInfo.PowerUpAIInfo info)
    {
	    bool use = false;
	    if (GenericUsePowerUp(info) == true)
	    {
		    // Globals.
		    MissilePowerUp missilePowerUp = player.PowerUp as MissilePowerUp;
		    if (missilePowerUp != null)
			    use = missilePowerUp.Target != null;
	    }

	    return use;
    }
    
    protected bool CheckUse8Ball(AIGeneralInfo.PowerUpAIInfo info)
    {
	    bool use = false;
	    if (GenericUsePowerUp(info) == true)
	    {
		    Vector3 carPos = car.transform.position;
		    Vector3 carForward = car.transform.forward;
		    float minAngle = Mathf.Cos(Utils.DegToRad * aiInfo.maxAngleToUse8Ball);

		    RaceCar[] cars = raceMgr.Cars;
		    for (int i = 0; i < cars.Length && use == false; ++i)
		    {
			    RaceCar other = cars[i];
			    if (other == car)
				    continue;
			    
			    Vector3 diff = other.transform.position - carPos;
			    float dist = diff.magnitude;
			    diff /= dist;
			    
			    float dirDot = Vector3.Dot(diff, carForward);
			    
			    bool inFront = dist < aiInfo.maxDistToUse8Ball && dirDot > minAngle;
			    
			    use = inFront;
		    }
	    }

	    return use;
    }

    protected bool CheckUseRepair(AIGeneralInfo.PowerUpAIInfo info)
    {
	    bool use = false;
	    
	    float skillValue = Mathf.Clamp01(skill);
	    float maxHealth = Mathf.Lerp(aiInfo.healthFactorToRepairSkill0, aiInfo.healthFactorToRepairSkill1, skillValue);

	    if (carDestruction.Health < maxHealth * carDestruction.totalHealth)
	    {
		    use = GenericUsePowerUp(info);
	    }
	    
	    return use;
    }
    
    protected bool CheckUseEMP(AIGeneralInfo.PowerUpAIInfo info)
    {
	    bool use = false;

	    if (GenericUsePowerUp(info) == true)
	    {
		    use = (powerUpTimer > aiInfo.maxTimeToKeepEMP);

		    // Check distance only, no angle.
		    Vector3 carPosition = car.transform.position;
		    
            float dist2 = aiInfo.maxDistToTriggerEMP * aiInfo.maxDistToTriggerEMP;
            
            RaceCar[] cars = raceMgr.Cars;
            for (int i = 0; i < cars.Length && use == false; ++i)
            {
	            RaceCar other = cars[i];
	            if (other == car)
		            continue;
	            
		        use = ((other.transform.position - carPosition).sqrMagnitude < dist2);
            }
        }

        return use;
    }

    protected bool CheckUseMagnet(AIGeneralInfo.PowerUpAIInfo info)
    {
	    bool use = false;
	    
	    MagnetPowerUp pwrUp = player.PowerUp as MagnetPowerUp;
	    if (pwrUp != null)
	    {
		    switch (pwrUp.CurrState)
		    {
			    case MagnetPowerUp.State.SelectingObject:
				    use = powerUpTimer >= info.minTimeWithPowerUpToUse;
				    break;
			    
			    case MagnetPowerUp.State.GrabbingObject:
				    use = false;
				    break;
			    
			    case MagnetPowerUp.State.ObjectOnTop:
				    use = AnyPlayerToLeaveMagnetObject();
				    break;
		    }
	    }
	    
	    return use;
    }

    protected bool AnyPlayerToLeaveMagnetObject()
    {
	    bool leave = powerUpTimer >= aiInfo.maxTimeToKeepObjOnTop;

	    float dist2 = aiInfo.distToLeaveMagnetObj * aiInfo.distToLeaveMagnetObj;
	    float minAngle = Mathf.Cos(Utils.DegToRad * aiInfo.maxAngleToLeaveMagnetObj);

	    Vector3 myPos = transform.position;
	    Vector3 myForward = transform.forward;

	    RaceCar[] cars = raceMgr.Cars;
	    for (int i = 0; i < cars.Length && leave == false; ++i)
	    {
		    RaceCar other = cars[i];
		    if (other == car)
			    continue;
	            
		    Vector3 otherPos = other.transform.position;
            
		    // Too close to other players?
		    Vector3 diff = myPos - otherPos;
		    if (diff.sqrMagnitude < dist2)
		    {
			    diff.Normalize();

			    leave = Vector3.Dot(diff, myForward) > minAngle;
		    }
	    }

	    return leave;
    }
    
	public void OnCarRespawned(LogicPlayer player)
    {
		float raceTime = raceMgr.RaceTime;
		
		lastStuckPos = player.transform.position;
		timeStuck = 0f;
		wantToRespawn = false;
		wantToDrift = false;
		
		// Lane too!
		RecalculateLane(raceTime);
    }

    public void OnCarReceivedDamage(float dmgDone, bool isCarDestroyed)
    {
        wantToDrift = false;
        
        float healthDmgPerc = healthPercToResetLane * carDestruction.totalHealth;
        if (dmgDone >= healthDmgPerc)
        	ResetLaneToRacingLine();
    }
}
