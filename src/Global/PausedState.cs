/*
 * Pauses the race. Entering hides the HUD, shows the pause screen, disables rumbling and engine
 * audio on each car that has those components, pauses looped sound effects and pauses the race
 * manager. Exiting clears the screen, shows the HUD, resumes looped sounds and re-enables car
 * audio and rumbling. MustChangeState never asks to leave, so leaving relies on a direct
 * ChangeState call.
 */
using UnityEngine;
using Shared;
using Shared.Audio;
using Menus;

public class PausedState : BaseRaceState
{
	public const int TypeId = (int)RaceState.Paused;

    public override int TypeIdentifier { get { return TypeId; } }

    public PausedState(RaceStateMachine stateMachine) : base(stateMachine) { }
    
    public override void EnterState()
	{
		base.EnterState();

		// Show the pause screen
		uiMgr.HUDVisible = false; 
		uiMgr.ChangeScreen(InGameScreenType.PauseScreen);

		// Disable audio
		for (int i = 0; i < raceMgr.Cars.Length; i++)
		{
            Transform transform = raceMgr.Cars[i].transform;
			Vehicle.RaceCarRumbling rumbling = transform.GetComponent<Vehicle.RaceCarRumbling>();
            RaceCarAudio raceCarAudio = transform.GetComponent<RaceCarAudio>();

            if(rumbling != null)
            {
                rumbling.RumblingEnabled = false;
            }
            
            if (raceCarAudio != null)
            {
                raceCarAudio.EnableAudio = false;
            }

        }

		// Pause all sfx sound sources
		var sm = ObjectTracker.GetObject<SFXManager>();
		if (sm != null) 
			sm.PauseLoopedSounds();

		// Pause race
		raceMgr.PauseGame();
	}

	/// <summary>
	/// Does not resume the race manager; InRaceState.EnterState calls ResumeGame when the race
	/// continues.
	/// </summary>
	public override void ExitState()
	{
		base.ExitState();

		// Deactivate the Pausa Screen
		uiMgr.ChangeScreen(InGameScreenType.Invalid);

		// Show HUD
		uiMgr.HUDVisible = true;

		// Resume audios when resuming race

		var sm = ObjectTracker.GetObject<SFXManager>();
		sm.ResumeLoopedSounds();

        for (int i = 0; i < raceMgr.Cars.Length; i++)
        {
            Transform transform = raceMgr.Cars[i].transform;
            Vehicle.RaceCarRumbling rumbling = transform.GetComponent<Vehicle.RaceCarRumbling>();
            RaceCarAudio raceCarAudio = transform.GetComponent<RaceCarAudio>();

            if (rumbling != null)
            {
                rumbling.RumblingEnabled = true;
            }

            if (raceCarAudio != null)
            {
                raceCarAudio.EnableAudio = true;
            }

        }
    }

	public override void Update (float dt) 
	{ 
		base.Update(dt); 
	}
	
	public override int MustChangeState () 
	{
        // Stays in same state forever and ever		
        return TypeIdentifier; 
    }
}
