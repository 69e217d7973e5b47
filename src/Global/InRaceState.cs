/*
 * Runs the race itself and decides when it ends. Each update checks the end condition for the
 * configured race type, or runs timed eliminations, and counts down a grace timer once some player
 * has finished while others have not. Local lap completions and online PlayerFinishedRace messages
 * both start that grace timer. When the timer runs out, or the end condition holds,
 * ForceFinishRace gives unfinished players estimated results, fills the results and switches to
 * RaceFinished. A pause request from any local player's input moves to Paused.
 */
using UnityEngine;
using System.Collections.Generic;

using Online;
using Shared.Inputs;

public class InRaceState : BaseRaceState
{
	public const int TypeId = (int)RaceState.InRace;
	/// <summary>
	/// Race time given to an unfinished player whose current lap is negative when results are
	/// estimated.
	/// </summary>
	public const float MaxFakeRaceTime = 3600.0f;
	/// <summary>
	/// Fraction of the estimated remaining time used as the random jitter range on estimated
	/// results.
	/// </summary>
	public const float MaxRandomExtraTimeFactor = 0.05f;
	public const float MaxTimeToWaitForOtherPlayers = 30.0f;

	public override int TypeIdentifier { get { return TypeId; } }

	/// <summary>
	/// Grace period countdown; it only advances while waitingForOthersPlayers is true.
	/// </summary>
	float waitingTimer = MaxTimeToWaitForOtherPlayers;
	bool eventsRegistered = false;
	List<Vehicle.RaceCar> localCars;
	bool waitingForOthersPlayers = false;

	public bool WaitingForOtherPlayers { get { return waitingForOthersPlayers; } }
	public float WaitingTimer { get { return waitingTimer; } }

	public InRaceState(RaceStateMachine stateMachine) : base(stateMachine)
	{

	}

	public override void EnterState()
	{
		base.EnterState();

		uiMgr.HUDVisible = true;

		localCars = raceMgr.LocalPlayersCars;
		raceMgr.ResumeGame(); // the race state is resumed by default each time we enter into the In Race State because game could be paused

		// Guarded by eventsRegistered, so re-entering after a pause does not subscribe the lap
		// handler twice.
		RegisterGameplayEvents();

		if (raceMgr.OnlineController != null)
			raceMgr.OnlineController.GameEventMessageReceived += OnGameEventMessageReceived;
	}

	public override void ExitState()
	{
		base.ExitState();

		if (raceMgr.OnlineController != null)
			raceMgr.OnlineController.GameEventMessageReceived -= OnGameEventMessageReceived;
	}

	public override void Update (float dt)
	{
		base.Update(dt);

		UpdateEventLogic();
		UpdateWaitingForPlayers(dt);
	}

	public override int MustChangeState ()
	{
		int targetState = TypeIdentifier;

		// The first local car whose input requests pause switches to Paused; cars without an input
		// controller are skipped.
		for (int i = 0; i < localCars.Count; i++)
		{
			GenericInputController inputController = localCars[i].GenericInputController;
			if (inputController != null && inputController.PauseGame)
			{
				targetState = (int)RaceState.Paused;
				break;
			}
		}

		return targetState;
	}

	void RegisterGameplayEvents()
	{
		if (eventsRegistered)
			return;

		for (int i = 0; i < localCars.Count; i++)
			localCars[i].Player.FinishLap += OnLocalPlayerFinishesLap;
			
		eventsRegistered = true;
    }

	void UnregisterGameplayEvents()
    {
		if (!eventsRegistered)
			return;

		for (int i = 0; i < localCars.Count; i++)
			localCars[i].Player.FinishLap -= OnLocalPlayerFinishesLap;

		eventsRegistered = false;
    }

	/// <summary>
	/// Returns whether the end condition holds, and when it does also finishes the race, which
	/// changes state.
	/// </summary>
	public bool CheckStateIsOver()
	{
		bool hasFinished = CheckEventFinished();
		if (hasFinished)
			ForceFinishRace();

		return hasFinished;
	}

