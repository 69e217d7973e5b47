namespace Shared.Inputs
{
    // The buttons of a game pad; the values index the pad's button states.
    public enum GamepadButtonType
    {
        Unknown = -1,

        A,
        B,
        X,
        Y,
        Back,
        Start,
        L1,
        R1,
        L2,
        R2,
        DPAD_UP,
        DPAD_DOWN,
        DPAD_LEFT,
        DPAD_RIGHT,
        LeftStick,
        RightStick
    }
}
