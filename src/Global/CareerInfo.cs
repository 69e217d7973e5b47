/*
 * Keeps a player's career state: money, points, best finish in each cup, an AI difficulty offset,
 * the cup in progress, the owned cars with their upgrades, and the unlock criteria. Purchases in
 * CareerUserInfo check money through the matching CanAcquire method, then deduct the price and
 * pass the car or upgrade level to the garage. After each race,
 * CupUserProgress.UpdateAfterRaceFinished records every contestant's finish and pays the event
 * reward. Once all events are played, FinishCurrentCup pays the cup reward, updates the best
 * finish and AI offset, and recomputes points. Each class saves its fields under its own keys, and
 * loading rebuilds values that are derived rather than stored.
 */
using System;
using System.Collections.Generic;
using Shared.Serialization;
using STC2;
using UnityEngine;

/// <summary>
/// Root of the career save; it owns the cup in progress, the garage and the unlock state, and is
/// the one place money and points change.
/// </summary>
public class CareerUserInfo : ISerializable
{
    public const int InitialMoney = 10000;
    
    private int money = InitialMoney;
    private int points;
    /// <summary>
    /// One entry per cup in the career definition, holding the best 0-based cup standing, where 0
    /// is a win and -1 means the cup was never finished; null until Init runs.
    /// </summary>
    private int[] cupsBestFinishingPos;

    /// <summary>
    /// Running sum of per-position skill variations from finished cups, kept within plus or minus
    /// the definition's maximum.
    /// </summary>
    private float aiSkillOffset;
    /// <summary>
    /// Set only by AddMoney, so FinishCurrentCup's cup reward, which adds to money directly, leaves
    /// it unchanged.
    /// </summary>
    private int lastMoneyAwarded;

    public int Money => money;
    public int Points => points;
    public int LastMoneyAwarded => lastMoneyAwarded;
    public float AISkillOffset => aiSkillOffset;
    public int CurrentCupIndex => currentCup.cupIndex;
    public int CurrentEventInCup => currentCup.currentEvent;
    public CupUserProgress currentCup = new CupUserProgress();

    public GarageUserInfo garageInfo = new GarageUserInfo();
    public UnlocksUserInfo unlocksInfo = new UnlocksUserInfo();
    
    /// <summary>
    /// Must run before points, best finishes or saving are used, because the best-finish array is
    /// sized from the cup count in CareerDefinition.Instance; Serialize and Deserialize call it
    /// when the array is still null.
    /// </summary>
    public void Init()
    {
        if (!unlocksInfo.Initialized)
        {
            unlocksInfo.Init();
        }

        var careerDef = CareerDefinition.Instance;
        // Fill every best position with -1 (no position) for every cup
        cupsBestFinishingPos = new int[careerDef.cups.Length];
        for (int i = 0; i < cupsBestFinishingPos.Length; i++)
        {
            cupsBestFinishingPos[i] = -1;
        }

        // Runs only after the unlock info is set up and the best finishes are cleared, so unlocks
        // are checked against a blank career.
        unlocksInfo.CheckUnlocks(true);
    }

    /// <summary>
    /// Clears cup progress, money, points, AI offset and best finishes; the garage and unlocks are
    /// not touched here. Points are set to 0 directly, which agrees with CalculatePoints once every
    /// best finish is -1.
    /// </summary>
    public void ResetProgress()
    {
        currentCup.Reset();
        money = InitialMoney;
        points = 0;
        aiSkillOffset = 0f;
        for (int i = 0; i < cupsBestFinishingPos.Length; i++)
        {
            cupsBestFinishingPos[i] = -1;
        }
    }

    public bool CanAcquireCar(string car)
    {
        return CanAcquireCar(car, out _, out _);
    }

    /// <summary>
    /// Both out flags stay false when the id is unknown, so callers can tell a missing vehicle from
    /// a locked or unaffordable one only by checking it themselves.
    /// </summary>
    public bool CanAcquireCar(string car, out bool isUnlocked, out bool hasEnoughMoney)
    {
        isUnlocked = false;
        hasEnoughMoney = false;

        var vehManager = VehicleManager.Instance;
        var vehicle = vehManager.GetVehicleInfo(car);
        if (vehicle == null)
        {
            return false;
        }

        // IsVehicleUnlocked returns an int, and any non-zero value counts as unlocked.
        isUnlocked = unlocksInfo.IsVehicleUnlocked(car) != 0;
        hasEnoughMoney = money >= vehicle.price;

        return isUnlocked && hasEnoughMoney;
    }

    /// <summary>
    /// The CanAcquireCar check runs first, so money is never reduced for an unknown, locked or
    /// unaffordable car; the garage then adds the car and makes it current.
    /// </summary>
    public bool AcquireCar(string car)
    {
        bool result = false;

        if (CanAcquireCar(car))
        {
            var vehManager = VehicleManager.Instance;
            var vehicle = vehManager.GetVehicleInfo(car);

            money -= vehicle.price;
            garageInfo.AcquireCar(car);
            result = true;
        }
        return result;
    }

