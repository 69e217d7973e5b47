/*
 * Shows the button sprite for one input action each time the object is enabled, using
 * forcedInputType when it is set and otherwise the game's default input type.
 */
using Shared.Inputs;
using UnityEngine;
using UnityEngine.UI;

namespace Menus
{
	public class ActionButtonLabelWidget : MonoBehaviour
	{
		public ActionType action;
		public Image buttonSprite;

		public InputType InputType { get { return inputType; } }

		public InputType forcedInputType = InputType.Default;
		private InputType inputType = InputType.Gamepad01;

		private void OnEnable()
		{
			if(forcedInputType != InputType.Default)
			{
				inputType = forcedInputType;
			}
			else
			{
				inputType = GameSetupInfo.Instance.DefaultInputType;
			}

			Sprite sprite = GenericInputController.GetButtonSpriteForAction(action, inputType); // Call static function.
			buttonSprite.sprite = sprite;
		}
	}
}
