/*
 * Runs the per-car race logic around a RaceCar: it locates the car on the logic track and the AI
 * track, turns that into lap progress and raced distance, and detects wrong-way driving. It also
 * handles respawns with post-respawn invulnerability, boosts, power-ups, missile-warning audio and
 * elimination. Track logic can run inline through DoUpdate, or on a worker thread started by
 * StartAsyncTrackLogicUpdate and awaited by EndAsyncTrackLogicUpdate; both paths work on the
 * async* copies that CopyAsyncVariables fills and CopyAsyncVariablesBack publishes at the start of
 * DoSyncUpdate. Init must run before any update, FixedUpdate drives power-ups and boost forces
 * each physics step, and the public events tell other systems about respawns, laps, boosts,
 * power-ups, missiles and elimination.
 */
using Input = UnityEngine.Input;
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

using Shared.DebugInfo;
using Shared.Inputs;
using Shared.MultiThread;
using Shared.Stats;
using Shared.Audio;
using Shared.Vehicle;
using Vehicle;

using Vec3 = UnityEngine.Vector3;
using Vec2 = UnityEngine.Vector2;
using Collider = UnityEngine.Collider;


/// <summary>
/// Per-player race state attached to the same GameObject as a RaceCar; the owner calls Init once,
/// then DoUpdate, or the async start/end pair followed by DoSyncUpdate, every frame.
/// </summary>
public class LogicPlayer : DebugRenderObj
{
	public const float HeightToFindRespawnPos = 10f;
	/// <summary>
	/// Speed ceiling used to reject progress jumps: divided by the logic track length, it gives the
	/// most laps per second that progress may advance.
	/// </summary>
	public const float MaxSpeedForProgressTracking = 25000f;
	/// <summary>
	/// Upper bound on how many link steps FindRespawnPosition takes forward while searching for a
	/// spot where respawning is allowed.
	/// </summary>
	public const int MaxItersToRespawn = 10;
	public const float DistAheadToLookForwardRespawning = 100f;
	public const string IncomingMissileLoopedSFXName = "IncomingMissile";

	/// <summary>
	/// EndAsyncTrackLogicUpdate sleeps in 1 ms steps up to this many times, so it waits for the
	/// worker at most about this long.
	/// </summary>
	public const int MaxMSecsToWaitForTrackLogicUpdate = 3;
	/// <summary>
	/// Start-line crossings closer together than this many seconds are not recorded as laps.
	/// </summary>
	public const float MinLapTime = 5f;
	/// <summary>
	/// In Destruction Derby, this scales the hold time needed to force a respawn while crashed, so
	/// a 1 s hold shrinks to 0.25 s.
	/// </summary>
	public const float DestructionDerbyInCrashRespawnMultiplier = 0.25f;

	public const float TimeToChangeMotionBlur = 0.5f;
	public const float MotionBlurIntensityWithNormalBoost = 3f;
	public const float MotionBlurIntensityWithSpeedUpBoost = 2f;

	public delegate void LogicPlayerDelegate( LogicPlayer player );
	public delegate void LogicPlayerPowerUpDelegate( LogicPlayer player, PowerUpType powerUp );
	public delegate void LogicPlayerTriggerPowerUpDelegate( LogicPlayer player, BasePowerUp powerUp );

	[Header( "Tracking Progress")]
	public float angleToConsiderWrongDir = 105f;

	[Header( "Respawn" )]
	public float minTimeBetweenRespawns = 1f;
	/// <summary>
	/// Added to the ground hit point so the car respawns slightly above the surface.
	/// </summary>
	public Vector3 respawnOffset = new Vector3( 0f, 0.1f, 0f );
	/// <summary>
	/// Starting value of invulnerabilityTimer after each respawn; UpdateInvulnerability counts it
	/// down.
	/// </summary>
	public float timeInvulnerableAfterRespawn = 4f;
	public float timeToDeactivatePlayerAfterElimination = 5f;

	[Header( "Drift Boost" )]
	public float timeDriftingForBoostTier1 = 1.5f;
	public float timeDriftingForBoostTier2 = 3f;
	public float timeDriftingForBoostTier3 = 5f;

	public float boostForceTier1 = 10000f;
	public float boostForceTier2 = 15000f;
	public float boostForceTier3 = 20000f;

	public float boostDurationTier1 = 0.75f;
	public float boostDurationTier2 = 1.25f;
	public float boostDurationTier3 = 2f;

	[Header( "Speed Up Boost" )]
	public float speedUpBoostDuration = 0.1f;
	/// <summary>
	/// Current boost kind; NotBoosting is -1 so that the tier values 1 to 3 line up with the drift
	/// tier numbers.
	/// </summary>
	public enum BoostType
	{
		NotBoosting = -1,
		NormalBoost = 0,
		DriftBoostTier1 = 1,
		DriftBoostTier2 = 2,
		DriftBoostTier3 = 3,
		SpeedUpBoost = 4,
		Count
	}

	[Header( "Normal Boost" )]
	public float normalBoostForce = 20000f;
	public float normalBoostDuration = 3f;

	[Header( "Missile Targeting" )]
	public float distanceForMaxVolume = 100f;
	public float distanceForNoVolume = 400f;

	public int PlayerIndex
	{
		get { return playerIndex; }
		set { playerIndex = value; }
	}

	public RaceCar Car
	{
		get { return car; }
	}

	public VehicleEffectsController VehicleFXController
	{
		get { return vehicleFXController; }
	}

	public RaceCarVisuals CarVisuals
	{
		get { return carVisuals; }
	}

	public RacingCamera RacingCam
	{
		get { return racingCam; }
		set { racingCam = value; }
	}

	public AITrackLink LastLink
	{
		get { return lastAILink; }
	}

	public Vec2 LastLinkUV
	{
		get { return lastAILinkUV; }
	}

	public bool AdaptCameraToGravity
	{
		get { return adaptCameraToGravity; }
	}

	public int CurrLap
	{
		get { return currLap; }
	}

	public bool MustRespawn
	{
		get { return mustRespawn; }
	}

	/// <summary>
	/// True only during the first part of a crash, before the configured crash time that allows
	/// respawns; the respawn button is ignored while this holds.
	/// </summary>
	private bool InCrashNoRespawns
	{
		get { return car.InCrash && car.TimeInCrash < VehicleManager.Instance.crashAnimsConfig.timeInCrashToAllowRespawns; }
	}

	/// <summary>
	/// True once the respawn button has been held for the full TimeToForceRespawn and the car is
	/// not in the early crash window.
	/// </summary>
	public bool ForceRespawn
	{
		get { return timeForcingRespawn >= TimeToForceRespawn && car.InputController.ForceRespawn && !InCrashNoRespawns; }
	}

	/// <summary>
	/// Also requires minTimeBetweenRespawns to have passed, so the hold timer cannot start right
	/// after a respawn.
	/// </summary>
	public bool IsPressingRespawnButton
	{
		get { return car.InputController.ForceRespawn && !InCrashNoRespawns && timeSinceLastRespawn > minTimeBetweenRespawns; }
	}

	public float TimeForcingRespawn
	{
		get { return timeForcingRespawn; }
	}

	/// <summary>
	/// Fraction of the required hold completed, clamped to 0..1; for example, 0.5 s held out of a 1
	/// s requirement gives 0.5.
	/// </summary>
	public float TimeForcingRespawnProgress
	{
		get { return Mathf.Clamp01( timeForcingRespawn / TimeToForceRespawn ); }
	}