    public bool CanAcquireUpgradeForCurrentCar(UpgradeType upgrade)
    {
        return CanAcquireUpgradeForCurrentCar(upgrade, out _, out _, out _);
    }

    /// <summary>
    /// Reads the current car's level for the chosen upgrade, then asks that vehicle's upgrade table
    /// whether another level exists and what it costs at the current level. For example, with
    /// engine level 1, the price is engineUpgrades.GetPrice(1), and the result is true only if more
    /// levels can be bought and money is at least that price.
    /// </summary>
    public bool CanAcquireUpgradeForCurrentCar(UpgradeType upgrade, out int currentUpgradeLevel, out int maxUpgradeLevel, out int price)
    {
        // Both the owned-car record and the vehicle definition are looked up by the garage's
        // current car id, so a current car must be set and owned before this is called.
        var carInfo = garageInfo.CurrentVehicleUserInfo;
        var veh = garageInfo.CurrentVehicle;
        bool canBuyMoreUpgrades = true;
      
        switch (upgrade)
        {
            case UpgradeType.Engine:
                currentUpgradeLevel = carInfo.EngineUpgradeLevel;
                maxUpgradeLevel = veh.engineUpgrades.numUpgradeLevels;
                canBuyMoreUpgrades = veh.engineUpgrades.CanBuyMoreUpgrades(currentUpgradeLevel);
                price = veh.engineUpgrades.GetPrice(currentUpgradeLevel);
                break;
            case UpgradeType.Tyres:
                currentUpgradeLevel = carInfo.TyresUpgradeLevel;
                maxUpgradeLevel = veh.tyresUpgrades.numUpgradeLevels;
                canBuyMoreUpgrades = veh.tyresUpgrades.CanBuyMoreUpgrades(currentUpgradeLevel);
                price = veh.tyresUpgrades.GetPrice(currentUpgradeLevel);
                break;
            case UpgradeType.Boost:
                currentUpgradeLevel = carInfo.BoostUpgradeLevel;
                maxUpgradeLevel = veh.boostUpgrades.numUpgradeLevels;
                canBuyMoreUpgrades = veh.boostUpgrades.CanBuyMoreUpgrades(currentUpgradeLevel);
                price = veh.boostUpgrades.GetPrice(currentUpgradeLevel);
                break;
            case UpgradeType.Gearbox:
                currentUpgradeLevel = carInfo.GearboxUpgradeLevel;
                maxUpgradeLevel = veh.gearboxUpgrades.numUpgradeLevels;
                canBuyMoreUpgrades = veh.gearboxUpgrades.CanBuyMoreUpgrades(currentUpgradeLevel);
                price = veh.gearboxUpgrades.GetPrice(currentUpgradeLevel);
                break;
            case UpgradeType.Weight:
                currentUpgradeLevel = carInfo.WeightUpgradeLevel;
                maxUpgradeLevel = veh.weightUpgrades.numUpgradeLevels;
                canBuyMoreUpgrades = veh.weightUpgrades.CanBuyMoreUpgrades(currentUpgradeLevel);
                price = veh.weightUpgrades.GetPrice(currentUpgradeLevel);
                break;
            case UpgradeType.Drift:
                currentUpgradeLevel = carInfo.DriftUpgradeLevel;
                maxUpgradeLevel = veh.driftUpgrades.numUpgradeLevels;
                canBuyMoreUpgrades = veh.driftUpgrades.CanBuyMoreUpgrades(currentUpgradeLevel);
                price = veh.driftUpgrades.GetPrice(currentUpgradeLevel);
                break;
            default:
                maxUpgradeLevel = 0;
                currentUpgradeLevel = 0;
                price = 0;
                break;
        }
        return canBuyMoreUpgrades && price <= money;
    }

    public bool AcquireUpgradeForCurrentCar(UpgradeType upgrade)
    {
        bool wasBought = false;

        // The price is worked out at the level before the purchase, and the level is raised by one
        // only after money is deducted.
        if (CanAcquireUpgradeForCurrentCar(upgrade, out int currentUpgrade, out int maxUpgrade, out int price))
        {
            money -= price;
            garageInfo.CurrentVehicleUserInfo.upgradesInfo.IncUpgradeLevel(upgrade);
            wasBought = true;
        }
        return wasBought;
    }

    /// <summary>
    /// Rebuilds points from scratch by summing the reward table entry for each cup's best position
    /// and skipping cups never finished. For example, best finishes {0, -1, 2} give
    /// PointsRewardPerCupPos[0] + PointsRewardPerCupPos[2].
    /// </summary>
    public void CalculatePoints()
    {
        points = 0;
        
        if (cupsBestFinishingPos != null)
        {
            for (int i = 0; i < cupsBestFinishingPos.Length; i++)
            {
                int pos = cupsBestFinishingPos[i];
                if (pos >= 0)
                {
                    points += GameConstants.PointsRewardPerCupPos[pos];
                }
            }
        }
    }

    /// <summary>
    /// The value may be negative, and it replaces the last award rather than adding to it.
    /// </summary>
    public void AddMoney(int moneyInc)
    {
        lastMoneyAwarded = moneyInc;
        money += moneyInc;
    }

