using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using Shared.Inputs;
using Menus;
using STC2;

namespace Boot
{
    public static partial class MenusScene
    {
        // The career: its hub, the cups (select, continue, abandon, finished) and the garage (buy a car, buy
        // upgrades, configure the car)
        static void BuildCareerScreens(Transform canvas)
        {
            CareerMainMenuScreen main = CareerScreen<CareerMainMenuScreen>(canvas);
            main.selectCupButton = SceneBuilder.Button(main.transform, "selectCupButton", null, main.OnGoToSelectCupContinueCup);
            main.iterativeWidgets = Widgets(main.selectCupButton, SceneBuilder.Button(main.transform, "garageButton", "GARAGE", main.OnGoToGarage));
            SceneBuilder.Button(main.transform, "backButton", "BACK", main.GoBackToMenu);
            SceneBuilder.FillUILeaves(main);

            CareerSelectCupScreen selectCup = CareerScreen<CareerSelectCupScreen>(canvas);
            selectCup.selectCupButton = SceneBuilder.Button(selectCup.transform, "selectCupButton", "SELECT_CUP", selectCup.OnSelectCup);
            selectCup.backButton = SceneBuilder.Button(selectCup.transform, "backButton", "BACK", selectCup.OnGoBackToMenu);
            CupSelectionWidget cups = SceneBuilder.Child(selectCup.transform, "cupSelection").gameObject.AddComponent<CupSelectionWidget>();
            cups.selectedCupBestPositionLabel = SceneBuilder.Label(cups.transform, "selectedCupBestPositionLabel", "BEST_POSITION");
            selectCup.cupSelection = SceneBuilder.FillUILeaves(cups);
            Nest(cups.lockedPanel, cups.lockedReasonLabel1, cups.lockedReasonLabel2);
            Nest(cups.validCarsPanel, cups.whackyCarsIcon, cups.muscleCarsIcon, cups.granTurismoIcon, cups.supercarsIcon, cups.openWheelersIcon);
            SceneBuilder.FillUILeaves(selectCup);

            CareerContinueCupScreen continueCup = CareerScreen<CareerContinueCupScreen>(canvas);
            continueCup.nextButton = SceneBuilder.Button(continueCup.transform, "nextButton", "SELECT_CAR", continueCup.OnSelectCar);
            continueCup.abandonButton = SceneBuilder.Button(continueCup.transform, "abandonButton", "ABANDON_CUP", continueCup.OnAbandonCup);
            continueCup.backButton = SceneBuilder.Button(continueCup.transform, "backButton", "BACK", continueCup.OnGoBack);
            continueCup.nameLabels = SceneBuilder.Leaves<TextMeshProUGUI>(continueCup.transform, "nameLabel", CareerDefinition.NumContestantsPerCup);
            continueCup.pointLabels = SceneBuilder.Leaves<TextMeshProUGUI>(continueCup.transform, "pointLabel", CareerDefinition.NumContestantsPerCup);
            SceneBuilder.FillUILeaves(continueCup);
            Nest(continueCup.forcedCarPanel, continueCup.forcedCarNameLabel);

            CareerConfirmAbandonCupScreen abandon = SceneBuilder.Screen<CareerConfirmAbandonCupScreen>(canvas);
            SceneBuilder.Label(abandon.transform, "question", "CONFIRM_ABANDON_CUP");
            abandon.confirmButton = SceneBuilder.Button(abandon.transform, "confirmButton", "YES", abandon.OnAbandonCup);
            abandon.cancelButton = SceneBuilder.Button(abandon.transform, "cancelButton", "NO", abandon.OnGoBackToCup);

            CareerCupFinishedScreen cupFinished = SceneBuilder.Screen<CareerCupFinishedScreen>(canvas);
            cupFinished.goBackButton = SceneBuilder.Button(cupFinished.transform, "goBackButton", "BACK", cupFinished.OnGoBackToMenu);
            cupFinished.numberTextures = BlankSprites(CareerDefinition.NumContestantsPerCup);
            for (int i = 0; i < cupFinished.numberTextures.Length; i++)
            {
                cupFinished.numberTextures[i].name = "Position" + (i + 1);
            }
            cupFinished.nameLabels = SceneBuilder.Leaves<TextMeshProUGUI>(cupFinished.transform, "nameLabel", CareerDefinition.NumContestantsPerCup);
            cupFinished.pointLabels = SceneBuilder.Leaves<TextMeshProUGUI>(cupFinished.transform, "pointLabel", CareerDefinition.NumContestantsPerCup);
            SceneBuilder.FillUILeaves(cupFinished);

            CareerGarageMenuScreen garage = SceneBuilder.Screen<CareerGarageMenuScreen>(canvas);
            garage.iterativeWidgets = Widgets(SceneBuilder.Button(garage.transform, "buyCarButton", "BUY_CAR", garage.OnBuyCar),
                                              SceneBuilder.Button(garage.transform, "buyUpgradeButton", "BUY_UPGRADES", garage.OnBuyUpgrade),
                                              SceneBuilder.Button(garage.transform, "configureCarButton", "CONFIGURE_CAR", garage.OnConfigureCar));
            SceneBuilder.Button(garage.transform, "backButton", "BACK", garage.GoBackToCareerMenu);
            SceneBuilder.FillUILeaves(garage);

            BuildGarageScreens(canvas);
        }

