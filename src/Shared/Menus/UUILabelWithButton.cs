using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Shared.Inputs;

namespace Shared.Menus
{
    // A localized prompt with the icon of the button it asks for ("Press (A) to start").
    public class UUILabelWithButton : MonoBehaviour
    {
        public TextMeshProUGUI label;
        public string locId = "";
        public Image buttonIcon;
        public GamepadButtonType button = GamepadButtonType.A;

        private void OnEnable()
        {
            if (locId.Length > 0)
            {
                label.text = LocalizationManager.Get(locId);
            }

            UUIButtonIconSprites sprites = UUIButtonIconSprites.Instance;
            if (sprites != null)
            {
                buttonIcon.sprite = sprites.GetSpriteForButtonType(button, GameSetupInfo.Instance.DefaultInputType);
            }
        }
    }
}
