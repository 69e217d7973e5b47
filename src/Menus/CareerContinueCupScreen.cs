/*
 * Shows the current cup's standings and lets the player browse its events before starting the next
 * one. On activation the cup gizmo is placed on the table, the current event is selected, and the
 * standings are filled. A coroutine then waits, moves the camera to the event, and highlights the
 * face of the event to play. The private State follows that sequence and decides when fade-in and
 * fade-out finish. Only the event the career data marks as current can be started; starting it
 * configures GameSetupInfo and hands off to car selection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using Shared;
using Shared.BulletTime;
using Shared.Maths;
using Shared.Menus;

using STC2;

namespace Menus
{
	public class CareerContinueCupScreen : BaseCareerScreen
	{
		/// <summary>
		/// Progresses OpeningGizmo → MovingCamera → Idle during activation, then ClosingGizmo when
		/// fading out and Closed once fade-out ends.
		/// </summary>
		private enum State
		{
			OpeningGizmo,
			MovingCamera,
			Idle,
			ClosingGizmo,
			Closed,
			Count
		}

		/// <summary>
		/// The coroutine waits this long twice: before the camera moves, and again after the
		/// transition starts.
		/// </summary>
		public float		timeToStartMovingCam = 1.0f;
		public float		initialCameraTransitionDuration = 1.5f;
		public float		cameraTransitionDuration = 0.5f;
		public InterpolationType camTransitionInterpType = InterpolationType.Smoothstep;

		public Button backButton;
		public Button nextButton;
		public Button abandonButton;

		public TextMeshProUGUI nextEventTypeNameLabel;
		public TextMeshProUGUI nextTrackNameLabel;
		public GameObject forcedCarPanel;
		public TextMeshProUGUI forcedCarNameLabel;

		public TextMeshProUGUI[] nameLabels;
		public TextMeshProUGUI[] pointLabels;

		/// <summary>
		/// Set from CurrentCupIndex on activation and back to -1 after fade-out.
		/// </summary>
		[SerializeField]
		private int					cupGizmoIndex = -1;
		private int					currentEventIndex = 0;
		private CupGizmo			cupGizmo = null;
		private CupDefinition 		cupDefinition = null;
		private CupEventDefinition	nextEvent = null;
		private HighlightObjectController	highlightCtrl;
		private State				state;

		public override MenuScreenType Type			{ get { return MenuScreenType.CareerContinueCupScreen; } }

		public override void ActivateScreen()
		{
			base.ActivateScreen();

			MenuManagerUUI	menuMgr = Manager;

			menuMgr.careerInfoOverlay.gameObject.SetActive(true);

			MenuBackground		menuBg = menuMgr.MenuBg;

			menuBg.ChangeCameraPosition(MenuBackground.BackgroundScene.CareerContinueCup);

			CareerUserInfo careerUserInfo = GameSetupInfo.Instance.UserInfo.careerInfo;

			cupGizmoIndex = careerUserInfo.CurrentCupIndex;

			// The same index selects both menuBg.cupGizmos here and CareerDefinition.cups in
			// SelectEvent, so both lists must share cup order.
			cupGizmo = menuBg.cupGizmos[cupGizmoIndex];

			cupGizmo.transform.parent = menuBg.selectedCupGizmoPos;
			cupGizmo.transform.localPosition = new Vector3 (0f, 0f, 0f);
			cupGizmo.transform.localRotation = Quaternion.identity;
			cupGizmo.AppearOnTable();

			highlightCtrl = menuBg.menuCamera.GetComponent<HighlightObjectController>();

			currentEventIndex = careerUserInfo.CurrentEventInCup;
			SelectEvent(currentEventIndex);

			FillPlayersInCup(nameLabels, pointLabels);

			StartCoroutine(OpenGizmoCoroutine());
		}

		public override void DeactivateScreen()
		{
			base.DeactivateScreen();

			if (highlightCtrl != null) {
				highlightCtrl.SelectedObj = null;
			}
		}

		protected override void UpdateFading()
		{
			if (FadingIn) {
				// Fade-in completes at whichever comes first: the coroutine reaching Idle or the
				// gizmo reporting Open.
				if (state == State.Idle ||
				    (cupGizmo != null && cupGizmo.CurrState == CupGizmo.State.Open)) {
					FinishFadingIn();
				}
			}

			if (FadingOut) {
				// Fade-out ends immediately if there is no gizmo or it isn't closing; otherwise at
				// 75% of the first closing duration, e.g. 2 s → 1.5 s.
				if (cupGizmo == null || cupGizmo.CurrState != CupGizmo.State.Closing ||
				    cupGizmo.StateTimer >= 0.75f * cupGizmo.closingDurations[0]) {
					FinishFadingOut();
				}
			}
		}

		protected override void FinishFadingIn()
		{
			base.FinishFadingIn();

			MenuBackground menuBg = Manager.MenuBg;
			if (menuBg.CurrScene != MenuBackground.BackgroundScene.CareerContinueCup) {
				menuBg.ChangeCameraPosition(MenuBackground.BackgroundScene.CareerContinueCup);
			}
		}

		protected override void StartFadingOut()
		{
			base.StartFadingOut();
			// The gizmo is told false only when heading to the abandon confirmation; every other
			// destination passes true.
			bool goMainMenu = Manager.NextScreen != MenuScreenType.CareerConfirmAbandonCupScreen;
			cupGizmo.CloseGizmo(goMainMenu);
			state = State.ClosingGizmo;
		}

		protected override void FinishFadingOut()
		{
			base.FinishFadingOut();
			cupGizmoIndex = -1;
			state = State.Closed;
		}

		protected override void UpdateScreenInputs()
		{
			if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS ||
			    timeSinceLastMove  < TIME_TO_WAIT_AFTER_MOVE) {  return;  }

			base.UpdateScreenInputs();

			if (inputs.backPressed || inputs.bJustReleased) {
				FakeButtonClick(backButton);
				timeSinceLastPress = 0f;
				return;
			}

			// Each action resets the press timer and returns, so at most one action fires per
			// debounce window.
			if (inputs.aPressed) {
				FakeButtonClick(nextButton);
				timeSinceLastPress = 0f;
				return;
			}

			if (inputs.xPressed) {
				FakeButtonClick(abandonButton);
				timeSinceLastPress = 0f;
				return;
			}

			// A stick tilt past ±0.5 steps one event; the press-timer reset turns a held stick
			// into discrete steps.
			if (inputs.leftStickHorizontal < -0.5f) {
				SelectPrevEvent();
				timeSinceLastPress = 0f;
				return;
			}
				
			if (inputs.leftStickHorizontal > 0.5f) {
				SelectNextEvent();
				timeSinceLastPress = 0f;
				return;
			}
		}

		/// <summary>
		/// Static so the cup-finished screen can reuse it. Player i in points order goes to label
		/// i, so both arrays need at least as many entries as there are players.
		/// </summary>
		public static void FillPlayersInCup(TextMeshProUGUI[] nameLabels, TextMeshProUGUI[] pointLabels)
		{
			CupUserProgress userInfo = GameSetupInfo.Instance.UserInfo.careerInfo.currentCup;
			List<CupUserProgress.PlayerInfo> players = userInfo.GetPlayersSortedByPoints();

			for (int i = 0; i < players.Count; ++i) {
				CupUserProgress.PlayerInfo player = players[i];
				string name = player.name;
				int points = player.Points;
				nameLabels[i].text = name;
				pointLabels[i].text = points.ToString();
			}
		}

		private void SelectPrevEvent()
		{
			// Clamped at 0, e.g. index 0 stays 0 rather than wrapping.
			currentEventIndex = Mathf.Max(currentEventIndex-1, 0);
			SelectEvent(currentEventIndex);
		}

		private void SelectNextEvent()
		{
			// The upper bound is fixed at 3, not read from the cup's Events count, e.g. index 3
			// stays 3.
			currentEventIndex = Mathf.Min(currentEventIndex+1, 3);
			SelectEvent(currentEventIndex);
		}

		private void SelectEvent(int index)
		{
			currentEventIndex = index;

			CareerDefinition def = CareerDefinition.Instance;
			// Re-read on every selection from cupGizmoIndex, so ActivateScreen must set that index
			// before the first call.
			cupDefinition = def.cups[cupGizmoIndex];
			nextEvent = cupDefinition.Events[currentEventIndex];

			nextEventTypeNameLabel.text = nextEvent.NextEventTypeLocalized;
			nextTrackNameLabel.text = nextEvent.NextTrackNameLocalized;

			VehicleInfo forcedCarInfo = nextEvent.ForcedVehicleInfo;
			bool useForcedCar = forcedCarInfo != null;
			forcedCarPanel.SetActive(useForcedCar);

			if (useForcedCar) {
				forcedCarNameLabel.text = forcedCarInfo.LocalizedName;
			}

			// During OpeningGizmo the coroutine performs the initial camera move itself, so it is
			// skipped here.
			if (state != State.OpeningGizmo) {
				MenuBackground menuBg = Manager.MenuBg;
				menuBg.TransitionCameraToPosition(menuBg.careerContinueCupEventPositions[currentEventIndex],
					cameraTransitionDuration, camTransitionInterpType);
			}
		}

		private void ConfigGameSetupInfo()
		{
			GameSetupInfo gameSetup = GameSetupInfo.Instance;
			gameSetup.levelName = nextEvent.levelName;
			gameSetup.eventSetup.eventType = nextEvent.eventType;

			// In career mode, force Default Number of Laps and Medium Difficulty.
			gameSetup.eventSetup.numLaps = NumLapsType.Default;
			gameSetup.eventSetup.difficulty = DifficultyType.Medium;

			// Restricts the player's car choice to the cars this cup allows.
			gameSetup.eventSetup.validCars = cupDefinition.validCars;
			// Must run before players[0] is read below.
			gameSetup.CreatePlayersForEvent();

			PlayerSetupInfo playerSetup = gameSetup.players[0];
			playerSetup.index = 0;
			playerSetup.inputType = gameSetup.DefaultInputType;

			// If the event has a forced car, set it as the player vehicle
			VehicleInfo forcedCarInfo = nextEvent.ForcedVehicleInfo;
			// A forced car replaces the player's vehicle with its first paintjob and no upgrades.
			if (forcedCarInfo != null) {
				playerSetup.vehicleInfo.vehicleId = forcedCarInfo.id;
				playerSetup.vehicleInfo.paintjobId = forcedCarInfo.paintjobs[0].name;
				playerSetup.vehicleInfo.upgradesInfo = null;
			}
		}

		public void OnSelectCar()
		{
			CareerUserInfo userInfo = GameSetupInfo.Instance.UserInfo.careerInfo;
			int eventToPlayIndex = userInfo.CurrentEventInCup;
			// If the player is browsing another event, the first press only snaps the view back to
			// the playable event; a second press starts it.
			if (currentEventIndex == eventToPlayIndex) {
				ConfigGameSetupInfo();

				MenuManagerUUI menuMgr = manager as MenuManagerUUI;
				menuMgr.PlayAcceptSound();

				menuMgr.CareerModeSelectCar();
			} else {
				SelectEvent(eventToPlayIndex);
			}
		}

		public void OnGoBack()
		{
			MenuManagerUUI menuMgr = manager as MenuManagerUUI;
			menuMgr.PlayCancelSound();

			menuMgr.ChangeScreen(MenuScreenType.CareerMainMenuScreen);
		}

		public void OnAbandonCup()
		{
			MenuManagerUUI menuMgr = manager as MenuManagerUUI;
			menuMgr.PlayCancelSound();

			menuMgr.ChangeScreen(MenuScreenType.CareerConfirmAbandonCupScreen);
		}

		private IEnumerator OpenGizmoCoroutine()
		{
			state = State.OpeningGizmo;
			yield return new WaitForSeconds(timeToStartMovingCam);

			state = State.MovingCamera;
			MenuBackground menuBg = Manager.MenuBg;
			menuBg.TransitionCameraToPosition(menuBg.careerContinueCupEventPositions[currentEventIndex],
				initialCameraTransitionDuration, camTransitionInterpType);
			// This second wait uses timeToStartMovingCam rather than
			// initialCameraTransitionDuration, so Idle need not coincide with the camera arriving.
			yield return new WaitForSeconds(timeToStartMovingCam);

			state = State.Idle;
			int eventToPlayIndex = GameSetupInfo.Instance.UserInfo.careerInfo.CurrentEventInCup;
			if (highlightCtrl) {
				// Highlights the face of the event to play, which can differ from the browsed
				// event.
				highlightCtrl.SelectedObj = cupGizmo.Faces[eventToPlayIndex].gameObject;
			}
		}
	}
}