	/// <summary>
	/// Hold time needed to force a respawn, shortened while crashed by the multiplier chosen in
	/// Init.
	/// </summary>
	public float TimeToForceRespawn
	{
		get
		{
			float timeToRespawn = timeToForceRespawn;
			if( car.InCrash )
			{
				timeToRespawn *= timeToForceRespawnInCrashMultiplier;
			}

			return timeToRespawn;
		}
	}

	public TrackProgressTrigger NextTrigger
	{
		get { return nextTrigger; }
	}

	public PlayerEventStats Stats
	{
		get { return stats; }
	}

	public float CurrentProgress
	{
		get { return currentProgress; }
	}

	public float RacedDistance
	{
		get { return stats.racedDistance; }
	}

	public bool InWrongDirection
	{
		get { return inWrongDirection; }
	}

	public float TimeInWrongDirection
	{
		get { return timeInWrongDirection; }
	}

	public bool FinishedRace
	{
		get { return finishedRace; }
		set { finishedRace = value; }
	}

	public List<float> LapTimes
	{
		get { return lapTimes; }
	}

	/// <summary>
	/// Duration of the most recent recorded lap, or 0 when no lap has been recorded yet.
	/// </summary>
	public float LastLapTime
	{
		get
		{
			if( lapTimes.Count > 0 )
			{
				return lapTimes[lapTimes.Count - 1];
			}
			else
			{
				return 0f;
			}
		}
	}

	public float TotalRaceTime
	{
		get { return totalRaceTime; }
		set { totalRaceTime = value; }
	}

	public bool Eliminated
	{
		get { return eliminated; }
		set { eliminated = value; }
	}

	/// <summary>
	/// The car is invulnerable for as long as the post-respawn timer is still positive.
	/// </summary>
	public bool InPostRespawnInvulnerability
	{
		get { return invulnerabilityTimer > 0f; }
	}

	public BoostType BoostState
	{
		get { return boostState; }
	}

	public bool IsBoosting
	{
		get { return boostState != BoostType.NotBoosting; }
	}

	public float BoostTimer
	{
		get { return boostTimer; }
	}

	/// <summary>
	/// Returns -1 when not boosting, so in OnDriftFinished any earned drift tier always beats "no
	/// boost" (-1 is below every duration). For example, 2 s into a 3 s normal boost this returns
	/// 1.
	/// </summary>
	public float TimeLeftInCurrentBoost
	{
		get
		{
			float ret = -1f;
			switch( boostState )
			{
			case BoostType.NormalBoost:
				ret = normalBoostDuration - boostTimer;
				break;
			case BoostType.DriftBoostTier1:
				ret = boostDurationTier1 - boostTimer;
				break;
			case BoostType.DriftBoostTier2:
				ret = boostDurationTier2 - boostTimer;
				break;
			case BoostType.DriftBoostTier3:
				ret = boostDurationTier3 - boostTimer;
				break;
			case BoostType.SpeedUpBoost:
				ret = speedUpBoostDuration - boostTimer;
				break;
			}

			return ret;
		}
	}

	public Vec3 SpeedUpBoostForce
	{
		get { return speedUpBoostForce; }
	}	

	public bool DebugRenderTrackLogic
	{
		get { return debugRenderTrackLogic; }
		set { debugRenderTrackLogic = value; }
	}

	public BasePowerUp PowerUp
	{
		get { return powerUp; }
	}

	public PowerUpType CurrPowerUp
	{
		// Reports Invalid when no power-up is held.
		get { return powerUp == null ? PowerUpType.Invalid : powerUp.Type; }
	}

	public PowerUpType LastPowerUp
	{
		get { return lastPowerUp; }
	}

	public Missile MissileTargetingMe
	{
		get { return missileTargetingMe; }
	}

	/// <summary>
	/// Hooks debug drawing if a DrawHelper exists, reuses or creates the shared task manager, and
	/// caches the event type that DoUpdateTrackLogic consults.
	/// </summary>
	void Start()
	{
		var drawHelper = UnityEngine.Object.FindObjectOfType<DrawHelper>();
		if(drawHelper != null)
		{
			drawHelper.DebugRenderEvent += DebugRender;
		}

		multithreadTaskMgr = MultithreadTaskManager.Instance;
		if( multithreadTaskMgr == null )
		{
			multithreadTaskMgr = MultithreadTaskManager.Create();
		}

		eventType = GameSetupInfo.Instance.eventSetup.eventType;
	}

	/// <summary>
	/// Power-ups and boost forces run at the fixed physics step, separate from the track logic
	/// driven through DoUpdate.
	/// </summary>
	protected void FixedUpdate()
	{
		float dt = Time.fixedDeltaTime;
		UpdatePowerUp( dt );
		UpdateBoost( dt );
	}

	// DEBUG

	protected void OnDrawGizmos()
	{
		DrawAITrackGizmos();
	}

	public event LogicPlayerDelegate CarRespawned;
	public event LogicPlayerDelegate CarEntersTrackProgressTrigger;
	public event LogicPlayerDelegate FinishLap;
	public event LogicPlayerDelegate BoostStarted;
	public event LogicPlayerDelegate BoostFinished;
	public event LogicPlayerDelegate PlayerTargetedByMissile;
	public event LogicPlayerDelegate PlayerTargetedByMissileNoMore;
	public event LogicPlayerPowerUpDelegate PlayerAcquiredPowerUp;
	public event LogicPlayerTriggerPowerUpDelegate PlayerTriggeredPowerUp;
	public event LogicPlayerDelegate PlayerEliminated;

	/// <summary>
	/// Called through the DrawHelper event subscribed in Start; it draws only when
	/// debugRenderTrackLogic is on.
	/// </summary>
	public override void DebugRender()
	{
		if( debugRenderTrackLogic )
		{
			DrawDebugPlayerLogic();
		}
	}

	/// <summary>
	/// Cyan circle marks the car, red marks its projected AI-track point, and pink marks its
	/// logic-track point lifted to the car's height.
	/// </summary>
	protected void DrawDebugPlayerLogic()
	{
		Vec3 pos = transform.position;
		Vec3 up = transform.up;
		DrawHelper.DrawCircle( pos + 1f*up, up, 1.0f, Color.cyan );

		if( lastAILink != null )
		{
			DrawHelper.DrawCircle( lastAILink.GetPoint( lastAILinkUV ) + 0.1f*up, up, 1.5f, Color.red );
		}

		if( lastValidLink != null )
		{
			Vec3 linkPos = lastValidLink.GetPoint( lastValidLinkUV );
			linkPos.y = transform.position.y;
			linkPos += 0.1f * up;
			DrawHelper.DrawCircle( linkPos, up, 2.5f, new Color( 1f, 0.25f, 0.75f ) );
		}
	}

	protected void DrawAITrackGizmos()
	{
	}

	/// <summary>
	/// Caches components and the race manager, takes the force-respawn hold time from the race
	/// manager, and builds the missile warning loop for local players only, stopped until a missile
	/// targets the car. It then initialises track logic, colliders and stats, and subscribes to
	/// drift and damage events.
	/// </summary>
	public void Init( int index )
	{
		playerIndex = index;
		car = GetComponent<RaceCar>();
		raceMgr = UnityEngine.Object.FindObjectOfType<RaceManager>();
		vehicleFXController = GetComponentInChildren<VehicleEffectsController>();
		carVisuals = GetComponentInChildren<RaceCarVisuals>();
		if(raceMgr != null)
		{
			timeToForceRespawn = raceMgr.GetTimeToForceRespawn( car.InputType );
			timeToForceRespawnInCrashMultiplier = (raceMgr.RaceType == RaceType.DestructionDerby) ? DestructionDerbyInCrashRespawnMultiplier : 1f;  // in destruction derby, force speed up
		}

		if( GamepadInputs.IsLocalPlayer( car.InputType ) )
		{
			var sfxMgr = UnityEngine.Object.FindObjectOfType<SFXManager>();
			if( sfxMgr != null )
			{
				// The looped sound is created once here and only paused and resumed later; remote
				// players never get one, so targetingLoopedSFX stays null for them.
				targetingLoopedSFX = sfxMgr.CreateLoopedSound( IncomingMissileLoopedSFXName, gameObject );
				targetingLoopedSFX.Stop();
			}
		}

		InitTrackLogic( index );
		InitColliders();
		stats = new PlayerEventStats( this );
		RaceCarDestruction destruction = GetComponent<RaceCarDestruction>();
		car.DriftStarted += OnDriftStarted;
		car.DriftFinished += OnDriftFinished;
		if( destruction != null )
		{
			destruction.CarReceivedDamage += OnCarReceivedDamage;
		}
	}