    /// <summary>
    /// Returns -1 for a cup never finished; cupIndex must be a valid index into the cup list.
    /// </summary>
    public int GetBestFinishPosition(int cupIndex)
    {
        return cupsBestFinishingPos[cupIndex];
    }

    /// <summary>
    /// Does nothing until every event of the cup has been played. The cup reward depends on the
    /// player's standing by total event points, not on any single race.
    /// </summary>
    public void FinishCurrentCup()
    {
        if (!currentCup.IsFinished)
        {
            return;
        }
        
        var careerDef = CareerDefinition.Instance;
        int cupIndex = CurrentCupIndex;
        var cupDef = careerDef.cups[cupIndex];
        int userPosition = currentCup.GetUserPosition();
       
        int moneyReward = cupDef.GetMoneyReward(userPosition);
        money += moneyReward;
        
        int previousCupPos = cupsBestFinishingPos[cupIndex];
        // A lower index is a better finish, so the stored value is replaced only when it is -1 or
        // worse than the new standing.
        if (previousCupPos < 0 || previousCupPos > userPosition)
        {
            // Better pos than the best one, save it
            cupsBestFinishingPos[cupIndex] = userPosition;
        }

        // The offset shifts by the variation for this standing and is then clamped. For example,
        // with offset 0.4, variation 0.2 and maximum 0.5, the sum 0.6 is clamped to 0.5.
        aiSkillOffset += careerDef.aiSkillVariationPerPos[userPosition];
        aiSkillOffset = Mathf.Clamp(aiSkillOffset, -careerDef.maxAISkillVariation, careerDef.maxAISkillVariation);
        
        // Resetting before recounting points clears the current cup, so IsFinished is false and a
        // second call cannot pay the reward twice.
        currentCup.Reset();
        CalculatePoints();
    }

    #region Serialization

    /// <summary>
    /// Points and lastMoneyAwarded are not written; points are rebuilt from the best finishes when
    /// loading.
    /// </summary>
    public virtual void Serialize(IBasicSerializer serializer, string attribName)
    {
        if (cupsBestFinishingPos == null)
        {
            Init();
        }
        
        Logger.LogFormat(LogChannels.IO, "CurrentCup = {0}, GarageInfo = {1}, UnlocksInfo = {2}, CupsBestFinishPos = {3}",
            currentCup,
            garageInfo,
            unlocksInfo,
            cupsBestFinishingPos);

        serializer.StartObject(attribName);

        serializer.Serialize(nameof(money), money);
        serializer.Serialize(nameof(aiSkillOffset), aiSkillOffset);
        serializer.Serialize(nameof(currentCup), currentCup);
        serializer.Serialize(nameof(garageInfo), garageInfo);
        serializer.Serialize(nameof(unlocksInfo), unlocksInfo);

        // Each cup's best finish is stored under its own indexed key, so the number of entries
        // written follows the current cup count.
        for (int i = 0; i < cupsBestFinishingPos.Length; i++)
        {
            string attrName = $"cupsBestFinishingPos[{i}]";
            serializer.Serialize(attrName, cupsBestFinishingPos[i]);
        }
            
        serializer.EndObject(attribName);
    }

    /// <summary>
    /// Fills the existing objects in place and keeps going after a failed field, so one bad key
    /// gives false overall but leaves the other loaded values in place.
    /// </summary>
    public virtual bool Deserialize(IBasicDeserializer deserializer)
    {
        bool allSuccess = true;
        if (cupsBestFinishingPos == null)
        {
            Init();
        }

        allSuccess &= deserializer.Deserialize(nameof(money), ref money);
        allSuccess &= deserializer.Deserialize(nameof(aiSkillOffset), ref aiSkillOffset);
        allSuccess &= deserializer.Deserialize(nameof(currentCup), currentCup);
        allSuccess &= deserializer.Deserialize(nameof(garageInfo), garageInfo);
        allSuccess &= deserializer.Deserialize(nameof(unlocksInfo), unlocksInfo);

        // The loop length comes from the current cup definition, so a save with a different cup
        // count either leaves extra cups at -1 or ignores extra keys.
        for (int i = 0; i < cupsBestFinishingPos.Length; i++)
        {
            string attrName = $"cupsBestFinishingPos[{i}]";
            allSuccess &= deserializer.Deserialize(attrName, ref cupsBestFinishingPos[i]);
        }
        
        // Points depend on the best finishes just read, and unlocks depend on points, so these two
        // calls must stay in this order after the loop.
        CalculatePoints();
        unlocksInfo.CheckUnlocks(true);

        return allSuccess;
    }

    #endregion
}

/// <summary>
/// State of the cup being played: which cup, how many events are done, and the contestant list with
/// its per-event finishes. A cupIndex of -1 means no cup is active.
/// </summary>
public class CupUserProgress : ISerializable
{
    public int cupIndex = -1;
    public int currentEvent = 0;
    public PlayerInfo[] players;

    /// <summary>
    /// True once a cup is active and the event counter has reached the events-per-cup constant;
    /// UpdateAfterRaceFinished stops recording at that same limit.
    /// </summary>
    public bool IsFinished => cupIndex >= 0 && currentEvent >= STC2.CareerDefinition.NumEventsPerCup;
    
