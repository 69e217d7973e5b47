/*
 * Main menu hub. Each button handler plays a sound and switches screen, and the career, single
 * race and online handlers also store the matching GameType on the shared GameSetupInfo singleton.
 * Activation hides the career overlay and gamer info and moves the background camera, and a
 * finished fade-in sends first-time users to the help prompt. Back or B returns to the initial
 * screen.
 */
using UnityEngine ;
using UnityEngine.UI ;

using Shared.Menus ;

namespace Menus
{
    public class MainMenuScreen : BaseMenuScreen
    {
        #region Public Exposed Methods

        public Button careerModeButton ;
        public Button singleRaceButton ;
        public Button onlineButton ;
        public Button exitButton ;
        public MainMenuXboxOneGamerInfo gamerpicInfo ;

        #endregion

        #region Menu screen methods

        public override MenuScreenType Type => MenuScreenType.MainMenu ;

        public override void ActivateScreen()
        {
            base.ActivateScreen() ;

            var manager = this.manager as MenuManagerUUI ;
            manager.careerInfoOverlay.gameObject.SetActive(false) ;
            manager.MenuBg.ChangeCameraPosition(MenuBackground.BackgroundScene.InitialScene) ;

            exitButton.gameObject.SetActive(true) ;

            if (gamerpicInfo != null)
                gamerpicInfo.gameObject.SetActive(false) ;
        }

        /// <summary>
        /// Runs after the fade so the help prompt replaces a fully shown menu; it reappears on
        /// every fade-in while initialHelpScreenMessageShown is false.
        /// </summary>
        protected override void FinishFadingIn()
        {
            base.FinishFadingIn() ;

            if (!GameSetupInfo.Instance.UserInfo.hintsState.initialHelpScreenMessageShown)
                manager.ChangeScreen(MenuScreenType.AskHelpFirstTimeScreen) ;
        }

        protected override void UpdateScreenInputs()
        {
            // Debounce: input is ignored until TIME_TO_WAIT_AFTER_PRESS has passed since the last
            // press and 0.25 s since the last stick move.
            if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS || timeSinceLastMove < 0.25f)
                return ;

            if (inputs.backPressed || inputs.bJustReleased)
            {
                GoBackToInitialScreen() ;
                // Restarting the press timer keeps a held button from firing again on the next
                // frame.
                timeSinceLastPress = 0.0f ;
            }
        }

        public void GoBackToInitialScreen()
        {
            var mgr = manager as MenuManagerUUI ;

            mgr.PlayCancelSound() ;
            mgr.ChangeScreen(MenuScreenType.InitialScreen) ;
        }

        public void OnGoToCareerMode()
        {
            var mgr = manager as MenuManagerUUI ;

            mgr.PlayAcceptSound() ;
            mgr.ChangeScreen(MenuScreenType.CareerMainMenuScreen) ;

            // The game type is written after the screen change is requested; single race and
            // online follow the same order.
            var gameInfo = GameSetupInfo.Instance ;
            gameInfo.gameType = GameType.Career ;
        }

        public void OnSingleRace()
        {
            var mgr = manager as MenuManagerUUI ;

            mgr.PlayAcceptSound() ;
            mgr.ChangeScreen(MenuScreenType.SingleRaceChooseEventType) ;

            var gameInfo = GameSetupInfo.Instance ;
            gameInfo.gameType = GameType.SingleRace ;
        }

        public void OnOnlineRace()
        {
            var mgr = manager as MenuManagerUUI ;

            mgr.PlayAcceptSound() ;
            mgr.ChangeScreen(MenuScreenType.OnlineMainMenu) ;

            var gameInfo = GameSetupInfo.Instance ;
            gameInfo.gameType = GameType.Online ;
        }

        public void OnGoToOptions()
        {
            var mgr = manager as MenuManagerUUI ;

            mgr.PlayAcceptSound() ;
            mgr.ChangeScreen(MenuScreenType.OptionsScreen) ;
        }

        public void OnGoToExtras()
        {
            var mgr = manager as MenuManagerUUI ;

            mgr.PlayAcceptSound() ;
            mgr.ChangeScreen(MenuScreenType.ExtrasScreen) ;
        }

        public void OnExitGame()
        {
            var mgr = manager as MenuManagerUUI ;

            mgr.PlayCancelSound() ;
            mgr.ChangeScreen(MenuScreenType.ConfirmExit) ;
        }

        #endregion
    }
}