	public void ForceFinishRace()
	{
		FakeNotFinishedPlayersResults();
		raceMgr.FillResultsInfo();
		UnregisterGameplayEvents();
		stateMachine.ChangeState((int)RaceState.RaceFinished);
	}

	bool CheckEventFinished()
	{
		bool finished = false;

		RaceType eventType = GameSetupInfo.Instance.eventSetup.eventType;
		// Race types not listed leave finished false. DestructionDerby ends at a fixed race time
		// of 120, and Destruction at the race manager's TotalDestructionDuration.
		switch (eventType)
		{
			case RaceType.BattleRace:
			case RaceType.NormalRace:
			case RaceType.TimeTrial:
				finished = raceMgr.CheckAllHumanPlayersFinishedAllLaps();
				break;

			case RaceType.DeathRace:
				finished = raceMgr.CheckAllHumanPlayersDeadOrFinishedAllLaps();
				break;

			case RaceType.Elimination:
				finished = raceMgr.CheckEliminationEventFinishedForHumanPlayers();
				break;

			case RaceType.DestructionDerby:
				finished = raceMgr.RaceTime >= 120; 
				break;
            case RaceType.Destruction:
                finished = raceMgr.RaceTime >= raceMgr.TotalDestructionDuration;
                break;
        }

		return finished;
	}

	void FakeNotFinishedPlayersResults()
	{
		RaceType eventType = GameSetupInfo.Instance.eventSetup.eventType;
		switch (eventType)
		{
			case RaceType.BattleRace:
				FakeResultsToFinishLaps();
				break;

			case RaceType.NormalRace:
				FakeResultsToFinishLaps();
				break;

			case RaceType.TimeTrial:
				FakeResultsToFinishLaps();
				break;

			case RaceType.Elimination:
				FakeEliminationEventResults();
				break;

			case RaceType.DeathRace:
				FakeResultsToFinishLaps();
				break;

			case RaceType.DestructionDerby:
				MarkAllPlayersAsFinished(); 
				break;

            
            case RaceType.Destruction:
                MarkAllPlayersAsFinished();
                break;

        }

		// Runs after the faked results and before FillResultsInfo in ForceFinishRace, so the
		// results see the updated positions.
		raceMgr.UpdatePositionTracking();
	}

	void UpdateWaitingForPlayers(float dt)
	{
		if (waitingForOthersPlayers)
		{
			waitingTimer -= dt;
			if (waitingTimer <= 0.0f)
				ForceFinishRace();
		}
	}

	void UpdateEventLogic()
	{
		RaceType eventType = GameSetupInfo.Instance.eventSetup.eventType;
		switch (eventType)
		{
			case RaceType.BattleRace:
			case RaceType.NormalRace:
			case RaceType.TimeTrial:
			case RaceType.DeathRace:
			case RaceType.DestructionDerby:
			case RaceType.Destruction:				CheckStateIsOver();
				break;

			case RaceType.Elimination:
				UpdateEliminationLogic();				break;
		}
	}

	void UpdateEliminationLogic()
	{
		float nextElimTime = raceMgr.NextEliminationTime;
		if (raceMgr.RaceTime >= nextElimTime)
		{
			raceMgr.EliminateLastPlayer();
			// Looks up the current state as an InRaceState to check whether this elimination ended
			// the event.
			stateMachine.GetState<InRaceState>(stateMachine.CurrentState).CheckStateIsOver();
		}
		else if (raceMgr.RaceTime >= nextElimTime - 5.0f)
		{
			// Within the last 5 seconds before an elimination the HUD shows the time left; race
			// time 57 with the elimination due at 60 shows 3.
			Menus.HUD hud = raceMgr.InGameUIMgr.HUD;
			float secsForNextElimination = nextElimTime - raceMgr.RaceTime;
			hud.eliminationInfo.ShowTimeLeftForNextElimination(secsForNextElimination);
		}
	}

