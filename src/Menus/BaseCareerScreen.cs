/*
 * Adds a career tutorial overlay to career menu screens. When fade-in finishes, the screen maps
 * its Type to a tutorial and shows it if the player has not yet seen it. Player input is ignored
 * while the overlay is open. When the overlay is dismissed, the tutorial is flagged as seen and
 * the user info is saved. The Y button clicks the help button, and OnShowHelpScreen reopens the
 * overlay whether or not it has been seen.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

using Shared;
using Shared.Menus;

namespace Menus
{
	public abstract class BaseCareerScreen : BaseMenuScreen
	{
		public UUIKeyButton helpButton;

		/// <summary>
		/// Count is the sentinel for "no tutorial for this screen"; ShowTutorialOverlayForScreen
		/// resets to it before mapping the screen type.
		/// </summary>
		protected CareerTutorialOverlay.TutorialType tutorialType = CareerTutorialOverlay.TutorialType.Count;
		protected bool inTutorialOverlay = false;

		public bool InTutorialOveraly		{ get { return inTutorialOverlay; } }

		protected override void FinishFadingIn()
		{
			base.FinishFadingIn();

			// Passing false shows the overlay only if this tutorial's seen flag is still false.
			ShowTutorialOverlayForScreen(false);
		}

		public override void DeactivateScreen()
		{
			base.DeactivateScreen();

			// Clears the flag so a screen deactivated with the overlay up does not start its next
			// activation with input blocked.
			inTutorialOverlay = false;
		}

		protected override void UpdateInputs()
		{
			// While the overlay is shown, the base input processing is skipped entirely.
			if (inTutorialOverlay) {  return;  }

			base.UpdateInputs();
		}

		protected override void UpdateScreenInputs()
		{
			// Debounce: nothing is read until both the press timer and the move timer have passed
			// their wait constants.
			if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS ||
			    timeSinceLastMove  < TIME_TO_WAIT_AFTER_MOVE)  {  return;  }

			if (inputs.yPressed) {
				FakeButtonClick (helpButton.Button);
				// Resetting the press timer stops a held Y from re-clicking the help button on the
				// following frames.
				timeSinceLastPress = 0f;
			}
		}

		public void ShowTutorialOverlayForScreen(bool forceShow)
		{
			inTutorialOverlay = false;
			tutorialType = CareerTutorialOverlay.TutorialType.Count;

			// Only the six career screens below get a tutorial; any other Type keeps Count, and
			// nothing is shown.
			switch (Type) {
			  case MenuScreenType.CareerMainMenuScreen:
				  tutorialType = CareerTutorialOverlay.TutorialType.WelcomeMessage;
				  break;

			  case MenuScreenType.CareerSelectCupScreen:
				  tutorialType = CareerTutorialOverlay.TutorialType.SelectCupTutorial;
				  break;

			  case MenuScreenType.CareerContinueCupScreen:
				  tutorialType = CareerTutorialOverlay.TutorialType.ContinueCupTutorial;
				  break;

			  case MenuScreenType.CareerGarageBuyCarScreen:
				  tutorialType = CareerTutorialOverlay.TutorialType.BuyCarTutorial;
				  break;

			  case MenuScreenType.CareerGarageBuyUpgradesScreen:
				  tutorialType = CareerTutorialOverlay.TutorialType.BuyUpgradesTutorial;
				  break;

			  case MenuScreenType.CareerGarageConfigureCarScreen:
				  tutorialType = CareerTutorialOverlay.TutorialType.ConfigCarTutorial;
				  break;
			}

			if (tutorialType != CareerTutorialOverlay.TutorialType.Count) {
				UserInfo userInfo = GameSetupInfo.Instance.UserInfo;
				// The seen flags are indexed by the enum value, e.g. BuyCarTutorial reads its own
				// slot; forceShow skips this check.
				if (forceShow || !userInfo.hintsState.careerTutorialNotificationsShown[(int)tutorialType]) {
					Manager.CareerTutorialOverlay.ShowTutorialOverlay(
						tutorialType, new CareerTutorialOverlay.TutorialClosedCallback(OnTutorialOverlayDismissed));

					inTutorialOverlay = true;
				}
			}
		}

		protected virtual void OnTutorialOverlayDismissed()
		{
			inTutorialOverlay = false;
			// Resetting the press timer keeps the input that closed the overlay from also acting
			// on the screen.
			timeSinceLastPress = 0f;

			// The range check excludes the Count sentinel, so only a real tutorial marks its flag
			// and triggers a save.
			if (tutorialType >= 0 &&
			    tutorialType < CareerTutorialOverlay.TutorialType.Count) {
				UserInfo userInfo = GameSetupInfo.Instance.UserInfo;
				userInfo.hintsState.careerTutorialNotificationsShown[(int)tutorialType] = true;
				BaseUserInfo.Save (userInfo, null);
			}
		}

		public void OnShowHelpScreen()
		{
			ShowTutorialOverlayForScreen(true);
		}
	}
}