	/// <summary>
	/// Runs once unless force is set. It resets the lap counter to -1 so that the first start-line
	/// crossing becomes lap 0, and it makes sure both tracks are initialised before doing a
	/// full-track search for the car's starting links.
	/// </summary>
	public void InitTrackLogic( int index, bool force = false )
	{
		if( initialized && !force )
		{
			return;
		}

		nextTrigger = raceMgr.startLineTrigger;
		currLap = -1;
		aiTrack = raceMgr.aiTrack;
		logicTrack = raceMgr.logicTrack;

		// Without either track the method returns early and initialized stays false, so a later
		// call retries.
		if( aiTrack == null || logicTrack == null )
		{
			return;
		}

		if( !aiTrack.Initialized )
		{
			aiTrack.Init( true );
		}

		if( !logicTrack.Initialized )
		{
			logicTrack.Init();
		}

		Vec3 pos = transform.position;
		logicTrack.FindTrackPositionAllTrack( pos, ref lastValidLink, out lastValidLinkUV );
		outOfLogicTrack = lastValidLink != null;
		timeOutOfLogicTrack = 0f;

		aiTrack.FindTrackPositionAllTrack( pos, out lastAILink, out lastAILinkUV );

		// cos(105°) is about -0.26; a car-to-track dot product below this means the car is
		// pointing more than 105° away from the track direction.
		minCosForWrongDirection = Mathf.Cos( angleToConsiderWrongDir * Mathf.Deg2Rad );
		initialized = true;
	}

	/// <summary>
	/// Records each child collider's original layer so that SwitchCollisionsLayer can put it back
	/// when invulnerability ends.
	/// </summary>
	protected void InitColliders
	(
	)
	{
		usingInvulnerableCollisions = false;
		vehiclesInvulnerableLayer = LayerMask.NameToLayer("VehicleInvulnerable");

		Collider[] colliders = GetComponentsInChildren<Collider>();
		colliderDefLayers = new List<PairColliderLayer>( colliders.Length );
		for( int i = 0; i < colliders.Length; i++ )
		{
			PairColliderLayer definLayer = new PairColliderLayer();
			definLayer.collider = colliders[i];
			definLayer.layer = colliders[i].gameObject.layer;
			colliderDefLayers.Add( definLayer );
		}
	}

	/// <summary>
	/// Synchronous path: it snapshots state, runs track logic and wrong-direction checks on the
	/// async copies, publishes them, and then runs the main-thread-only updates.
	/// </summary>
	public void DoUpdate( float dt )
	{
		CopyAsyncVariables( dt );
		UpdateTrackLogic( dt );
		UpdateWrongDirection( dt );
		CopyAsyncVariablesBack();

		DoSyncUpdate( dt );
	}

	/// <summary>
	/// Publishes the async results first, so that respawn and the other checks below see this
	/// frame's track position and progress.
	/// </summary>
	public virtual void DoSyncUpdate( float dt )
	{
		CopyAsyncVariablesBack();

		UpdateRespawns( dt );
		UpdateInvulnerability( dt );
		UpdateTargeted();
		UpdateDriftingVFX();
	}

	/// <summary>
	/// Snapshots transform and track state before the worker starts, because the worker must not
	/// read the Transform itself; the waiting flag is cleared by FinishedUpdatingTrackLogicAsync.
	/// </summary>
	public void StartAsyncTrackLogicUpdate( float dt )
	{
		if( multithreadTaskMgr == null )
		{
			multithreadTaskMgr = MultithreadTaskManager.Create();
		}

		CopyAsyncVariables( dt );
		waitingToFinishTrackLogicUpdate = true;
		multithreadTaskMgr.ExecuteTask( null, UpdateTrackLogicAsync, FinishedUpdatingTrackLogicAsync );
	}

	/// <summary>
	/// Waits for the worker only briefly: at most MaxMSecsToWaitForTrackLogicUpdate sleeps of 1 ms,
	/// leaving the loop as soon as the flag clears. If the worker is still running, the frame
	/// continues with whatever async values exist. Any exception the worker captured is logged once
	/// and then cleared.
	/// </summary>
	public void EndAsyncTrackLogicUpdate()
	{
		for( int i = 0; waitingToFinishTrackLogicUpdate && i < MaxMSecsToWaitForTrackLogicUpdate; i++ )
		{
			System.Threading.Thread.Sleep( 1 );
		}

		if( !string.IsNullOrEmpty( lastError ) )
		{
			Logger.LogFormat( LogChannels.GameLogic, "Error doing async logic player update: {0}", lastError );
			lastError = "";
		}
	}

	/// <summary>
	/// Copies main-thread state into the fields that DoUpdateTrackLogic and UpdateWrongDirection
	/// read and write, keeping the worker off the live values.
	/// </summary>
	protected void CopyAsyncVariables( float dt )
	{
		lastDt = dt;
		carPos = transform.position;
		carDir = transform.forward;
		asyncLastAILink = lastAILink;
		asyncLastAILinkUV = lastAILinkUV;
		asyncLastValidLink = lastValidLink;
		asyncLastValidLinkUV = lastValidLinkUV;
		asyncCurrentProgress = currentProgress;
		asyncAdaptCameraToGravity = adaptCameraToGravity;
		asyncStatsDistRaced = stats.racedDistance;
	}

	/// <summary>
	/// Publishes the worker's results into the fields that properties and respawn logic read.
	/// </summary>
	protected void CopyAsyncVariablesBack()
	{
		lastAILink = asyncLastAILink;
		lastAILinkUV = asyncLastAILinkUV;
		lastValidLink = asyncLastValidLink;
		lastValidLinkUV = asyncLastValidLinkUV;
		currentProgress = asyncCurrentProgress;
		adaptCameraToGravity = asyncAdaptCameraToGravity;
		stats.racedDistance = asyncStatsDistRaced;
	}

	/// <summary>
	/// Worker entry point; it mirrors UpdateTrackLogic's rule of skipping track updates while
	/// crashed, and also clears the wrong-direction state in that case.
	/// </summary>
	protected void UpdateTrackLogicAsync( object obj )
	{
		if( car.InCrash && lastDt > 0f )
		{
			inWrongDirection = false;
			timeInWrongDirection = 0f;
			return;
		}

		DoUpdateTrackLogic( lastDt );
		UpdateWrongDirection( lastDt );
	}

	/// <summary>
	/// Completion callback: it clears the wait flag polled by EndAsyncTrackLogicUpdate and stores
	/// any exception text for the main thread to log.
	/// </summary>
	protected void FinishedUpdatingTrackLogicAsync( object obj, Exception e )
	{
		waitingToFinishTrackLogicUpdate = false;
		if( e != null )
		{
			lastError = e.ToString();
		}
	}

