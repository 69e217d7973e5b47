namespace Shared.Inputs
{
    // Where a player's inputs come from. The local human inputs go from Keyboard up to (not including) Dummy;
    // the game pads Gamepad01..Gamepad04 are contiguous.
    public enum InputType
    {
        NONE = 0,
        Null = NONE,
        Invalid = NONE,

        // The game's default input (a widget not forced to one input type)
        Default,

        AI,
        AI_Peasy = AI,

        // A player driven from the network
        Online,
        RemotePlayer = Online,
        Synchronized = Online,

        Replay,
        Attract,

        // Local human inputs
        Keyboard,
        KeyboardMouse,
        RAW,
        Local,
        Gamepad,
        XBox,
        DirectInput,
        Gamepad01,
        Joystick = Gamepad01,
        Gamepad02,
        Gamepad03,
        Gamepad04,

        Dummy
    }
}
