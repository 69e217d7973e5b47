/*
 * Extras menu hub. On activation it moves the background camera to the extras scene, and gamepad
 * back returns to the main menu. Each button handler plays the accept sound and opens credits,
 * music playlist configuration, help, or the reset-progress confirmation.
 */
using UnityEngine;

namespace Menus
{
    public class ExtrasScreen : BaseMenuScreen
    {
        public override MenuScreenType Type
        {
            get { return MenuScreenType.ExtrasScreen; }
        }

        public override void ActivateScreen()
        {
            base.ActivateScreen();

            Manager.MenuBg.ChangeCameraPosition(MenuBackground.BackgroundScene.ExtrasScene);
        }

        protected override void UpdateScreenInputs()
        {
            if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS || timeSinceLastMove < 0.25f)
            {
                return;
            }

            // Only back is handled from the gamepad here; the other destinations are reached
            // through the UI event handlers below.
            if (inputs.backPressed || inputs.bJustReleased)
            {
                GoBackToMenu();
                timeSinceLastPress = 0;
            }
        }
		
		// UI Event Delegate
		public void OnGoToCredits()
		{
			var menuManager = manager as MenuManagerUUI;

			menuManager.PlayAcceptSound();
			menuManager.ChangeScreen(MenuScreenType.CreditsScreen);
		}

		// UI Event Delegate
		public void OnGoToMusicConfig()
		{
			var menuManager = manager as MenuManagerUUI;

			menuManager.PlayAcceptSound();
			menuManager.ChangeScreen(MenuScreenType.MusicConfigPlaylistsScreen);
		}
		
		// UI Event Delegate
        public void OnGoToHelp()
        {
            var menuManager = manager as MenuManagerUUI;

            menuManager.PlayAcceptSound();
            menuManager.ChangeScreen(MenuScreenType.HelpScreen);
        }

		// UI Event Delegate
		public void OnResetProgress()
		{
			var menuManager = manager as MenuManagerUUI;

			menuManager.PlayAcceptSound();
			// Progress is not touched here; the confirmation screen performs the reset only when
			// confirmed.
			menuManager.ChangeScreen(MenuScreenType.ConfirmResetProgressScreen);
		}

        // UI Event Delegate
        public void GoBackToMenu()
        {
            var menuManager = manager as MenuManagerUUI;

            menuManager.PlayCancelSound();
            menuManager.ChangeScreen(MenuScreenType.MainMenu);
        }
    }
}
