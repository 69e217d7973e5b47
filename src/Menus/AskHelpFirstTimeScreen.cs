/*
 * Shows a yes/no prompt that offers the help screen. On activation it records and saves that the
 * prompt has been seen, and it maps controller buttons onto the two on-screen buttons, whose
 * handlers either return to the main menu or open the help screen.
 */
using Shared.Menus;
using UnityEngine.UI;

namespace Menus
{
    public class AskHelpFirstTimeScreen : BaseMenuScreen 
    {
        // Buttons
        public Button yesButton;
        public Button noButton;

        // Type
        public override MenuScreenType Type => MenuScreenType.AskHelpFirstTimeScreen;

        // On Activate screen, mark the help message as shown - so we can show it just once
        public override void ActivateScreen()
        {
            base.ActivateScreen();

            var gameUserInfo = GameSetupInfo.Instance.UserInfo as UserInfo;
            gameUserInfo.hintsState.initialHelpScreenMessageShown = true;
            // The flag is saved on activation rather than in either button handler, so it is saved
            // whichever answer is given.
            Shared.BaseUserInfo.Save(gameUserInfo);
        }

        protected override void UpdateScreenInputs()
        {
            // Input is ignored until the shared press cooldown and a quarter second since the last
            // move have both passed.
            if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS || timeSinceLastMove < 0.25f)
            {
                return;
            }

            if (inputs.backPressed || inputs.bJustReleased)
            {
                FakeButtonClick(noButton);
                timeSinceLastPress = 0f;
            }
            else if (inputs.aJustReleased)
            {
                FakeButtonClick(yesButton);
                timeSinceLastPress = 0f;
            }
        }

        public void OnGoBackToMainMenu()
        {
            var menuManager = manager as MenuManagerUUI;

            menuManager.PlayCancelSound();
            menuManager.ChangeScreen(MenuScreenType.MainMenu);
        }

        public void OnGoToHelpScreen()
        {
            var menuManager = manager as MenuManagerUUI;

            menuManager.PlayAcceptSound();
            menuManager.ChangeScreen(MenuScreenType.HelpScreen);
        }
    }
}
