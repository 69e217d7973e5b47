/*
 * Holds the race at the grid until everyone is ready. Offline, the race moves to Countdown when a
 * local car's A button is pressed, or at once when there are no local cars. Online, the lobby
 * owner rebroadcasts ready-to-start every 3 seconds until all remote players report ready, other
 * clients wait for a StartRace message, and either side stops waiting after 30 seconds. One second
 * in, car positions are recorded; on exit they are restored with velocities zeroed, then the
 * online start time is reset and a start message is broadcast.
 */
using UnityEngine;
using System.Collections.Generic;

using Vehicle;
using Online;
using Shared.Networking;
using Shared.Inputs;

public class PreRaceState : BaseRaceState
{
    const int TypeId = (int)RaceState.PreRace;
    public const float TimeToResendReadyToStartMsg = 3.0f; 
    public const float MaxTimeToWaitForPlayers = 30.0f;
	public const float TimeToGetRecordPositions = 1.0f;

    public override int TypeIdentifier { get { return TypeId; } }

    /// <summary>
    /// Set by a StartRace message; non-owner clients use it as their ready flag.
    /// </summary>
    bool onlineStartRace = false;
    float resendReadyMsgTimer = 0.0f;
    float timeLeftWaitingForPlayers;

    public float TimeLeftWaitingForPlayers { get { return timeLeftWaitingForPlayers; } }

	/// <summary>
	/// Snapshot taken once, TimeToGetRecordPositions into the state; while it is null, exit
	/// restores nothing.
	/// </summary>
	Vector3[] carPositions;
	Quaternion[] carRotations;

	/// <summary>
	/// Polled directly for keyboard-driven cars instead of reading their input controller.
	/// </summary>
	GamepadInputs inputs = new GamepadInputs();

    public PreRaceState(RaceStateMachine stateMachine) : base(stateMachine) { }
    
    public override void EnterState()
	{
		base.EnterState();

        onlineStartRace = false;
        resendReadyMsgTimer = 0.0f;
        timeLeftWaitingForPlayers = MaxTimeToWaitForPlayers;

		// change to pre race screen
		uiMgr.ChangeScreen(Menus.InGameScreenType.PreRaceScreen);
		uiMgr.HUDVisible = false;

		// Fade from black
		raceMgr.CamMgr.FadeFromColorInAllCams(Color.black, raceMgr.initialFadeDuration);

		// Register to event msgs
		if (raceMgr.OnlineController != null)
			raceMgr.OnlineController.GameEventMessageReceived += OnOnlineGameEventMsg;
	}

	public override void ExitState()
	{
		base.ExitState();

		ApplyRecordedCarPositions();

		OnlineRaceController onlineCtrl = raceMgr.OnlineController;
		if (onlineCtrl != null)
		{
			onlineCtrl.GameEventMessageReceived -= OnOnlineGameEventMsg;
			onlineCtrl.ResetStartTimeToNow();
			onlineCtrl.BroadcastStartRaceMsg();
            
			NetworkPlayer networkPlayer = onlineCtrl.LocalPlayer.NetworkPlayer;
			if (networkPlayer != null)
			{
				// Clears this player's IsReady flag; the lobby owner also publishes InRace as the
				// lobby's race state.
				networkPlayer.SetPlayerData("IsReady", false);

				if (networkPlayer.IsLobbyOwner)
				{
					Lobby lobby = onlineCtrl.NetworkMgr.Lobby;
					if (lobby != null)
						lobby.SetLobbyData("OnlineRaceState", (int) RaceState.InRace);
				}
			}
		}
	}
	
	public override void Update (float dt) 
	{ 
		base.Update(dt);

        resendReadyMsgTimer -= dt;
        timeLeftWaitingForPlayers -= dt;

		// Records once, on the first update after the inherited timer reaches 1.
		if (timer >= TimeToGetRecordPositions && carPositions == null)
			RecordCarPositions();
    }
	
