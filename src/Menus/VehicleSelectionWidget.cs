/*
 * Per-player vehicle picker for a single race. Init takes the player's input source and allowed
 * class mask, builds the list of allowed vehicles, restores the user's default paintjob and shows
 * the car in the menu background. Each frame, gamepad input is polled after a cooldown. While
 * choosing, directions and the X and Y buttons become clicks on the on-screen buttons through the
 * parent menu screen, A locks the choice and B or back cancels; while locked, only B unlocks. The
 * stats panel slides between its start position and hiddenStatsPos, and ConfigurePlayerSetupInfo
 * writes the final choice into a player setup.
 */
using System;
using System.Collections.Generic;
using Shared;
using Shared.Inputs;
using Shared.Maths;
using Shared.Menus;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Menus
{
	public class VehicleSelectionWidget : MonoBehaviour
	{
		public enum State
		{
			NotEnabled,
			Choosing,
			Selected,
			Count
		}

		public enum StatsState
		{
			Visible,
			FadingOut,
			Hidden,
			FadingIn,
			Count
		}

		public int playerIndex;
		public UUIKeyButton paintjobButton;
		public UUIKeyButton hideStatsButton;
		public Button leftButton;
		public Button rightButton;
		public TextMeshProUGUI carNameLabel;
		public TextMeshProUGUI hideStatsButtonLabel;

		public VehicleStatsWidget statsWidget;
		public Vector3 hiddenStatsPos = new Vector3(-800, 650, 0);
		public float statsFadeTime = 0.75f;
		public InterpolationType statsInterpType = InterpolationType.SmoothStep;

		public float minTimeToChangeCars = 0.25f;

		/// <summary>
		/// NotEnabled until Init is called; cancelling returns here, and no input is handled in
		/// this state.
		/// </summary>
		private State state = State.NotEnabled;
		public State CurrState
		{
			get { return state; }
			set
			{
				state = value;
			}
		}

		private float inputsTimer = 0;
		private BaseMenuScreen screen;
		private InputType inputType;
		private Rewired.Player rewiredPlayer;
		private GamepadInputs inputs = new GamepadInputs();

		private MenuBackground menuBg;
		private List<VehicleInfo> allowedVehicles;
		private int vehicleIndex;
		private int paintjobIndex;
		private VehicleClass allowedClasses = VehicleClass.AllCategories;

		private StatsState statsState = StatsState.Visible;
		private float statsTimer = 0;
		private Vector3 statsDefaultPos = new Vector3(-200, 650, 0.0F);

		public VehicleClass AllowedVehicleClasses
		{
			get { return allowedClasses; }
		}

		public VehicleInfo SelectedVehicle
		{
			get
			{
				// Returns null for a missing or empty list, and clamps vehicleIndex into range,
				// writing the clamped value back: with 3 vehicles, an index of 5 becomes 2.
				if (allowedVehicles == null ||
					allowedVehicles.Count == 0)
					return null;
				if (vehicleIndex < 0)
					vehicleIndex = 0;
				else if (vehicleIndex >= allowedVehicles.Count)
					vehicleIndex = allowedVehicles.Count - 1;
				return allowedVehicles[vehicleIndex];
			}
		}

		private void Start()
		{
			screen = GetComponentInParent<BaseMenuScreen>();
			// Captured here so the slide animation returns the panel to where it was laid out.
			statsDefaultPos = statsWidget.transform.localPosition;
		}

		private void Update()
		{
			// Update timer
			float dt = Time.deltaTime;

			// Update widget
			UpdateInputs(dt);
			this.UpdateStatsPos(dt);
		}

		public delegate void VehicleSelectionWidgetDelegate(VehicleSelectionWidget widget);
		public event VehicleSelectionWidgetDelegate UserCancelsSelection;
		public event VehicleSelectionWidgetDelegate VehicleSelectionLocked;
		public void Init(InputType inputType, Rewired.Player rewiredPlayer, VehicleClass allowedClasses)
		{
			this.inputType = inputType;
			this.rewiredPlayer = rewiredPlayer;
			this.state = State.Choosing;
			// Restarting the cooldown means input is ignored for minTimeToChangeCars seconds after
			// Init.
			this.inputsTimer = 0;

			this.paintjobButton.forceInputType = inputType;
			this.paintjobButton.UpdateKeySprite();

			VehicleManager vehicleMgr = VehicleManager.Instance;
			paintjobIndex = 0;
			this.allowedClasses = allowedClasses;
			this.allowedVehicles = vehicleMgr.GetAllVehiclesOfClassMask(allowedClasses);
			// vehicleIndex is not reset here, so a previous index is kept, clamped to the new
			// list.
			VehicleInfo vehicleInfo = SelectedVehicle;
			this.statsWidget.SetVehicleStats(vehicleInfo.stats);
			if (!VehicleManager.IsClassAllowed(vehicleInfo.vehicleClass, allowedClasses))
				vehicleIndex = 0;

			// Choose user default paintjob
			string defPaintjobName = GameSetupInfo.Instance.UserInfo.vehiclePrefs.
				GetDefaultPaintjobForVehicleSingleRace(vehicleInfo.id);
			// FindIndex gives -1 when no paintjob has the stored name, which leaves paintjobIndex
			// at 0.
			int defaultPJIndex = Array.FindIndex(vehicleInfo.paintjobs, p => p.name == defPaintjobName);
			if (defaultPJIndex >= 0 &&
				defaultPJIndex < vehicleInfo.paintjobs.Length)
				this.paintjobIndex = defaultPJIndex;

			menuBg = ObjectTracker.GetObject<MenuBackground>();
			menuBg.SetCarForPlayerInSingleRace(playerIndex, vehicleInfo);
			menuBg.SetCarPaintjobForPlayerInSingleRace(playerIndex, vehicleInfo, paintjobIndex);

			carNameLabel.text = vehicleInfo.LocalizedName;
		}

		private void UpdateInputs(float dt)
		{
			inputsTimer += dt;

			// Inputs are not polled at all during the cooldown. The timer only resets when an
			// action fires, so a held direction steps once every minTimeToChangeCars seconds.
			if (inputsTimer < minTimeToChangeCars)
				return;

			if (rewiredPlayer != null)
				inputs.Update(rewiredPlayer);
			else
				inputs.Update(inputType);

			if (state == State.Choosing)
			{
				// The else-if chain handles one action per poll, in the order left, right, A, B or
				// back, X, Y.
				if (inputs.leftStickHorizontal < -0.5f || inputs.dpadLeft)
				{
					inputsTimer = 0;
					this.screen.FakeButtonClick(leftButton);
				}
				else if (inputs.leftStickHorizontal > 0.5f || inputs.dpadRight)
				{
					inputsTimer = 0;
					this.screen.FakeButtonClick(rightButton);
				}
				else if (inputs.aPressed)
				{
					inputsTimer = 0;
					LockVehicleSelection();
				}
				else if (inputs.bPressed || inputs.backPressed)
				{
					inputsTimer = 0;
					// Removing the car from the background and raising UserCancelsSelection leaves
					// the widget idle until Init is called again.
					state = State.NotEnabled;
					menuBg.SetCarForPlayerInSingleRace(playerIndex, null);
					if (UserCancelsSelection != null)
						UserCancelsSelection(this);
				}
				else if (inputs.xPressed)
				{
					inputsTimer = 0;
					this.screen.FakeButtonClick(paintjobButton.Button);
				}
				else if (inputs.yPressed)
				{
					inputsTimer = 0;
					this.screen.FakeButtonClick(this.hideStatsButton.Button);
				}
			}
			else if (state == State.Selected)
			{
				if (inputs.bPressed)
				{
					inputsTimer = 0;
					this.UnlockVehicleSelection();
				}
			}
		}

		public void ConfigurePlayerSetupInfo(PlayerSetupInfo playerInfo)
		{
			playerInfo.inputType = inputType;
			playerInfo.rewiredPlayer = rewiredPlayer;
			// Only player index 0 takes the user's profile name; every other index is labelled
			// Player 2.
			if (playerIndex == 0)
				playerInfo.name = GameSetupInfo.Instance.userInfo.PlayerName;
			else
				playerInfo.name = "Player 2";
			VehicleInfo vehicleInfo = SelectedVehicle;
			playerInfo.vehicleInfo = new VehicleSetupInfo();
			playerInfo.vehicleInfo.vehicleId = vehicleInfo.id;
			// The paintjob is stored by name, read from the current paintjobIndex.
			playerInfo.vehicleInfo.paintjobId = vehicleInfo.paintjobs[this.paintjobIndex].name;
		}

		private void UpdateStatsPos(float dt)
		{
			// The timer keeps counting in Visible and Hidden, where nothing moves; OnShowHideStats
			// folds the large value back to zero.
			statsTimer += dt;
			switch (this.statsState)
			{
				case StatsState.FadingOut:
				{
					float t = Mathf.Clamp01(statsTimer / statsFadeTime);
					t = BasicInterpolation.Interpolate(statsInterpType, t);
					// With statsFadeTime 0.75 and a timer of 0.375, the raw t is 0.5 before easing
					// is applied.
					Vector3 newPos = Vector3.Lerp(this.statsDefaultPos, this.hiddenStatsPos, t);
					this.statsWidget.transform.localPosition = newPos;
					if (statsTimer >= statsFadeTime)
						this.statsState = StatsState.Hidden;
					break;
				}
				case StatsState.FadingIn:
				{
					float t = Mathf.Clamp01(statsTimer / statsFadeTime);
					t = BasicInterpolation.Interpolate(statsInterpType, t);
					Vector3 newPos = Vector3.Lerp(this.hiddenStatsPos, this.statsDefaultPos, t);
					this.statsWidget.transform.localPosition = newPos;
					if (statsTimer >= statsFadeTime)
						this.statsState = StatsState.Visible;
					break;
				}
			}
		}

		private void LockVehicleSelection()
		{
			// Listeners run before the buttons are disabled. While locked, the buttons are not
			// interactable and the input loop reacts only to B.
			state = State.Selected;
			if (VehicleSelectionLocked != null)
				VehicleSelectionLocked(this);
			
			// Disable buttons
			this.leftButton.interactable = false;
			this.rightButton.interactable = false;
			this.paintjobButton.Button.interactable = false;
			this.hideStatsButton.Button.interactable = false;
		}

		private void UnlockVehicleSelection()
		{
			state = State.Choosing;
			
			// Enable buttons
			this.leftButton.interactable = true;
			this.rightButton.interactable = true;
			this.paintjobButton.Button.interactable = true;
			this.hideStatsButton.Button.interactable = true;
		}

		public void OnPrevVehicle()
		{
			// Wraps backwards: with 4 vehicles, index 0 goes to 3.
			if (vehicleIndex > 0)
			{
				vehicleIndex--;
			}
			else
			{
				vehicleIndex = allowedVehicles.Count - 1;
			}
			// Falls back to paintjob 0 unless the user has a stored default for the new vehicle.
			paintjobIndex = 0;

			VehicleInfo vehicleInfo = allowedVehicles[vehicleIndex];
			// Choose user default paintjob
			var userInfo = GameSetupInfo.Instance.UserInfo;
			string defPaintjobName = userInfo.vehiclePrefs.GetDefaultPaintjobForVehicleSingleRace(vehicleInfo.id);
			int defaultPJIndex = Array.FindIndex(vehicleInfo.paintjobs, p => p.name == defPaintjobName);
			if (defaultPJIndex >= 0 &&
				defaultPJIndex < vehicleInfo.paintjobs.Length)
				this.paintjobIndex = defaultPJIndex;

			menuBg.SetCarForPlayerInSingleRace(playerIndex, vehicleInfo);
			menuBg.SetCarPaintjobForPlayerInSingleRace(playerIndex, vehicleInfo, paintjobIndex);
			carNameLabel.text = vehicleInfo.LocalizedName;
			statsWidget.SetVehicleStats(vehicleInfo.stats);
		}

		public void OnNextVehicle()
		{
			// Wraps forward with modulo: with 4 vehicles, index 3 goes to 0. The list must not be
			// empty.
			vehicleIndex = (vehicleIndex + 1) % allowedVehicles.Count;
			paintjobIndex = 0;

			VehicleInfo vehicleInfo = allowedVehicles[vehicleIndex];
			// Choose user default paintjob
			var userInfo = GameSetupInfo.Instance.UserInfo;
			string defPaintjobName = userInfo.vehiclePrefs.GetDefaultPaintjobForVehicleSingleRace(vehicleInfo.id);
			int defaultPJIndex = Array.FindIndex(vehicleInfo.paintjobs, p => p.name == defPaintjobName);
			if (defaultPJIndex >= 0 &&
				defaultPJIndex < vehicleInfo.paintjobs.Length)
				this.paintjobIndex = defaultPJIndex;

			menuBg.SetCarForPlayerInSingleRace(playerIndex, vehicleInfo);
			menuBg.SetCarPaintjobForPlayerInSingleRace(playerIndex, vehicleInfo, paintjobIndex);
			carNameLabel.text = vehicleInfo.LocalizedName;
			statsWidget.SetVehicleStats(vehicleInfo.stats);
		}

		public void OnChooseNextUnlockedPaintjob()
		{
			VehicleInfo vehicleInfo = allowedVehicles[vehicleIndex];
			var userInfo = GameSetupInfo.Instance.UserInfo;
			UnlocksUserInfo.VehicleUnlockInfo vehicleUnlockInfo = userInfo.careerInfo.unlocksInfo.GetVehicleUnlockInfo(vehicleInfo.id);
			// The loop steps forward at most paintjobCount times and stops at the first paintjob
			// that is not Locked. With states [Unlocked, Locked, Unlocked] and index 0, it skips 1
			// and lands on 2. If every other entry is locked, it comes back to the starting index.
			// The unlock states are indexed in parallel with vehicleInfo.paintjobs.
			int paintjobCount = vehicleInfo.paintjobs.Length;
			// Choose the next unlocked paintjob for this vehicle
			for (int k = 0; k < paintjobCount; k++)
			{
				paintjobIndex = (paintjobIndex + 1) % paintjobCount;
				if (vehicleUnlockInfo.paintjobs[paintjobIndex] != UnlockState.Locked)
					break;
			}
			menuBg.SetCarPaintjobForPlayerInSingleRace(playerIndex, vehicleInfo, paintjobIndex);
			// Store this paintjob as the default one
			PaintjobInfo paintjobInfo = vehicleInfo.paintjobs[paintjobIndex];
			// Saving it as the default means Init and the vehicle arrows restore this paintjob
			// later.
			userInfo.vehiclePrefs.SetDefaultPaintjobForVehicleSingleRace(vehicleInfo.id, paintjobInfo.name);
		}

		public void OnShowHideStats()
		{
			if (this.statsState == StatsState.Visible ||
				this.statsState == StatsState.FadingIn)
			{
				this.statsState = StatsState.FadingOut;
				// Turns the elapsed timer around: a timer of 0.3 becomes 0.7. After a finished
				// slide the timer exceeds 1 and clamps to 0, so the slide starts from the
				// beginning.
				this.statsTimer = Mathf.Clamp01(1.0f - this.statsTimer);

				// The label names the action that the next press will take.
				this.hideStatsButtonLabel.text = LocalizationManager.Get("VIEW_STATS");
			}
			else
			{
				this.statsState = StatsState.FadingIn;
				this.statsTimer = Mathf.Clamp01(1.0f - this.statsTimer);

				this.hideStatsButtonLabel.text = LocalizationManager.Get("HIDE_STATS");
			}
		}
	}
}
