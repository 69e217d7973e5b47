/*
 * Race state machine that hands its RaceManager to each state, builds states from RaceState values
 * and starts in PreRace.
 */
using UnityEngine;
using Shared.StateMachine;

public class RaceStateMachine : BaseStateMachine
{
	RaceManager raceMgr;
	public RaceManager RaceMgr { get { return raceMgr; } }

	/// <summary>
	/// Count serves as the number of RaceState values.
	/// </summary>
	public override int NumStates { get { return (int) RaceState.Count; } }

	public RaceStateMachine(RaceManager raceMgr)
	{
		this.raceMgr = raceMgr;
	}

	/// <summary>
	/// Maps a RaceState value to a new state instance; values without a case, such as Count, yield
	/// null.
	/// </summary>
	protected override BaseState CreateState(int stateType)
	{
        RaceState raceStateType = (RaceState) stateType;
		BaseState newState = null;
		switch (raceStateType)
		{
			case RaceState.PreRace:
				newState = new PreRaceState(this);
				break;

			case RaceState.Countdown:
				newState = new CountdownState(this);
				break;

			case RaceState.InRace:
				newState = new InRaceState(this);
				break;

			case RaceState.Paused:
				newState = new PausedState(this);
				break;

			case RaceState.RaceFinished:
				newState = new RaceFinishedState(this);
				break;
		}

		return newState;
	}

	protected override int GetInitialState()
	{
		return (int) RaceState.PreRace;
	}
}