	public override int MustChangeState () 
	{
        bool localPlayersReady = false;

		if (!raceMgr.IsOnlineGame)
		{
			List<Vehicle.RaceCar> localCars = raceMgr.LocalPlayersCars;
            if (localCars != null && localCars.Count > 0)
			{
                // Stops at the first local car reporting A pressed, so one ready player is enough.
                for (int i = 0; i < localCars.Count && !localPlayersReady; i++)
                {
                    Vehicle.RaceCar localCar = localCars[i];
                    if (localCar != null && localCar.InputController != null)
                    {
                        if (localCar.InputType != InputType.Keyboard)
                        {
                            GenericInputController inputController = localCar.InputController as GenericInputController;
                            if (inputController != null)
                                localPlayersReady = inputController.Inputs.aPressed;
                        }
                        else
                        {     
                            inputs.Update(InputType.Keyboard);
                            localPlayersReady = inputs.aPressed;
                        }
                    }
                }
            }
			else
			{
				localPlayersReady = true; // If no local players, entering the pre race state is like pressing a button in all local players
			}
        }
        else // Is online game
        {
			OnlineRaceController onlineCtrl = raceMgr.OnlineController;
			if (onlineCtrl != null)
            {
				if (onlineCtrl.LocalPlayer.IsLobbyOwner)
				{
					localPlayersReady = true;

					// Ready only if every remote player is ReadyToStartRace; having no remote
					// players counts as ready.
					for (int i = 0; i < onlineCtrl.RemotePlayers.Count && localPlayersReady; i++)
						localPlayersReady = localPlayersReady && onlineCtrl.RemotePlayers[i].ReadyToStartRace;

					// Broadcasts on the first check, because the timer starts at 0, and then
					// whenever another 3 seconds have run down; checks near 0, 3 and 6 seconds
					// each send.
					if (resendReadyMsgTimer <= 0.0f)
					{
						resendReadyMsgTimer = TimeToResendReadyToStartMsg;

						// Send msg to start race when the other players are ready
						onlineCtrl.BroadcastReadyToStartGameMsg();
					}
				}
				else
				{
					localPlayersReady = onlineStartRace;
				}
            }
            else
			{
				// An online game without a controller does not wait.
				localPlayersReady = true;
			}

            // Wait 30 secs max.
            if (timeLeftWaitingForPlayers <= 0.0f)
                localPlayersReady = true;

        }

		if (!localPlayersReady)
            return TypeIdentifier;

		return (int) RaceState.Countdown;
	}

	void RecordCarPositions()
	{
		int numCars = raceMgr.Cars.Length;
		carPositions = new Vector3[numCars];
		carRotations = new Quaternion[numCars];
		for (int i = 0; i < numCars; i++)
		{
            RaceCar car = raceMgr.Cars[i];

            carPositions[i] = car.transform.position;
            carRotations[i] = car.transform.rotation;
        }
	}

	void ApplyRecordedCarPositions()
	{
		if (carPositions == null || carRotations == null)
			return;

		int numCars = raceMgr.Cars.Length;
		for (int i = 0; i < numCars; i++)
		{
			RaceCar car = raceMgr.Cars[i];

			car.transform.position = carPositions[i];
			car.transform.rotation = carRotations[i];

			// Zeroes velocities so the cars start from rest at the recorded pose.
			car.RB.velocity = new Vector3(0.0f, 0.0f, 0.0f);
			car.RB.angularVelocity = new Vector3(0.0f, 0.0f, 0.0f);
		}
	}

	void OnOnlineGameEventMsg(BaseOnlineMessage msg, OnlinePlayerController playerCtrl)
	{
		// PlayerReadyToStart is only acknowledged here. StartRace is acknowledged and sets
		// onlineStartRace, which lets a non-owner leave on its next check.
		if (msg.Type == MessageType.GameEvent)
		{
			MsgGameEvent gameEventMsg = msg as MsgGameEvent;
			if (gameEventMsg.eventType == OnlineGameEventType.PlayerReadyToStart)
			{
				playerCtrl.SendGameEventAckMessage(gameEventMsg);
			}
			else if (gameEventMsg.eventType == OnlineGameEventType.StartRace)
			{
				onlineStartRace = true;

				playerCtrl.SendGameEventAckMessage(gameEventMsg);
			}
		}
	}
}