    public CupUserProgress()
    {
        players = new PlayerInfo[STC2.CareerDefinition.NumContestantsPerCup];
        for (int i = 0; i < STC2.CareerDefinition.NumContestantsPerCup; i++)
        {
            players[i] = new PlayerInfo();
        }
    }

    public CupUserProgress(int cupIndex) : this()
    {
        StartNewCup(cupIndex);
    }

    /// <summary>
    /// Makes new PlayerInfo objects instead of clearing the old ones, so any list returned earlier
    /// by GetPlayersSortedByPoints keeps the old entries.
    /// </summary>
    public void Reset()
    {
        cupIndex = -1;
        currentEvent = 0;
        players = new PlayerInfo[STC2.CareerDefinition.NumContestantsPerCup];
        for (int i = 0; i < STC2.CareerDefinition.NumContestantsPerCup; i++)
        {
            players[i] = new PlayerInfo();
        }
    }

    /// <summary>
    /// Sets the cup index before filling the contestants, because GenerateCupPlayers reads the cup
    /// definition through that index.
    /// </summary>
    public void StartNewCup(int cupIndex)
    {
        this.cupIndex = cupIndex;
        currentEvent = 0;
        GenerateCupPlayers();
    }

    /// <summary>
    /// Fills slot 0 with the user, and every other slot with an AI profile from the definition or,
    /// once those run out, a random vehicle and paintjob allowed by the cup's class mask.
    /// </summary>
    private void GenerateCupPlayers()
    {
        var careerDef = CareerDefinition.Instance;
        var cupDef = careerDef.cups[cupIndex];

        var allVehicles = VehicleManager.Instance.GetAllVehiclesOfClassMask(cupDef.validCars);
        var random = new Shared.MultiThread.MultithreadRandom();

        var availAIProfiles = new List<AIPlayersDefinition.AIPlayerForRace>();
        var aiPlayersDef = AIPlayersDefinition.Instance;
        if (aiPlayersDef != null)
        {
            // Asks for one profile per AI slot, which is the contestant count minus the user.
            availAIProfiles = aiPlayersDef.GetRandomPlayersForRace(STC2.CareerDefinition.NumContestantsPerCup - 1, cupDef.validCars);
        }

        // First player is the user
        players[0] = new PlayerInfo(GameSetupInfo.Instance.UserInfo.PlayerName, "", "");

        for (int i = 1; i < STC2.CareerDefinition.NumContestantsPerCup; i++)
        {
            if (availAIProfiles.Count > 0)
            {
                // Profiles are taken from the end of the list so removing each one does not shift
                // the rest.
                AIPlayersDefinition.AIPlayerForRace playerFromDef = availAIProfiles[availAIProfiles.Count - 1];
                availAIProfiles.RemoveAt(availAIProfiles.Count - 1);
                players[i] = new PlayerInfo(playerFromDef.name, playerFromDef.vehicle.id, playerFromDef.paintjob.name);
            }
            else
            {
                // Fallback name built from the slot number; for example, slot 3 becomes "AI Player
                // 3".
                string playerName = $"AI Player {i}";
                int vehicleIndex = random.Range(allVehicles.Count);
                var veh = allVehicles[vehicleIndex];
                int paintjobIndex = random.Range(veh.paintjobs.Length);
                var paintjob = veh.paintjobs[paintjobIndex];
                players[i] = new PlayerInfo(playerName, veh.id, paintjob.name);
            }
        }
    }
    
    /// <summary>
    /// Ignored when no cup is active or all events are done. Results are matched to contestants by
    /// index, so playerResults[i] must belong to players[i], with the user at 0.
    /// </summary>
    public void UpdateAfterRaceFinished(GameSetupInfo setupInfo)
    {
        if (cupIndex < 0 || currentEvent >= STC2.CareerDefinition.NumEventsPerCup)
        {
            return;
        }
      
        var raceResults = setupInfo.results;
        // Update positions for players
        
        for (int i = 0; i < STC2.CareerDefinition.NumContestantsPerCup; i++)
        {
            players[i].finishPositions[currentEvent] = raceResults.playerResults[i].finalPosition;
        }

        var careerInfo = setupInfo.UserInfo.careerInfo;
        
        // Award player's money
        var cupEventDef = CareerDefinition.Instance.cups[cupIndex].Events[currentEvent];
        int playerPos = raceResults.playerResults[0].finalPosition;

        // The reward table is rebuilt before it is read, and the money is added through AddMoney
        // so lastMoneyAwarded shows this event's payout.
        cupEventDef.RecalculateMoneyRewards();
        int moneyReward = cupEventDef.MoneyRewardPerPos[playerPos];
        careerInfo.AddMoney(moneyReward);

        // Moving the counter last keeps every write above on the event that just finished; when it
        // reaches the events-per-cup constant, IsFinished becomes true.
        currentEvent++;
    }