	public void ResetCar()
	{
		StopBoosting();
		inWrongDirection = false;
		timeInWrongDirection = 0f;
	}

	/// <summary>
	/// Marks the player eliminated and finished, and stamps the finish time, rounded to whole
	/// seconds in Elimination races. It tells online peers when the player is local, schedules the
	/// car's deactivation, restarting any pending timer, and raises PlayerEliminated.
	/// </summary>
	public void EliminatePlayer()
	{
		eliminated = true;
		finishedRace = true;
		totalRaceTime = raceMgr.RaceTime;
		if(raceMgr.RaceType == RaceType.Elimination)
		{
			totalRaceTime = Mathf.Round( totalRaceTime );
		}

		carVisuals.SwitchMaterialToEliminated();
		if( raceMgr.IsOnlineGame && GamepadInputs.IsLocalPlayer( car.InputType ) )
		{
			raceMgr.OnlineController.BroadcastLocalPlayerFinishedRaceMsg();
		}		

		if( deactivatePlayerCoroutine != null )
		{
			StopCoroutine( deactivatePlayerCoroutine );
		}

		deactivatePlayerCoroutine = StartCoroutine( DeactivatePlayerInSeconds( timeToDeactivatePlayerAfterElimination ) );

		if( PlayerEliminated != null )
		{
			PlayerEliminated( this );
		}
	}

	/// <summary>
	/// Shows the eliminated state and rounded time without broadcasting, deactivating the car or
	/// raising events.
	/// </summary>
	public void FakeEliminatePlayer( float time )
	{
		eliminated = true;
		finishedRace = true;
		totalRaceTime = Mathf.Round( time );
		carVisuals.SwitchMaterialToEliminated();
	}

	/// <summary>
	/// Reverses elimination: it cancels pending deactivation, reactivates the GameObject and
	/// restores default materials.
	/// </summary>
	public void UnEliminatePlayer()
	{
		eliminated = false;
		finishedRace = false;
		totalRaceTime = 0f;
		if( deactivatePlayerCoroutine != null )
		{
			StopCoroutine( deactivatePlayerCoroutine );
		}
		deactivatePlayerCoroutine = null;
		gameObject.SetActive( true );
		carVisuals.SwitchToDefaultMaterials();
	}

	/// <summary>
	/// Elimination events show the car as eliminated; in other event types AI takes over the car.
	/// </summary>
	public void ForceFinishRace( float raceTime )
	{
		finishedRace = true;
		totalRaceTime = raceTime;
		if( eventType == RaceType.Elimination )
		{
			FakeEliminatePlayer( raceTime );
		}
		else
		{
			car.ForceAIControl( true );
		}
	}

	/// <summary>
	/// Clears boost, wrong-direction and respawn-hold state, starts invulnerability, and then
	/// refreshes track position with dt 0 so the crash guard in UpdateTrackLogic does not skip it.
	/// </summary>
	public void ResetAfterRespawn()
	{
		timeSinceLastRespawn = 0f;
		mustRespawn = false;
		boostState = BoostType.NotBoosting;
		boostTimer = 0f;
		invulnerabilityTimer = timeInvulnerableAfterRespawn;
		inWrongDirection = false;
		timeInWrongDirection = 0f;
		timeForcingRespawn = 0f;

		UpdateTrackLogic( 0f );
	}

	/// <summary>
	/// While crashed, track logic is skipped for normal steps; calls with dt 0 (after a respawn or
	/// a trigger) still run.
	/// </summary>
	protected void UpdateTrackLogic( float dt )
	{
		if( car.InCrash && dt > 0f )
		{
			return;
		}

		DoUpdateTrackLogic( dt );
	}

	/// <summary>
	/// Reads carPos and writes only async* fields, so it can run on the worker thread. Progress is
	/// measured in laps as currLap plus the logic-track v coordinate, for example 2.4 means 40%
	/// into lap 2.
	/// </summary>
	protected void DoUpdateTrackLogic( float dt )
	{
		if( logicTrack == null )
		{
			return;
		}

		// Find track logic values
		Vec2 uv = logicTrack.UpdateTrackPosition( carPos, ref asyncLastValidLink, ref asyncLastValidLinkUV, 2, true );

		// Off the logic track means no link, or a lateral u outside -0.25..1.25; time off track
		// accumulates by dt and resets to 0 once back on.
		outOfLogicTrack = asyncLastValidLink == null || asyncLastValidLinkUV.x < -0.25f || asyncLastValidLinkUV.x > 1.25f;
		timeOutOfLogicTrack = outOfLogicTrack ? timeOutOfLogicTrack + dt : 0f;

		// Find track ai values. Its approach is simpler as AI should be within a close distance to car
		if( asyncLastAILink != null )
		{
			aiTrack.UpdateTrackPosition( carPos, car.AIPlayer, ref asyncLastAILink, ref asyncLastAILinkUV );
		}
		else
		{
			aiTrack.FindTrackPositionAllTrack( carPos, out asyncLastAILink, out asyncLastAILinkUV );
		}
		
		// Clamps the AI coordinates to -0.5..1.5 so that positions beyond the link's edges still
		// map to nearby points.
		asyncLastAILinkUV.x = Mathf.Clamp( asyncLastAILinkUV.x, -0.5f, 1.5f );
		asyncLastAILinkUV.y = Mathf.Clamp( asyncLastAILinkUV.y, -0.5f, 1.5f );
		asyncAdaptCameraToGravity = asyncLastAILink.AdaptCameraToGravity;

		// Update car progress
		// For Destruction Derby progress means nothing
		if(eventType != RaceType.DestructionDerby)
		{
			if( !finishedRace )
			{
				// Progress never decreases: reversing or stale positions keep the old value
				// through the Max.
				float newCurrentProgress = Mathf.Max( currLap + uv.y, asyncCurrentProgress );
				float dProgress = newCurrentProgress - asyncCurrentProgress;
				// Largest believable progress step for this dt; for example, dt 0.02 on a
				// 5000-unit track allows 0.02 × 25000 / 5000 = 0.1 laps.
				float maxRealisticDProgress = dt * ( MaxSpeedForProgressTracking / logicTrack.TrackLength );

				// As we are using async thread, some information might be outdated
				// Do not update progress if we are using unrealistic increments
				if( dProgress > 0f && dProgress < maxRealisticDProgress )
				{
					asyncCurrentProgress = newCurrentProgress;
				}

				// Before the first start-line crossing progress can be negative (lap -1), so the
				// distance is floored at 0.
				asyncStatsDistRaced = Mathf.Max( 0f, asyncCurrentProgress * aiTrack.TotalTrackDistance );
			}
			else
			{
				if( eventType != RaceType.Elimination && eventType != RaceType.DeathRace )
				{
					// After finishing, progress follows recorded laps plus position within the
					// lap, except in Elimination and Death Race where it is frozen.
					asyncCurrentProgress = lapTimes.Count + uv.y;
				}
			}
		}
		else
		{
			// Destruction Derby has no lap progress, so raced distance integrates ground speed
			// over time instead.
			asyncCurrentProgress = 0f;
			if(!finishedRace)
			{
				float speed = car.GroundSpeed;
				asyncStatsDistRaced += speed * dt;
			}
		}
	}

