/*
 * Shows and sells upgrades for the career garage's current car. ActivateScreen fills the stats
 * widget and the per-category level pips from the garage data, and FinishFadingIn selects the
 * engine entry. SelectUpgrade then sets the highlight, the labels and upgradePrice for whichever
 * category the stick or a select button picks. Buying takes two steps: OnBuyUpgrade rechecks
 * eligibility and opens the confirm dialog, then OnConfirmBuyUpgrade acquires the upgrade, saves,
 * animates the money overlay and redraws everything. While the dialog is open, controller input
 * goes only to its confirm and cancel buttons.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Shared.Menus;

namespace Menus
{
    public class CareerGarageBuyUpgradeScreen : BaseCareerScreen
    {
        public Button backButton;
        public Button buyUpgradeButton;

        public TextMeshProUGUI upgradeNameLabel;
        public TextMeshProUGUI upgradeDescLabel;
        public TextMeshProUGUI upgradeLevelLabel;
        public TextMeshProUGUI upgradePriceLabel;

        public Image selectedUpgradeSprite;
        /// <summary>
        /// Entries are indexed by the UpgradeType value. Every index below UpgradeType.Count is
        /// read from both arrays, so each needs at least that many entries, with entry i matching
        /// enum value i.
        /// </summary>
        public Image[] upgradeSprites;
        public TextMeshProUGUI[] upgradeLabels;

        public Sprite fullSlotSprite;
        public Sprite emptySlotSprite;
        /// <summary>
        /// Each category has its own row of pip images. FillUpgradeSlots hides the images beyond
        /// the car's level count, so a row can hold more images than a given car uses.
        /// </summary>
        public Image[] engineSlots;
        public Image[] tyresSlots;
        public Image[] boostSlots;
        public Image[] gearboxSlots;
        public Image[] weightSlots;
        public Image[] driftSlots;

        public VehicleCareerStatsWidget vehicleStats;

        public GameObject confirmBuyCarDialog;
        public TextMeshProUGUI confirmBuyUpgradeMsgLabel;
        public Button confirmBuyUpgradeButton;
        public Button cancelBuyUpgradeButton;

        public Color notSelectedLabelColor = new Color(0, 0, 0);
        public Color selectedLabelColor = new Color(1, 1, 1);

        /// <summary>
        /// The price is set by SelectUpgrade and reused by the confirm dialog text and the overlay
        /// money animation, so it always belongs to the last selection.
        /// </summary>
        UpgradeType upgradeSelected = UpgradeType.Engine;
        int upgradePrice = 0;

        // BaseMenuScreen Implementation

        public override MenuScreenType Type { get { return MenuScreenType.CareerGarageBuyUpgradesScreen; } }

        /// <summary>
        /// Reads the dialog's active state directly, so whether input goes to the dialog depends
        /// only on that GameObject being active.
        /// </summary>
        bool ConfirmBuyCarDialogOpen { get { return confirmBuyCarDialog.activeInHierarchy; } }

        public override void ActivateScreen()
        {
            base.ActivateScreen();

            MenuManagerUUI mgr = Manager;
            mgr.careerInfoOverlay.gameObject.SetActive(true);

            GameSetupInfo gameSetupInfo = GameSetupInfo.Instance;
            CareerUserInfo careerInfo = gameSetupInfo.UserInfo.careerInfo;
            GarageCarInfo carUserInfo = careerInfo.garageInfo.CurrentVehicleUserInfo;
            VehicleInfo vehicleInfo = careerInfo.garageInfo.CurrentVehicle;

            vehicleStats.SetVehicle(carUserInfo, vehicleInfo);
            FillUpgradeSlots(carUserInfo, vehicleInfo);
            // Starts each visit with the dialog closed and the press timer reset.
            CloseConfirmBuyUpgradeDialog();

            MenuBackground menuBg = mgr.MenuBg;
            // Moves the background camera only when it is not already on this scene.
            if(menuBg.CurrScene != MenuBackground.BackgroundScene.CareerGarageBuyUpgrade) {
                menuBg.ChangeCameraPosition(MenuBackground.BackgroundScene.CareerGarageBuyUpgrade);
            }
        }

        public override void DeactivateScreen()
        {
            base.DeactivateScreen();
            if (ConfirmBuyCarDialogOpen) {
                CloseConfirmBuyUpgradeDialog();
            }
        }

        protected override void FinishFadingIn()
        {
            base.FinishFadingIn();
            // Selection resets to the engine on every fade-in, and this is also the first time the
            // price and level labels are filled.
            SelectUpgrade(UpgradeType.Engine);
        }

        protected override void UpdateScreenInputs()
        {
            // Ignores all input until TIME_TO_WAIT_AFTER_PRESS has passed since the last press and
            // a quarter second since the last stick move, so a held stick steps through the list
            // one entry at a time.
            if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS || timeSinceLastMove < 0.25f)
                return;

            base.UpdateScreenInputs();

            if (!ConfirmBuyCarDialogOpen) {
                if (inputs.backPressed || inputs.bJustReleased) {
                    FakeButtonClick(backButton);
                    timeSinceLastPress = 0;
                    return;
                }
                // The A button respects the buy button's interactable flag, which SelectUpgrade
                // sets from the eligibility check.
                if (inputs.aPressed && buyUpgradeButton.interactable) {
                    FakeButtonClick(buyUpgradeButton);
                    timeSinceLastPress = 0;
                    return;
                }

                // Stick up moves to the previous entry and wraps from index 0 to 5. Stick down
                // moves forward modulo UpgradeType.Count; for example, with a Count of 6 it goes
                // from 5 back to 0.
                if (inputs.leftStickVertical > 0.5f) {
                    int newUpgradeIndex = (int)upgradeSelected;
                    newUpgradeIndex = newUpgradeIndex > 0 ? newUpgradeIndex-1 : 5;
                    SelectUpgrade((UpgradeType)newUpgradeIndex);
                    timeSinceLastPress = 0;
                    return;
                }
                else if (inputs.leftStickVertical < -0.5f) {
                    int newUpgradeIndex = (int)upgradeSelected;
                    newUpgradeIndex = (newUpgradeIndex+1)%(int)UpgradeType.Count;
                    SelectUpgrade((UpgradeType)newUpgradeIndex);
                    timeSinceLastPress = 0;
                    return;
                }
            }
            else {
                // With the dialog open, A confirms and B or Back cancels; no other input is
                // handled.
                if(inputs.aPressed) {
                    FakeButtonClick(confirmBuyUpgradeButton);
                    timeSinceLastPress = 0;
                    return;
                }
                if(inputs.bPressed || inputs.backPressed) {
                    FakeButtonClick(cancelBuyUpgradeButton);
                    timeSinceLastPress = 0;
                    return;
                }
            }
        }

        /// <summary>
        /// Moves the highlight sprite onto the chosen entry and recolors every label. It then asks
        /// the career data whether the next level can be bought, and that same call returns the
        /// current level, the max level and the price stored in upgradePrice.
        /// </summary>
        private void SelectUpgrade(UpgradeType upgrade)
        {
            upgradeSelected = upgrade;
            selectedUpgradeSprite.transform.position = upgradeSprites[(int)upgrade].transform.position;
            for (int i = 0; i < (int)UpgradeType.Count; ++i) {
                Color color = i == (int)upgrade ? selectedLabelColor : notSelectedLabelColor;
                upgradeLabels[i].color = color;
            }

            CareerUserInfo careerInfo = GameSetupInfo.Instance.UserInfo.careerInfo;
            int currentLevel = 0;
            int maxLevel = 0;
            bool canBuy = careerInfo.CanAcquireUpgradeForCurrentCar(upgrade, out currentLevel, out maxLevel, out upgradePrice);
            // A price of 0 or less is shown as "-".
            upgradePriceLabel.text = upgradePrice > 0 ? upgradePrice.ToString() : "-";
            // Levels are shown one-based after the localized prefix: currentLevel 0 with maxLevel
            // 3 reads "1/4".
            upgradeLevelLabel.text = string.Format("{0} {1}/{2}", LocalizationManager.Get("LEVEL_FOR_UPGRADRE"), currentLevel+1, maxLevel+1);

            buyUpgradeButton.interactable = canBuy;

            upgradeNameLabel.text = GameEnums.GetUpgradeLocString(upgrade);
            upgradeDescLabel.text = GameEnums.GetUpgradeDescLocString(upgrade);
        }

        /// <summary>
        /// Passes the upgrade name as argument 0 and the stored price as argument 1 to the
        /// localized confirmation format.
        /// </summary>
        public void OpenConfirmBuyUpgradeDialog() {
            confirmBuyCarDialog.SetActive(true);
            UpgradeType upgradeType = upgradeSelected;
            var msg = LocalizationManager.Get("CONFIRM_ACQUIRE_UPGRADE_MSG");
            string upgrade = GameEnums.GetUpgradeLocString(upgradeType);
            confirmBuyUpgradeMsgLabel.text = string.Format(msg, upgrade, upgradePrice);
            timeSinceLastPress = 0;
        }

        public void CloseConfirmBuyUpgradeDialog() {
            confirmBuyCarDialog.SetActive(false);
            timeSinceLastPress = 0;
        }

        // Private methods

        private void FillUpgradeSlots(GarageCarInfo carUserInfo, VehicleInfo vehicleInfo)
        {
            // Each category pairs the car model's number of upgrade levels with the player's
            // current level for that car.
            FillUpgradeSlots(engineSlots, vehicleInfo.engineUpgrades.numUpgradeLevels, carUserInfo.EngineUpgradeLevel);
            FillUpgradeSlots(tyresSlots, vehicleInfo.tyresUpgrades.numUpgradeLevels, carUserInfo.TyresUpgradeLevel);
            FillUpgradeSlots(boostSlots, vehicleInfo.boostUpgrades.numUpgradeLevels, carUserInfo.BoostUpgradeLevel);
            FillUpgradeSlots(gearboxSlots, vehicleInfo.gearboxUpgrades.numUpgradeLevels, carUserInfo.GearboxUpgradeLevel);
            FillUpgradeSlots(weightSlots, vehicleInfo.weightUpgrades.numUpgradeLevels, carUserInfo.WeightUpgradeLevel);
            FillUpgradeSlots(driftSlots, vehicleInfo.driftUpgrades.numUpgradeLevels, carUserInfo.DriftUpgradeLevel);
        }

        /// <summary>
        /// Example: with five slot images, maxUpgradeLevel 3 and currUpgradeLevel 1, slot 0 shows
        /// the full sprite, slots 1 and 2 show the empty sprite, and slots 3 and 4 are hidden.
        /// </summary>
        void FillUpgradeSlots(Image[] slots, int maxUpgradeLevel, int currUpgradeLevel)
        {
            for(int i = 0; i < slots.Length; ++i)
            {
                if (i < maxUpgradeLevel) {
                    bool isFilled = i < currUpgradeLevel;
                    slots[i].gameObject.SetActive(true);
                    slots[i].sprite = isFilled ? fullSlotSprite : emptySlotSprite;
                }
                else {
                    slots[i].gameObject.SetActive(false);
                }
            }
        }

        // Public methods

        public void GoBackToPreviousScreen()
        {
            MenuManagerUUI mgr = manager as MenuManagerUUI;
            mgr.PlayCancelSound();

            CareerUserInfo userInfo = GameSetupInfo.Instance.UserInfo.careerInfo;
            mgr.ChangeScreen(MenuScreenType.CareerGarageMenuScreen);
        }

        public void OnBuyUpgrade()
        {
            MenuManagerUUI mgr = manager as MenuManagerUUI;
            GameSetupInfo gameSetupInfo = GameSetupInfo.Instance;
            CareerUserInfo careerInfo = gameSetupInfo.UserInfo.careerInfo;

            // Eligibility is checked again at click time, even though the button's interactable
            // flag came from the same check. An ineligible click only plays the error sound.
            if (careerInfo.CanAcquireUpgradeForCurrentCar(upgradeSelected)) {
                mgr.PlayAcceptSound();
                OpenConfirmBuyUpgradeDialog();
            }
            else {
                mgr.PlayErrorSound();
            }
        }

        public void OnConfirmBuyUpgrade()
        {
            MenuManagerUUI mgr = manager as MenuManagerUUI;
            UserInfo userInfo = GameSetupInfo.Instance.UserInfo;
            CareerUserInfo careerInfo = userInfo.careerInfo;

            // On success the save is written before the achievement check runs.
            bool acquired = careerInfo.AcquireUpgradeForCurrentCar(upgradeSelected);
            if(acquired) {
                mgr.PlayAcceptSound();
                userInfo.Save();
                GameSetupInfo.Instance.UserInfo.AchievementsMgr.CheckCareerVehicleRelatedAchievement();
            }
            else {
                mgr.PlayErrorSound();
            }
            // The animation uses the price captured at selection time. It has to run before
            // SelectUpgrade below, because that call overwrites upgradePrice with the result of a
            // fresh check.
            mgr.careerInfoOverlay.AnimateIncMoneyAndPoints(-upgradePrice, 0);

            CloseConfirmBuyUpgradeDialog();
            // Reselecting the same entry refreshes the level, the price and the buy button's state
            // after the purchase. The stats and pips are redrawn next from the garage data.
            SelectUpgrade(upgradeSelected);

            GarageCarInfo carUserInfo = careerInfo.garageInfo.CurrentVehicleUserInfo;
            VehicleInfo vehicleInfo = careerInfo.garageInfo.CurrentVehicle;
            vehicleStats.SetVehicle(carUserInfo, vehicleInfo);
            FillUpgradeSlots(carUserInfo, vehicleInfo);
        }

        public void OnCancelBuyUpgrade()
        {
            MenuManagerUUI mgr = manager as MenuManagerUUI;
            mgr.PlayCancelSound();
            CloseConfirmBuyUpgradeDialog();
        }

        public void OnSelectEngineUpgrade()
        {
            SelectUpgrade(UpgradeType.Engine);
        }

        public void OnSelectTyresUpgrade()
        {
            SelectUpgrade(UpgradeType.Tyres);
        }

        public void OnSelectBoostUpgrade()
        {
            SelectUpgrade(UpgradeType.Boost);
        }

        public void OnSelectGearboxUpgrade()
        {
            SelectUpgrade(UpgradeType.Gearbox);
        }

        public void OnSelectWeightUpgrade()
        {
            SelectUpgrade(UpgradeType.Weight);
        }

        public void OnSelectDriftUpgrade()
        {
            SelectUpgrade(UpgradeType.Drift);
        }
    }
}
