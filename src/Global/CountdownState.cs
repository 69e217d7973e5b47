/*
 * Drives the start countdown between PreRace and InRace. Entering shows the countdown screen and
 * HUD, plays the countdown sound at the first active camera and resets the interactive elements.
 * Update picks Three, Two or One from the inherited timer, and MustChangeState moves to InRace
 * once that timer reaches 3. ExitState shows Go and enables car engine engagement.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

using Shared;
using Shared.Audio;
using Menus;

public class CountdownState : BaseRaceState
{
	const int TypeId = (int)RaceState.Countdown;
	public override int TypeIdentifier { get { return TypeId; } }

    CountdownScreen screen;

	public CountdownState(RaceStateMachine stateMachine) : base(stateMachine) { }

    public override void EnterState()
    {
        base.EnterState();

        uiMgr.ChangeScreen(InGameScreenType.CountdownScreen);
        uiMgr.HUDVisible = true;

        screen = uiMgr.GetScreen(InGameScreenType.CountdownScreen) as CountdownScreen;
        screen.UpdateSprite(CountdownScreen.CountdownSpriteType.Three);
        // Kept false so the screen stays up between digits; ExitState sets it true once Go is
        // shown.
        screen.DeactivateAtEndOfScaleAnim = false;

        SFXManager SFXManager = ObjectTracker.GetObject < SFXManager > ();
        Transform camTransform = raceMgr.CamMgr.ActiveCameras[0].transform;
        SFXManager.TriggerSFXEvent("RaceCountDown", camTransform);

        foreach (BaseInteractiveElem bie in raceMgr.InteractiveElems)
        {
            bie.ResetToInitialState();
        }

    }

    public override void ExitState()
    {
        base.ExitState();
        screen.UpdateSprite(CountdownScreen.CountdownSpriteType.Go);
        screen.DeactivateAtEndOfScaleAnim = true;

        raceMgr.EnableCarEngineEngagement();
    }

    public override void Update(float dt)
    {
        base.Update(dt);

        // A timer below 1 shows Three, 1 to below 2 shows Two, and 2 or more shows One; a timer of
        // 1.4 gives Two. Comparing CurrSprite first avoids setting the same sprite every frame.
        if (timer >= 2.0f)
        {
            if (screen.CurrSprite != CountdownScreen.CountdownSpriteType.One)
                screen.UpdateSprite(CountdownScreen.CountdownSpriteType.One);
        }
        else if (timer >= 1.0f)
        {
            if (screen.CurrSprite != CountdownScreen.CountdownSpriteType.Two)
                screen.UpdateSprite(CountdownScreen.CountdownSpriteType.Two);
        }
        else
        {
            if (screen.CurrSprite != CountdownScreen.CountdownSpriteType.Three)
                screen.UpdateSprite(CountdownScreen.CountdownSpriteType.Three); 
        }
    }

	public override int MustChangeState ()
	{
		if (timer < 3.0f)
			return TypeIdentifier;

		return (int)RaceState.InRace;
	}
}