	/// <summary>
	/// Blends link directions around the car's v position: below the midpoint it mixes the previous
	/// link with the current one, above it the current link with the next. For example, v 0.2 gives
	/// u 0.7, weighted toward the current link, and v 0.8 gives u 0.3 toward the next. Missing
	/// neighbours fall back to the current link's direction.
	/// </summary>
	public Vec3 GetAITrackDirection()
	{
		float u;
		Vec3 dir;

		Vec3 dirPrev;
		Vec3 dirNext;
		float v = lastAILinkUV.y;
		if( v < 0.5f )
		{
			dirNext = lastAILink.DirectionNormalized;
			if( lastAILink.PrevLinks.Count > 0 )
			{
				dirPrev = lastAILink.PrevLinks[0].DirectionNormalized;
			}
			else
			{
				dirPrev = dirNext;
			}
			u = 0.5f + v;
		}
		else
		{
			dirPrev = lastAILink.DirectionNormalized;
			if( lastAILink.NextLinks.Count > 0 )
			{
				dirNext = lastAILink.NextLinks[0].DirectionNormalized;
			}
			else
			{
				dirNext = dirPrev;
			}
			u = v - 0.5f;
		}

		dir = Vec3.Lerp( dirPrev, dirNext, u );
		dir.Normalize();
		return dir;
	}

	/// <summary>
	/// Accepts the expected next trigger, or the start line whenever progress is past 90% of a lap
	/// (for example 2.95), so a lap still counts if an earlier trigger was missed.
	/// </summary>
	public void CarInTrackTrigger( TrackProgressTrigger trigger )
	{
		if( trigger == nextTrigger ||
			(currentProgress%1f > 0.9f && trigger == raceMgr.startLineTrigger) )
		{
			nextTrigger = trigger.nextTrigger;
			if(CarEntersTrackProgressTrigger != null)
			{
				CarEntersTrackProgressTrigger( this );
			}
			if( trigger == raceMgr.startLineTrigger )
			{
				float raceTime = raceMgr.RaceTime;
				// The first crossing (currLap -1) records no lap time, and crossings within
				// MinLapTime are dropped. The lap counter still advances in both cases.
				if( currLap >= 0 && !finishedRace )
				{
					float lapTime = raceTime - lastStartLineTime;
					if( lapTime > MinLapTime )
					{
						lapTimes.Add( raceTime - lastStartLineTime );
					}
				}

				lastStartLineTime = raceTime;

				currLap++;
				// Snaps both the live and async progress to the whole lap number so that the
				// worker does not write back an older value.
				currentProgress = currLap;
				asyncCurrentProgress = currentProgress;

				bool finishedBefore = finishedRace;
				finishedRace = HasFinishedEvent();
				// Finish-time handling, AI takeover, the online broadcast and the achievement
				// update run once, on the crossing that first makes HasFinishedEvent true.
				if( finishedRace && !finishedBefore )
				{
					totalRaceTime = raceTime;
					car.ForceAIControl( true );

					if( GamepadInputs.IsLocalPlayer( car.InputType ) )
					{
						if( raceMgr.IsOnlineGame )
						{
							raceMgr.OnlineController.BroadcastLocalPlayerFinishedRaceMsg();
						}

						GameSetupInfo.Instance.UserInfo.AchievementsMgr.LocalPlayerFinishedRace( this );
					}
				}

				if( FinishLap != null )
				{
					FinishLap( this );
				}
			}
			else
			{
				// Other triggers only refresh track position; dt 0 gets past the crash guard.
				UpdateTrackLogic( 0f );
			}
		}
	}

	/// <summary>
	/// Reads the event type from the global setup rather than the cached field. With NumLaps 3, a
	/// race finishes on the fourth start-line crossing, because the first crossing sets currLap to
	/// 0. Event types not listed here never finish through this check.
	/// </summary>
	public bool HasFinishedEvent()
	{
		RaceType eventType = GameSetupInfo.Instance.eventSetup.eventType;
		bool finished = false;
		switch( eventType )
		{
		case RaceType.BattleRace:
		case RaceType.NormalRace:
		case RaceType.TimeTrial:
			finished = ( currLap >= raceMgr.NumLaps );
			break;
		case RaceType.Elimination:
			finished = eliminated;
			break;
		case RaceType.DestructionDerby:
			finished = raceMgr.RaceTime >= 120f;
			break;
		case RaceType.Destruction:
			finished = raceMgr.RaceTime >= raceMgr.TotalDestructionDuration;
			break;
		case RaceType.DeathRace:
			finished = currLap >= raceMgr.NumLaps || eliminated;
			break;
		}

		return finished;
	}

	/// <summary>
	/// Clears the wrong-direction state in Destruction Derby, while crashed, on ground triggers
	/// that disable the icon, or without a logic track. Otherwise it compares the flattened car
	/// heading with the track direction, blended from the current link toward the next by v.
	/// </summary>
	protected void UpdateWrongDirection( float dt )
	{
		if( ( GameSetupInfo.Instance.eventSetup.eventType == RaceType.DestructionDerby ) || car.InCrash ||
			( car.StickToGroundTrigger != null && car.StickToGroundTrigger.disableWrongDirIcon ) || logicTrack == null )
		{
			inWrongDirection = false;
			timeInWrongDirection = 0f;
			return;
		}

		Vec3 dir1 = asyncLastValidLink.Dir;
		Vec3 dir2 = asyncLastValidLink.NextLink.Dir;
		float u = asyncLastValidLinkUV.y;

		Vec3 trackDir = Vec3.Lerp( dir1, dir2, u );
		trackDir.Normalize();

		Vec3 carDirNormalized = carDir;
		carDirNormalized.y = 0f;
		// A nearly vertical car leaves a flattened vector shorter than 0.1 that is not normalised,
		// so its dot product stays near 0, above the about -0.26 threshold, and it is never
		// flagged as wrong-way.
		if( carDirNormalized.sqrMagnitude > ( 0.1f * 0.1f ) )
		{
			carDirNormalized.Normalize();
		}		

		// A lot of trouble may happen if track turns for both sides equally, so lets do the simple approach
		float logicDot = Vec3.Dot( carDirNormalized, trackDir );

		inWrongDirection =  logicDot < minCosForWrongDirection;
		if( inWrongDirection )
		{
			// Time accumulates only while continuously wrong-way and resets to 0 as soon as the
			// car faces the right way.
			timeInWrongDirection += dt;
		}
		else
		{
			timeInWrongDirection = 0f;
		}
	}

	/// <summary>
	/// Each physics step it pushes the car with the current boost's force, taken along the car's
	/// present forward for normal and drift boosts and as the stored world force for speed-up. The
	/// boost ends once its timer reaches its duration; for example, a 3 s normal boost at a 0.02 s
	/// step lasts 150 steps.
	/// </summary>
	public void UpdateBoost( float dt )
	{
		if( boostState == BoostType.NotBoosting )
		{
			return;
		}

		Vec3 dir = transform.forward;
		Vec3 boostForce;
		float duration = 0f;
		switch( boostState )
		{
		case BoostType.NormalBoost:
			boostForce = normalBoostForce * dir;
			duration = normalBoostDuration;
			break;
		case BoostType.DriftBoostTier1:
			boostForce = boostForceTier1 * dir;
			duration = boostDurationTier1;
			break;
		case BoostType.DriftBoostTier2:
			boostForce = boostForceTier2 * dir;
			duration = boostDurationTier2;
			break;
		case BoostType.DriftBoostTier3:
			boostForce = boostForceTier3 * dir;
			duration = boostDurationTier3;
			break;
		case BoostType.SpeedUpBoost:
			boostForce = speedUpBoostForce;
			duration = speedUpBoostDuration;
			break;
		default:
			boostForce = new Vec3( 0f, 0f, 0f );
			break;
		}

		car.ApplyExternalBoostForce( boostForce );
		boostTimer += dt;
		if( boostTimer >= duration )
		{
			StopBoosting();
		}
	}