    /// <summary>
    /// Sorts a copy, so the players array keeps its slot order with the user first.
    /// </summary>
    public List<PlayerInfo> GetPlayersSortedByPoints()
    {
        List<PlayerInfo> playersToSort = new List<PlayerInfo>(players);
        playersToSort.Sort(PlayerInfo.SortPlayersByPoints);
        return playersToSort;
    }
    
    /// <summary>
    /// Returns the user's 0-based rank by total points, found by reference in the sorted copy; the
    /// loop stops at the first match. Because List.Sort is not stable, a user tied on points may
    /// land above or below the players tied with them.
    /// </summary>
    public int GetUserPosition()
    {
        // Sort the current players by total points
        var playersSortedByPos = GetPlayersSortedByPoints();
        
        // find the player index
        var userPlayer = players[0];
        int userPosition = -1;
        for (int i = 0; userPosition < 0 && i < playersSortedByPos.Count; i++)
        {
            if (playersSortedByPos[i] == userPlayer)
            {
                userPosition = i;
            }
        }

        return userPosition;
    }
    
    #region Serialization
    public virtual void Serialize(IBasicSerializer serializer, string attribName)
    {
        serializer.StartObject(attribName);

        serializer.Serialize(nameof(cupIndex), cupIndex);
        serializer.Serialize(nameof(currentEvent), currentEvent);
        for (int i = 0; i < players.Length; i++)
        {
            string attrName = $"{nameof(players)}[{i}]";
            serializer.Serialize(attrName, players[i]);
        }
        
        serializer.EndObject(attribName);
    }

    /// <summary>
    /// Loads into the existing contestant objects, so the array length comes from the contestant
    /// constant, not from the save.
    /// </summary>
    public virtual bool Deserialize(IBasicDeserializer deserializer)
    {
        bool allSuccess = true;

        allSuccess &= deserializer.Deserialize(nameof(cupIndex), ref cupIndex);
        allSuccess &= deserializer.Deserialize(nameof(currentEvent), ref currentEvent);
        for (int i = 0; i < players.Length; i++)
        {
            string attrName = $"{nameof(players)}[{i}]";
            allSuccess &= deserializer.Deserialize(attrName, players[i]);
        }

        return allSuccess;
    }
    #endregion
    
    /// <summary>
    /// One contestant: display name, vehicle and paintjob ids, and a 0-based finish position for
    /// each event, with -1 meaning not yet raced.
    /// </summary>
    public class PlayerInfo : ISerializable
    {
        public string name = "";
        public string vehicleId = "";
        public string paintjobId = "";
        /// <summary>
        /// An array size given with an initializer must be a constant equal to the number of
        /// values, so NumEventsPerCup is four here.
        /// </summary>
        public int[] finishPositions = new int[STC2.CareerDefinition.NumEventsPerCup]
        {
            -1,
            -1,
            -1,
            -1
        };

        /// <summary>
        /// Sums the event reward for each finish in order and stops at the first -1. For example,
        /// finishes {1, 0, -1, -1} give PointsRewardPerEventPos[1] + PointsRewardPerEventPos[0].
        /// </summary>
        public int Points
        {
            get
            {
                int points = 0;
                for (int i = 0; i < STC2.CareerDefinition.NumEventsPerCup; i++)
                {
                    int eventPos = finishPositions[i];
                    if (eventPos < 0)
                    {
                        break;
                    }
                    
                    points += GameConstants.PointsRewardPerEventPos[eventPos];
                }
                return points;
            }
        }
        
        public PlayerInfo()
        {

        }

        public PlayerInfo(string name, string vehicleId, string paintjobId)
        {
            this.name = name;
            this.vehicleId = vehicleId;
            this.paintjobId = paintjobId;
        }

        public void ResetProgress()
        {
            for (int i = 0; i < STC2.CareerDefinition.NumEventsPerCup; i++)
            {
                finishPositions[i] = -1;
            }
        }
        
        #region Serialization
        public virtual void Serialize(IBasicSerializer serializer, string attribName)
        {
            serializer.StartObject(attribName);

            serializer.Serialize(nameof(name), name);
            serializer.Serialize(nameof(vehicleId), vehicleId);
            serializer.Serialize(nameof(paintjobId), paintjobId);
            for (int i = 0; i < STC2.CareerDefinition.NumEventsPerCup; i++)
            {
                string attrName = $"{nameof(finishPositions)}[{i}]";
                serializer.Serialize(attrName, finishPositions[i]);
            }
        
            serializer.EndObject(attribName);
        }

        public virtual bool Deserialize(IBasicDeserializer deserializer)
        {
            bool allSuccess = true;

            allSuccess &= deserializer.Deserialize(nameof(name), ref name);
            allSuccess &= deserializer.Deserialize(nameof(vehicleId), ref vehicleId);
            allSuccess &= deserializer.Deserialize(nameof(paintjobId), ref paintjobId);
            for (int i = 0; i < STC2.CareerDefinition.NumEventsPerCup; i++)
            {
                string attrName = $"{nameof(finishPositions)}[{i}]";
                allSuccess &= deserializer.Deserialize(attrName, ref finishPositions[i]);
            }

            return allSuccess;
        }
        #endregion

