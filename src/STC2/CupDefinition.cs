/*
 * Describes one career cup and its four events as serialized data. CupDefinition localizes its
 * name and description, computes finish-position money for the cup, and reports whether a player
 * may enter it based on its unlock criteria and the garage contents. CupEventDefinition names the
 * track and race type, can force a vehicle, and keeps a per-position money table derived from its
 * first-place reward.
 */
using UnityEngine;
using System;
using Shared;
using Shared.Menus;

namespace STC2
{
    [Serializable]
    public class CupDefinition
    {
        public string Name
        {
            get { return LocalizationManager.Get(nonLocName); }
        }

        public string Desc
        {
            get { return LocalizationManager.Get(nonLocDesc); }
        }

        public string nonLocName = "";
        public string nonLocDesc = "";

        public CupEventDefinition event1;
        public CupEventDefinition event2;
        public CupEventDefinition event3;
        public CupEventDefinition event4;

        public CupEventDefinition[] Events
        {
            get { return events; }
        }

        /// <summary>
        /// Stays null until Init runs, which CareerDefinition.Init calls for each cup.
        /// </summary>
        private CupEventDefinition[] events;

        public VehicleClass validCars = VehicleClass.AllCategories;
        public UnlockCriteria unlockCriteria = new UnlockCriteria();

        public int moneyAwarded = 5000;

        public const int RoundMoneyRewardsTo = 100;

        public float cupBaseAISkill = 0.5f;

        public int aiUpgradesMoney = 10000;

        public void Init()
        {
            events = new CupEventDefinition[] { event1, event2, event3, event4 };
        }

        /// <summary>
        /// Scales moneyAwarded by the finishPos share from GameConstants.MoneyRewardsPerPos and
        /// rounds to a multiple of 100. A share of 0.123 with 5000 gives 615; 6.15 rounds to 6, so
        /// the reward is 600.
        /// </summary>
        public int GetMoneyReward(int finishPos)
        {
            float prop = GameConstants.MoneyRewardsPerPos[finishPos];
            return RoundMoneyRewardsTo * Mathf.RoundToInt(prop * moneyAwarded / RoundMoneyRewardsTo);
        }

        /// <summary>
        /// Both reasons start empty and are filled only for the checks that failed, so either, both
        /// or neither may be set.
        /// </summary>
        public bool IsAvailableToPlayer(CareerUserInfo careerInfo, out string lockedReason, out string vehicleReason)
        {
            lockedReason = "";
            vehicleReason = "";
            bool isUnlocked, hasValidVehicle;
            IsAvailableToPlayer(careerInfo, out isUnlocked, out hasValidVehicle);

            if (!isUnlocked)
            {
                lockedReason = unlockCriteria.GetCriteriaDesc();
            }

            if (!hasValidVehicle)
            {
                string req = LocalizationManager.Get("REQUIRED_VEHICLE_OF_CLASS");
                string carClass = GameEnums.GetLocalizedVehicleClassName(validCars);
                vehicleReason = string.Format("{0} {1}", req, carClass);
            }

            return isUnlocked & hasValidVehicle;
        }

        /// <summary>
        /// The unlock check does not read careerInfo; only the garage check does.
        /// </summary>
        public void IsAvailableToPlayer(CareerUserInfo careerInfo, out bool isUnlocked, out bool hasValidVehicle)
        {
            isUnlocked = unlockCriteria.IsCriteriaMet();

            GarageUserInfo garageInfo = careerInfo.garageInfo;
            hasValidVehicle = garageInfo.HasValidCarInGarage(validCars);
        }
    }

    [Serializable]
    public class CupEventDefinition
    {
        public string levelName = "";
        public RaceType eventType;
        public string carForced = "";
        public bool forceCar;
        public int firstPosMoneyReward = 2500;

        /// <summary>
        /// Computed only in RecalculateMoneyRewards, which the constructor calls with whatever
        /// firstPosMoneyReward holds at that point. After the reward changes, for example through
        /// the CSV import, it must be called again for the table to follow.
        /// </summary>
        private int[] moneyRewardPerPos;

        public VehicleInfo ForcedVehicleInfo
        {
            get
            {
                // No lookup happens unless forceCar is set and carForced is non-blank.
                if (!forceCar || string.IsNullOrWhiteSpace(carForced))
                {
                    return null;
                }
                return VehicleManager.Instance.GetVehicleInfo(carForced);
            }
        }

        public string ForcedCarId
        {
            get
            {
                var vehicleInfo = ForcedVehicleInfo;
                string forcedCarId = "";
                if (vehicleInfo != null)
                {
                    forcedCarId = vehicleInfo.id;
                }

                return forcedCarId;
            }
        }

        public const int MoneyRewardMultiple = 50;

        public int[] MoneyRewardPerPos
        {
            get
            {
                return moneyRewardPerPos;
            }
        }

        public CupEventDefinition()
        {
            RecalculateMoneyRewards();
        }

        private int CalcMoneyReward(float prop)
        {
            // Rounds to a multiple of 50. A 2500 first-place reward with a share of 0.123 gives
            // 307.5; 6.15 rounds to 6, so the reward is 300.
            float f = prop * firstPosMoneyReward;
            return MoneyRewardMultiple * Mathf.RoundToInt(f / MoneyRewardMultiple);
        }

        public void RecalculateMoneyRewards()
        {
            // Eight positions, reading indexes 0 to 7 of GameConstants.MoneyRewardsPerPos.
            moneyRewardPerPos = new int[8];
            for (int i = 0; i < 8; ++i)
            {
                moneyRewardPerPos[i] = CalcMoneyReward(GameConstants.MoneyRewardsPerPos[i]);
            }
        }

        public string ComposeEventDesc()
        {
            string nextEventTitle = LocalizationManager.Get("NEXT_EVENT");

            string trackLabel = LocalizationManager.Get("TRACK");
            string trackName = NextTrackNameLocalized;

            string eventTypeLabel = LocalizationManager.Get("EVENT_TYPE");
            string eventTypeName = NextEventTypeLocalized;

            // Three lines (title, track and event type), with a fourth vehicle line added only
            // when a forced vehicle resolves.
            string msg = string.Format("{0}:\n{1}: {2}\n{3}: {4}", nextEventTitle, trackLabel, trackName, eventTypeLabel, eventTypeName);

            var vehicleInfo = ForcedVehicleInfo;

            if (vehicleInfo != null)
            {
                string vehicleLabel = LocalizationManager.Get("VEHICLE_FOR_EVENT");
                msg += string.Format("\n{0}: {1}", vehicleLabel, vehicleInfo.LocalizedName);
            }

            return msg;
        }

        public string NextEventTypeLocalized
        {
            get { return GameEnums.GetLocalizedRaceTypeName(eventType); }
        }

        public string NextTrackNameLocalized
        {
            get
            {
                return LevelManager.Instance.GetTrackInfo(levelName).LocalizedName;
            }
        }
    };
}