	/// <summary>
	/// Does nothing when not boosting, so BoostFinished fires once per boost; motion blur eases
	/// back to 1 over TimeToChangeMotionBlur.
	/// </summary>
	protected void StopBoosting()
	{
		if( boostState != BoostType.NotBoosting )
		{
			boostState = BoostType.NotBoosting;
			boostTimer = 0f;
			if( BoostFinished != null )
			{
				BoostFinished( this );
			}

			FinalCompositionManager.Instance.StartChangingMotionBlur( 1f, TimeToChangeMotionBlur );
		}
	}

	/// <summary>
	/// Restarts even during another boost, resetting the timer and replacing any drift or speed-up
	/// boost.
	/// </summary>
	public void StartNormalBoost()
	{
		boostTimer = 0f;
		boostState = BoostType.NormalBoost;
		if( BoostStarted != null )
		{
			BoostStarted( this );
		}
		vehicleFXController.PlayExhaustFireFX( normalBoostDuration );
		FinalCompositionManager.Instance.StartChangingMotionBlur( MotionBlurIntensityWithNormalBoost, TimeToChangeMotionBlur );
	}

	/// <summary>
	/// Ignored during a normal boost, otherwise it replaces any drift boost. This path does not
	/// raise BoostStarted.
	/// </summary>
	public void ApplySpeedUpBoostForce( Vec3 worldForce )
	{
		if( boostState != BoostType.NormalBoost )
		{
			speedUpBoostForce = worldForce;
			boostState = BoostType.SpeedUpBoost;
			boostTimer = 0f;
			FinalCompositionManager.Instance.StartChangingMotionBlur( MotionBlurIntensityWithSpeedUpBoost, TimeToChangeMotionBlur );
		}
	}

	/// <summary>
	/// Shows the charge tier reached so far while drifting, using the same thresholds that
	/// OnDriftFinished uses to award boosts.
	/// </summary>
	protected void UpdateDriftingVFX()
	{
		if( car.IsDrifting && vehicleFXController != null )
		{
			float timeDrifting = car.TimeDrifting;
			if( timeDrifting < timeDriftingForBoostTier1 )
			{
				vehicleFXController.SetDriftWheelsBoostTier( DriftBoostChargeTier.Tier0 );
			}
			else if( timeDrifting < timeDriftingForBoostTier2 )
			{
				vehicleFXController.SetDriftWheelsBoostTier( DriftBoostChargeTier.Tier1 );
			}
			else if( timeDrifting < timeDriftingForBoostTier3 )
			{
				vehicleFXController.SetDriftWheelsBoostTier( DriftBoostChargeTier.Tier2 );
			}
			else
			{
				vehicleFXController.SetDriftWheelsBoostTier( DriftBoostChargeTier.Tier3 );
			}
		}
	}

	/// <summary>
	/// A new drift cancels an active drift-tier boost, while normal and speed-up boosts keep
	/// running.
	/// </summary>
	protected void OnDriftStarted( Car car )
	{
		if( boostState != BoostType.NotBoosting && boostState != BoostType.NormalBoost &&
			boostState != BoostType.SpeedUpBoost )
		{
			StopBoosting();
		}
	}

	/// <summary>
	/// Awards the highest tier whose drift threshold was exceeded, but only if the current boost
	/// has less time left than that tier's full duration. For example, after a 3.5 s drift (tier 2,
	/// 1.25 s), a normal boost with 2 s left is kept, while no boost (-1) or a tier 1 boost with
	/// 0.3 s left is replaced. BoostStarted fires only when no boost was running before.
	/// </summary>
	protected void OnDriftFinished( Car car, float timeDrifting )
	{
		bool wasBoosting = boostState != BoostType.NotBoosting;

		// If we are boosting, extend our boost if these are better
		if( timeDrifting > timeDriftingForBoostTier3 )
		{
			if( TimeLeftInCurrentBoost < boostDurationTier3 )
			{
				boostTimer = 0f;
				boostState = BoostType.DriftBoostTier3;
			}
		}
		else if( timeDrifting > timeDriftingForBoostTier2 )
		{
			if( TimeLeftInCurrentBoost < boostDurationTier2 )
			{
				boostTimer = 0f;
				boostState = BoostType.DriftBoostTier2;
			}
		}
		else if( timeDrifting > timeDriftingForBoostTier1 )
		{
			if( TimeLeftInCurrentBoost < boostDurationTier1 )
			{
				boostTimer = 0f;
				boostState = BoostType.DriftBoostTier1;
			}
		}

		if( !wasBoosting && boostState != BoostType.NotBoosting )
		{
			if( BoostStarted != null )
			{
				BoostStarted( this );
			}
		}

		if( vehicleFXController != null )
		{
			vehicleFXController.SetDriftWheelsBoostTier( DriftBoostChargeTier.NotCharging );
		}
	}

	/// <summary>
	/// Keeps the earliest pending deadline: with 2 s pending, a request for 3 s is ignored and a
	/// request for 1 s replaces it.
	/// </summary>
	public void RespawnCarInTime( float time )
	{
		if( !mustRespawn || time < timeToRespawn )
		{
			timeToRespawn = time;
			mustRespawn = true;
		}
	}

	/// <summary>
	/// The respawn-button hold time grows only while the button counts as pressed and resets
	/// otherwise. A respawn happens when the scheduled countdown expires or the hold completes, and
	/// in either case only after minTimeBetweenRespawns.
	/// </summary>
	protected void UpdateRespawns( float dt )
	{
		timeSinceLastRespawn += dt;
		if( IsPressingRespawnButton )
		{
			timeForcingRespawn += dt;
		}
		else
		{
			timeForcingRespawn = 0f;
		}
		bool forceRespawn = ForceRespawn;

		if( mustRespawn || forceRespawn )
		{
			timeToRespawn -= dt;
			if( ( timeToRespawn <= 0f || forceRespawn ) && timeSinceLastRespawn > minTimeBetweenRespawns )
			{
				// Without an AI link there is no reference point for a respawn position, so it is
				// retried on later frames.
				if(lastAILink == null)
				{
					return;
				}

				Vec3 respawnPos, respawnDir;
				float respawnSpeed;
				FindRespawnPosition( out respawnPos, out respawnDir, out respawnSpeed );

				ForceRespawnAtPosition( respawnPos, respawnDir, respawnSpeed );
			}
		}
	}