        /// <summary>
        /// Sorts by points from highest to lowest: b minus a is clamped to -1, 0 or 1. For example,
        /// a with 10 and b with 15 gives 5, clamped to 1, so b sorts before a.
        /// </summary>
        public static int SortPlayersByPoints(PlayerInfo a, PlayerInfo b)
        {
            int aPoints = a.Points;
            int sortCriteria = b.Points - aPoints;
            sortCriteria = Mathf.Max(-1, Mathf.Min(1, sortCriteria));
            return sortCriteria;
        }
    }
}

/// <summary>
/// Upgrade levels for one owned car; the six level properties read and write the matching fields of
/// upgradesInfo.
/// </summary>
public class GarageCarInfo : ISerializable
{
    public string carId = "";
    public VehicleUpgradesInfo upgradesInfo = new VehicleUpgradesInfo();
    public int EngineUpgradeLevel
    {
        get => upgradesInfo.engineUpgradeLevel;
        set => upgradesInfo.engineUpgradeLevel = value;
    }
    public int TyresUpgradeLevel
    {
        get => upgradesInfo.tyresUpgradeLevel;
        set => upgradesInfo.tyresUpgradeLevel = value;
    }
    public int BoostUpgradeLevel
    {
        get => upgradesInfo.boostUpgradeLevel;
        set => upgradesInfo.boostUpgradeLevel = value;
    }
    public int GearboxUpgradeLevel
    {
        get => upgradesInfo.gearboxUpgradeLevel;
        set => upgradesInfo.gearboxUpgradeLevel = value;
    }
    public int WeightUpgradeLevel
    {
        get => upgradesInfo.weightUpgradeLevel;
        set => upgradesInfo.weightUpgradeLevel = value;
    }
    public int DriftUpgradeLevel
    {
        get => upgradesInfo.driftUpgradeLevel;
        set => upgradesInfo.driftUpgradeLevel = value;
    }

    /// <summary>
    /// False for an id the vehicle manager does not know; otherwise true only when all six levels
    /// reach that vehicle's numUpgradeLevels.
    /// </summary>
    public bool IsFullyUpgraded()
    {
        bool isFullyUpgraded = false;
        var veh = VehicleManager.Instance.GetVehicleInfo(carId);
        if (veh != null)
        {
            isFullyUpgraded = upgradesInfo.engineUpgradeLevel >= veh.engineUpgrades.numUpgradeLevels;
            isFullyUpgraded &= upgradesInfo.tyresUpgradeLevel >= veh.tyresUpgrades.numUpgradeLevels;
            isFullyUpgraded &= upgradesInfo.boostUpgradeLevel >= veh.boostUpgrades.numUpgradeLevels;
            isFullyUpgraded &= upgradesInfo.gearboxUpgradeLevel >= veh.gearboxUpgrades.numUpgradeLevels;
            isFullyUpgraded &= upgradesInfo.weightUpgradeLevel >= veh.weightUpgrades.numUpgradeLevels;
            isFullyUpgraded &= upgradesInfo.driftUpgradeLevel >= veh.driftUpgrades.numUpgradeLevels;
        }

        return isFullyUpgraded;
    }
    
    #region Serialization
    public virtual void Serialize(IBasicSerializer serializer, string attribName)
    {
        serializer.StartObject(attribName);

        serializer.Serialize(nameof(carId), carId);
        serializer.Serialize(nameof(upgradesInfo), upgradesInfo);
        
        serializer.EndObject(attribName);
    }

    public virtual bool Deserialize(IBasicDeserializer deserializer)
    {
        bool allSuccess = true;

        allSuccess &= deserializer.Deserialize(nameof(carId), ref carId);
        allSuccess &= deserializer.Deserialize(nameof(upgradesInfo), upgradesInfo);
        
        return allSuccess;
    }
    #endregion
}

/// <summary>
/// The player's owned cars, the selected car and its paintjob index, plus a list of ids for cars
/// not yet owned.
/// </summary>
public class GarageUserInfo : ISerializable
{
    private string currentCar = "";
    private int paintjobIndex;
    public List<GarageCarInfo> ownedCars = new List<GarageCarInfo>();
    
    // Calculated in FillCarsToBuyInGarage function
    private List<string> carsToBuy = new List<string>();

    public VehicleInfo CurrentVehicle => VehicleManager.Instance.GetVehicleInfo(currentCar);
    public GarageCarInfo CurrentVehicleUserInfo => GetOwnedCarInfo(currentCar);

