using System.Collections.Generic;

using UnityEngine;

using Shared;
using Shared.Networking;
using Shared.Inputs;
using Shared.MultiThread;

using STC2;

using Menus;

using Vehicle;
using Online;

/// <summary>
/// Manages a race. Will create AI cars, human players
/// will be assigned to this car.
/// </summary>
public class RaceManager : MonoBehaviour
{
	#region AI Variables

	[Header( "AI Info" )]
	public float maxSkillOffset = 0.3f;
	public float minSkillOffset = 0.2f;
	public float maxDistAheadStart = 300;
	public float minDistAheadStart = 50;
	public float maxDistAheadEnd = 100;
	public float minDistAheadEnd = -200;
	public float distForMaxSkillOffset = 75;

	#endregion //AI Variables

	#region Race Management Variables

	[Header( "Race Management" )]
	public StartGrid grid;
	public VehicleManager vehicleManager;
	public TrackProgressTrigger startLineTrigger;
	public TrackSection logicTrack;
	public AITrackSection aiTrack;
	public Road road;
	public Sprite minimap;

	#endregion //Race Management Variables

	#region Other Variables

	[Header( "Misc" )]
	public float initialFadeDuration = 2.0f;

	#endregion //Other Variables

	CameraManager camMgr;
	InGameUIManagerUUI inGameUIMgr;
    VehicleGenericFXManager vehicleGenericFXMgr;
	DummyCarManager dummyCarMgr;
	SlowDownManager slowDownMgr = new SlowDownManager();

	private TrackInfo trackInfo;

	public CameraManager CamMgr { get { return camMgr; } }
	public InGameUIManagerUUI InGameUIMgr { get { return inGameUIMgr; } }
	public VehicleGenericFXManager VehicleGenericFXMgr { get { return vehicleGenericFXMgr; } }
	public SlowDownManager SlowDownMgr { get { return slowDownMgr; } }
	public VehiclesPhysicsSystem VehiclesPhysicsSystem { get { return vehiclePhysicsSystem; } }
	public OnlineRaceController OnlineController { get { return onlineController; } }
	public DummyCarManager DummyCarMgr { get { return dummyCarMgr; } }

	private int numLaps = 3;
	public int NumLaps { get { return numLaps; } }

	// Flag so we prevent from being initialized more than once.
	bool initialized = false;

	/// <summary>
	/// The race type - normal, battle, time trial, elimination, death race.
	/// </summary>
	public RaceType RaceType { get { return GameSetupInfo.Instance.eventSetup.eventType; } }

	// Derived by the game setup info gameType variable when initializing.
	// Here we use an independent variable for this to implement subclasses
	// of RaceManager that use different functions when a race ends.
	private GameType gameType = GameType.Career;
	public GameType GameType { get { return gameType; } }

	/// <summary>
	/// Flag when initialized.
	/// </summary>
	public bool Initialized { get { return initialized; } }

	/// <summary>
	/// Get the current race state.
	/// </summary>
	public RaceState CurrState { get { return (RaceState)stateMachine.CurrentState; } }

	/// <summary>
	/// Get the race state machine that controls the state of the race.
	/// </summary>
	public RaceStateMachine StateMachine { get { return stateMachine; } }

	/// <summary>
	/// Is the current race state set to InRace?
	/// </summary>
	public bool InRace { get { return stateMachine.CurrentState == (int)RaceState.InRace; } }
	public bool Paused { get { return stateMachine.CurrentState == (int)RaceState.Paused; } }

	private float raceTime = 0;

	/// <summary>
	/// The time of the race so far. Stops when race ends.
	/// </summary>
	public float RaceTime { get { return raceTime; } }

	bool isOnlineGame = false;

	/// <summary>
	/// Is this an online game?
	/// </summary>
	public bool IsOnlineGame { get { return isOnlineGame; } }

	private float totalDestructionDuration = 60;

	//This value will increase if the player decides to wreck cars repeatedly

	/// <summary>
	/// Get the time left for the demolition derby challenge.
	/// This time stops when the race ends.
	/// </summary>
	public float DestructionDerbyTimeLeft { get { return Mathf.Max( 0, 120 - raceTime ); } }

	/// <summary>
	/// Get the total time the target car has to be destroyed.
	/// </summary>
	public float TotalDestructionDuration { get { return totalDestructionDuration; } }

	/// <summary>
	/// Get the time left for the destruction challenge.
	/// This time stops when the race ends.
	/// </summary>
	public float DestructionTimeLeft { get { return Mathf.Max( 0, totalDestructionDuration - raceTime ); } }

	// Cars that race.
	private RaceCar[] cars;
	/// <summary>
	/// All racing cars.
	/// </summary>
	public RaceCar[] Cars { get { return cars; } }

	private List<RaceCar> humanPlayerCars;
	/// <summary>
	/// The cars that are controlled by local players.
	/// </summary>
	public List<RaceCar> LocalPlayersCars { get { return humanPlayerCars; } }

	/// <summary>
	/// The number of local players we are playing a game against.
	/// </summary>
	public int NumLocalPlayers { get { return humanPlayerCars.Count; } }

	/// <summary>
	/// Get the list of sorted players from first to last. Each item
	/// in the list is the index of each player, and is the order
	/// sorted from first to last in the track.
	/// </summary>
	public List<LogicPlayer> SortedPlayers { get { return sortedPlayers; } }
	private List<LogicPlayer> sortedPlayers = new List<LogicPlayer>();

