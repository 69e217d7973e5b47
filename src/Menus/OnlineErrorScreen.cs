/*
 * Displays an online error message and returns the player to the online main menu. Other screens
 * call the static ShowOnlineError. It finds the menu manager through ObjectTracker, sets the
 * message on the registered error screen and switches to it. If either lookup fails, only the log
 * entry is written.
 */
using Shared;
using TMPro;

namespace Menus
{
    public class OnlineErrorScreen : BaseMenuScreen
    {
        public TextMeshProUGUI errorMsgLabel;

        private string errorDesc = "";

        public override MenuScreenType Type { get { return MenuScreenType.OnlineErrorScreen; } }

        public string ErrorDesc
        {
            get { return errorDesc; }
            // The setter also updates the label, so errorMsgLabel must be assigned before a
            // message is set.
            set { errorDesc = value; errorMsgLabel.text = errorDesc; }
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

            // The B button acts on release rather than on press.
            if (inputs.backPressed || inputs.bJustReleased)
            {
                GoBackToMenu();
                timeSinceLastPress = 0.0f;
            }
        }

        public static void ShowOnlineError(string errorDesc)
        {
            Logger.LogFormat(LogChannels.Menus, "Showing online error screen. Message: {0}", errorDesc);
            var menuMan = Shared.ObjectTracker.GetObject<MenuManagerUUI>();
            if (menuMan != null)
            {
                var errorScreen = menuMan.GetScreen(MenuScreenType.OnlineErrorScreen) as OnlineErrorScreen;
                if (errorScreen != null)
                {
                    errorScreen.ErrorDesc = errorDesc;
                    menuMan.ChangeScreen(MenuScreenType.OnlineErrorScreen);
                }
            }
        }

        public void GoBackToMenu()
        {
            // Relies on manager being a MenuManagerUUI; the cast yields null otherwise.
            MenuManagerUUI uuiManager = manager as MenuManagerUUI;

            uuiManager.PlayCancelSound();
            uuiManager.ChangeScreen(MenuScreenType.OnlineMainMenu);
        }
    }
}
