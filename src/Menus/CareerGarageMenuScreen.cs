/*
 * Serves as the career mode's garage hub. It shows the career overlay and the current car in its
 * current paintjob on the background, and lights the new-car and new-paintjob badges from the
 * unlock data. From here the player can buy cars, buy upgrades, configure the car or go back to
 * the career menu.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Menus
{
    public class CareerGarageMenuScreen : BaseMenuScreen
    {
        public Image newVehicleUnlockedIcon;
        public Image newPaintjobUnlockedIcon;

        // BaseMenuScreen Implementation

        public override MenuScreenType Type { get { return MenuScreenType.CareerGarageMenuScreen; } }

        public override void ActivateScreen()
        {
            base.ActivateScreen();

            MenuManagerUUI mgr = Manager;
            mgr.careerInfoOverlay.gameObject.SetActive(true);

            MenuBackground menuBg = mgr.MenuBg;
            // The camera move is requested on every activation, without first checking the current
            // scene.
            menuBg.ChangeCameraPosition(MenuBackground.BackgroundScene.CareerGarage);

            GameSetupInfo gameSetupInfo = GameSetupInfo.Instance;
            CareerUserInfo careerInfo = gameSetupInfo.UserInfo.careerInfo;
            VehicleInfo vehInfo = careerInfo.garageInfo.CurrentVehicle;
            if(vehInfo != null) {
                // The paintjob is looked up by the garage's current index into the car's paintjob
                // list. When there is no current car, the background is left unchanged.
                PaintjobInfo paintInfo = vehInfo.paintjobs[careerInfo.garageInfo.CurrentPainjobIndex];
                menuBg.SetCareerCarPaintjob(vehInfo, paintInfo);
            }

            UnlocksUserInfo unlocksInfo = careerInfo.unlocksInfo;
            bool isAnyCarRecentlyUnlocked = unlocksInfo.IsAnyCarRecentlyUnlocked();
            // The badges only reflect unlock state; this screen reads that state but never marks
            // anything as viewed.
            bool isAnyPaintjobRecentlyUnlocked = unlocksInfo.IsAnyPaintjobInGarageRecentlyUnlocked(careerInfo.garageInfo);
            newVehicleUnlockedIcon.gameObject.SetActive(isAnyCarRecentlyUnlocked);
            newPaintjobUnlockedIcon.gameObject.SetActive(isAnyPaintjobRecentlyUnlocked);
        }

        protected override void UpdateScreenInputs()
        {
            // Ignores input until both the press timer and the stick-move timer have run out.
            if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS || timeSinceLastMove < 0.25f)
                return;

            // Do not call base because it does an OnCancel on pressing the back button

            if(inputs.backPressed || inputs.bJustReleased) {
                GoBackToCareerMenu();
                timeSinceLastPress = 0;
            }
        }

        // Public methods

        public void OnBuyCar()
        {
            MenuManagerUUI mgr = manager as MenuManagerUUI;
            mgr.PlayAcceptSound();

            mgr.ChangeScreen(MenuScreenType.CareerGarageBuyCarScreen);
        }

        public void OnBuyUpgrade()
        {
            MenuManagerUUI mgr = manager as MenuManagerUUI;
            mgr.PlayAcceptSound();

            mgr.ChangeScreen(MenuScreenType.CareerGarageBuyUpgradesScreen);
        }

        public void OnConfigureCar()
        {
            MenuManagerUUI mgr = manager as MenuManagerUUI;
            mgr.PlayAcceptSound();

            // Configuring the car goes through the manager's career car-selection step rather than
            // a direct screen change.
            mgr.CareerModeSelectCar();
        }

        public void GoBackToCareerMenu()
        {
            MenuManagerUUI mgr = manager as MenuManagerUUI;
            mgr.PlayCancelSound();

            mgr.ChangeScreen(MenuScreenType.CareerMainMenuScreen);
        }
    }
}
