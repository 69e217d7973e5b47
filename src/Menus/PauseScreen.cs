/*
 * Pause menu. It shows keyboard or controller help depending on the default input type. Leaving
 * through resume sets a flag so the race resumes only after the fade-out ends. Choosing the menus
 * clears that flag and opens the confirm-exit screen, passing this screen's type so "no" returns
 * here with the race still paused.
 */
using UnityEngine;
using UnityEngine.UI;

using Shared;

namespace Menus
{
    public class PauseScreen : BaseInGameScreen
    {
        public override InGameScreenType Type { get { return InGameScreenType.PauseScreen; } }

        public GameObject keyboardControls;
        public GameObject controllerControls;

        private bool resumeWhenFinishFadingOut;

        public override void ActivateScreen()
        {
            base.ActivateScreen();

            if (GameSetupInfo.Instance.DefaultInputType == Shared.Inputs.InputType.Keyboard)
            {
                keyboardControls.SetActive(true);
                controllerControls.SetActive(false);
            }
            else
            {
                keyboardControls.SetActive(false);
                controllerControls.SetActive(true);
            }
        }

        protected override void FinishFadingOut()
        {
            // Resuming is deferred until the fade-out ends.
            base.FinishFadingOut();

            if(resumeWhenFinishFadingOut)
            {
                ObjectTracker.GetObject<RaceManager>().ResumeGame();
            }
        }

        protected override void UpdateScreenInputs()
        {
            if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS || timeSinceLastMove < 0.25f)
                return;

            // Releasing B acts like the resume button.
            if(inputs.bJustReleased)
            {
                OnResume();
                timeSinceLastPress = 0.0f;
            }
        }

        public void OnResume()
        {
            resumeWhenFinishFadingOut = true;
            ((InGameUIManagerUUI)manager).ChangeScreen(InGameScreenType.Invalid);
        }

        public void OnGoBackToMenus()
        {
            resumeWhenFinishFadingOut = false;
            ((InGameUIManagerUUI)manager).GoToConfirmExitScreen(Type);
        }
    }
}
