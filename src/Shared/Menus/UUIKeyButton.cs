using UnityEngine;
using UnityEngine.UI;
using Shared.Inputs;

namespace Shared.Menus
{
    // A button that shows the icon of the pad button (or key) that presses it.
    public class UUIKeyButton : MonoBehaviour
    {
        public GamepadButtonType key = GamepadButtonType.A;
        public Image keyIcon;

        // Shows the icons of this input type instead of the game's default one
        public InputType forceInputType = InputType.Default;

        private Button button;

        public Button Button
        {
            get
            {
                if (button == null)
                {
                    button = GetComponentInChildren<Button>(true);
                }
                return button;
            }
        }

        private void OnEnable()
        {
            UpdateKeySprite();
        }

        public void UpdateKeySprite()
        {
            UUIButtonIconSprites sprites = UUIButtonIconSprites.Instance;
            if (sprites == null || keyIcon == null)
            {
                return;
            }

            InputType inputType = forceInputType != InputType.Default ? forceInputType : GameSetupInfo.Instance.DefaultInputType;
            keyIcon.sprite = sprites.GetSpriteForButtonType(key, inputType);
        }
    }
}
