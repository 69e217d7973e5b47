/*
 * Declares enums shared by AI, menus, online messaging, replays, achievements and vehicles. Most
 * end with Count, which equals the number of preceding members when those start at 0 and run
 * consecutively. The derby machine uses AIDestructionDerbyStateType.Count as its state count and
 * casts members to and from int ids.
 */
namespace AI
{
    /// <summary>
    /// Members serve as integer state ids through TypeIdentifier and CreateState, so their order
    /// fixes the ids.
    /// </summary>
    public enum AIDestructionDerbyStateType
    {
        GoToCenter,
        AttackPlayer,
        GoToPointOfInterest,

        Count
    }
}

namespace Menus
{
    /// <summary>
    /// The negative values mark HUD variants and Invalid outside the zero-based screens, so Count
    /// is 6, counting PauseScreen through CareerProgressScreen.
    /// </summary>
    public enum InGameScreenType
    {
        HUD = -2,
        HUDTwoPlayers = -3,
        Invalid = -1, 
        PauseScreen = 0, 
        PreRaceScreen,
        CountdownScreen,
        ResultsScreen,
        ConfirmExitScreen,
        CareerProgressScreen,

        Count
    }

    public enum MenuScreenType
    {
        /// <summary>
        /// Invalid is -1, so InitialScreen is 0 and Count is 28, the number of real screens.
        /// </summary>
        Invalid = -1,

        InitialScreen,
        MainMenu,
        ConfirmExit,
        SingleRaceChooseEventType,
        SingleRaceChooseTrack,
        SingleRaceChooseVehicle,
        OptionsScreen, 
        ExtrasScreen,
        CreditsScreen,
        HelpScreen,
        ConfirmResetProgressScreen,
        MusicConfigPlaylistsScreen,
        MusicConfigSongsScreen,

        CareerMainMenuScreen,
        CareerSelectCupScreen,
        CareerContinueCupScreen,
        CareerConfirmAbandonCupScreen,
        CareerGarageMenuScreen,
        CareerGarageBuyCarScreen,
        CareerGarageBuyUpgradesScreen, 
        CareerGarageConfigureCarScreen,
        CareerCupFinishedScreen,

        OnlineMainMenu,
        OnlineErrorScreen,
        OnlineChooseLobbyScreen,
        OnlineCreateLobbyScreen,
        OnlineInLobbyScreen,

        AskHelpFirstTimeScreen,

        Count
    }
}

namespace Online
{
    public enum MessageType
    {
        Ping,
        GameEvent,
        AcknowledgeGameEvent,
        VehiclesUpdate,
        VehicleEvent,
        VehicleEventAck,
        DynObjsUpdate,

        Count
    }

    public enum OnlineGameEventType
    {
        PlayerReadyToStart,
        StartRace,
        PlayerFinishedRace,
        ForceFinishRace,

        Count
    }
    public enum OnlineVehicleEventType
    {
        AcquirePowerUp,
        TriggerPowerUp,
        EnterCrashState,
        Respawn,

        Count
    }
}

namespace Replay
{
    public enum RaceEventType
    {
        AcquirePowerUp,
        TriggerPowerUp,
        StartCrash,
        Respawn,
        EliminatePlayer,

        Count
    }
}

namespace STC2
{
    public enum AchievementType
	{
        Win1Race,
        Win1DemolitionDerby,
        Win100Events,
        PlayMultiplayer,  

        Use10PowerUps,
        Use100PowerUps,
        Use1000PowerUps,  

        Race500Miles,  

        Destroy100Cars,
        FinishDestroyed,

        CareerUnlockAllCups,
        CareerHalfCareerPoints,
        CareerWinAllCups,

        CareerBuyCarsAllCategories,
        CareerFullyUpgradeCar,
        CareerBuyAllCars,

        Count
    }
}

namespace Vehicle
{
    public enum CrashAnimType
    {
        NoCrashAnim,
        FrontFlip,
        FrontLateralFlip,
        LateralRoll,
        SpinOutOfControl,
        SpinAndRoll,

        Count
    }

    public enum DamageType
    {
        Crash,
        CrashCarToCar,
        Hazard,
        PowerUp,

        Count
    }

    /// <summary>
    /// NotCharging is -1, so Tier0 is 0 and Count is 4.
    /// </summary>
    public enum DriftBoostChargeTier
    {
        NotCharging = -1,
        Tier0,
        Tier1,
        Tier2,
        Tier3,

        Count
    }
}