        static void BuildGarageScreens(Transform canvas)
        {
            CareerGarageBuyCarScreen buyCar = CareerScreen<CareerGarageBuyCarScreen>(canvas);
            buyCar.prevCarButton = SceneBuilder.Button(buyCar.transform, "prevCarButton", null, buyCar.OnSelectPrevCar);
            buyCar.nextCarButton = SceneBuilder.Button(buyCar.transform, "nextCarButton", null, buyCar.OnSelectNextCar);
            buyCar.vehicleClassButton = SceneBuilder.Button(buyCar.transform, "vehicleClassButton", null, buyCar.OnChangeVehicleFilter);
            buyCar.buyVehicleButton = SceneBuilder.Button(buyCar.transform, "buyVehicleButton", "BUY", buyCar.OnBuyVehicle);
            buyCar.backButton = SceneBuilder.Button(buyCar.transform, "backButton", "BACK", buyCar.GoBackToPreviousScreen);
            buyCar.confirmBuyCarButton = SceneBuilder.Button(buyCar.transform, "confirmBuyCarButton", "YES", buyCar.OnConfirmBuyCar);
            buyCar.cancelBuyCarButton = SceneBuilder.Button(buyCar.transform, "cancelBuyCarButton", "NO", buyCar.OnCancelBuyCar);
            buyCar.vehicleStats = CareerStats(buyCar.transform);
            SceneBuilder.FillUILeaves(buyCar);
            Nest(buyCar.carLockedPanel, buyCar.unlockCriteriaLabel);
            Nest(buyCar.confirmBuyCarDialog, buyCar.confirmBuyCarMsgLabel, buyCar.confirmBuyCarButton, buyCar.cancelBuyCarButton);
            SceneBuilder.Label(buyCar.noMoreCarsAvailablePanel.transform, "message", "NO_MORE_CARS_AVAILABLE");

            // One row per upgrade type (UpgradeType order): its icon, a button that selects it, its name and its
            // level slots (as many as the most levels a vehicle's upgrade has)
            CareerGarageBuyUpgradeScreen buyUpgrade = CareerScreen<CareerGarageBuyUpgradeScreen>(canvas);
            buyUpgrade.buyUpgradeButton = SceneBuilder.Button(buyUpgrade.transform, "buyUpgradeButton", "BUY", buyUpgrade.OnBuyUpgrade);
            buyUpgrade.backButton = SceneBuilder.Button(buyUpgrade.transform, "backButton", "BACK", buyUpgrade.GoBackToPreviousScreen);
            buyUpgrade.confirmBuyUpgradeButton = SceneBuilder.Button(buyUpgrade.transform, "confirmBuyUpgradeButton", "YES", buyUpgrade.OnConfirmBuyUpgrade);
            buyUpgrade.cancelBuyUpgradeButton = SceneBuilder.Button(buyUpgrade.transform, "cancelBuyUpgradeButton", "NO", buyUpgrade.OnCancelBuyUpgrade);
            buyUpgrade.vehicleStats = CareerStats(buyUpgrade.transform);
            buyUpgrade.fullSlotSprite = BlankSprites(1)[0];
            buyUpgrade.emptySlotSprite = BlankSprites(1)[0];
            UnityAction[] selectUpgrade =
            {
                buyUpgrade.OnSelectEngineUpgrade, buyUpgrade.OnSelectTyresUpgrade, buyUpgrade.OnSelectBoostUpgrade,
                buyUpgrade.OnSelectGearboxUpgrade, buyUpgrade.OnSelectWeightUpgrade, buyUpgrade.OnSelectDriftUpgrade
            };
            buyUpgrade.upgradeSprites = SceneBuilder.Leaves<Image>(buyUpgrade.transform, "upgradeSprite", (int)UpgradeType.Count);
            buyUpgrade.upgradeLabels = new TextMeshProUGUI[(int)UpgradeType.Count];
            for (int i = 0; i < buyUpgrade.upgradeLabels.Length; i++)
            {
                buyUpgrade.upgradeLabels[i] = SceneBuilder.Button(buyUpgrade.upgradeSprites[i].transform, "upgradeLabel", ((UpgradeType)i).ToString().ToUpper(), selectUpgrade[i]).GetComponent<TextMeshProUGUI>();
            }
            int levels = VehicleManager.Instance.vehicles.Max(vehicle => Enumerable.Range(0, (int)UpgradeType.Count).Max(i => vehicle.GetUpgradeConfig((UpgradeType)i).numUpgradeLevels));
            buyUpgrade.engineSlots = SceneBuilder.Leaves<Image>(buyUpgrade.upgradeSprites[(int)UpgradeType.Engine].transform, "slot", levels);
            buyUpgrade.tyresSlots = SceneBuilder.Leaves<Image>(buyUpgrade.upgradeSprites[(int)UpgradeType.Tyres].transform, "slot", levels);
            buyUpgrade.boostSlots = SceneBuilder.Leaves<Image>(buyUpgrade.upgradeSprites[(int)UpgradeType.Boost].transform, "slot", levels);
            buyUpgrade.gearboxSlots = SceneBuilder.Leaves<Image>(buyUpgrade.upgradeSprites[(int)UpgradeType.Gearbox].transform, "slot", levels);
            buyUpgrade.weightSlots = SceneBuilder.Leaves<Image>(buyUpgrade.upgradeSprites[(int)UpgradeType.Weight].transform, "slot", levels);
            buyUpgrade.driftSlots = SceneBuilder.Leaves<Image>(buyUpgrade.upgradeSprites[(int)UpgradeType.Drift].transform, "slot", levels);
            SceneBuilder.FillUILeaves(buyUpgrade);
            Nest(buyUpgrade.confirmBuyCarDialog, buyUpgrade.confirmBuyUpgradeMsgLabel, buyUpgrade.confirmBuyUpgradeButton, buyUpgrade.cancelBuyUpgradeButton);

            CareerGarageConfigureCarScreen configure = CareerScreen<CareerGarageConfigureCarScreen>(canvas);
            configure.prevCarButton = SceneBuilder.Button(configure.transform, "prevCarButton", null, configure.OnSelectPrevCar);
            configure.nextCarButton = SceneBuilder.Button(configure.transform, "nextCarButton", null, configure.OnSelectNextCar);
            configure.changePaintjobButton = SceneBuilder.Button(configure.transform, "changePaintjobButton", "CHANGE_PAINTJOB", configure.OnChangePaintjob);
            configure.prevCamButton = SceneBuilder.Button(configure.transform, "prevCamButton", null, configure.OnPrevCamera);
            configure.nextCamButton = SceneBuilder.Button(configure.transform, "nextCamButton", null, configure.OnNextCamera);
            configure.startRaceButton = SceneBuilder.Button(configure.transform, "startRaceButton", "START_RACE", configure.OnStartRace);
            configure.backButton = SceneBuilder.Button(configure.transform, "backButton", "BACK", configure.GoBackToPreviousScreen);
            configure.vehicleStats = CareerStats(configure.transform);
            SceneBuilder.FillUILeaves(configure);
        }

        // A career screen with its help button (Y), which shows the screen's tutorial again
        static T CareerScreen<T>(Transform canvas) where T : BaseCareerScreen
        {
            T screen = SceneBuilder.Screen<T>(canvas);
            screen.helpButton = SceneBuilder.KeyButton(screen.transform, "helpButton", GamepadButtonType.Y, "HELP", screen.OnShowHelpScreen);
            return screen;
        }

        // The bars of a car's stats, and of its stats with the upgrades bought
        static VehicleCareerStatsWidget CareerStats(Transform screen)
        {
            VehicleCareerStatsWidget stats = SceneBuilder.Child(screen, "vehicleStats").gameObject.AddComponent<VehicleCareerStatsWidget>();
            stats.progressBars = SceneBuilder.Leaves<Slider>(stats.transform, "progressBar", 5);
            stats.carProgressBars = SceneBuilder.Leaves<Slider>(stats.transform, "carProgressBar", 5);
            return stats;
        }

        // Puts the leaves inside their panel, as the scene nested them: hiding the panel hides them
        static void Nest(GameObject panel, params Component[] leaves)
        {
            foreach (Component leaf in leaves)
            {
                leaf.transform.SetParent(panel.transform, false);
            }
        }
    }
}
