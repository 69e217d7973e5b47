/*
 * Shows the results screen with the HUD hidden. In an online game it clears the local player's
 * IsReady flag and has the lobby owner set the lobby race state back to PreRace. It also starts a
 * 20 second timer, after which Update sends the UI back to the menu. It never asks to change state
 * itself.
 */
using UnityEngine;

using Online;
using Shared.Networking;

public class RaceFinishedState : BaseRaceState
{
	const int TypeId = (int) RaceState.RaceFinished;
    public const float TimeToForceGoToMenus = 20.0f;

    /// <summary>
    /// Stays false offline, so no forced return to the menus happens there.
    /// </summary>
    bool timerToGoToMenusActive;
    float timeToGoToMenus = TimeToForceGoToMenus;

    public override int TypeIdentifier { get { return TypeId; } }

    public bool TimerToGoToMenusActive { get { return timerToGoToMenusActive; } }
    public float TimeToGoToMenus { get { return timeToGoToMenus; } }

	public RaceFinishedState(RaceStateMachine stateMachine) : base(stateMachine) { }

	public override void EnterState()
	{
		base.EnterState();
		
		uiMgr.HUDVisible = false;
		uiMgr.ChangeScreen(Menus.InGameScreenType.ResultsScreen);

        if (raceMgr.IsOnlineGame)
        {
            // Force go to menus if not all players are back in lobby..
            timerToGoToMenusActive = true;
            timeToGoToMenus = TimeToForceGoToMenus;

            OnlineRaceController onlineCtrl = raceMgr.OnlineController;
            NetworkPlayer networkPlayer = onlineCtrl.LocalPlayer.NetworkPlayer;
            if (networkPlayer != null)
            {
                networkPlayer.SetPlayerData("IsReady", false);
                if (networkPlayer.IsLobbyOwner)
                {
                    Lobby lobby = onlineCtrl.NetworkMgr.Lobby;
                    if (lobby != null)
                        lobby.SetLobbyData("OnlineRaceState", (int)RaceState.PreRace);
                }
            }
        }
	}
	
	public override void ExitState()
	{
		base.ExitState();
    }

    public override void Update (float dt)
	{
		base.Update(dt); 

        if (timerToGoToMenusActive)
        {
            timeToGoToMenus -= dt;
            // Nothing stops the timer after it expires, so GoBackToMenu runs on each later update
            // while this state remains.
            if (timeToGoToMenus <= 0.0f)
            {
                raceMgr.InGameUIMgr.GoBackToMenu();
            }
        }

	}
	
	public override int MustChangeState ()
	{
        return TypeIdentifier; // Forever in this state
	}
}
