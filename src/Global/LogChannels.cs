// Channels the game's log messages are grouped by (see Logger).
public enum LogChannels
{
    AI,
    GameLogic,
    IO,
    Menus,
    Networking,
    Online,
    Render,
    SetupInfo,
    Steam,
    Vehicles,
    XboxOne
}
