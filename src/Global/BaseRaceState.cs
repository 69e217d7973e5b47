/*
 * Base for the race states, caching the race manager and its in-game UI manager at construction.
 */
using UnityEngine;
using Shared.StateMachine;

public abstract class BaseRaceState : BaseState
{
	protected RaceManager raceMgr;
	protected Menus.InGameUIManagerUUI uiMgr;

	public BaseRaceState(RaceStateMachine stateMachine) : base(stateMachine)
	{
		raceMgr = stateMachine.RaceMgr;
		uiMgr = raceMgr.InGameUIMgr;
	}	
}
