using UnityEngine;
using Shared.Inputs;

namespace Shared.Menus
{
    // The icons of the game pad buttons, and of the keys bound to them, shown in the UI's button prompts.
    // Both arrays are indexed by GamepadButtonType.
    public class UUIButtonIconSprites : MonoBehaviour
    {
        public Sprite[] gamepadSprites = new Sprite[0];
        public Sprite[] keyboardSprites = new Sprite[0];

        private static UUIButtonIconSprites instance;

        public static UUIButtonIconSprites Instance
        {
            get { return instance; }
        }

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        public Sprite GetSpriteForButtonType(GamepadButtonType button, InputType inputType)
        {
            bool keyboard = inputType == InputType.Keyboard || inputType == InputType.KeyboardMouse;
            Sprite[] sprites = keyboard ? keyboardSprites : gamepadSprites;
            int index = (int)button;
            return index >= 0 && index < sprites.Length ? sprites[index] : null;
        }
    }
}
