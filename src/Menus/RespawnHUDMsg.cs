/*
 * Shows the respawn prompt: at start it picks the button sprite bound to the Respawn action for
 * the default input type, and RespawnProgress copies each value it receives into the progress
 * image's fill.
 */
using UnityEngine;
using UnityEngine.UI;

using Shared.Inputs;

namespace Menus
{
    public class RespawnHUDMsg : MonoBehaviour
    {
        public Image buttonSprite;
        public Image progressSprite;

        /// <summary>
        /// Expected to stay within 0 to 1, the range of Image.fillAmount.
        /// </summary>
        private float progress = 0.0f; // [0, 1]

        public float RespawnProgress
        {
            get { return progress; }

            set 
            {
                progress = value;
                progressSprite.fillAmount = value;
            }
        }

        void Start()
        {
            // Update the button texture based on the current InputType
            InputType currInputType = GameSetupInfo.Instance.DefaultInputType;
            Sprite spriteToUse = GenericInputController.GetButtonSpriteForAction(ActionType.Respawn, currInputType);
            buttonSprite.sprite = spriteToUse;
        }
    }
}