	private int localPlayerIndex;
	/// <summary>
	/// Get the index of the first (of all the local players) player object.
	/// </summary>
	public int LocalPlayerIndex { get { return localPlayerIndex; } }

	private int numEliminatedPlayers = 0;
	/// <summary>
	/// Get the number of players that have been eliminated from
	/// the elimination race.
	/// </summary>
	public int NumEliminatedPlayers { get { return numEliminatedPlayers; } }

	/// <summary>
	/// Get the number of players that are still racing.
	/// </summary>
	public int NumPlayersStillPlaying { get { return cars.Length - numEliminatedPlayers; } }

	public const float FirstEliminationTime = 30.0f;
	public const float EliminationTimeInterval = 15.0f;

	/// <summary>
	/// The next elimination, in race time (when the race time reaches this number,
	/// the next elimination will happen).
	/// </summary>
	public float NextEliminationTime { get { return FirstEliminationTime + numEliminatedPlayers * EliminationTimeInterval; } }

	/// <summary>
	/// Get the time left for the next elimination to happen.
	/// </summary>
	public float TimeForNextElimination { get { return NextEliminationTime - raceTime; } }

	BaseInteractiveElem[] interactiveElems;
	/// <summary>
	/// Get all the track interactive elements (trampolines, jumps, etc) in the current race.
	/// </summary>
	public BaseInteractiveElem [] InteractiveElems { get { return interactiveElems; } }

	RaceStateMachine stateMachine;
	VehiclesPhysicsSystem vehiclePhysicsSystem;
	OnlineRaceController onlineController;

	///////////////////////////////
	#region Unity Functions

	void Awake()
	{
		ObjectTracker.RegisterObject( this );
	}

	void OnDestroy()
	{
		ObjectTracker.UnregisterObject( this );

		ShutDownOnlineController();

		SteamAppManager steamAppMgr = SteamAppManager.Instance;
		if( steamAppMgr != null )
		{
			steamAppMgr.SteamOverlayActivatedEvent -= OnSteamOverlayActivated;
			steamAppMgr.UserControllerDisconnectedEvent -= OnUserControllerDisconnected;
			steamAppMgr.ControllerDisconnectedEvent -= OnControllerDisconnected;
		}
	}

    // Use this for initialization
	void Start()
	{
		Init();
	}

