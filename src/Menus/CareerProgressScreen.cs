/*
 * End-of-race career screen. On activation it leaves for the menus unless a career game is
 * running. Otherwise it fills the cup standings and starts a coroutine that counts the race's
 * money reward into the user's total. It then shows either next-race and back buttons or a single
 * finish button, depending on whether the current cup is over. Pressing next race rewrites the
 * shared GameSetupInfo for the cup's current event, including the player's vehicle, before loading
 * the next level. If the cup has no events left, it returns to the menus instead.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using System.Collections;

using Shared;
using Shared.Maths;

using STC2;

using Cups;

using Game.Menus;

namespace Menus
{
    public class CareerProgressScreen : BaseInGameScreen
    {
        public override InGameScreenType Type { get { return InGameScreenType.CareerProgressScreen; } }

        public TextMeshProUGUI[] nameLabels;
        public TextMeshProUGUI[] pointLabels;
        public TextMeshProUGUI moneyRewardLabel;
        public TextMeshProUGUI userMoneyLabel;
        public Shared.Menus.UUIKeyButton backToMenusButton;
        public Shared.Menus.UUIKeyButton nextRaceButton;
        public Shared.Menus.UUIKeyButton finishButton;

        public float timeToWaitToStartUpdatingMoney = 1.0f;
        public float timeToUpdateMoney = 2.0f;

        /// <summary>
        /// Reward from the last race and the balance before it was added; the coroutine animates
        /// between these two values.
        /// </summary>
        private int moneyReward;
        private int moneyBeforeReward;

        public override void ActivateScreen()
        {
            base.ActivateScreen();

            GameSetupInfo gameInfo = GameSetupInfo.Instance;
            if (gameInfo.gameType != GameType.Career)
            {
                ((InGameUIManagerUUI)manager).GoBackToMenu();
                return;
            }

            CareerContinueCupScreen.FillPlayersInCup(nameLabels, pointLabels);

            CareerUserInfo careerInfo = gameInfo.UserInfo.careerInfo;
            moneyReward = careerInfo.LastMoneyAwarded;
            // Money already includes the reward, so it is subtracted back out: for example, Money
            // 6000 with 1000 awarded starts the user label at 5000.
            moneyBeforeReward = careerInfo.Money - moneyReward;
            moneyRewardLabel.text = moneyReward.ToString();
            userMoneyLabel.text = moneyBeforeReward.ToString();
            StartCoroutine(MoveMoneyToUser());

            // The finish button replaces the other two once the cup is over; exactly one of the
            // two button sets is visible at a time.
            if(careerInfo.currentCup.IsFinished)
            {
                nextRaceButton.gameObject.SetActive(false);
                backToMenusButton.gameObject.SetActive(false);
                finishButton.gameObject.SetActive(true);
            }
            else
            {
                nextRaceButton.gameObject.SetActive(true);
                backToMenusButton.gameObject.SetActive(true);
                finishButton.gameObject.SetActive(false);
            }
        }
        
        protected override void UpdateScreenInputs()
        {
            // Ignores input for a short time after a press or a move, so one press cannot fire
            // several buttons.
            if (timeSinceLastPress < TIME_TO_WAIT_AFTER_PRESS || timeSinceLastMove < 0.25f)
                return;

            // Each shortcut only clicks a button that is currently visible, so A reaches next race
            // or finish, whichever ActivateScreen enabled.
            if(inputs.bPressed && backToMenusButton.gameObject.activeInHierarchy)
            {
                FakeButtonClick(backToMenusButton.Button);
                timeSinceLastPress = 0.0f;
            }
            else if(inputs.aPressed && nextRaceButton.gameObject.activeInHierarchy)
            {
                FakeButtonClick(nextRaceButton.Button);
                timeSinceLastPress = 0.0f;
            }
            else if (inputs.aPressed && finishButton.gameObject.activeInHierarchy)
            {
                FakeButtonClick(finishButton.Button);
                timeSinceLastPress = 0.0f;
            }
        }

        /// <summary>
        /// Returns false without changing anything when the cup is finished. Otherwise it writes
        /// the current event's level, event type, allowed car classes and fixed difficulty into
        /// GameSetupInfo. It then chooses the vehicle for players[0], read after
        /// CreatePlayersForEvent has run, and calls ConfigureAIPlayers only after that choice is
        /// made.
        /// </summary>
        private bool ConfigureNextRace()
        {
            GameSetupInfo gameSetupInfo = GameSetupInfo.Instance;
            gameSetupInfo.gameType = GameType.Career;
            CareerUserInfo careerInfo = gameSetupInfo.UserInfo.careerInfo;
            CupUserProgress cupProgress = careerInfo.currentCup;
            if (cupProgress.IsFinished)
                return false; // Finished, no more races

            CupDefinition cupDef = CareerDefinition.Instance.cups[cupProgress.cupIndex];

            // Configurar la pista y modo de juego
            CupEventDefinition eventDef = cupDef.Events[cupProgress.currentEvent];
            gameSetupInfo.levelName = eventDef.levelName;
            gameSetupInfo.eventSetup.eventType = eventDef.eventType;
            gameSetupInfo.eventSetup.numLaps = NumLapsType.Default; // For career game laps are ignored, but better not to continue with this
            gameSetupInfo.eventSetup.difficulty = DifficultyType.Medium;
            gameSetupInfo.eventSetup.validCars = cupDef.validCars;
            gameSetupInfo.CreatePlayersForEvent();

            // Configurar jugadores (coche seleccionado, CPUs, etc)
            PlayerSetupInfo playerSetup = gameSetupInfo.players[0];
            VehicleInfo forcedVehicle = eventDef.ForcedVehicleInfo;
            // An event that forces a vehicle uses that car with its first paintjob and no
            // upgrades, ignoring the garage.
            if(forcedVehicle != null)
            {
                playerSetup.vehicleInfo.vehicleId = forcedVehicle.id;
                playerSetup.vehicleInfo.paintjobId = forcedVehicle.paintjobs[0].name;
                playerSetup.vehicleInfo.upgradesInfo = null;
            }
            else
            {
                GarageUserInfo garageInfo = careerInfo.garageInfo;
                VehicleInfo info = garageInfo.CurrentVehicle;
                // When the current car's class is not allowed, owned cars are scanned in order and
                // the first allowed one becomes the garage's current car. If none qualifies, info
                // keeps the original car.
                if (!VehicleManager.IsClassAllowed(info.vehicleClass, cupDef.validCars))
                {
                    // Coche inválido para esta copa: buscar el primero que sí sea válido
                    VehicleManager vManager = VehicleManager.Instance;
                    for (int i = 0; i < garageInfo.ownedCars.Count; ++i)
                    {
                        GarageCarInfo gOwnedInfo = garageInfo.ownedCars[i];
                        VehicleInfo vOwnedInfo = vManager.GetVehicleInfo(gOwnedInfo.carId);
                        if (VehicleManager.IsClassAllowed(vOwnedInfo.vehicleClass, cupDef.validCars))
                        {
                            garageInfo.CurrentCar = vOwnedInfo.id;
                            info = vOwnedInfo;
                            break;
                        }
                    }
                }
                
                playerSetup.vehicleInfo.vehicleId = info.id;
                playerSetup.vehicleInfo.paintjobId = garageInfo.CurrentPaintjob.name;
                playerSetup.vehicleInfo.upgradesInfo = garageInfo.CurrentVehicleUserInfo.upgradesInfo;
            }

            gameSetupInfo.ConfigureAIPlayers();
            return true;
        }

        public void OnGoBackToMenus()
        {
            ((InGameUIManagerUUI)manager).GoBackToMenu();
        }

        /// <summary>
        /// A finished cup sends the user back to the menus instead of loading another level.
        /// </summary>
        public void OnNextCareerRace()
        {
            if(ConfigureNextRace())
            {
                GameSetupInfo.Instance.LoadNextLevel();
            }
            else
            {
                ((InGameUIManagerUUI)manager).GoBackToMenu();
            }
        }

        /// <summary>
        /// Waits timeToWaitToStartUpdatingMoney, then drains the reward label into the user label
        /// over timeToUpdateMoney seconds. With reward 1000 and balance 5000, at t = 0.25 the
        /// labels read 750 and 5250. The last pass clamps t to 1, so they end exactly at 0 and
        /// 6000.
        /// </summary>
        private IEnumerator MoveMoneyToUser()
        {
            yield return new WaitForSeconds(timeToWaitToStartUpdatingMoney);

            float timer = 0.0f;
            while(timer < timeToUpdateMoney)
            {
                float dt = Time.deltaTime;
                timer += dt;
                float t = Mathf.Clamp01(timer / timeToUpdateMoney);
                int moneyShown = Mathf.RoundToInt(moneyReward * (1.0f - t));
                int moneyDiff = moneyReward - moneyShown;
                int totalMoney = moneyBeforeReward + moneyDiff;
                moneyRewardLabel.text = moneyShown.ToString();
                userMoneyLabel.text = totalMoney.ToString();

                yield return null;
            }
        }
    }
}
