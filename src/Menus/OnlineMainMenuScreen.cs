/*
 * Runs the online entry menu: on activation it moves the shared menu background camera to the
 * online scene, and from there the player can go to lobby creation or lobby search, or back to the
 * main menu. The back input is polled each frame behind the shared press and move cooldowns.
 */
using System;
using UnityEngine.UI;

namespace Menus
{
    public class OnlineMainMenuScreen : BaseMenuScreen
    {
        public Button searchLobbyButton;

        public override MenuScreenType Type
        {
            get
            {
                return MenuScreenType.OnlineMainMenu;
            }
        }

        public override void ActivateScreen()
        {
            base.ActivateScreen();
            MenuBackground menuBg = Manager.MenuBg;
            // Only move the camera when it is not already showing the online scene, so returning
            // to this screen from an online sub-screen does not restart the camera move.
            if (menuBg.CurrScene != MenuBackground.BackgroundScene.OnlineMainScene)
            {
                menuBg.ChangeCameraPosition(MenuBackground.BackgroundScene.OnlineMainScene);
            }
        }

        protected override void UpdateScreenInputs()
        {
            // Input is ignored until both cooldowns have run out; the 0.25 second move delay
            // applies even though this screen only reads the back input.
            if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS || timeSinceLastMove < 0.25f)
            {
                return;
            }
            if (inputs.backPressed || inputs.bJustReleased)
            {
                // Resetting the press timer after going back starts a new cooldown, so the same
                // input cannot fire a second screen change.
                GoBackToMenu();
                timeSinceLastPress = 0;
            }
        }

        public void OnCreateOnlineGame()
        {
            // Each handler casts the base manager to MenuManagerUUI to get the sound and
            // screen-change calls, then plays a sound before switching screens.
            MenuManagerUUI manager = this.manager as MenuManagerUUI;
            manager.PlayAcceptSound();
            manager.ChangeScreen(MenuScreenType.OnlineCreateLobbyScreen);
        }

        public void OnSearchOnlineGame()
        {
            MenuManagerUUI manager = this.manager as MenuManagerUUI;
            manager.PlayAcceptSound();
            manager.ChangeScreen(MenuScreenType.OnlineChooseLobbyScreen);
        }

        public void GoBackToMenu()
        {
            MenuManagerUUI manager = this.manager as MenuManagerUUI;
            manager.PlayCancelSound();
            manager.ChangeScreen(MenuScreenType.MainMenu);
        }
    }
}