	/// <summary>
	/// Outside Destruction Derby it starts from the track centre at the current lap fraction, maps
	/// that to the AI track and walks forward to a link that allows respawning. It picks the racing
	/// line there and aims the car at a point DistAheadToLookForwardRespawning ahead. Destruction
	/// Derby puts the car back on its grid slot at rest. Either way, the final position is dropped
	/// onto the ground.
	/// </summary>
	protected virtual void FindRespawnPosition( out Vec3 pos, out Vec3 dir, out float speed )
	{
		RaceType eventType = GameSetupInfo.Instance.eventSetup.eventType;
		if( eventType != RaceType.DestructionDerby )
		{
			RespawnInfo respawnInfo = VehicleManager.Instance.respawnInfo;
			speed = respawnInfo.defaultRespawnSpeed;
			float u = 0.5f;
			float v = currentProgress % 1f;

			logicTrack.GetLinkAndLocalUV( new Vec2( u, v ), out lastValidLink, out lastValidLinkUV );
			float logicV = lastValidLinkUV.y;

			Vec3 newAIPos = lastValidLink.GetPoint( new Vec2( 0.5f, logicV ) );
			lastAILinkUV = lastAILink.GetUV( newAIPos );
			// If the point falls well outside the cached AI link, the whole AI track is searched
			// instead.
			if( lastAILinkUV.y < -0.05f || lastAILinkUV.y > 1.05f || lastAILinkUV.x < -0.75f || lastAILinkUV.x > 1.75f )
			{
				aiTrack.FindTrackPositionAllTrack( newAIPos, out lastAILink, out lastAILinkUV );
			}

			float aiV = lastAILinkUV.y;

			// Move forward in the track until finding a link where respawning is enabled
			float dProgress = 0f;
			if( !lastAILink.CanRespawn( aiV ) )
			{
				bool foundValidRespawnPos = false;
				for( int i = 0; !foundValidRespawnPos && i < MaxItersToRespawn; i++ )
				{
					// Each step moves to v 0.51 of the current link, or past the link end to v
					// 0.51 of the next link. For example, from v 0.7 that adds 0.3 of this link's
					// length plus 0.51 of the next, and the total distance is kept in dProgress.
					if( aiV < 0.5f )
					{
						dProgress += lastAILink.Length * (0.51f - aiV);
						aiV = 0.51f;
					}
					else
					{
						dProgress += lastAILink.Length * (1f - aiV);
						aiV = 0.51f;
						lastAILink = lastAILink.NextLinks[ 0 ];
						dProgress += 0.51f * lastAILink.Length;
					}

					foundValidRespawnPos = lastAILink.CanRespawn( aiV );
				}

				// Respawning further ahead adds speed in proportion to the distance skipped;
				// results below the minimum moving speed become a standing start.
				speed += respawnInfo.distAheadToRespawnSpeedFactor * dProgress;
				if( speed < respawnInfo.minSpeedToRespawnMoving )
				{
					speed = 0f;
				}
			}

			float lineU = lastAILink.GetRacingLineU( aiV );
			lastAILinkUV = new Vec2( lineU, aiV );
			pos = lastAILink.GetPoint( lastAILinkUV );
			dir = lastAILink.DirectionNormalized;
			if( !finishedRace )
			{
				// Re-locates the respawn point on the logic track so that progress can move
				// forward to it, but never backward.
				Vec2 uv = logicTrack.UpdateTrackPosition( pos, ref lastValidLink, ref lastValidLinkUV, 5 );
				currentProgress = Mathf.Max( currentProgress, currLap + uv.y );
			}
		}
		else
		{
			StartGrid grid = raceMgr.grid;
			Quaternion rot = grid.GetWorldRot( playerIndex );
			pos = grid.GetWorldPos( playerIndex );
			dir = rot * new Vec3( 0f, 0f, 1f );			
			speed = 0f;
		}

		RaycastHit hit;
		// Casts from HeightToFindRespawnPos above the point straight down over the same distance,
		// so only ground within that height above the point is found; on a miss the track point is
		// used as is.
		Ray ray = new Ray( pos + new Vec3( 0f, HeightToFindRespawnPos, 0f ), new Vec3( 0f, -1f, 0f ) );
		if(Physics.Raycast( ray, out hit, HeightToFindRespawnPos, car.GroundLayerMask, QueryTriggerInteraction.Ignore))
		{
			pos = hit.point + respawnOffset;
		}

		if( eventType != RaceType.DestructionDerby )
		{
			AITrackLink link2 = lastAILink;
			Vec2 uv2 = lastAILinkUV;
			AITrackLink.MoveForward( ref link2, ref uv2, DistAheadToLookForwardRespawning, car.AIPlayer );

			Vec3 posAhead = link2.GetPoint( uv2 );

			dir = ( posAhead - pos ).normalized;
		}
	}

	/// <summary>
	/// Moves and orients the car with world up, lets the car reset its physics at the given speed,
	/// resets this player's respawn state, then raises CarRespawned.
	/// </summary>
	public void ForceRespawnAtPosition( Vec3 pos, Vec3 dir, float respawnSpeed )
	{
		transform.position = pos;
		transform.LookAt( transform.position + dir, new Vec3( 0f, 1f, 0f ) );
		car.ResetCarAfterRespawn( respawnSpeed );
		ResetAfterRespawn();

		if( CarRespawned != null )
		{
			CarRespawned( this );
		}
	}

	/// <summary>
	/// Invulnerability shows the invulnerable materials steadily for its first part and blinks
	/// during the last 2 s: the timer's fractional part below 0.5 shows them. For example, 1.3 s
	/// left shows them and 1.7 s left shows the defaults.
	/// </summary>
	protected void UpdateInvulnerability( float dt )
	{
		bool makeInvisible = false;
		if( invulnerabilityTimer > 0f )
		{
			makeInvisible = true;
			invulnerabilityTimer -= dt;
			if( invulnerabilityTimer < 2f )
			{
				makeInvisible = ( invulnerabilityTimer % 1f ) < 0.5f;
			}
		}

		if( !makeInvisible && carVisuals.MaterialState == RaceCarVisuals.MaterialSwapState.Invulnerable )
		{
			carVisuals.SwitchToDefaultMaterials();
		}
		else if( makeInvisible && carVisuals.MaterialState == RaceCarVisuals.MaterialSwapState.Default )
		{
			carVisuals.SwitchMaterialToInvulnerability();
		}

		// Update collider invulnerability
		bool toInvulnerableLayer = InPostRespawnInvulnerability;
		// Layers are switched only when the state changes, not every frame.
		if( usingInvulnerableCollisions != toInvulnerableLayer )
		{
			SwitchCollisionsLayer( toInvulnerableLayer );
		}
	}

	/// <summary>
	/// Moves every recorded collider to the invulnerable layer, or restores the layer saved by
	/// InitColliders.
	/// </summary>
	protected void SwitchCollisionsLayer( bool toInvulnerableLayer )
	{
		usingInvulnerableCollisions = toInvulnerableLayer;
		for( int i = 0; i < colliderDefLayers.Count; i++ )
		{
			PairColliderLayer pair = colliderDefLayers[i];
			Collider coll = pair.collider;
			if( toInvulnerableLayer )
			{
				coll.gameObject.layer = vehiclesInvulnerableLayer;
			}
			else
			{
				coll.gameObject.layer = pair.layer;
			}
		}
	}

	/// <summary>
	/// Pickups are ignored while a power-up is held or when replay input drives the car; the pickup
	/// chooses which power-up this player gets.
	/// </summary>
	public void AcquirePowerUp( PowerUpPickUp pickUp )
	{
		if( powerUp != null )
		{
			return;
		}

		if( car.InputController.Type == InputType.Replay )
		{
			return;
		}

		PowerUpType type = pickUp.ChoosePowerUp( this );
		
		powerUp = BasePowerUp.CreatePowerUp( type, this );
		powerUp.PowerUpAcquired( this );

		if( PlayerAcquiredPowerUp != null )
		{
			PlayerAcquiredPowerUp( this, type );
		}
	}

	/// <summary>
	/// Unlike the pickup overload, this replaces any held power-up; Invalid just clears it.
	/// </summary>
	public void AcquirePowerUp( PowerUpType type )
	{
		if( powerUp != null )
		{
			RemovePowerUp();
		}

		if( type != PowerUpType.Invalid )
		{
			powerUp = BasePowerUp.CreatePowerUp( type, this );
			powerUp.PowerUpAcquired( this );

			if( PlayerAcquiredPowerUp != null )
			{
				PlayerAcquiredPowerUp( this, type );
			}
		}
	}

	/// <summary>
	/// Remembers the released power-up's type in lastPowerUp before clearing the slot.
	/// </summary>
	public void RemovePowerUp()
	{
		if( powerUp != null )
		{
			powerUp.ReleasePowerUp();
			lastPowerUp = powerUp.Type;
		}

		powerUp = null;
	}

