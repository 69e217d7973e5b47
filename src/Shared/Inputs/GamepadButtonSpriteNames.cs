namespace Shared.Inputs
{
    // Names of the UI sprites that show each game pad button.
    public static class GamepadButtonSpriteNames
    {
        private static readonly string[] spriteNames =
        {
            "buttonA", "buttonB", "buttonX", "buttonY", "buttonBack", "buttonStart",
            "buttonL1", "buttonR1", "buttonL2", "buttonR2",
            "dpadUp", "dpadDown", "dpadLeft", "dpadRight",
            "stickLeft", "stickRight"
        };

        public static string GetSpriteNameForButton(GamepadButtonType button)
        {
            int index = (int)button;
            return index >= 0 && index < spriteNames.Length ? spriteNames[index] : "";
        }
    }
}