	void FakeResultsToFinishLaps()
	{
		GameSetupInfo setup = GameSetupInfo.Instance;
		int totalLaps = raceMgr.NumLaps;
		float aiTrackLength = raceMgr.aiTrack.TotalTrackDistance;
		float raceTime = raceMgr.RaceTime;

		foreach(var car in raceMgr.Cars)
		{
			LogicPlayer player = car.GetComponent<LogicPlayer>();
			if (!player.FinishedRace)
			{
				float fakeTime;
				if (player.CurrLap >= 0)
				{
					float distFromStart = player.LastLink.GetTotalDistanceFromStart(player.LastLinkUV.y);
					// Progress is (laps done + fraction of the current lap) / total laps, floored
					// at 0.01. With 3 laps, CurrLap 1 and half the track covered, progress is 0.5,
					// so a race time of 90 extrapolates to 180.
					float percOfLapCompleted = (player.CurrLap + Mathf.Clamp01(distFromStart / aiTrackLength)) / totalLaps;
					percOfLapCompleted = Mathf.Max(0.01f, percOfLapCompleted);

					fakeTime = raceTime / percOfLapCompleted;
					// The estimate is jittered by up to 5% of the extra time either way; in the
					// example, 90 extra seconds gives a range of plus or minus 4.5.
					float extraTime = fakeTime - raceTime;
					float randomExtraTime = MaxRandomExtraTimeFactor * extraTime;
					float randomTimeToAdd = Random.Range(-randomExtraTime, randomExtraTime);
					fakeTime += randomTimeToAdd;
                }
				else
				{
					fakeTime = MaxFakeRaceTime;
				}

				player.FinishedRace = true;
				player.TotalRaceTime = fakeTime;

				// Unfinished cars whose input type is not Null are handed to AI control once their
				// result is faked.
				if (car.InputType != InputType.Null) 
					car.ForceAIControl(true);
			}
		}
	}

	void FakeEliminationEventResults()
	{
		List<LogicPlayer> sortedPlayers = raceMgr.SortedPlayers;

		// Goes from the last sorted position to the first and calls FakeEliminateLastPlayer for
		// each player there who is not yet eliminated.
		int curEliminatedIndex = sortedPlayers.Count - 1;
		while (curEliminatedIndex >= 0)
		{
			if (!sortedPlayers[curEliminatedIndex].Eliminated)
				raceMgr.FakeEliminateLastPlayer();
			curEliminatedIndex--;
		}
	}

	void MarkAllPlayersAsFinished()
	{
		List<LogicPlayer> sortedPlayers = raceMgr.SortedPlayers;

		for (int i = 0; i < sortedPlayers.Count; i++)
		{
			LogicPlayer player = sortedPlayers[i];
			player.FinishedRace = true;
			player.Eliminated = true;
		}
	}

	/// <summary>
	/// The lap handler stays subscribed across pauses, so the active check ignores laps finished
	/// while another state runs.
	/// </summary>
	void OnLocalPlayerFinishesLap(LogicPlayer player)
	{
		if (!active)
			return;

		if (!CheckStateIsOver() && player.FinishedRace && !waitingForOthersPlayers)
		{
			waitingForOthersPlayers = true;
			waitingTimer = MaxTimeToWaitForOtherPlayers;
		}
	}

	void OnGameEventMessageReceived(BaseOnlineMessage msg, OnlinePlayerController playerCtrl)
	{
		MsgGameEvent gameEventMsg = msg as MsgGameEvent;
		// Any PlayerFinishedRace message starts the grace timer if it is not already running. The
		// indexed car is then marked finished with the sent time and the message is acknowledged;
		// an out-of-range index is neither applied nor acknowledged.
		if (gameEventMsg != null && gameEventMsg.eventType == OnlineGameEventType.PlayerFinishedRace)
		{
			if (!waitingForOthersPlayers)
			{
				waitingForOthersPlayers = true;
				waitingTimer = MaxTimeToWaitForOtherPlayers;
			}

			int playerIndex = gameEventMsg.playerIndex;
			if (playerIndex >= 0 && playerIndex < raceMgr.Cars.Length)
			{
				raceMgr.Cars[playerIndex].Player.ForceFinishRace(gameEventMsg.raceTime);
				playerCtrl.SendGameEventAckMessage(gameEventMsg);
			}

			CheckStateIsOver();
		}
	}
}
