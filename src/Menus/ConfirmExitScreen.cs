/*
 * Confirmation step before quitting: back returns to the main menu, and releasing A or using the
 * exit handler plays the accept sound and quits the application.
 */
using Shared;
using UnityEngine;

namespace Menus
{
    public class ConfirmExitScreen : BaseMenuScreen
    {
        public override MenuScreenType Type
        {
            get { return MenuScreenType.ConfirmExit; }
        }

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

            // The base input update is not called, so only these two actions are handled; back is
            // checked first, and A acts on release, not press.
            if (inputs.backPressed || inputs.bJustReleased)
            {
                OnGoBackToMenu();
                timeSinceLastPress = 0;
            }
            else if (inputs.aJustReleased)
            {
                OnExitGame();
                timeSinceLastPress = 0;
            }
        }

        // UI Event Delegate
        public void OnGoBackToMenu()
        {
            var menuManager = manager as MenuManagerUUI;

            menuManager.PlayCancelSound();
            menuManager.ChangeScreen(MenuScreenType.MainMenu);
        }

        // UI Event Delegate
        public void OnExitGame()
        {
            var menuManager = manager as MenuManagerUUI;

            menuManager.PlayAcceptSound();

           // Application.Quit has no effect while running inside the Unity editor.
           Application.Quit();
        }
    }
}
