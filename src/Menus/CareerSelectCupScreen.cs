/*
 * Lets the player browse cups in a selection widget and start one. ActivateScreen subscribes to
 * the widget's change event and DeactivateScreen unsubscribes, so the handler is attached only
 * while the screen is active. Each change moves the camera to the chosen cup, shows a
 * recently-unlocked badge when it applies, and enables the select button only for an available
 * cup. ScreenUpdate waits for the background's opening camera move to end and then focuses the
 * camera on the selected cup once. Starting a cup records it in the career info, saves, and opens
 * the continue-cup screen.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

using Shared;
using Shared.Maths;

namespace Menus
{
	public class CareerSelectCupScreen : BaseCareerScreen
	{
		public Button backButton;
		public Button selectCupButton;
		public CupSelectionWidget cupSelection;

		public Image recentlyUnlockedCupIcon;

		/// <summary>
		/// Offset from the cup to the camera, given in the select-cup camera anchor's local axes.
		/// The default places the camera 25 units along the anchor's backward direction.
		/// </summary>
		public Vector3 camCupOffset = new Vector3(0, 0, -25);
		/// <summary>
		/// World-space offset from the cup's position to the point the camera looks at.
		/// </summary>
		public Vector3 camTargetOffset = new Vector3(0, 0, 0);

		public float camTransitionDuration = 1.0f;
		public InterpolationType camTransitionInterpType = InterpolationType.SmoothStep3;

		/// <summary>
		/// Set once a cup-focus transition has started, which stops ScreenUpdate from retriggering
		/// it every frame; cleared on each activation.
		/// </summary>
		bool cameraFocusingCup;

		public override MenuScreenType Type { get { return MenuScreenType.CareerSelectCupScreen; } }

		protected override void Init()
		{
			base.Init();

			// Init cup selection widget
			cupSelection.Init();
		}

		public override void ActivateScreen()
		{
			base.ActivateScreen();

			cameraFocusingCup = false;
			recentlyUnlockedCupIcon.gameObject.SetActive(false);

			cupSelection.ActivateWidget();
			// Paired with the unsubscribe in DeactivateScreen; without that pairing, repeated
			// activations would stack multiple copies of the handler.
			cupSelection.CupSelectionChanged += OnCupSelectionChanged;

			var manager = Manager;

			manager.careerInfoOverlay.gameObject.SetActive(true);

			var background = manager.MenuBg;
			background.ChangeCameraPosition(MenuBackground.BackgroundScene.CareerSelectCup);
		}

		public override void DeactivateScreen()
		{
			base.DeactivateScreen();

			cupSelection.CupSelectionChanged -= OnCupSelectionChanged;
			cupSelection.DeactivateWidget();
		}

		protected override void UpdateScreenInputs()
		{
			if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS || timeSinceLastMove < 0.25f)
			{
				return;
			}

			base.UpdateScreenInputs();

			// Back is checked before A, so back wins if both arrive in one frame. Both act by
			// passing the matching on-screen button to FakeButtonClick.
			if (inputs.backPressed || inputs.bJustReleased)
			{
				FakeButtonClick(backButton);
				timeSinceLastPress = 0;
			}
			else if (inputs.aPressed)
			{
				FakeButtonClick(selectCupButton);
				timeSinceLastPress = 0;
			}
		}

		protected override void ScreenUpdate()
		{
			if (cameraFocusingCup)
			{
				return;
			}

			// If the camera finished transition, keep it focused on the selected cup
			if (!Manager.MenuBg.IsCameraTransitioning)
			{
				MoveCameraToSelectedCup();
			}
		}

		public void MoveCameraToSelectedCup()
		{
			var menuBg = Manager.MenuBg;

			var camPosTransform = menuBg.careerSelectCupCamPos;
			var menuCam = menuBg.menuCamera;

			var cupGizmo = cupSelection.SelectedCupGizmo;

			Vector3 cupPosition = cupGizmo.transform.position;
			// Example: a cup at (10, 0, 0) with an anchor facing world +Z and the default offsets
			// gives a camera at (10, 0, -25) looking straight at the cup.
			Vector3 camPosition = cupPosition + camPosTransform.TransformDirection(camCupOffset);
			Vector3 targetPosition = cupPosition + camTargetOffset;

			Vector3 lookDir = targetPosition - camPosition;
			Quaternion camRot = Quaternion.LookRotation(lookDir, Vector3.up);

			// The transition starts from wherever the camera is now, taking camTransitionDuration
			// seconds with the configured interpolation.
			menuBg.TransitionCameraToPosition(camPosition, camRot, camTransitionDuration, camTransitionInterpType);
			cameraFocusingCup = true;
		}

		// UI Event Delegate
		public void OnSelectCup()
		{
			// Does nothing when the widget reports the cup unavailable; the same flag drives the
			// select button's interactable state in OnCupSelectionChanged.
			if ( !cupSelection.IsCupAvailable )
				return;

			var userInfo = GameSetupInfo.Instance.UserInfo;
			userInfo.careerInfo.currentCup.StartNewCup(cupSelection.SelectedIndex);
			// The new cup is saved before the screen changes.
			userInfo.Save();

			var menuManager = manager as MenuManagerUUI;
			menuManager.PlayAcceptSound();
			menuManager.ChangeScreen(MenuScreenType.CareerContinueCupScreen);
		}

		// UI Event Delegate
		public void OnGoBackToMenu()
		{
			var menuManager = manager as MenuManagerUUI;

			menuManager.PlayCancelSound();
			menuManager.ChangeScreen(MenuScreenType.CareerMainMenuScreen);
		}

		void OnCupSelectionChanged( CupSelectionWidget widget )
		{
			// Move the camera
			MoveCameraToSelectedCup();

			// Show recently unlocked icon?
			int cupIndex = widget.SelectedIndex;
			var userInfo = GameSetupInfo.Instance.UserInfo;
			
			var unlocks = userInfo.careerInfo.unlocksInfo;
			
			var cupUnlockState = unlocks.IsCupUnlocked(cupIndex);
			
			// The badge is shown for this selection, and the cup is marked as viewed in the same
			// step.
			if ( cupUnlockState == UnlockState.RecentlyUnlocked )
			{
				recentlyUnlockedCupIcon.gameObject.SetActive(true);
				unlocks.MarkUnlockedCupAsViewed(cupIndex);
			}
			else
			{
				recentlyUnlockedCupIcon.gameObject.SetActive(false);
			}

			// Set button state
			selectCupButton.interactable = widget.IsCupAvailable;
		}
	}
}