	/// <summary>
	/// Triggers the held power-up once, and not while crashed. For local players a use is counted
	/// when triggering cleared the slot, or when a magnet has reached RestoreScale. The event
	/// receives the triggered instance, because powerUp may already be null.
	/// </summary>
	public void ExecutePowerUp()
	{
		if( powerUp != null && !powerUp.Triggered && !car.InCrash)
		{
			var powerUpOld = powerUp;
			powerUpOld.TriggerPowerUp();

			if( GamepadInputs.IsLocalPlayer( car.InputType ) )
			{
				if( powerUp == null || ( powerUp.Type == PowerUpType.Magnet && ( (MagnetPowerUp)powerUp ).CurrState == MagnetPowerUp.State.RestoreScale ) )
				{
					var stats = GameSetupInfo.Instance.UserInfo.Stats;
					var achievements = GameSetupInfo.Instance.UserInfo.AchievementsMgr;

					stats.totalPowerUpsUsed++;
					achievements.CheckPowerUpRelatedAchievements();
				}
			}			

			if( PlayerTriggeredPowerUp != null )
			{
				PlayerTriggeredPowerUp( this, powerUpOld );
			}
		}
	}

	/// <summary>
	/// Power-up timers advance every physics step, and the trigger input fires the held power-up.
	/// </summary>
	protected void UpdatePowerUp( float dt )
	{
		if(powerUp != null)
		{
			powerUp.Update( dt );
		}

		if( powerUp != null 
			&& car.InputController.TriggerPowerUp )
		{
			ExecutePowerUp();
		}
	}

	/// <summary>
	/// Only local players track incoming missiles. The warning volume is 1 - clamp((dist - 100) /
	/// 300) with the default distances, so 250 units away gives 0.5.
	/// </summary>
	public void SetPlayerTargeted( Missile missile )
	{
		if( !GamepadInputs.IsLocalPlayer( car.InputType ) )
		{
			return;
		}

		missileTargetingMe = missile;
		if( targetingLoopedSFX != null )
		{
			float dist = Vec3.Distance( missile.transform.position, transform.position );
			float vol = 1f - Mathf.Clamp01( ( dist - distanceForMaxVolume ) / ( distanceForNoVolume - distanceForMaxVolume ) );
			targetingLoopedSFX.Source.volume = vol;
			targetingLoopedSFX.Play();
		}

		if( PlayerTargetedByMissile != null )
		{
			PlayerTargetedByMissile( this );
		}
	}

	/// <summary>
	/// Keeps the warning volume following the missile's distance each frame, and ends targeting
	/// once the missile object is inactive.
	/// </summary>
	protected void UpdateTargeted()
	{
		if( missileTargetingMe != null )
		{
			if( missileTargetingMe.gameObject.activeInHierarchy )
			{
				float dist = Vec3.Distance( missileTargetingMe.transform.position, transform.position );
				float vol = 1f - Mathf.Clamp01( ( dist - distanceForMaxVolume ) / ( distanceForNoVolume - distanceForMaxVolume ) );
				if( targetingLoopedSFX != null )
				{
					targetingLoopedSFX.Source.volume = vol;
				}
			}
			else
			{
				StopMissileTargeting( missileTargetingMe );
			}			
		}
	}

	/// <summary>
	/// Clears targeting only for the missile currently tracked, but PlayerTargetedByMissileNoMore
	/// is raised on every call.
	/// </summary>
	public void StopMissileTargeting( Missile missile )
	{
		if( missile == missileTargetingMe )
		{
			missileTargetingMe = null;
			if( targetingLoopedSFX != null )
			{
				targetingLoopedSFX.Stop();
			}
		}

		if( PlayerTargetedByMissileNoMore != null )
		{
			PlayerTargetedByMissileNoMore( this );
		}
	}

	/// <summary>
	/// A destroyed car loses any active boost.
	/// </summary>
	protected void OnCarReceivedDamage
	(
		float dmgDone,
		bool carDestroyed
	)
	{
		if( carDestroyed )
		{
			StopBoosting();
		}
	}

	/// <summary>
	/// Deactivates the car after the delay and clears the handle so that later eliminations do not
	/// try to stop a finished coroutine.
	/// </summary>
	public System.Collections.IEnumerator DeactivatePlayerInSeconds( float seconds )
	{
		yield return new WaitForSeconds( seconds );
		gameObject.SetActive( false );
		deactivatePlayerCoroutine = null;
	}

	protected bool initialized;
	protected int playerIndex = -1;
	protected RaceCar car;
	protected RaceManager raceMgr;
	protected VehicleEffectsController vehicleFXController;
	protected RaceCarVisuals carVisuals;
	protected RacingCamera racingCam;

	protected Vec2 lastAILinkUV = new Vec2( 0.5f, 0f );
	protected int currLap = -1;
	protected Vec2 lastValidLinkUV = new Vec2( 0.5f, 0f );

	protected RaceType eventType;
	protected AITrackSection aiTrack;
	protected AITrackLink lastAILink;
	protected bool outOfLogicTrack;
	protected float timeOutOfLogicTrack;
	protected bool adaptCameraToGravity;
	protected TrackSection logicTrack;
	protected TrackProgressTrigger nextTrigger;
	protected PlayerEventStats stats;

	protected float currentProgress;
	protected TrackLink lastValidLink;
	protected bool inWrongDirection;
	protected float timeInWrongDirection;
	protected float minCosForWrongDirection;

	protected MultithreadTaskManager multithreadTaskMgr;
	/// <summary>
	/// Written by the worker's completion callback and polled by the main thread in
	/// EndAsyncTrackLogicUpdate.
	/// </summary>
	protected volatile bool waitingToFinishTrackLogicUpdate;
	/// <summary>
	/// Inputs snapshotted by CopyAsyncVariables and the async* results, which the worker reads and
	/// writes in place of the live fields.
	/// </summary>
	protected float lastDt;
	protected Vec3 carPos;
	protected Vec3 carDir;
	protected AITrackLink asyncLastAILink;
	protected Vec2 asyncLastAILinkUV;
	protected TrackLink asyncLastValidLink;
	protected Vec2 asyncLastValidLinkUV;
	protected float asyncCurrentProgress;
	protected bool asyncAdaptCameraToGravity;
	protected float asyncStatsDistRaced;
	protected string lastError = "";

	protected bool eliminated;
	protected Coroutine deactivatePlayerCoroutine;

	protected bool mustRespawn;
	protected float timeToRespawn;
	protected float timeSinceLastRespawn;
	protected float invulnerabilityTimer;
	protected bool usingInvulnerableCollisions;
	/// <summary>
	/// Fallback hold time used when Init finds no RaceManager.
	/// </summary>
	protected float timeToForceRespawn = 0.25f;
	protected float timeToForceRespawnInCrashMultiplier = 1f;
	protected float timeForcingRespawn;

	public struct PairColliderLayer
	{
		public Collider collider;
		public int layer;
	}
	protected List<PairColliderLayer> colliderDefLayers;

	protected bool finishedRace;
	protected float lastStartLineTime;
	protected List<float> lapTimes = new List<float>();
	protected float totalRaceTime = -1f;

	protected float boostTimer;
	protected BoostType boostState = BoostType.NotBoosting;
	protected Vec3 speedUpBoostForce = new Vec3( 0f, 0f, 0f );

	protected BasePowerUp powerUp;
	protected PowerUpType lastPowerUp = PowerUpType.Invalid;
	protected Missile missileTargetingMe;
	protected SFXLoopedSound targetingLoopedSFX;
	/// <summary>
	/// Replaced in InitColliders by the layer named VehicleInvulnerable.
	/// </summary>
	protected int vehiclesInvulnerableLayer = 17;

	protected bool debugRenderTrackLogic;
}