    // Update is called once per frame
    void Update()
    {
		float dt = Time.deltaTime;
		DoUpdate( dt );
	}

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        DoFixedUpdate( dt );
    }

    void DoUpdate( float dt )
	{
		stateMachine.Update( dt );
		slowDownMgr.Update();
		if( dummyCarMgr != null )
		{
			dummyCarMgr.Update( dt );
		}

		if( InRace )
		{
			raceTime += dt;

			UpdatePositionTracking();
		}

		UpdateNetworking( dt );
		UpdateCheats( dt );

		GameSetupInfo setupInfo = GameSetupInfo.Instance;
		if( setupInfo.wantsToGoBackToInitialScreen || setupInfo.wantsToGoBackToMenus )
		{
			setupInfo.results.exitReason = RaceResults.GameFinishReason.Invalid;
			setupInfo.LoadMenus();
		}
	}

    void DoFixedUpdate( float dt )
    {
        if( onlineController != null )
        {
            onlineController.FixedUpdate( dt );
        }
    }
    #endregion //Unity Functions

    /// <summary>
    /// Initialize everything. NOTE that even though this function
    /// is public, it may be called multiple times and it will only
    /// initialize once.
    /// </summary>
    public void Init()
    {
		if( initialized ) return;

		// Find needed references.
		if( logicTrack == null )
			logicTrack = GameObject.FindObjectOfType<TrackSection>();

		if( aiTrack == null )
            aiTrack = GameObject.FindObjectOfType<AITrackSection>();

		if( grid == null )
			grid = GameObject.FindObjectOfType<StartGrid>();

		if( road == null )
			road = GameObject.FindObjectOfType<Road>();

		if( vehicleManager == null )
            vehicleManager = VehicleManager.Create();

		camMgr = GameObject.FindObjectOfType<CameraManager>();
		inGameUIMgr = GameObject.FindObjectOfType<InGameUIManagerUUI>();
        vehicleGenericFXMgr = GameObject.FindObjectOfType<VehicleGenericFXManager>();

		slowDownMgr.Init( this, vehicleManager );

		vehiclePhysicsSystem = VehiclesPhysicsSystem.Create();
		aiTrack.Init( false );
		road.Init( false );
        camMgr.Init();
        inGameUIMgr.Init();
		grid.Init();
        vehicleGenericFXMgr.Init( this );
		FinalCompositionManager finalCompositionMgr = FinalCompositionManager.Create();

		LevelManager levelMgr = LevelManager.Instance;
		GameSetupInfo setupInfo = GameSetupInfo.Instance;

		finalCompositionMgr.MotionBlurIntensity = 1;

        isOnlineGame = setupInfo.gameType == GameType.Online;

		gameType = setupInfo.gameType;

        if( levelMgr != null )
            trackInfo = levelMgr.GetTrackInfo( setupInfo.levelName );

		if( setupInfo.eventSetup.numLaps == 0 )
		{
			if( trackInfo != null )
			{
				numLaps = trackInfo.numLapsByDefault;
			}
			else
			{
				numLaps = 3;
			}
		}
		else
		{
			numLaps = (int)setupInfo.eventSetup.numLaps;
		}

		//
		// Setup elements that are event-dependent
		//
		totalDestructionDuration = 60;
		interactiveElems = GameObject.FindObjectsOfType<BaseInteractiveElem>();

		setupInfo.results.exitReason = RaceResults.GameFinishReason.Invalid;
		setupInfo.results.PrepareResultsStructure( setupInfo );
		int numPlayers = setupInfo.players.Length;

		cars = new RaceCar[numPlayers];
		for( int i = 0; i < numPlayers; i++ )
		{
			cars[i] = CreateVehicle( i, setupInfo.players[i] );
		}

		humanPlayerCars = new List<RaceCar>();
        List<RaceCar> localPlayerCars = new List<RaceCar>( 2 );
		for( int i = 0; i < cars.Length; i++ )
		{
			RaceCar car = cars[i];
            if( Utils.IsInputTypeHuman( car.InputType ) )
			{
				humanPlayerCars.Add( car );
				car.GetComponent<RaceCarVisuals>().SetMRTInfoCol( new Color( 0, 1, 0 ) );
			}

            if( Utils.IsInputTypeLocalHuman( car.InputType ) )
            {
                localPlayerCars.Add( car );
            }

			sortedPlayers.Add( car.Player );
		}

		STC2DebugInfoManager debugInfo = GameObject.FindObjectOfType<STC2DebugInfoManager>();
		if( debugInfo != null )
		{
			debugInfo.PlayerCar = cars[localPlayerIndex];
		}

        if( localPlayerCars.Count <= 1 )
        {
            localPlayerIndex = setupInfo.FindFirstLocalPlayerIndex();

            RacingCamera racingCam = camMgr.GetPlayer1RacingCamera();
            racingCam.target = cars[localPlayerIndex];

			racingCam.RegisterToTargetEvents();
			racingCam.Reset();

            inGameUIMgr.HUD1Player.RaceMgr = this;
            inGameUIMgr.HUD1Player.player1HUD.Player = cars[localPlayerIndex].Player;
        }
        else
        {
            camMgr.PrepareLocalMultiplayerCameras( localPlayerCars );

            inGameUIMgr.HUD2Players.RaceMgr = this;
            inGameUIMgr.HUD2Players.player1HUD.Player = cars[0].Player;
            inGameUIMgr.HUD2Players.player2HUD.Player = cars[1].Player;

            RaceCarVisuals visuals = cars[0].GetComponent<RaceCarVisuals>();
            RaceCarVisuals visuals2 = cars[1].GetComponent<RaceCarVisuals>();
            visuals.Init( camMgr.GetRacingCamera( 0 ) );
            visuals2.Init( camMgr.GetRacingCamera( 1 ) );
        }

		if( RaceType == RaceType.Destruction )
		{
			dummyCarMgr = new DummyCarManager( this );
			dummyCarMgr.Init();

			for( int i = 0; i < localPlayerCars.Count; i++ )
			{
				localPlayerCars[i].DestructionController.WreckAnotherCar += OnLocalPlayerWrecksCar;
			}
		}

		vehiclePhysicsSystem.Init();

		RestrictedVisibilitySystem restrictedVisSystem = GameObject.FindObjectOfType<RestrictedVisibilitySystem>();
		if( restrictedVisSystem != null )
		{
			restrictedVisSystem.Init();
		}

		InitializeTrackForEventType( setupInfo.eventSetup.eventType );

		for( int i = 0; i < cars.Length; i++ )
		{
			// This pointer is kept and updated during the race,
			// so the results structure will always have the right values.
			setupInfo.results.playerResults[i].stats = cars[i].Player.Stats;
		}

		if( setupInfo.gameType == GameType.Online )
		{
			onlineController = new OnlineRaceController();
			onlineController.Init( this );
		}

		stateMachine = new RaceStateMachine( this );
		stateMachine.Init();

		SteamAppManager steamAppMgr = SteamAppManager.Instance;
		if( steamAppMgr != null )
		{
			steamAppMgr.SteamOverlayActivatedEvent += OnSteamOverlayActivated;
			steamAppMgr.UserControllerDisconnectedEvent += OnUserControllerDisconnected;
			steamAppMgr.ControllerDisconnectedEvent += OnControllerDisconnected;
		}

		STC2MusicManager mgr = STC2MusicManager.Instance;
		if( mgr != null )
		{
			mgr.PlayGameTheme();
			inGameUIMgr.ShowCurrentSongInfo();
		}

		initialized = true;
	}

	/// <summary>
	/// Initialize the track contents for the given event type.
	/// </summary>
	/// <param name="eventType">Event type.</param>
	void InitializeTrackForEventType( RaceType eventType )
	{
		switch( eventType )
		{
		case RaceType.NormalRace:
			RemovePowerUps();
			DeactivateInteractiveElems();
			break;

		case RaceType.TimeTrial:
			DeactivateInteractiveElems();
			break;

		case RaceType.BattleRace:
		case RaceType.Elimination:
		case RaceType.DestructionDerby:
		case RaceType.Destruction:
		case RaceType.DeathRace:
			break;
		}
	}

	void RemovePowerUps()
	{
		PowerUpPickUp[] powerUps = GameObject.FindObjectsOfType<PowerUpPickUp>();
		for( int i = 0; i < powerUps.Length; i++ )
		{
			powerUps[i].gameObject.SetActive( false );
			GameObject.Destroy( powerUps[i].gameObject );
		}
	}

	/// <summary>
	/// Get the real amount of time a player has to press the button
	/// to force a respawn of their car.
	/// </summary>
	/// <returns>The real time to force respawn.</returns>
	/// <param name="inputType">Input type.</param>
	public float GetTimeToForceRespawn( InputType inputType )
	{
		float buttonTimeMultiplier = inputType != InputType.Gamepad ? 1.0f : 0.025f;

		RespawnInfo respawnInfo = VehicleManager.Instance.respawnInfo;
		RaceType raceType = this.RaceType;

		float baseTime = respawnInfo.timePressingButtonToRespawnNormal;
		if( raceType == RaceType.DestructionDerby )
		{
			baseTime = respawnInfo.timePressingButtonToRespawnDemolitionDerby;
		}
		
		return buttonTimeMultiplier * baseTime;
	}

	/// <summary>
	/// Call this when the race is not needed any more, after it ends.
	/// This ensures proper shutdown of parameters if they are needed.
	/// </summary>
	public void ShutDownOnlineController()
	{
		if( onlineController != null )
		{
			onlineController.ShutDown();
		}
		onlineController = null;
	}

	/// <summary>
	/// Create a new vehicle given the player setup info with the given index.
	/// </summary>
	/// <returns>The new RaceCar.</returns>
	/// <param name="index">Vehicle index.</param>
	/// <param name="playerSetup">Player setup info.</param>
    public RaceCar CreateVehicle( int index, PlayerSetupInfo playerSetup )
    {
        RaceCar car = null;
        VehicleSetupInfo vehicleSetup = playerSetup.vehicleInfo;

        VehicleInfo info = vehicleManager.GetVehicleInfo( vehicleSetup.vehicleId );

        if( info != null )
        {
            GameObject vehicleObject;
            vehicleObject = Instantiate( info.prefab, null );
            Transform vehicleTransform = vehicleObject.transform;

			int gridIndex = grid.GetGridIndex( index );
            Vector3 worldPos = grid.GetWorldPos( gridIndex );
            Quaternion worldRot = grid.GetWorldRot( gridIndex );

            vehicleTransform.position = worldPos;
            vehicleTransform.rotation = worldRot;

			car = vehicleObject.GetComponent<RaceCar>();
			car.Init( true, playerSetup.index, playerSetup );
			car.AllowOnlyRevEngine = true;

			PlayerName.Create( car, playerSetup.name );

            RaceCarVisuals visuals = vehicleObject.GetComponent<RaceCarVisuals>();
            if( visuals != null )
            {
                PaintjobInfo paintjobInfo = info.GetPaintjob( vehicleSetup.paintjobId );
                if( paintjobInfo != null )
                    visuals.AssignPaintjob( paintjobInfo, changeSharedMat: false );
            }
        }

        return car;
    }

	/// <summary>
	/// Once the start sequence ends, call this function to enable cars
	/// to engage the gears.
	/// </summary>
    public void EnableCarEngineEngagement()
    {
		for( int i = 0; i < cars.Length; i++ )
		{
			cars[i].AllowOnlyRevEngine = false;
		}
    }

	/// <summary>
	/// Pause the game, stopping physics etc.
	/// </summary>
	public void PauseGame()
	{
		if( !isOnlineGame )
		{
			slowDownMgr.StopSlowDownTime();
			Time.timeScale = 0;
		}

		if( stateMachine.CurrentState != (int)RaceState.Paused )
		{
			stateMachine.ChangeState( (int)RaceState.Paused );
		}
	}

	/// <summary>
	/// Resume the game if it is paused.
	/// </summary>
	public void ResumeGame()
	{
		Time.timeScale = 1;

		if( stateMachine.CurrentState != (int)RaceState.InRace )
		{
			stateMachine.ChangeState( (int)RaceState.InRace );
		}
	}

	/// <summary>
	/// Update the position tracking to determine who is in first, second, etc place.
	/// </summary>
	public void UpdatePositionTracking()
	{
		switch( RaceType )
		{
		case RaceType.NormalRace:
		case RaceType.BattleRace:
		case RaceType.TimeTrial:
		case RaceType.Elimination:
			sortedPlayers.Sort( ComparePlayerProgress );
			break;

		case RaceType.DestructionDerby:
			sortedPlayers.Sort( ComparePlayersDestructionDerby );
			break;

		case RaceType.Destruction:
			sortedPlayers.Sort( ComparePlayersDestruction );
			break;

		case RaceType.DeathRace:
			sortedPlayers.Sort( ComparePlayerDeathRaceProgress );
			break;
		}
	}

	/// <summary>
	/// Get the position of the given car.
	/// </summary>
	/// <returns>The current race position.</returns>
	/// <param name="player">The player.</param>
	public int GetCurrentRacePosition( LogicPlayer player )
	{
		return sortedPlayers.IndexOf( player );
	}

	// This function compares two player logic objects.
	static int ComparePlayerProgress( LogicPlayer player0, LogicPlayer player1 )
	{
		int result;
		switch( GameSetupInfo.Instance.eventSetup.eventType )
		{
		case RaceType.NormalRace:
		case RaceType.BattleRace:
		case RaceType.TimeTrial:
			{
				result = ComparePlayerProgressRace( player0, player1 );
			}
			break;

		case RaceType.Elimination:
			{
				result = ComparePlayerProgressElimination( player0, player1 );
			}
			break;

		case RaceType.Destruction:
            {
                result = ComparePlayersDestruction( player0, player1 );
            }
            break;

		case RaceType.DeathRace:
		{
			result = ComparePlayerDeathRaceProgress( player0, player1 );
		}
		break;

		default:
			result = 0;
			break;
		}
		return result;
	}

	static int ComparePlayerDeathRaceProgress( LogicPlayer player0, LogicPlayer player1 )
	{
		int result;
		if( !player0.Eliminated && !player1.Eliminated )
		{
			if( player0.FinishedRace && !player1.FinishedRace )
			{
				result = -1;
			}
			else if( !player0.FinishedRace && player1.FinishedRace )
			{
				result = 1;
			}
			else if( player0.CurrentProgress > player1.CurrentProgress )
			{
				result = -1;
			}
			else if( player0.CurrentProgress < player1.CurrentProgress )
			{
				result = 1;
			}
			else
			{
				result = 0;
			}
		}
		else if( player0.Eliminated && !player1.Eliminated )
		{
			result = 1;
		}
		else if( !player0.Eliminated && player1.Eliminated )
		{
			result = -1;
		}
		else if( player0.CurrentProgress > player1.CurrentProgress )
		{
			result = -1;
		}
		else if( player0.CurrentProgress < player1.CurrentProgress )
		{
			result = 1;
		}
		else
		{
			result = 0;
		}
		return result;
	}

    static int ComparePlayersDestructionDerby( LogicPlayer player0, LogicPlayer player1 )
    {
        return ComparePlayersDemolitionDerby( player0.Stats, player1.Stats );
    }

    static int ComparePlayersDestruction( LogicPlayer player0, LogicPlayer player1 )
    {
        return ComparePlayersDestruction( player0.Stats, player1.Stats );
    }

	/// <summary>
	/// Compares the results of the players using their time and demolition derby info.
	/// -1 if the first is better than the second.
	/// 0 if they have the same position.
	/// +1 if the second is better than the first.
	/// </summary>
	/// <returns>The players demolition derby.</returns>
	/// <param name="player0Stats">First player stats.</param>
	/// <param name="player1Stats">Second player stats.</param>
	public static int ComparePlayersDemolitionDerby( PlayerEventStats player0Stats, PlayerEventStats player1Stats )
	{
		int result;

		int numWreckedDiff = player0Stats.numWreckedPlayers - player1Stats.numWreckedPlayers;
		if( numWreckedDiff == 0 )
		{
			int timesWreckedDiff = player0Stats.timesWrecked - player1Stats.timesWrecked;
			if( timesWreckedDiff == 0 )
			{
				float damageDiff = (player1Stats.totalDamageDone - player0Stats.totalDamageDone);
				result = Mathf.Abs( damageDiff ) > Mathf.Epsilon ? (int)Mathf.Sign( damageDiff ) : 0;
			}
			else
			{
				result = timesWreckedDiff > 0 ? 1 : -1;
			}
		}
		else
		{
			result = numWreckedDiff > 0 ? -1 : 1;
		}
		return result;
	}

    /// <summary>
    /// Compare the given players from the destruction challenge.
    /// </summary>
    /// <returns>-1 if the first is better than the second.
    /// 0 if they have the same position.
    /// +1 if the second is better than the first.</returns>
    /// <param name="player0Stats">Player0 stats.</param>
    /// <param name="player1Stats">Player1 stats.</param>
    public static int ComparePlayersDestruction( PlayerEventStats player0Stats, PlayerEventStats player1Stats )
    {
        return player1Stats.numDummyCarsWrecked - player0Stats.numDummyCarsWrecked;
    }

	/// <summary>
	/// Compare the progress of two players in a normal race, in a battle race
	/// or time trial.
	/// </summary>
	/// <returns>-1 if the first is better than the second.
	/// 0 if they have the same position.
	/// +1 if the second is better than the first.
	/// </returns>
	/// <param name="player0">First player.</param>
	/// <param name="player1">Second player.</param>
	static int ComparePlayerProgressRace( LogicPlayer player0, LogicPlayer player1 )
	{
		int result;
		if( !player0.FinishedRace && !player1.FinishedRace )
		{
			result = -player0.CurrentProgress.CompareTo( player1.CurrentProgress );
		}
		else if( !player0.FinishedRace && player1.FinishedRace )
		{
			// The one that hasn't finished loses.
			result = 1;
		}
		else if( player0.FinishedRace && !player1.FinishedRace )
		{
			// The one that hasn't finished loses.
			result = -1;
		}
		else
		{
			// Both players finished the race - compare total race times.
			result = player0.TotalRaceTime.CompareTo( player1.TotalRaceTime );
		}
		return result;
	}

	/// <summary>
	/// Compare the progress of two players in an elimination race.
	/// </summary>
	/// <returns>-1 if the first is better than the second.
	/// 0 if they have the same position.
	/// +1 if the second is better than the first.
	/// </returns>
	/// <param name="player0">First player.</param>
	/// <param name="player1">Second player.</param>
	static int ComparePlayerProgressElimination( LogicPlayer player0, LogicPlayer player1 )
	{
		int result;
		if( !player0.FinishedRace && !player1.FinishedRace )
		{
			result = -player0.RacedDistance.CompareTo( player1.RacedDistance );
		}
		else if( !player0.FinishedRace && player1.FinishedRace )
		{
			result = -1;
		}
		else if( player0.FinishedRace && !player1.FinishedRace )
		{
			result = 1;
		}
		else
		{
			// Both players finished the race - compare raced distances.
			result = -player0.RacedDistance.CompareTo( player1.RacedDistance );
		}
		return result;
	}

	/// <summary>
	/// Checks if all human players finished all the laps.
	/// </summary>
	/// <returns><c>true</c>, if all human players finished all laps, <c>false</c> otherwise.</returns>
	public bool CheckAllHumanPlayersFinishedAllLaps()
	{
		bool result = true;
		for( int i = 0; i < humanPlayerCars.Count && result; i++ )
		{
			result = humanPlayerCars[i].Player.CurrLap >= numLaps;
		}
		return result;
	}

	public bool CheckAllHumanPlayersDeadOrFinishedAllLaps()
	{
		bool result = true;
		for( int i = 0; i < humanPlayerCars.Count && result; i++ )
		{
			result = humanPlayerCars[i].Player.FinishedRace;
		}
		return result;
	}

	/// <summary>
	/// Check if the elimination event is finished for human players only.
	/// </summary>
	/// <returns><c>true</c>, if elimination event finished for human players, <c>false</c> otherwise.</returns>
	public bool CheckEliminationEventFinishedForHumanPlayers()
	{
		if( NumPlayersStillPlaying <= 1 )
			return true;

		bool result = true;
		for( int i = 0; i < humanPlayerCars.Count && result; i++ )
		{
			result = humanPlayerCars[i].Player.Eliminated;
		}

		return result;
	}

	/// <summary>
	/// Once a race is finished, fill the appropriate info in the setup information.
	/// </summary>
	public void FillResultsInfo()
	{
		GameSetupInfo setupInfo = GameSetupInfo.Instance;
		RaceResults results = setupInfo.results;
		results.exitReason = RaceResults.GameFinishReason.EventFinished;

		// Fill first the general info for displaying results and for logging.
		for( int i = 0; i < cars.Length; ++i )
		{
			LogicPlayer car = cars[i].GetComponent<LogicPlayer>();
			PlayerResultInfo resultInfo = results.playerResults[i];

			resultInfo.lapTimes.AddRange( car.LapTimes );
			resultInfo.totalRaceTime = car.TotalRaceTime;
			resultInfo.eliminated = car.Eliminated;
		}

		// Then, sort the results to determine in which place the players ended (the winner first, etc).

		RaceType eventType = setupInfo.eventSetup.eventType;
		switch( eventType )
		{
		case RaceType.NormalRace:
		case RaceType.BattleRace:
			results.SortPlayerResultsUsingTime( true );
			break;

		case RaceType.TimeTrial:
			{
				if( setupInfo.gameType != GameType.Career )
				{
					results.SortPlayerResultsUsingFastestLapTime();
				}
				else
				{
					FakeTimeTrialCareerResults( setupInfo );
				}
			}
			break;

		case RaceType.Elimination:
			results.SortPlayerResultsUsingTime( false );
			break;

		case RaceType.DestructionDerby:
			results.SortPlayerResultsUsingDestructionDerbyInfo();
			break;

		case RaceType.Destruction:
			{
				if( setupInfo.gameType != GameType.Career )
				{
					results.SortPlayerResultsUsingDestructionInfo();
				}
				else
				{
					FakeDestructionCareerResults( setupInfo );
				}
			}
			break;

		case RaceType.DeathRace:
			results.SortPlayerResultsUsingDeathRaceInfo();
			break;
		}

		// Post-sorting, set the final race position.
		for( int i = 0; i < results.PlayersSorted.Count; ++i )
		{
			results.PlayersSorted[i].finalPosition = i;
		}

		// Once the results are filled, update the player info totals.
		UserStats totalStats = setupInfo.UserInfo.Stats;
		totalStats.totalEventsPlayed++;
		totalStats.racesPlayedPerEventType[(int)setupInfo.eventSetup.eventType]++;
		int playerIndex = results.PlayersSorted[0].playerIndex;
		if( playerIndex >= 0 && GamepadInputs.IsLocalPlayer( cars[playerIndex].InputType ) )
		{
			totalStats.totalEventsWon++;
			totalStats.racesWonPerEventType[(int)setupInfo.eventSetup.eventType]++;
		}

		// Update the total raced distance.
		if( humanPlayerCars != null && humanPlayerCars.Count > 0 )
		{
			float currRacedDistance = humanPlayerCars[0].Player.RacedDistance;
			totalStats.totalRacedDistance += currRacedDistance;
		}

		if( setupInfo.gameType == GameType.Career )
		{
			CupUserProgress cupProg = setupInfo.UserInfo.careerInfo.currentCup;
			cupProg.UpdateAfterRaceFinished( setupInfo );
		}

		setupInfo.UserInfo.AchievementsMgr.RaceFinished();
		BaseUserInfo.Save( setupInfo.UserInfo, null );
	}

	/// <summary>
	/// Eliminate the player who's last in the race.
	/// </summary>
	public void EliminateLastPlayer()
	{
		if( numEliminatedPlayers < cars.Length )
		{
			int lastPlayerPos = cars.Length - numEliminatedPlayers - 1;
			LogicPlayer eliminatedPlayer = sortedPlayers[lastPlayerPos];
			eliminatedPlayer.EliminatePlayer();
			numEliminatedPlayers++;

			int index = eliminatedPlayer.PlayerIndex;
			string name = GameSetupInfo.Instance.players[index].name;
			inGameUIMgr.HUD.eliminationInfo.ShowLastEliminatedPlayer( name );
		}
	}

	/// <summary>
	/// Force eliminate a player given its index.
	/// </summary>
	/// <param name="index">Index.</param>
	public void ForceEliminatePlayer( int index )
	{
		LogicPlayer eliminatedPlayer = null;
		if( index >= 0 && index < cars.Length )
		{
			eliminatedPlayer = cars[index].Player;
		}


		if( eliminatedPlayer != null )
		{
			eliminatedPlayer.EliminatePlayer();

			int idx = eliminatedPlayer.PlayerIndex;
			string name = GameSetupInfo.Instance.players[idx].name;
			inGameUIMgr.HUD.eliminationInfo.ShowLastEliminatedPlayer( name );
		}

		numEliminatedPlayers = 0;
		for( int i = 0; i < cars.Length; ++i )
		{
			if( cars[i].Player.Eliminated ) 
				numEliminatedPlayers++;
		}
	}

	/// <summary>
	/// Un-eliminate a player. This restores all respawning, control and does not eliminate
	/// from logical track.
	/// </summary>
	/// <param name="index">Index.</param>
	public void ForceUnEliminatePlayer( int index )
	{
		LogicPlayer unEliminatedPlayer = null;
		if( index >= 0 && index < cars.Length )
		{
			unEliminatedPlayer = cars[index].Player;
			if( unEliminatedPlayer != null ) 
				unEliminatedPlayer.UnEliminatePlayer();
		}

		numEliminatedPlayers = 0;
		for( int i = 0; i < cars.Length; ++i )
		{
			if( cars[i].Player.Eliminated )
				numEliminatedPlayers++;
		}
	}

	/// <summary>
	/// Visually eliminate last player without doing player's behaviors (respawn, control off, etc).
	/// </summary>
	public void FakeEliminateLastPlayer()
	{
		if( numEliminatedPlayers < cars.Length )
		{
			int lastPlayerPos = cars.Length - numEliminatedPlayers - 1;
			LogicPlayer eliminatedPlayer = sortedPlayers[lastPlayerPos];
			float timeOfElimination = NextEliminationTime;
			eliminatedPlayer.FakeEliminatePlayer( timeOfElimination );
			numEliminatedPlayers++;
		}
	}

	void FakeTimeTrialCareerResults( GameSetupInfo setupInfo )
	{
		CupUserProgress updatedCup = setupInfo.UserInfo.careerInfo.currentCup;
		RaceResults thisRaceResults = setupInfo.results;
		int numLaps = setupInfo.GetNumLaps();
		MultithreadRandom randomComputer = new MultithreadRandom();

		PlayerResultInfo playerResult = thisRaceResults.playerResults[0];

		// Now, create the other results
		thisRaceResults.playerResults = new PlayerResultInfo[CareerDefinition.NumContestantsPerCup];
		thisRaceResults.playerResults[0] = playerResult;

		float compTotalTime = 0;
		for( int i = 0; i < playerResult.lapTimes.Count; ++i )
			compTotalTime += playerResult.lapTimes[i];

		float forceMinimumTimeOffset = Mathf.Min( 3f, playerResult.totalRaceTime - compTotalTime );

		for( int i = 1; i < CareerDefinition.NumContestantsPerCup; ++i )
		{
			// Create many players that are slower than the one who just won/lost.
			float interpolator = Mathf.Clamp01( ((i - 1) / 7.0f) );
			float aiSkill = Mathf.Clamp01( setupInfo.careerAISkill - 0.25f * interpolator );

			PlayerResultInfo fakePlayerResult = new PlayerResultInfo();

			// Always set defaults
			fakePlayerResult.eliminated = false;
			fakePlayerResult.stats = new PlayerEventStats( null );
			fakePlayerResult.playerIndex = -1;

			fakePlayerResult.name = updatedCup.players[i].name;
			fakePlayerResult.vehicleId = updatedCup.players[i].vehicleId;

            float timeTrialSkill = Mathf.Lerp( trackInfo.timeTrialSkill0Time, trackInfo.timeTrialSkill1Time, aiSkill );
			float fakePlayerTotalTime = forceMinimumTimeOffset * randomComputer.Range( 0.9f, 1.1f );
			for( int j = 0; j < numLaps; ++j )
			{
				float offset = randomComputer.Range( -1.0f, (numLaps - j) );
				float resultLapTime = timeTrialSkill + offset;

				fakePlayerResult.lapTimes.Add( resultLapTime );
				fakePlayerTotalTime += resultLapTime;
			}
			fakePlayerResult.totalRaceTime = fakePlayerTotalTime;
			thisRaceResults.playerResults[i] = fakePlayerResult;
		}

		// Finally, sort them again
		thisRaceResults.SortPlayerResultsUsingFastestLapTime();
	}

	void FakeDestructionCareerResults( GameSetupInfo setupInfo )
	{
		CupUserProgress updatedCup = setupInfo.UserInfo.careerInfo.currentCup;
		RaceResults thisRaceResults = setupInfo.results;
		MultithreadRandom randomComputer = new MultithreadRandom();
		CareerDefinition careerDef = CareerDefinition.Instance;

		int minAmount = careerDef.destructionAITargetSkill0;
		int maxAmount = careerDef.destructionAITargetSkill1;

		PlayerResultInfo playerResult = thisRaceResults.playerResults[0];

		// Now, create the other results
		thisRaceResults.playerResults = new PlayerResultInfo[CareerDefinition.NumContestantsPerCup];
		thisRaceResults.playerResults[0] = playerResult;

		for( int i = 1; i < CareerDefinition.NumContestantsPerCup; ++i )
		{
			// Create many players that are slower than the one who just won/lost.
			float interpolator = Mathf.Clamp01( ((i - 1) / 7.0f) );
			float aiSkill = Mathf.Clamp01( setupInfo.careerAISkill - 0.25f * interpolator );

			PlayerResultInfo fakePlayerResult = new PlayerResultInfo();

			// Always set defaults
			fakePlayerResult.eliminated = false;
			fakePlayerResult.stats = new PlayerEventStats( null );
			fakePlayerResult.playerIndex = -1;
			fakePlayerResult.name = updatedCup.players[i].name;
			fakePlayerResult.vehicleId = updatedCup.players[i].vehicleId;

			// Give a small random difficulty modifier
			float difficultyModifier = randomComputer.Range( -0.1f, 0.1f );
			aiSkill += difficultyModifier;

			int numWrecks = Mathf.RoundToInt( (1.0f - aiSkill) * minAmount  + aiSkill * maxAmount );
			fakePlayerResult.stats.numDummyCarsWrecked = numWrecks;
			fakePlayerResult.totalRaceTime = 60 + numWrecks * 5.0f;

			thisRaceResults.playerResults[i] = fakePlayerResult;
		}

		// Finally, sort them again
		thisRaceResults.SortPlayerResultsUsingDestructionInfo();
	}

	/// <summary>
	/// Deactivates all interactive elements in the track.
	/// </summary>
	void DeactivateInteractiveElems()
	{
		interactiveElems = GameObject.FindObjectsOfType<BaseInteractiveElem>();
		foreach( BaseInteractiveElem elem in interactiveElems )
		{
			elem.DeactivateElement();
		}
	}

	/// <summary>
	/// Find an interactive element given the id, returns null
	/// if no such element can be found.
	/// </summary>
	/// <returns>The interactive element (starts with null).</returns>
	/// <param name="id">The ID of the element to look for.</param>
	public BaseInteractiveElem FindInteractiveElem( int id )
	{
		BaseInteractiveElem result = null;
		for( int i = 0; result == null && i < interactiveElems.Length; i++ )
		{
			BaseInteractiveElem elem = interactiveElems[i];
			if( elem.ID == id )
			{
				result = elem;
			}
		}

		return result;
	}

	////////////////////////////////

	void UpdateCheats( float dt )
	{
	}

	////////////////////////////////


	void UpdateNetworking( float dt )
	{
		NetworkManager netMgr = NetworkManager.Instance;
		if( netMgr == null )
		{
			return;
		}

		if( netMgr.LastInvite != null )
		{
			GameSetupInfo setupInfo = GameSetupInfo.Instance;

			setupInfo.results.exitReason = RaceResults.GameFinishReason.AcceptedInvite;
			setupInfo.LoadMenus();
		}
	}

	////////////////////////////////

	void OnLocalPlayerWrecksCar( RaceCarDestruction wreckerCar, RaceCarDestruction wreckedCar )
	{
        //If we were playing the destruction challenge by destroying the dummy car,
        //increase the time limit!
        if( RaceType == RaceType.Destruction && wreckedCar.Car.InputType == InputType.Gamepad
            && stateMachine.CurrentState == (int)RaceState.InRace )
        {
            totalDestructionDuration += 5;
        }
	}

	void OnUserControllerDisconnected( SteamAppManager steamMgr )
	{
		if( isOnlineGame )
		{
			return;
		}

		if( !Paused )
		{
			PauseGame();
		}
	}

	void OnControllerDisconnected( SteamAppManager steamMgr, int controllerId )
	{
		if( isOnlineGame || Paused )
			return;

		bool pause = false;
		GameSetupInfo setupInfo = GameSetupInfo.Instance;
		for( int i = 0; !pause && i < humanPlayerCars.Count; ++i )
		{
			RaceCar car = humanPlayerCars[i];
			var player = setupInfo.players[car.Player.PlayerIndex].rewiredPlayer;
			if( player != null )
			{
				pause = player.controllers.GetController<Rewired.Joystick>( controllerId ) != null;
			}
		}

		if( pause )
		{
			PauseGame();
		}
	}

	void OnSteamOverlayActivated( SteamAppManager steamMgr )
	{
		if( isOnlineGame )
		{
			return;
		}

		if( !Paused )
		{
			PauseGame();
		}
	}
}
