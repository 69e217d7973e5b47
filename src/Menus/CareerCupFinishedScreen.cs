/*
 * Shows the result of a finished cup. If events remain, it redirects to the continue-cup screen.
 * Otherwise it shows the player's final position and the standings, closes or unselects the cup
 * gizmo, and applies the cup rewards. The money and points gained are displayed and animated.
 * Going back saves and returns to the career main menu.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using Shared;

namespace Menus
{
	public class CareerCupFinishedScreen : BaseMenuScreen
	{
		public Button goBackButton;
		public Image posTexture;
		public Sprite[] numberTextures;
		public TextMeshProUGUI pointsLabel;
		public TextMeshProUGUI moneyLabel;

		public TextMeshProUGUI[] nameLabels;
		public TextMeshProUGUI[] pointLabels;

		private int	userFinalPos = -1;
		private MenuManagerUUI	menuMgr;
		private int 		cupGizmoIndex;
		private CupGizmo	cupGizmo = null;

		public override MenuScreenType Type			{ get { return MenuScreenType.CareerCupFinishedScreen; } }

		public override void ActivateScreen()
		{
			base.ActivateScreen();
			CupUserProgress userInfo = GameSetupInfo.Instance.UserInfo.careerInfo.currentCup;

			// Guard: while fewer than NumEventsPerCup events are done, the cup isn't finished and
			// the continue screen handles it.
			if (userInfo.currentEvent < STC2.CareerDefinition.NumEventsPerCup) {
				Manager.ChangeScreen(MenuScreenType.CareerContinueCupScreen);
				return;
			}

			cupGizmoIndex = userInfo.cupIndex;
			userFinalPos = userInfo.GetUserPosition();

			// The position returned by GetUserPosition directly indexes numberTextures, so the
			// array must cover every possible position.
			posTexture.sprite = numberTextures[userFinalPos];
			CareerContinueCupScreen.FillPlayersInCup(nameLabels, pointLabels);

			menuMgr = Manager;
			MenuBackground menuBg = menuMgr.MenuBg;
			// Initializes the background only if needed, before any camera or gizmo use below.
			if (!menuBg.Initialized) {
				menuBg.Init();
			}

			menuBg.ChangeCameraPosition(MenuBackground.BackgroundScene.CareerFinishedCup);
			menuMgr.careerInfoOverlay.gameObject.SetActive(true);

			cupGizmo = menuBg.cupGizmos[cupGizmoIndex];
			cupGizmo.transform.parent = menuBg.selectedCupGizmoPos;
			cupGizmo.transform.localPosition = new Vector3 (0f, 0f, 0f);
			cupGizmo.transform.localRotation = Quaternion.identity;
			// An open, opening or appearing gizmo is closed, and a selected idle one is
			// unselected; other states are left as they are.
			if (cupGizmo.CurrState == CupGizmo.State.Open || cupGizmo.CurrState == CupGizmo.State.Opening ||
				cupGizmo.CurrState == CupGizmo.State.AppearingOnTable)
			{
				cupGizmo.CloseGizmo(false);
			} else if (cupGizmo.CurrState == CupGizmo.State.IdleSelected) {
				cupGizmo.UnselectGizmo();
			}

			FillMoneyPointsAwards();
		}

		protected override void UpdateScreenInputs()
		{
			if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS ||
			    timeSinceLastMove  < TIME_TO_WAIT_AFTER_MOVE) {  return;  }

			if (inputs.backPressed || inputs.bJustReleased) {
				FakeButtonClick(goBackButton);
				timeSinceLastPress = 0f;
			}
		}

		protected override void FinishFadingIn()
		{
			base.FinishFadingIn();

			MenuBackground menuBg = Manager.MenuBg;
			if (menuBg.CurrScene != MenuBackground.BackgroundScene.CareerFinishedCup) {
				menuBg.ChangeCameraPosition(MenuBackground.BackgroundScene.CareerFinishedCup);
			}
		}

		protected override void FinishFadingOut()
		{
			base.FinishFadingOut();
			// Returns the gizmo to its initial spot on the background once this screen is gone.
			if (cupGizmoIndex >= 0) {
				Manager.MenuBg.ResetGizmoPositionToInitial(cupGizmoIndex);
			}
		}

		private void FillMoneyPointsAwards()
		{
			CareerUserInfo userInfo = GameSetupInfo.Instance.UserInfo.careerInfo;

			int	myMoney = userInfo.Money;
			int myPoints = userInfo.Points;

			// FinishCurrentCup applies the rewards; the shown amounts are after-minus-before, e.g.
			// money 1000 → 1500 shows 500.
			userInfo.FinishCurrentCup ();

			int newMoney = userInfo.Money;
			int newPoints = userInfo.Points;

			int userMoney = newMoney - myMoney;
			int userPoints = newPoints - myPoints;
			moneyLabel.text = userMoney.ToString ();
			pointsLabel.text = userPoints.ToString ();

			Manager.careerInfoOverlay.AnimateIncMoneyAndPoints(userMoney, userPoints);
		}

		public void OnGoBackToMenu()
		{
			UserInfo userInfo = GameSetupInfo.Instance.UserInfo;
			// Saves here so the rewards applied on activation persist.
			BaseUserInfo.Save(userInfo,null);

			MenuManagerUUI menuMgr = manager as MenuManagerUUI;
			menuMgr.PlayAcceptSound();
			menuMgr.ChangeScreen(MenuScreenType.CareerMainMenuScreen);
		}
	}
}
