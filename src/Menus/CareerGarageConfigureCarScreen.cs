/*
 * Lets the player browse owned cars, paintjobs and camera angles in the career garage, and start
 * the next race when the screen is entered from the cup continue screen. ActivateScreen picks the
 * mode from previousScreen. In race mode the cup limits the allowed vehicle classes, and the event
 * may force a specific vehicle; a forced vehicle blocks car and paintjob changes and races with
 * its first paintjob and no upgrades. Car cycling writes the choice into the garage data through
 * SelectVehicle, which then redraws the labels, stats, paintjob counter and new-paintjob icon.
 * OnStartRace copies the resulting choice into player slot 0 and hands over to the game.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Shared.Menus;

namespace Menus
{
    public class CareerGarageConfigureCarScreen : BaseCareerScreen
    {
        public Button prevCarButton;
        public Button nextCarButton;
        public Button changePaintjobButton;
        public Button backButton;
        public Button startRaceButton;
        public Button prevCamButton;
        public Button nextCamButton;
        public Image newPaintjobUnlockedIcon;
        public TextMeshProUGUI paintjobsUnlockedLabel;
        public TextMeshProUGUI carNameLabel;
        public TextMeshProUGUI carClassLabel;
        public Image carClassIcon;
        public VehicleCareerStatsWidget vehicleStats;

        /// <summary>
        /// The caller sets this before activation. Besides being the Back target, it switches on
        /// race mode when it equals CareerContinueCupScreen.
        /// </summary>
        MenuScreenType previousScreen = MenuScreenType.CareerGarageMenuScreen;
        /// <summary>
        /// Class mask used to filter cars while cycling. Every activation overwrites it, with the
        /// cup's mask in race mode or with AllCategories otherwise, so a value set through
        /// ValidVehicles does not survive ActivateScreen.
        /// </summary>
        VehicleClass validVehicles = VehicleClass.AllCategories;
        /// <summary>
        /// forceCar and forcedVehicle are set together on each activation. While forceCar is true,
        /// car and paintjob changes are ignored.
        /// </summary>
        bool forceCar = false;
        VehicleInfo forcedVehicle = null;
        /// <summary>
        /// Index into the background's configure-car camera positions; it is reset to 0 on each
        /// activation.
        /// </summary>
        int cameraIndex = 0;

        // BaseMenuScreen Implementation

        public override MenuScreenType Type { get { return MenuScreenType.CareerGarageConfigureCarScreen; } }

        // Public methods

        public MenuScreenType PreviousScreen
        {
            get { return previousScreen; }
            internal set { previousScreen = value; }
        }

        public VehicleClass ValidVehicles
        {
            get { return validVehicles; }
            set { validVehicles = value; }
        }

        public override void ActivateScreen()
        {
            base.ActivateScreen();

            newPaintjobUnlockedIcon.gameObject.SetActive(false);
            cameraIndex = 0;

            // Race mode depends only on which screen this one was entered from, and the start
            // button is shown only in race mode.
            bool isRaceActivated = previousScreen == MenuScreenType.CareerContinueCupScreen;
            startRaceButton.gameObject.SetActive(isRaceActivated);

            MenuManagerUUI mgr = Manager;
            mgr.careerInfoOverlay.gameObject.SetActive(true);

            CareerUserInfo careerInfo = GameSetupInfo.Instance.UserInfo.careerInfo;
            VehicleInfo vehicleInfo = careerInfo.garageInfo.CurrentVehicle;
            if (isRaceActivated) {
                GameSetupInfo gameSetupInfo = GameSetupInfo.Instance;
                STC2.CareerDefinition careerDef = STC2.CareerDefinition.Instance;
                CareerUserInfo userCareerInfo = gameSetupInfo.UserInfo.careerInfo;
                // The current cup and event are looked up in the career definition using the
                // user's career indexes.
                STC2.CupDefinition currentCup = careerDef.cups[userCareerInfo.CurrentCupIndex];
                STC2.CupEventDefinition currentEvent = currentCup.Events[userCareerInfo.CurrentEventInCup];

                validVehicles = currentCup.validCars;

                // This local shadows the field of the same name, which is why the assignments
                // below are qualified with this.
                VehicleInfo forcedVehicle = currentEvent.ForcedVehicleInfo;
                if (forcedVehicle != null) {
                    this.forceCar = true;
                    this.forcedVehicle = forcedVehicle;
                    vehicleInfo = forcedVehicle;
                }
                else {
                    this.forceCar = false;
                    this.forcedVehicle = null;
                    // If the garage's current car is outside the cup's classes, the next allowed
                    // owned car is selected. The car is then read back from the garage, because
                    // SelectNextValidCar changes the garage's current car.
                    if(!VehicleManager.IsClassAllowed(vehicleInfo.vehicleClass, validVehicles)) {
                        SelectNextValidCar();
                        vehicleInfo = careerInfo.garageInfo.CurrentVehicle;
                    }
                }
            }
            else {
                this.forceCar = false;
                this.forcedVehicle = null;
                this.validVehicles = VehicleClass.AllCategories;
            }

            MenuBackground menuBg = mgr.MenuBg;
            if(menuBg.CurrScene != MenuBackground.BackgroundScene.CareerGarageConfigCar) {
                menuBg.ChangeCameraPosition(MenuBackground.BackgroundScene.CareerGarageConfigCar);
            }

            if(vehicleInfo != null) {
                // A forced vehicle always shows its first paintjob; otherwise the garage's current
                // paintjob is used.
                PaintjobInfo paintjobInfo = forceCar ? vehicleInfo.paintjobs[0] : careerInfo.garageInfo.CurrentPaintjob;
                menuBg.SetCareerCarPaintjob(vehicleInfo, paintjobInfo);

                UnlocksUserInfo unlocksUserInfo = careerInfo.unlocksInfo;
                string vehicleId = vehicleInfo.id;
                // The icon is lit before the current paintjob is marked as viewed. On entry it
                // therefore stays visible even when that paintjob was the only new one.
                if(unlocksUserInfo.IsAnyPaintjobRecentlyUnlockedForCar(vehicleId)) {
                    newPaintjobUnlockedIcon.gameObject.SetActive(true);
                    int paintjobIndex = careerInfo.garageInfo.CurrentPainjobIndex;
                    if(unlocksUserInfo.IsPaintjobUnlocked(vehicleId, paintjobIndex) == UnlockState.RecentlyUnlocked) {
                        unlocksUserInfo.MarkUnlockedPaintjobAsViewed(vehicleId, paintjobIndex);
                    }
                }
                else {
                    newPaintjobUnlockedIcon.gameObject.SetActive(false);
                }
                FillNumPaintjobsUnlocked(vehicleInfo, careerInfo);

                VehicleManager vehMgr = VehicleManager.Instance;
                // Forced vehicles take their stats from the vehicle definition alone, not from the
                // garage's per-car user data.
                if (!forceCar) {
                    carNameLabel.text = vehicleInfo.LocalizedName;
                    carClassLabel.text = GameEnums.GetVehicleClassLocName(vehicleInfo.vehicleClass);
                    carClassIcon.sprite = vehMgr.GetSpriteForVehicleClass(vehicleInfo.vehicleClass);
                    vehicleStats.SetVehicle(careerInfo.garageInfo.CurrentVehicleUserInfo, vehicleInfo);
                }
                else {
                    carNameLabel.text = forcedVehicle.LocalizedName;
                    carClassLabel.text = GameEnums.GetVehicleClassLocName(forcedVehicle.vehicleClass);
                    carClassIcon.sprite = vehMgr.GetSpriteForVehicleClass(forcedVehicle.vehicleClass);
                    vehicleStats.SetVehicle(forcedVehicle, false);
                }
            }
        }

        protected override void FinishFadingIn()
        {
            base.FinishFadingIn();
            MenuBackground menuBg = Manager.MenuBg;
            if (menuBg.CurrScene != MenuBackground.BackgroundScene.CareerGarageConfigCar) {
                menuBg.ChangeCameraPosition(MenuBackground.BackgroundScene.CareerGarageConfigCar);
            }
        }

        protected override void UpdateScreenInputs()
        {
            if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS || timeSinceLastMove < 0.25f)
                return;

            base.UpdateScreenInputs();

            // Inputs are checked in priority order, and at most one is acted on per update. A
            // starts the race only while the start button is visible.
            if(inputs.backPressed || inputs.bJustReleased) {
                FakeButtonClick(backButton);
                timeSinceLastPress = 0;
                return;
            }
            else if(startRaceButton.gameObject.activeInHierarchy && inputs.aPressed) {
                FakeButtonClick(startRaceButton);
                timeSinceLastPress = 0;
                return;
            }
            else if (inputs.xPressed) {
                FakeButtonClick(changePaintjobButton);
                timeSinceLastPress = 0;
                return;
            }
            else if (inputs.leftStickHorizontal < -0.5f) {
                FakeButtonClick(prevCarButton);
                timeSinceLastPress = 0;
                return;
            }
            else if (inputs.leftStickHorizontal > 0.5f) {
                FakeButtonClick(nextCarButton);
                timeSinceLastPress = 0;
                return;
            }
            else if (inputs.leftShoulder) {
                FakeButtonClick(prevCamButton);
                timeSinceLastPress = 0;
                return;
            }
            else if (inputs.rightShoulder) {
                FakeButtonClick(nextCamButton);
                timeSinceLastPress = 0;
                return;
            }
        }

        // Private methods // Game data modifications

        private void SelectNextValidCar()
        {
            // Does nothing while a vehicle is forced.
            if (forceCar) {
                return;
            }

            CareerUserInfo careerUserInfo = GameSetupInfo.Instance.UserInfo.careerInfo;
            GarageUserInfo userInfo = careerUserInfo.garageInfo;
            VehicleManager vehMgr = VehicleManager.Instance;

            // Walks forward from the current car at most once around the owned list and stops on
            // the first car whose class is allowed. Example: with three cars and the current one
            // at index 1, indexes 2, 0 and 1 are tried in that order. If none is allowed, the loop
            // ends back on index 1 and the current car is reselected.
            int currCarIndex = FindCurrentCarIndexInOwnedCars();
            int numOwnedCars = userInfo.ownedCars.Count;

            for (int i = 0; i < numOwnedCars; ++i)
            {
                currCarIndex = (currCarIndex + 1) % numOwnedCars;
                GarageCarInfo garageCarInfo = userInfo.ownedCars[currCarIndex];
                VehicleInfo info = vehMgr.GetVehicleInfo(garageCarInfo.carId);
                if (VehicleManager.IsClassAllowed(info.vehicleClass, validVehicles)) {
                    break;
                }
            }
            SelectVehicle(userInfo.ownedCars[currCarIndex].carId, careerUserInfo);
        }

        private void SelectPrevValidCar()
        {
            if (forceCar) {
                return;
            }

            CareerUserInfo careerUserInfo = GameSetupInfo.Instance.UserInfo.careerInfo;
            GarageUserInfo userInfo = careerUserInfo.garageInfo;
            VehicleManager vehMgr = VehicleManager.Instance;

            // Same search run backwards, wrapping from index 0 to the last owned car.
            int currCarIndex = FindCurrentCarIndexInOwnedCars();
            int numOwnedCars = userInfo.ownedCars.Count;

            for (int i = 0; i < numOwnedCars; ++i)
            {
                --currCarIndex;
                if(currCarIndex < 0) {
                    currCarIndex = numOwnedCars - 1;
                }
                GarageCarInfo garageCarInfo = userInfo.ownedCars[currCarIndex];
                VehicleInfo info = vehMgr.GetVehicleInfo(garageCarInfo.carId);
                if (VehicleManager.IsClassAllowed(info.vehicleClass, validVehicles)) {
                    break;
                }
            }
            SelectVehicle(userInfo.ownedCars[currCarIndex].carId, careerUserInfo);
        }

        /// <summary>
        /// Writes the id into the garage as its current car first. The paintjob, stats and per-car
        /// user data below are all read back through the garage's current-car properties, so they
        /// depend on that write.
        /// </summary>
        private void SelectVehicle(string vehId, CareerUserInfo careerInfo)
        {
            GarageUserInfo userInfo = careerInfo.garageInfo;
            VehicleManager vehMgr = VehicleManager.Instance;

            userInfo.CurrentCar = vehId;
            VehicleInfo info = vehMgr.GetVehicleInfo(userInfo.CurrentCar);
            Manager.MenuBg.SetCareerCarPaintjob(info, userInfo.CurrentPaintjob);

            carNameLabel.text = info.LocalizedName;
            carClassLabel.text = GameEnums.GetVehicleClassLocName(info.vehicleClass);
            carClassIcon.sprite = vehMgr.GetSpriteForVehicleClass(info.vehicleClass);

            vehicleStats.SetVehicle(userInfo.CurrentVehicleUserInfo, info);

            FillNumPaintjobsUnlocked(info, careerInfo);
            UpdatePaintjobUnlockIcon(careerInfo);
        }

        /// <summary>
        /// Shows the localized prefix followed by unlocked/max; for example, two of five paintjobs
        /// unlocked for this car reads "2/5".
        /// </summary>
        void FillNumPaintjobsUnlocked(VehicleInfo vehicleInfo, CareerUserInfo careerInfo)
        {
            UnlocksUserInfo unlocksInfo = careerInfo.unlocksInfo;
            UnlocksUserInfo.VehicleUnlockInfo info = unlocksInfo.GetVehicleUnlockInfo(vehicleInfo.id);
            int maxPaintjobs;
            int paintjobsUnlocked;
            info.GetPaintjobsUnlockInfo(out maxPaintjobs, out paintjobsUnlocked);
            string name = LocalizationManager.Get("PAINTJOBS_UNLOCKED_");
            string numPaintjobsLabel = string.Format("{0}: {1}/{2}", name, paintjobsUnlocked, maxPaintjobs);
            paintjobsUnlockedLabel.text = numPaintjobsLabel;
        }

        /// <summary>
        /// Searches the owned list in order for the garage's current car id and stops at the first
        /// match. It returns -1 when there is no match; Debug.Assert only logs that case and does
        /// not stop the method.
        /// </summary>
        int FindCurrentCarIndexInOwnedCars()
        {
            CareerUserInfo careerUserInfo = GameSetupInfo.Instance.UserInfo.careerInfo;
            GarageUserInfo userInfo = careerUserInfo.garageInfo;
            int index = -1;
            int numOwnedCars = userInfo.ownedCars.Count;
            for(int i = 0; index < 0 && i < numOwnedCars; ++i) {
                if(userInfo.ownedCars[i].carId == userInfo.CurrentCar) {
                    index = i;
                }
            }
            Debug.Assert(index >= 0);
            return index;
        }

        private void SelectNextValidPaintjob()
        {
            if (forceCar) {
                return;
            }

            CareerUserInfo careerUserInfo = GameSetupInfo.Instance.UserInfo.careerInfo;
            GarageUserInfo userInfo = careerUserInfo.garageInfo;
            // The garage advances to the next paintjob for its current car, and the background car
            // is then repainted from the garage's new current paintjob.
            userInfo.SelectNextValidPaintjobForCurrentCar();
            Manager.MenuBg.SetCareerCarPaintjob(userInfo.CurrentVehicle, userInfo.CurrentPaintjob);

            UpdatePaintjobUnlockIcon(careerUserInfo);
        }

        /// <summary>
        /// Marks the current paintjob as viewed first, then asks whether any paintjob of the car is
        /// still recently unlocked, so the icon stays lit only for ones not yet seen. With a forced
        /// vehicle nothing is marked and the icon is hidden.
        /// </summary>
        private void UpdatePaintjobUnlockIcon(CareerUserInfo careerInfo)
        {
            UnlocksUserInfo unlocksInfo = careerInfo.unlocksInfo;
            string vehicleId = careerInfo.garageInfo.CurrentVehicle.id;
            bool isAnyPaintjobRecentlyUnlockedForCar = false;
            if (forcedVehicle == null) {
                int paintjobIndex = careerInfo.garageInfo.CurrentPainjobIndex;
                if (unlocksInfo.IsPaintjobUnlocked(vehicleId, paintjobIndex) == UnlockState.RecentlyUnlocked) {
                    unlocksInfo.MarkUnlockedPaintjobAsViewed(vehicleId, paintjobIndex);
                }
                isAnyPaintjobRecentlyUnlockedForCar = unlocksInfo.IsAnyPaintjobRecentlyUnlockedForCar(vehicleId);
            }
            newPaintjobUnlockedIcon.gameObject.SetActive(isAnyPaintjobRecentlyUnlockedForCar);
        }

        /// <summary>
        /// Copies the input type, name and rewiredPlayer from the user profile into player slot 0,
        /// then builds a fresh VehicleSetupInfo. That is either the garage car with its current
        /// paintjob name and upgrade data, or the forced vehicle with its first paintjob and null
        /// upgrades.
        /// </summary>
        private void ConfigurePlayerCarForRace()
        {
            GameSetupInfo gameSetupInfo = GameSetupInfo.Instance;
            UserInfo userInfo = gameSetupInfo.UserInfo;
            GarageUserInfo garageInfo = userInfo.careerInfo.garageInfo;
            PlayerSetupInfo playerInfo = gameSetupInfo.players[0];

            playerInfo.inputType = userInfo.InputType;
            playerInfo.name = userInfo.PlayerName;
            playerInfo.rewiredPlayer = userInfo.RewiredPlayer;

            if (!forceCar) {
                VehicleInfo vehicleInfo = garageInfo.CurrentVehicle;
                playerInfo.vehicleInfo = new VehicleSetupInfo();
                playerInfo.vehicleInfo.vehicleId = vehicleInfo.id;
                playerInfo.vehicleInfo.paintjobId = vehicleInfo.paintjobs[garageInfo.CurrentPainjobIndex].name;
                playerInfo.vehicleInfo.upgradesInfo = garageInfo.CurrentVehicleUserInfo.upgradesInfo;
            }
            else {
                playerInfo.vehicleInfo = new VehicleSetupInfo();
                playerInfo.vehicleInfo.vehicleId = forcedVehicle.id;
                playerInfo.vehicleInfo.paintjobId = forcedVehicle.paintjobs[0].name;
                playerInfo.vehicleInfo.upgradesInfo = null;
            }
        }

        /// <summary>
        /// Camera changes are ignored unless the screen has fully faded in.
        /// </summary>
        void SelectCamera(int index)
        {
            if (fadeState != ScreenFadeState.FadedIn) {
                return;
            }

            cameraIndex = index;
            Manager.MenuBg.TransitionToConfigCarCamPos(cameraIndex);
        }

        // Public methods

        public void GoBackToPreviousScreen()
        {
            MenuManagerUUI mgr = manager as MenuManagerUUI;
            mgr.PlayCancelSound();

            // Back returns to the screen stored in previousScreen, which defaults to the garage
            // menu.
            mgr.ChangeScreen(previousScreen);
        }

        public void OnStartRace()
        {
            MenuManagerUUI mgr = manager as MenuManagerUUI;
            mgr.PlayAcceptSound();

            // The player car is configured before the AI players are set up and the game starts.
            ConfigurePlayerCarForRace();
            GameSetupInfo gameSetupInfo = GameSetupInfo.Instance;
            gameSetupInfo.ConfigureAIPlayers();

            mgr.GoToGame();
        }

        public void OnSelectNextCar()
        {
            MenuManagerUUI mgr = manager as MenuManagerUUI;
            mgr.PlayChangeFocusSound();

            // The focus sound plays even when a forced vehicle blocks the change.
            if (forceCar && forcedVehicle != null) {
                return;
            }

            SelectNextValidCar();
        }

        public void OnSelectPrevCar()
        {
            MenuManagerUUI mgr = manager as MenuManagerUUI;
            mgr.PlayChangeFocusSound();

            if (forceCar && forcedVehicle != null) {
                return;
            }
            SelectPrevValidCar();
        }

        public void OnChangePaintjob()
        {
            MenuManagerUUI mgr = manager as MenuManagerUUI;
            mgr.PlayChangeFocusSound();

            SelectNextValidPaintjob();
        }

        public void OnPrevCamera()
        {
            MenuManagerUUI mgr = manager as MenuManagerUUI;
            mgr.PlayChangeFocusSound();

            MenuBackground menuBg = mgr.MenuBg;

            // Steps backwards through the background's camera positions and wraps from 0 to the
            // last one; with four positions, 0 goes to 3.
            --cameraIndex;
            if (cameraIndex < 0) {
                cameraIndex = menuBg.careerGarageConfigCarCamPos.Length - 1;
            }
            SelectCamera(cameraIndex);
        }

        public void OnNextCamera()
        {
            MenuManagerUUI mgr = manager as MenuManagerUUI;
            mgr.PlayChangeFocusSound();

            MenuBackground menuBg = mgr.MenuBg;

            // Steps forward modulo the number of positions, so with four positions 3 goes to 0.
            cameraIndex = (cameraIndex + 1) % menuBg.careerGarageConfigCarCamPos.Length;
            SelectCamera(cameraIndex);
        }
    }
}