    /// <summary>
    /// Changing the car resets the paintjob to index 0, then switches to the saved preferred
    /// paintjob only if it exists on the vehicle and is unlocked. Setting the same id again changes
    /// nothing.
    /// </summary>
    public string CurrentCar
    {
        get => currentCar;
        set
        {
            if (currentCar != value)
            {
                currentCar = value;
                paintjobIndex = 0;
                var vehManager = VehicleManager.Instance;
                if (vehManager != null)
                {
                    var user = GameSetupInfo.Instance.UserInfo;
                    var vehPrefs = user.vehiclePrefs;
                    
                    string paintjobName = vehPrefs.GetDefaultPaintjobForVehicleInCareer(currentCar);
                    var vehInfo = vehManager.GetVehicleInfo(currentCar);
                    if (vehInfo != null && vehInfo.paintjobs != null)
                    {
                        int index = Array.FindIndex(vehInfo.paintjobs, p => p.name == paintjobName);
                        if (index >= 0 && user.careerInfo.unlocksInfo.IsPaintjobUnlocked(currentCar, index) != 0)
                        {
                            paintjobIndex = index;
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Reads the vehicle by the current id, so it needs a current car that exists in the vehicle
    /// manager.
    /// </summary>
    public PaintjobInfo CurrentPaintjob => CurrentVehicle.paintjobs[paintjobIndex];

    public int CurrentPainjobIndex => paintjobIndex;
    
    // Array with all the cars that can be bought in the garage
    public List<string> CarsToBuy => carsToBuy;
    
    /// <summary>
    /// Clears ownership and the selection, then rebuilds the buy list, so every vehicle can be
    /// bought again.
    /// </summary>
    public void ResetProgress()
    {
        currentCar = "";
        paintjobIndex = 0;
        ownedCars.Clear();
        FillCarsToBuyInGarage();
    }

    public bool IsVehicleOwned(string vehId)
    {
        return ownedCars.Exists((c) => c.carId == vehId);
    }

    public GarageCarInfo GetOwnedCarInfo(string carId)
    {
        return ownedCars.Find((c) => c.carId == carId);
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not skip the entry after a removed one. It drops null
    /// entries and ids unknown to the vehicle manager, then moves an out-of-range paintjob index
    /// back to 0.
    /// </summary>
    private void CheckValidOwnedCarsInfo()
    {
        if (ownedCars == null)
        {
            ownedCars = new List<GarageCarInfo>();
        }
        var vehManager = VehicleManager.Instance;
        for (int i = ownedCars.Count - 1; i >= 0; i--)
        {
            var carInfo = ownedCars[i];
            VehicleInfo info = null;
            if (carInfo != null)
            {
                info = vehManager.GetVehicleInfo(carInfo.carId);
            }

            if (info == null)
            {
                Logger.LogWarningFormat("We've found a car, owned by the player, that doesn't exist in the game: {0}. Removing the car from the player's list", carInfo?.carId);
                ownedCars.RemoveAt(i);
            }
        }

        var currentVeh = CurrentVehicle;
        if (currentVeh != null)
        {
            if (paintjobIndex < 0 || paintjobIndex >= currentVeh.paintjobs.Length)
            {
                paintjobIndex = 0;
            }
        }
    }

    // Fills the carsToBuy array with those cars the player doesn't have in his/her garage
    public void FillCarsToBuyInGarage()
    {
        carsToBuy.Clear();
        foreach (var veh in VehicleManager.Instance.vehicles)
        {
            string vehId = veh.id;
            if (GetOwnedCarInfo(vehId) == null)
            {
                carsToBuy.Add(vehId);
            }
        }
    }
    
    /// <summary>
    /// Adding a car already owned does nothing. The field is set directly, skipping the CurrentCar
    /// setter, so the new car always starts on paintjob 0, and that paintjob's name is saved as the
    /// career default.
    /// </summary>
    public void AcquireCar(string car)
    {
        if (GetOwnedCarInfo(car) != null)
        {
            return;
        }
        
        var carInfo = new GarageCarInfo();
        carInfo.carId = car;

        ownedCars.Add(carInfo);
        carsToBuy.Remove(car);
        currentCar = car;
        paintjobIndex = 0;
        var userPrefs = GameSetupInfo.Instance.UserInfo.vehiclePrefs;
        var defaultPaintJob = CurrentPaintjob;
        userPrefs.SetDefaultPaintjobForVehicleInCareer(currentCar, defaultPaintJob.name);
    }

    /// <summary>
    /// Moves forward at most one full lap from the current index, wrapping at the end, and stops at
    /// the first unlocked paintjob. For example, with three paintjobs, index 2 and only 0 and 1
    /// unlocked, one step wraps to 0 and stops. If none are unlocked, the lap ends back at the
    /// starting index.
    /// </summary>
    public void SelectNextValidPaintjobForCurrentCar()
    {
        var veh = CurrentVehicle;
        if (veh == null)
        {
            return;
        }
        
        var vehUnlockInfo = GameSetupInfo.Instance.UserInfo.careerInfo.unlocksInfo.GetVehicleUnlockInfo(currentCar);
      
        int paintjobCount = veh.paintjobs.Length;
        for (int i = 0; i < paintjobCount; i++)
        {
            paintjobIndex = (paintjobIndex + 1) % paintjobCount;
            if ((int) vehUnlockInfo.paintjobs[paintjobIndex] != 0)
            {
                break;
            }
        }

        // Saves whichever paintjob was chosen as the default, so the CurrentCar setter selects it
        // next time.
        var userPrefs = GameSetupInfo.Instance.UserInfo.vehiclePrefs;
        var paintjob = veh.paintjobs[paintjobIndex];
        userPrefs.SetDefaultPaintjobForVehicleInCareer(currentCar, paintjob.name);
    }

    /// <summary>
    /// Checks each owned car's class against the bit mask and stops at the first one that overlaps;
    /// an empty garage gives false.
    /// </summary>
    public bool HasValidCarInGarage(VehicleClass validVehicles)
    {
        var vehManager = VehicleManager.Instance;
        int validVehsMask = (int) validVehicles;
        bool hasValidCar = false;   // Used for 'find' operation
        for (int i = 0; !hasValidCar && i < ownedCars.Count; i++)
        {
            var garageCar = ownedCars[i];
            var veh = vehManager.GetVehicleInfo(garageCar.carId);
            hasValidCar = (validVehsMask & (int) veh.vehicleClass) != 0;
        }

        return hasValidCar;
    }
    
    #region Serialization
    public virtual void Serialize(IBasicSerializer serializer, string attribName)
    {
        serializer.StartObject(attribName);

        serializer.Serialize(nameof(currentCar), currentCar);
        serializer.Serialize(nameof(paintjobIndex), paintjobIndex);
        SerializerHelper.Serialize(serializer, nameof(ownedCars), ownedCars);
        
        serializer.EndObject(attribName);
    }

    /// <summary>
    /// After loading, removes cars that no longer exist and rebuilds the buy list, because the buy
    /// list is not saved.
    /// </summary>
    public virtual bool Deserialize(IBasicDeserializer deserializer)
    {
        bool allSuccess = true;

        allSuccess &= deserializer.Deserialize(nameof(currentCar), ref currentCar);
        allSuccess &= deserializer.Deserialize(nameof(paintjobIndex), ref paintjobIndex);
        allSuccess &= DeserializerHelper.Deserialize(deserializer, nameof(ownedCars), ref ownedCars);
        
        CheckValidOwnedCarsInfo();
        FillCarsToBuyInGarage();

        return allSuccess;
    }
    #endregion    
}

/// <summary>
/// A single unlock condition; which field it reads depends on type.
/// </summary>
[Serializable]
public class UnlockCriteria
{
    public UnlockCriteriaType type;
    public int minPoints;
    public int cupIndex = -1;
    public string vehicleId = "";
    
    /// <summary>
    /// Checks against the global user's career.
    /// </summary>
    public bool IsCriteriaMet()
    {
        return IsCriteriaMet(GameSetupInfo.Instance.UserInfo.careerInfo);
    }

    /// <summary>
    /// Any type not listed in the switch leaves the result false.
    /// </summary>
    public bool IsCriteriaMet(CareerUserInfo careerInfo)
    {
        bool isCriteriaMet = false;
        switch (type)
        {
            case UnlockCriteriaType.Always:
                isCriteriaMet = true;
                break;
            case UnlockCriteriaType.PointsInCareer:
                isCriteriaMet = careerInfo.Points >= minPoints;
                break;
            case UnlockCriteriaType.FinishCup:
                isCriteriaMet = IsCupWon(careerInfo, cupIndex);
                break;
            case UnlockCriteriaType.CompletelyUpgradeCar:
                isCriteriaMet = IsVehicleCompletelyUpgraded(careerInfo.garageInfo, vehicleId);
                break;
        }

        return isCriteriaMet;
    }

    /// <summary>
    /// Builds a localized label followed by the required value; for Always and any type not listed,
    /// it returns an empty string.
    /// </summary>
    public string GetCriteriaDesc()
    {
        string criteriaText = "";
        string detailString;
        switch (type)
        {
            case UnlockCriteriaType.PointsInCareer:
                detailString = Shared.Menus.LocalizationManager.Get("POINTS_REQUIRED_TO_UNLOCK");
                criteriaText = $"{detailString}: {minPoints}";
                break;
            case UnlockCriteriaType.FinishCup:
                string cupName = STC2.CareerDefinition.Instance.cups[cupIndex].Name;
                detailString = Shared.Menus.LocalizationManager.Get("WIN_CUP");
                criteriaText = $"{detailString}: {cupName}";
                break;
            case UnlockCriteriaType.CompletelyUpgradeCar:
                string carName = VehicleManager.Instance.GetVehicleInfo(vehicleId).LocalizedName;
                detailString = Shared.Menus.LocalizationManager.Get("COMPLETELY_UPGRADE_CAR");
                criteriaText = $"{detailString}: {carName}";
                break;
        }

        return criteriaText;
    }
    
    /// <summary>
    /// A car the player does not own counts as not upgraded.
    /// </summary>
    bool IsVehicleCompletelyUpgraded(GarageUserInfo garageInfo, string car)
    {
        bool upgraded = false;
        var garageCar = garageInfo.GetOwnedCarInfo(car);
        if (garageCar != null)
        {
            upgraded = garageCar.IsFullyUpgraded();
        }
        return upgraded;
    }

    /// <summary>
    /// A cup counts as won only when its best recorded standing is first place, index 0.
    /// </summary>
    bool IsCupWon(CareerUserInfo careerInfo, int cupIndex)
    {
        return careerInfo.GetBestFinishPosition(cupIndex) == 0;
    }
}
