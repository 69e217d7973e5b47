/*
 * Confirmation dialog for abandoning the current cup. Back or B cancels and returns to the
 * continue-cup screen. A confirms: it resets the cup's gizmo and progress, saves, and returns to
 * the career main menu.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

using Shared;

namespace Menus
{
	public class CareerConfirmAbandonCupScreen : BaseMenuScreen
	{
		public Button confirmButton;
		public Button cancelButton;

		public override MenuScreenType Type			{ get { return MenuScreenType.CareerConfirmAbandonCupScreen; } }

		public override void ActivateScreen()
		{
			base.ActivateScreen();
		}

		protected override void UpdateScreenInputs()
		{
			if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS ||
			    timeSinceLastMove < TIME_TO_WAIT_AFTER_MOVE) {  return;  }

			// Cancel is checked first, so if cancel and A arrive in the same frame, cancel wins.
			if (inputs.backPressed || inputs.bJustReleased) {
				FakeButtonClick(cancelButton);
				timeSinceLastPress = 0f;
				return;
			}

			if (inputs.aJustReleased) {
				FakeButtonClick(confirmButton);
				timeSinceLastPress = 0f;
				return;
			}
		}

		public void OnGoBackToCup()
		{
			MenuManagerUUI menuMgr = manager as MenuManagerUUI;
			menuMgr.PlayCancelSound();

			menuMgr.ChangeScreen(MenuScreenType.CareerContinueCupScreen);
		}

		public void OnAbandonCup()
		{
			UserInfo	userInfo = GameSetupInfo.Instance.UserInfo;
			MenuManagerUUI	menuMgr = manager as MenuManagerUUI;
			CareerUserInfo	careerInfo = userInfo.careerInfo;

			// The gizmo index is read from the career info before the cup progress is cleared.
			menuMgr.MenuBg.ResetGizmoPositionToInitial(careerInfo.CurrentCupIndex);
			careerInfo.currentCup.Reset();

			// Saving right away makes the abandonment persist.
			BaseUserInfo.Save(userInfo,null);

			menuMgr.PlayAcceptSound();
			menuMgr.ChangeScreen(MenuScreenType.CareerMainMenuScreen);
		}
	}
}
