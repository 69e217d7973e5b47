using UnityEngine;

using Shared;

public class STC2SFXManager : Shared.Audio.SFXManager
{ 
	// Start is called before the first frame update
	override protected void Start()
    {
        GameSetupInfo gameSetupInfo = GameSetupInfo.Create();

        base.Start();

        // Set after base.Start() so the saved SFX volume wins.
        volume = gameSetupInfo.userInfo.optionsInfo.SFXVolume;
    }
}
