/*
 * Asks the user to confirm leaving the race. The caller sets which screen to return to and which
 * input source to read. "No" switches back to PreviousScreen, and "yes" records that the race
 * ended by exiting through the menus before leaving.
 */
using UnityEngine;

using Shared.Menus;

using Shared.Inputs;

namespace Menus
{
    public class ConfirmExitInGameScreen : BaseInGameScreen
    {
        public override InGameScreenType Type { get { return InGameScreenType.ConfirmExitScreen; } }

        public UUIKeyButton noButton;
        public UUIKeyButton yesButton;

        private InGameScreenType previousScreen;

        private Rewired.Player rewiredPlayer;
        private InputType inputTypeToUse;

        public InGameScreenType PreviousScreen { get { return previousScreen; } set { previousScreen = value; } }
        public Rewired.Player RewiredPlayer { get { return rewiredPlayer; } }

        public override void ActivateScreen()
        {
            base.ActivateScreen();
        }

        /// <summary>
        /// Reads only the input source given to SetInputs rather than the user's default one; with
        /// no Rewired player it falls back to the stored input type.
        /// </summary>
        protected override void GatherInputs()
        {
            if (rewiredPlayer != null)
            {
                inputs.Update(rewiredPlayer);
            }
            else
            {
                inputs.Update(inputTypeToUse);
            }
        }

        protected override void UpdateScreenInputs()
        {
            if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS || timeSinceLastMove < 0.25f)
                return;

            // Acts on button release rather than press, so the press that opened this screen is
            // not taken as an answer.
            if(inputs.bJustReleased)
            {
                FakeButtonClick(noButton.Button);
                timeSinceLastPress = 0.0f;
            }
            else if(inputs.aJustReleased)
            {
                FakeButtonClick(yesButton.Button);
                timeSinceLastPress = 0.0f;
            }
        }

        public void SetInputs(Rewired.Player player, InputType inputType)
        {
            rewiredPlayer = player;
            inputTypeToUse = inputType;
        }

        /// <summary>
        /// PreviousScreen must be set before this runs, or it switches to that field's default
        /// value.
        /// </summary>
        public void OnBackToPreviousScreen()
        {
            manager.PlayCancelSound();
            manager.ChangeScreen(previousScreen);
        }

        public void OnGoBackToMenu()
        {
            manager.PlayAcceptSound();
            GameSetupInfo.Instance.results.exitReason = RaceResults.GameFinishReason.ExitThroughMenus;
            ((InGameUIManagerUUI)manager).GoBackToMenu();
        }
    }
}
