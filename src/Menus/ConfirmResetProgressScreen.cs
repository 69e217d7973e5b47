/*
 * Asks the player to confirm wiping saved progress. Cancel or back returns to the extras screen,
 * while confirm resets the user's progress, saves it, and goes to the main menu.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Menus
{
	public class ConfirmResetProgressScreen : BaseMenuScreen
	{
		public Button confirmButton;
		public Button cancelButton;

		public override MenuScreenType Type { get { return MenuScreenType.ConfirmResetProgressScreen; } }

		public override void ActivateScreen()
		{
			base.ActivateScreen();
		}

		protected override void UpdateScreenInputs()
		{
			// Prevent entering on any auto-selected button after selecting the game mode
			if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS || timeSinceLastMove < 0.25f)
			{
				return;
			}

			// Gamepad input is routed through FakeButtonClick on the cancel and confirm buttons.
			// Back is checked first, and A acts on release.
			if (inputs.backPressed || inputs.bJustReleased)
			{
				FakeButtonClick(cancelButton);
				timeSinceLastPress = 0;
			}
			else if (inputs.aJustReleased)
			{
				FakeButtonClick(confirmButton);
				timeSinceLastPress = 0;
			}
		}
		
		// UI Event Delegate
		public void OnGoBackToMenu()
		{
			var menuManager = manager as MenuManagerUUI;

			menuManager.PlayCancelSound();
			menuManager.ChangeScreen(MenuScreenType.ExtrasScreen);
		}

		// UI Event Delegate
		public void OnResetProgress()
		{
			var menuManager = manager as MenuManagerUUI;
			var userInfo = GameSetupInfo.Instance.UserInfo;
			// The reset is saved straight away, before the sound and screen change.
			userInfo.ResetProgress();
			userInfo.Save();

			menuManager.PlayAcceptSound();
			menuManager.ChangeScreen(MenuScreenType.MainMenu);
		}
	}
}
