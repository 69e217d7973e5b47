/*
 * Garage screen for buying career cars. It builds the list of purchasable cars, filtered by
 * vehicle class and sorted by unlock state then price. Prev/next browsing wraps around the list,
 * and each selection updates the background car, stats, lock panel and buy button. Buying opens a
 * confirmation dialog that switches the input mapping. Confirming acquires the car, saves and
 * moves to the garage menu.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using Shared;
using CarUpgrades;

namespace Menus
{
	public class CareerGarageBuyCarScreen : BaseCareerScreen
	{
		public Button prevCarButton;
		public Button nextCarButton;
		public Button backButton;
		public Button buyVehicleButton;
		public Button vehicleClassButton;

		public TextMeshProUGUI vehicleNameLabel;
		public TextMeshProUGUI vehiclePriceLabel;
		public Image vehicleClassIcon;
		public TextMeshProUGUI vehicleClassLabel;
		public Image vehicleRecentlyUnlockedIcon;
		public VehicleCareerStatsWidget vehicleStats;

		public GameObject	carLockedPanel;
		public TextMeshProUGUI unlockCriteriaLabel;
		public GameObject	noMoreCarsAvailablePanel;

		public GameObject	confirmBuyCarDialog;
		public TextMeshProUGUI	confirmBuyCarMsgLabel;
		public Button		confirmBuyCarButton;
		public Button		cancelBuyCarButton;

		/// <summary>
		/// Rebuilt by FillListCarsToBuy; selectedIndex always indexes into it.
		/// </summary>
		private List<VehicleInfo> carsToBuy = new List<VehicleInfo>();
		private int				selectedIndex = 0;
		private VehicleClass	vehicleFilter = VehicleClass.AllCategories;
		private MenuBackground	menuBg;
		private TextMeshProUGUI	vehicleClassButtonLabel;

		/// <summary>
		/// Null when the filtered list is empty.
		/// </summary>
		private VehicleInfo			SelectedVehicle		{ get { return carsToBuy.Count > 0 ? carsToBuy[selectedIndex] : null; } }
		private bool				ConfirmBuyCarDialogOpen		{ get { return confirmBuyCarDialog.activeInHierarchy; } }

		public override MenuScreenType Type			{ get { return MenuScreenType.CareerGarageBuyCarScreen; } }

		protected override void Init()
		{
			base.Init();

			// Cached once because ApplyVehicleClassFilter rewrites this label every time the
			// filter changes.
			vehicleClassButtonLabel = vehicleClassButton.GetComponentInChildren<TextMeshProUGUI>(true);
		}

		public override void ActivateScreen()
		{
			base.ActivateScreen();

			vehicleRecentlyUnlockedIcon.gameObject.SetActive(false);
			MenuManagerUUI menuMgr = Manager;

			menuMgr.careerInfoOverlay.gameObject.SetActive(true);

			menuBg = menuMgr.MenuBg;
			// Each activation starts with the dialog closed and the filter set back to all
			// categories.
			CloseConfirmBuyCarDialog();
			vehicleFilter = VehicleClass.AllCategories;
			ApplyVehicleClassFilter();

			menuBg.ChangeCameraPosition(MenuBackground.BackgroundScene.CareerGarage);
		}

		public override void DeactivateScreen()
		{
			base.DeactivateScreen();

			if (ConfirmBuyCarDialogOpen) {
				CloseConfirmBuyCarDialog();
			}
		}

		protected override void UpdateScreenInputs()
		{
			if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS ||
				timeSinceLastMove < TIME_TO_WAIT_AFTER_MOVE) {  return;  }

			base.UpdateScreenInputs();

			// Two input maps: browsing controls when the dialog is closed, confirm/cancel when it
			// is open.
			if (!ConfirmBuyCarDialogOpen) {
				if (inputs.backPressed || inputs.bJustReleased) {
					FakeButtonClick(backButton);
					timeSinceLastPress = 0f;
					return;
				}

				if (inputs.aPressed) {
					FakeButtonClick(buyVehicleButton);
					timeSinceLastPress = 0f;
					return;
				}

				if (inputs.xPressed) {
					FakeButtonClick(vehicleClassButton);
					timeSinceLastPress = 0f;
					return;
				}

				if (inputs.leftStickHorizontal < -0.5f) {
					FakeButtonClick(prevCarButton);
					timeSinceLastPress = 0f;
					return;
				}

				if (inputs.leftStickHorizontal > 0.5f) {
					FakeButtonClick(nextCarButton);
					timeSinceLastPress = 0f;
					return;
				}
			} else {
				if (inputs.aPressed) {
					FakeButtonClick(confirmBuyCarButton);
					timeSinceLastPress = 0f;
					return;
				}

				// In the dialog, B acts on press rather than release.
				if (inputs.bPressed || inputs.backPressed) {
					FakeButtonClick(cancelBuyCarButton);
					timeSinceLastPress = 0f;
					return;
				}
			}
		}

		/// <summary>
		/// Wraps around, e.g. with 5 cars: index 5 → 0 and -1 → 4; any negative index goes to the
		/// last car.
		/// </summary>
		private void SelectCarIndex(int index)
		{
			if (carsToBuy.Count > 0) {
				if (index >= 0) {
					selectedIndex = (index % carsToBuy.Count);
				} else {
					selectedIndex = carsToBuy.Count-1;
				}

				VehicleInfo vehInfo = carsToBuy[selectedIndex];
				PaintjobInfo paintjobInfo = vehInfo.paintjobs[0];
				menuBg.SetCareerCarPaintjob(vehInfo, paintjobInfo);
				vehicleStats.SetVehicle(vehInfo, true);

				CareerUserInfo careerInfo = GameSetupInfo.Instance.UserInfo.careerInfo;
				string vehId = vehInfo.id;
				bool	vehUnlocked, canBeAcquired;
				// Returns whether the car can be bought now and outputs whether it is unlocked;
				// the canBeAcquired output is not used here.
				bool	canAcquireNow = careerInfo.CanAcquireCar(vehId, out vehUnlocked, out canBeAcquired);
				carLockedPanel.SetActive(!vehUnlocked);
				if (!vehUnlocked) {
					unlockCriteriaLabel.text = vehInfo.unlockCriteria.GetCriteriaDesc();
				}

				UnlocksUserInfo unlocksInfo = careerInfo.unlocksInfo;
				UnlockState recentlyUnlocked = unlocksInfo.IsVehicleUnlocked(vehId); 
				// The badge shows once: marking the car as viewed means later selections of it
				// hide the badge.
				if (recentlyUnlocked == UnlockState.RecentlyUnlocked) {
					vehicleRecentlyUnlockedIcon.gameObject.SetActive(true);
					unlocksInfo.MarkUnlockedVehicleAsViewed(vehId);
				} else {
					vehicleRecentlyUnlockedIcon.gameObject.SetActive(false);
				}

				buyVehicleButton.interactable = canAcquireNow;

				vehicleNameLabel.text = vehInfo.LocalizedName;
				vehiclePriceLabel.text = vehInfo.price.ToString();

				VehicleManager vehMgr = VehicleManager.Instance;
				vehicleClassIcon.sprite = vehMgr.GetSpriteForVehicleClass(vehInfo.vehicleClass);
				vehicleClassLabel.text = GameEnums.GetVehicleClassLocName(vehInfo.vehicleClass);
			} else {
				selectedIndex = 0;
				menuBg.SetCareerCarPaintjob(null, null);
			}
		}

		private void FillListCarsToBuy()
		{
			carsToBuy.Clear();

			VehicleManager vehMgr = VehicleManager.Instance;

			GarageUserInfo garageInfo = GameSetupInfo.Instance.UserInfo.careerInfo.garageInfo;
			// Car ids from the garage are resolved to VehicleInfo; unknown ids, duplicates and
			// classes outside the filter are dropped.
			garageInfo.FillCarsToBuyInGarage();
			List<string> vehsToBuy = garageInfo.CarsToBuy;

			// Reset here; ApplyVehicleClassFilter restores the previous selection afterwards if
			// that car is still listed.
			selectedIndex = 0;
			for (int i = 0; i < vehsToBuy.Count; ++i) {
				string vehName = vehsToBuy[i];

				VehicleInfo vehInfo = vehMgr.GetVehicleInfo(vehName);
				if (vehInfo != null && carsToBuy.IndexOf(vehInfo) < 0 &&
					VehicleManager.IsClassAllowed(vehInfo.vehicleClass, vehicleFilter))
				{
					carsToBuy.Add(vehInfo);
				}
			}

			carsToBuy.Sort(SortCarsToBuyFunc);
		}

		/// <summary>
		/// Same unlock state → cheaper first. Different states → higher UnlockState value first.
		/// The result is clamped to -1..1, e.g. prices 3000 vs 5000 give -2000 → -1.
		/// </summary>
		private static int SortCarsToBuyFunc(VehicleInfo a, VehicleInfo b)
		{
			UnlocksUserInfo unlockInfo = GameSetupInfo.Instance.UserInfo.careerInfo.unlocksInfo;
			UnlockState stateA = unlockInfo.IsVehicleUnlocked(a.id);
			UnlockState stateB = unlockInfo.IsVehicleUnlocked(b.id);
			int dif;
			if (stateA == stateB) {
				dif = a.price - b.price;
			} else {
				dif = -((int)stateA - (int)stateB);
			}

			if (dif < -1) {
				dif = -1;
			} else if (dif > 1) {
				dif = 1;
			}

			return dif;
		}

		public void OpenConfirmBuyCarDialog()
		{
			confirmBuyCarDialog.SetActive(true);

			VehicleInfo vehInfo = SelectedVehicle;

			// The localized message takes the car name and price as format arguments 0 and 1.
			string msg = Shared.Menus.LocalizationManager.Get("CONFIRM_ACQUIRE_VEHICLE_MSG");
			confirmBuyCarMsgLabel.text = string.Format(msg, vehInfo.LocalizedName, vehInfo.price);

			// Resets the press timer so the A press that opened the dialog does not immediately
			// confirm it.
			timeSinceLastPress = 0f;
		}

		public void CloseConfirmBuyCarDialog()
		{
			confirmBuyCarDialog.SetActive(false);
			timeSinceLastPress = 0f;
		}

		/// <summary>
		/// Cycles All → Whacky → Muscle → GranTurismo → Supercars → SingleSeaters → All; a value
		/// matching no branch stays unchanged.
		/// </summary>
		private void SelectNextVehicleClassFilter()
		{
			if (vehicleFilter == VehicleClass.AllCategories) {
				vehicleFilter = VehicleClass.WhackyCars;
			} else if ((vehicleFilter & VehicleClass.WhackyCars) != 0) {
				vehicleFilter = VehicleClass.MuscleCars;
			} else if ((vehicleFilter & VehicleClass.MuscleCars) != 0) {
				vehicleFilter = VehicleClass.GranTurismo;
			} else if ((vehicleFilter & VehicleClass.GranTurismo) != 0) {
				vehicleFilter = VehicleClass.Supercars;
			} else if ((vehicleFilter & VehicleClass.Supercars) != 0) {
				vehicleFilter = VehicleClass.SingleSeaters;
			} else if ((vehicleFilter & VehicleClass.SingleSeaters) != 0) {
				vehicleFilter = VehicleClass.AllCategories;
			}

			ApplyVehicleClassFilter();
		}

		private void ApplyVehicleClassFilter()
		{
			vehicleClassButtonLabel.text = GameEnums.GetLocalizedVehicleClassName(vehicleFilter);
			// Captured before the list is rebuilt so the same car stays selected if the new filter
			// still allows it.
			VehicleInfo vehInfo = SelectedVehicle;

			FillListCarsToBuy();

			if (vehInfo != null && VehicleManager.IsClassAllowed(vehInfo.vehicleClass, vehicleFilter)) {
				for (int i = 0; i < carsToBuy.Count; ++i) {
					if (carsToBuy[i].id == vehInfo.id) {
						selectedIndex = i;
						break;
					}
				}
			}

			CheckShowNoMoreCarsToBuy();
		}

		private void CheckShowNoMoreCarsToBuy()
		{
			// An empty list shows the "no more cars" panel and clears the background car.
			if (carsToBuy.Count == 0) {
				noMoreCarsAvailablePanel.gameObject.SetActive(true);
				menuBg.SetCareerCarPaintjob(null, null);
			} else {
				noMoreCarsAvailablePanel.gameObject.SetActive(false);
				SelectCarIndex(selectedIndex);
			}
		}

		public void GoBackToPreviousScreen()
		{
			MenuManagerUUI menuMgr = manager as MenuManagerUUI;
			menuMgr.PlayCancelSound();

			// With no current vehicle, back goes to the main menu instead of the garage menu.
			if (GameSetupInfo.Instance.UserInfo.careerInfo.garageInfo.CurrentVehicle != null) {
				menuMgr.ChangeScreen(MenuScreenType.CareerGarageMenuScreen);
			} else {
				menuMgr.ChangeScreen(MenuScreenType.MainMenu);
			}
		}

		public void OnBuyVehicle()
		{
			MenuManagerUUI menuMgr = manager as MenuManagerUUI;
			CareerUserInfo careerUserInfo = GameSetupInfo.Instance.UserInfo.careerInfo;

			VehicleInfo vehInfo = SelectedVehicle;

			// Acquisition is re-checked before the dialog opens; otherwise only an error sound
			// plays.
			if (vehInfo != null && careerUserInfo.CanAcquireCar(vehInfo.id)) {
				menuMgr.PlayAcceptSound();
				OpenConfirmBuyCarDialog();
			} else {
				menuMgr.PlayErrorSound();
			}
		}

		public void OnSelectNextCar()
		{
			MenuManagerUUI menuMgr = manager as MenuManagerUUI;
			menuMgr.PlayChangeFocusSound();

			SelectCarIndex(selectedIndex+1);
		}

		public void OnSelectPrevCar()
		{
			MenuManagerUUI menuMgr = manager as MenuManagerUUI;
			menuMgr.PlayChangeFocusSound();

			SelectCarIndex(selectedIndex-1);
		}

		public void OnConfirmBuyCar()
		{
			MenuManagerUUI menuMgr = manager as MenuManagerUUI;
			UserInfo userInfo = GameSetupInfo.Instance.UserInfo;
			CareerUserInfo careerUserInfo = userInfo.careerInfo;

			int myMoney = careerUserInfo.Money;

			VehicleInfo vehInfo = SelectedVehicle;

			// On success the screen saves, moves to the garage menu and checks achievements; on
			// failure it just closes the dialog.
			if (careerUserInfo.AcquireCar(vehInfo.id)) {
				menuMgr.PlayAcceptSound();
				BaseUserInfo.Save(userInfo,null);
				menuMgr.ChangeScreen(MenuScreenType.CareerGarageMenuScreen);
				GameSetupInfo.Instance.UserInfo.AchievementsMgr.CheckCareerVehicleRelatedAchievement();
			} else {
				menuMgr.PlayErrorSound();
				CloseConfirmBuyCarDialog();
			}

			// After minus before, so a purchase gives a negative value, e.g. 2000 → 500 gives
			// -1500; it is animated only when money changed.
			int moneySpent = careerUserInfo.Money - myMoney;

			if (moneySpent != 0) {
				menuMgr.careerInfoOverlay.AnimateIncMoneyAndPoints(moneySpent, 0);
			}
		}

		public void OnCancelBuyCar()
		{
			MenuManagerUUI menuMgr = manager as MenuManagerUUI;
			menuMgr.PlayCancelSound();
			CloseConfirmBuyCarDialog();
		}

		public void OnChangeVehicleFilter()
		{
			MenuManagerUUI menuMgr = manager as MenuManagerUUI;
			menuMgr.PlayAcceptSound();

			SelectNextVehicleClassFilter();
		}
	}
}
