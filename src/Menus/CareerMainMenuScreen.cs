/*
 * Drives the career hub screen. On activation it labels the cup button as continue or select,
 * depending on whether a cup is in progress, and shows the career overlay. It also moves the
 * background camera and dresses the background car with the current vehicle and paintjob. It can
 * redirect to the cup-finished screen when the stored cup has reached event 4. After fading in, or
 * after the tutorial overlay closes, it sends a player with no vehicle to the buy-car screen,
 * while gamepad back and the button handlers route to the main menu, garage, cup selection or cup
 * continuation.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using Shared.Menus;

namespace Menus
{
	public class CareerMainMenuScreen : BaseCareerScreen
	{
		public Button selectCupButton;

		public Image cupsNewUnlocksIcon;
		public Image garageNewUnlocksIcon;
		
		TextMeshProUGUI selectCupButtonLabel;

		public override MenuScreenType Type { get { return MenuScreenType.CareerMainMenuScreen; } }
		
		public override void ActivateScreen()
		{
			base.ActivateScreen();

			// The label is looked up again on every activation, taking the first text component
			// found under the button.
			selectCupButtonLabel = selectCupButton.GetComponentInChildren<TextMeshProUGUI>();

			// MustContinueCup reads the saved cup index, so an index of 0 or more shows the
			// continue text and any negative index shows the select text.
			if ( MustContinueCup() )
			{
				selectCupButtonLabel.text = LocalizationManager.Get("CONTINUE_CUP");
			}
			else
			{
				selectCupButtonLabel.text = LocalizationManager.Get("SELECT_CUP");
			}

			var manager = Manager;
			
			manager.careerInfoOverlay.gameObject.SetActive(true);

			var background = manager.MenuBg;
			// FinishFadingIn checks this again and repositions the camera if the background
			// reports a different scene by then.
			background.ChangeCameraPosition(MenuBackground.BackgroundScene.CareerMainMenu);

			var userInfo = GameSetupInfo.Instance.UserInfo.careerInfo;
			var garageInfo = userInfo.garageInfo;
			var lastVehicle = garageInfo.CurrentVehicle;

			if (lastVehicle != null)
			{
				var paintjobIndex = garageInfo.CurrentPainjobIndex;
				// The stored paintjob index selects from the current vehicle's own paintjob list,
				// so it must be within that list's bounds.
				var paintjob = lastVehicle.paintjobs[paintjobIndex];
				background.SetCareerCarPaintjob(lastVehicle, paintjob);

				var cupInfo = userInfo.currentCup;

				// If the last cup was already completed,
				// go to the Cup Finished screen instead of Continue Cup screen.
				// (This shouldn't happen in practice, but you never know).
				bool cupWasCompleted = cupInfo.cupIndex >= 0 && cupInfo.currentEvent >= 4;
				// Both parts must hold: a cup at index 2 with currentEvent 4 redirects, while the
				// same cup with currentEvent 3 stays here. ChangeScreen does not return from this
				// method, so the unlock icons below are still set.
				if (cupWasCompleted)
				{
					Manager.ChangeScreen(MenuScreenType.CareerCupFinishedScreen);
				}
			}

			// Show unlocks icons
			var unlocks = userInfo.unlocksInfo;

			// The cup badge stays hidden while a cup is in progress, because the button then
			// continues that cup instead of opening cup selection. The garage badge lights for
			// either a recently unlocked car or a recently unlocked paintjob as judged against the
			// garage info.
			var showCupsUnlocked = !MustContinueCup() && unlocks.IsAnyCupRecentlyUnlocked();
			var showGarageUnlocked = unlocks.IsAnyCarRecentlyUnlocked() || unlocks.IsAnyPaintjobInGarageRecentlyUnlocked(userInfo.garageInfo);

			cupsNewUnlocksIcon.gameObject.SetActive(showCupsUnlocked);
			garageNewUnlocksIcon.gameObject.SetActive(showGarageUnlocked);
		}

		protected override void FinishFadingIn()
		{
			base.FinishFadingIn();

			// Ensure that the camera is in the starting position for this screen
			var background = Manager.MenuBg;
			if (background.CurrScene != MenuBackground.BackgroundScene.CareerMainMenu)
			{
				background.ChangeCameraPosition(MenuBackground.BackgroundScene.CareerMainMenu);
			}

			// Skipped while the tutorial overlay is up; OnTutorialOverlayDismissed repeats the
			// same vehicle check once it closes, so a player without a car still reaches the
			// buy-car screen.
			if ( !inTutorialOverlay && GameSetupInfo.Instance.UserInfo.careerInfo.garageInfo.CurrentVehicle == null )
			{
				// Enter to buy car screen automatically
				Manager.ChangeScreen(MenuScreenType.CareerGarageBuyCarScreen);
			}
		}

		protected override void UpdateScreenInputs()
		{
			// Input is ignored until both the post-press cooldown and 0.25 seconds since the last
			// move have elapsed, so a press carried over from the previous screen does not act
			// here at once.
			if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS || timeSinceLastMove < 0.25f)
			{
				return;
			}

			base.UpdateScreenInputs();

			if (inputs.backPressed || inputs.bJustReleased)
			{
				GoBackToMenu();
				// Restarting the press timer re-arms the cooldown checked at the top.
				timeSinceLastPress = 0;
			}
		}

		bool MustContinueCup()
		{
			var cupIndex = GameSetupInfo.Instance.UserInfo.careerInfo.CurrentCupIndex;

			// A negative index means no cup is in progress.
			return cupIndex >= 0;
		}
		
		// UI Event Delegate
		public void OnGoToGarage()
		{
			var menuManager = manager as MenuManagerUUI;

			menuManager.PlayAcceptSound();
			menuManager.ChangeScreen(MenuScreenType.CareerGarageMenuScreen);
		}

		// UI Event Delegate
		public void OnGoToSelectCupContinueCup()
		{
			var menuManager = manager as MenuManagerUUI;

			menuManager.PlayAcceptSound();

			// This is the same test used for the label in ActivateScreen, so the button goes where
			// its text says.
			if (MustContinueCup())
			{
				menuManager.ChangeScreen(MenuScreenType.CareerContinueCupScreen);
			}
			else
			{
				menuManager.ChangeScreen(MenuScreenType.CareerSelectCupScreen);
			}
		}

		// UI Event Delegate
		public void GoBackToMenu()
		{
			var menuManager = manager as MenuManagerUUI;

			menuManager.PlayCancelSound();
			menuManager.ChangeScreen(MenuScreenType.MainMenu);
		}

		protected override void OnTutorialOverlayDismissed()
		{
			base.OnTutorialOverlayDismissed();

			if ( GameSetupInfo.Instance.UserInfo.careerInfo.garageInfo.CurrentVehicle == null )
			{
				Manager.ChangeScreen(MenuScreenType.CareerGarageBuyCarScreen);
			}
		}
	}
}
