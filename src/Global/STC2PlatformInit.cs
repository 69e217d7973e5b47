/*
 * Game-specific platform setup: enables online multiplayer, creates GameSetupInfo before the base
 * singletons, and keeps the game running in the background after base initialization.
 */
using UnityEngine;
using Porting;

public class STC2PlatformInit : PlatformSpecificInit
{
    protected override bool UseOnlineMultiplayer => true;

    protected override void DoSingletonsCreation()
    {
        GameSetupInfo.Create();
        base.DoSingletonsCreation();
    }

    protected override void DoPlatformSpecificInit()
    {
        Logger.Log(LogChannels.SetupInfo, "Starting platform specific initialization");

        base.DoPlatformSpecificInit();

        Application.runInBackground = true;
    }
}
